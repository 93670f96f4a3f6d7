// Stand-in for SMAPI (StardewModdingAPI): the mod API types the mod uses, a console monitor, events the host raises,
// and the loader that reads a mod folder's manifest.json and calls the mod's Entry the way SMAPI does.
using System.Reflection;
using System.Text.Json;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI.Events;
using StardewValley;

namespace StardewModdingAPI
{
    public enum LogLevel { Trace, Debug, Info, Warn, Alert, Error }

    public interface IMonitor
    {
        void Log(string message, LogLevel level = LogLevel.Trace);
    }

    public interface IManifest
    {
        string Name { get; }
        string Author { get; }
        string Version { get; }
        string Description { get; }
        string UniqueID { get; }
        string EntryDll { get; }
    }

    public interface IModInfo
    {
        IManifest Manifest { get; }
    }

    public interface IMod
    {
        IModHelper Helper { get; }
    }

    public abstract class Mod : IMod
    {
        public IModHelper Helper { get; internal set; }
        public IMonitor Monitor { get; internal set; }
        public IManifest ModManifest { get; internal set; }
        public abstract void Entry(IModHelper helper);
    }

    public interface IModHelper
    {
        IModEvents Events { get; }
        ICommandHelper ConsoleCommands { get; }
        IModRegistry ModRegistry { get; }
        IModContentHelper ModContent { get; }
    }

    public interface ICommandHelper
    {
        ICommandHelper Add(string name, string documentation, Action<string, string[]> callback);
    }

    public interface IModRegistry
    {
        string ModID { get; }
        bool IsLoaded(string uniqueID);
        IEnumerable<IModInfo> GetAll();
    }

    public interface IModContentHelper
    {
        T Load<T>(string relativePath) where T : notnull;
    }

    public interface IModEvents
    {
        IDisplayEvents Display { get; }
        IInputEvents Input { get; }
        IGameLoopEvents GameLoop { get; }
    }

    public interface IDisplayEvents
    {
        event EventHandler<RenderingEventArgs> Rendering;
        event EventHandler<RenderingHudEventArgs> RenderingHud;
        event EventHandler<RenderedHudEventArgs> RenderedHud;
        event EventHandler<WindowResizedEventArgs> WindowResized;
    }

    public interface IInputEvents
    {
        event EventHandler<ButtonPressedEventArgs> ButtonPressed;
    }

    public interface IGameLoopEvents
    {
        event EventHandler<UpdateTickedEventArgs> UpdateTicked;
        event EventHandler<SaveLoadedEventArgs> SaveLoaded;
    }

    public static class Context
    {
        public static bool IsWorldReady { get; set; }
    }
}

namespace StardewModdingAPI.Utilities
{
    /* Placeholder: the mod imports this namespace but names no type in it. */
    public static class PathUtilities { }
}

namespace StardewModdingAPI.Events
{
    public class RenderingEventArgs : EventArgs { }
    public class RenderingHudEventArgs : EventArgs { public SpriteBatch SpriteBatch { get; init; } }
    public class RenderedHudEventArgs : EventArgs { public SpriteBatch SpriteBatch { get; init; } }
    public class WindowResizedEventArgs : EventArgs { }
    public class ButtonPressedEventArgs : EventArgs { public string Button { get; init; } }
    public class UpdateTickedEventArgs : EventArgs { }
    public class SaveLoadedEventArgs : EventArgs { }
}

namespace StardewModdingAPI.Framework
{
    /* The events every loaded mod shares; the host raises them. */
    public class ModEvents : IModEvents, IDisplayEvents, IInputEvents, IGameLoopEvents
    {
        public static readonly ModEvents Shared = new();
        public IDisplayEvents Display => this;
        public IInputEvents Input => this;
        public IGameLoopEvents GameLoop => this;
        public event EventHandler<RenderingEventArgs> Rendering;
        public event EventHandler<RenderingHudEventArgs> RenderingHud;
        public event EventHandler<RenderedHudEventArgs> RenderedHud;
        public event EventHandler<WindowResizedEventArgs> WindowResized;
        public event EventHandler<ButtonPressedEventArgs> ButtonPressed;
        public event EventHandler<UpdateTickedEventArgs> UpdateTicked;
        public event EventHandler<SaveLoadedEventArgs> SaveLoaded;

        public void RaiseRendering() => Rendering?.Invoke(null, new RenderingEventArgs());
        public void RaiseRenderingHud(SpriteBatch b) => RenderingHud?.Invoke(null, new RenderingHudEventArgs { SpriteBatch = b });
        public void RaiseRenderedHud(SpriteBatch b) => RenderedHud?.Invoke(null, new RenderedHudEventArgs { SpriteBatch = b });
        public void RaiseWindowResized() => WindowResized?.Invoke(null, new WindowResizedEventArgs());
        public void RaiseButtonPressed(string button) => ButtonPressed?.Invoke(null, new ButtonPressedEventArgs { Button = button });
        public void RaiseUpdateTicked() => UpdateTicked?.Invoke(null, new UpdateTickedEventArgs());
        public void RaiseSaveLoaded() => SaveLoaded?.Invoke(null, new SaveLoadedEventArgs());
    }

    public class Manifest : IManifest, IModInfo
    {
        public string Name { get; set; }
        public string Author { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
        public string UniqueID { get; set; }
        public string EntryDll { get; set; }
        IManifest IModInfo.Manifest => this;
    }

    /* Prints `[HH:mm:ss LEVEL ModName] message` for every level. */
    public class Monitor : IMonitor
    {
        private readonly string source;
        public Monitor(string source) => this.source = source;
        /// <summary>
        /// Unlike SMAPI, which by default keeps Trace messages out of the console, this stub prints
        /// them there as well.
        /// </summary>
        public void Log(string message, LogLevel level = LogLevel.Trace)
            => Console.WriteLine($"[{DateTime.Now:HH:mm:ss} {level.ToString().ToUpper()} {source}] {message}");
    }

    public class ModHelper : IModHelper, ICommandHelper, IModRegistry, IModContentHelper
    {
        /* Console commands of every mod, by name in any letter case. */
        public static readonly Dictionary<string, Action<string, string[]>> Commands = new(StringComparer.OrdinalIgnoreCase);
        /* Every mod folder the host was given: the mods and the content packs. */
        public static readonly List<Manifest> AllMods = new();

        private readonly string directory;
        private readonly Manifest manifest;

        public ModHelper(string directory, Manifest manifest)
        {
            this.directory = directory;
            this.manifest = manifest;
        }

        public IModEvents Events => ModEvents.Shared;
        public ICommandHelper ConsoleCommands => this;
        public IModRegistry ModRegistry => this;
        public IModContentHelper ModContent => this;

        public ICommandHelper Add(string name, string documentation, Action<string, string[]> callback)
        {
            // Unlike SMAPI, which throws when a command name is already registered, this stub
            // silently replaces the earlier callback.
            Commands[name] = callback;
            return this;
        }

        public string ModID => manifest.UniqueID;
        public bool IsLoaded(string uniqueID) => AllMods.Any(m => string.Equals(m.UniqueID, uniqueID, StringComparison.OrdinalIgnoreCase));
        public IEnumerable<IModInfo> GetAll() => AllMods;

        /// <summary>
        /// Unlike SMAPI, which picks the loader from the file's extension, this stub picks it from
        /// T, and System.Text.Json matches JSON property names case-sensitively, while SMAPI's
        /// Json.NET-based loading ignores case.
        /// </summary>
        public T Load<T>(string relativePath) where T : notnull
        {
            string path = Path.Combine(directory, relativePath);
            if (typeof(T) == typeof(Texture2D))
                return (T)(object)Texture2D.FromFile(Game1.graphics.GraphicsDevice, path, DefaultColorProcessors.PremultiplyAlpha);
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path));
        }
    }

    /* Loads mod folders as SMAPI does: manifest.json, then the EntryDll's one Mod subclass, then Entry(helper). */
    public static class ModLoader
    {
        public static Manifest ReadManifest(string folder)
        {
            var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(folder, "manifest.json")),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            ModHelper.AllMods.Add(manifest);
            return manifest;
        }

        /* Registers every folder, then loads those with an EntryDll (the others are content packs). */
        public static List<Mod> LoadAll(IEnumerable<string> folders)
        {
            // Entry runs in the order the folders are given, while SMAPI orders mods by their
            // manifest dependencies, which this Manifest does not read.
            var found = folders.Select(f => (folder: Path.GetFullPath(f), manifest: ReadManifest(f))).ToList();
            var mods = new List<Mod>();
            foreach (var (folder, manifest) in found)
            {
                if (string.IsNullOrEmpty(manifest.EntryDll))
                    continue;
                var assembly = Assembly.LoadFrom(Path.Combine(folder, manifest.EntryDll));
                var type = assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract);
                var mod = (Mod)Activator.CreateInstance(type, nonPublic: true);
                mod.ModManifest = manifest;
                mod.Monitor = new Monitor(manifest.Name);
                mod.Helper = new ModHelper(folder, manifest);
                mod.Entry(mod.Helper);
                mods.Add(mod);
            }
            return mods;
        }
    }
}
