// Stand-in for Stardew Valley's Game1: a MonoGame Game holding the statics the mod reads, with simulated time
// (1/60 s a tick) and one frame drawn per tick on the real GraphicsDevice.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI.Framework;
using StardewValley.Menus;

namespace StardewValley
{
    /// <summary>
    /// Imitates the game's global state. Game1 holds the statics, and Tick advances game time by
    /// 1/60 s, updates the event, the dialogue box, delayed actions and mod handlers, then draws
    /// into the screen render target. LocalizedContentManager reads PNG textures and JSON
    /// dictionaries from a folder list, searching the last-added folder first and caching each
    /// asset per manager.
    /// </summary>
    public class Options
    {
        public bool SnappyMenus;
    }

    public class Game1 : Game
    {
        public static Game1 game1;
        public static GraphicsDeviceManager graphics;
        public static GameTime currentGameTime = new(TimeSpan.FromSeconds(1), TimeSpan.Zero); // the title screen ran a while before a save loads
        public static xTile.Dimensions.Rectangle viewport = new(0, 0, 1280, 720);
        public static xTile.Dimensions.Rectangle uiViewport = new(0, 0, 1280, 720);
        public static LocalizedContentManager content = new();
        public static LocalizedContentManager temporaryContent = new();
        public static Farmer player = new();
        public static Event CurrentEvent;
        public static GameLocation currentLocation;
        public static Options options = new();
        public static Texture2D mouseCursors;
        public static Texture2D staminaRect;
        public static Dictionary<string, StardewValley.GameData.Characters.CharacterData> characterData = new();
        public static List<NPC> characters = new();
        public static Dictionary<string, GameLocation> locations = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Typed as DialogueBox here, so only a dialogue box can be the open menu; the game's field
        /// takes any IClickableMenu.
        /// </summary>
        public static DialogueBox activeClickableMenu;
        public static bool eventOver;
        public static bool screenGlowHold;
        public static int year = 1;
        public static WorldDate Date = new(1, "spring", 1);
        public static Point mousePosition;
        public static SpriteBatch spriteBatch;
        public static RenderTarget2D screen;
        public bool takingMapScreenshot;

        public Game1()
        {
            game1 = this;
            graphics = new GraphicsDeviceManager(this)
            {
                PreferredBackBufferWidth = uiViewport.Width,
                PreferredBackBufferHeight = uiViewport.Height,
            };
        }

        /* Creates the GraphicsDevice without running MonoGame's own loop; the host drives ticks. */
        public void CreateDevice()
        {
            graphics.ApplyChanges();
            spriteBatch = new SpriteBatch(GraphicsDevice);
            screen = new RenderTarget2D(GraphicsDevice, uiViewport.Width, uiViewport.Height);
            staminaRect = new Texture2D(GraphicsDevice, 1, 1);
            staminaRect.SetData(new[] { Color.White });
        }

        public static Point getMousePosition() => mousePosition;
        public static int getOldMouseX() => mousePosition.X;
        public static int getOldMouseY() => mousePosition.Y;

        public static NPC getCharacterFromName(string name, bool mustBeVillager = true)
            => characters.FirstOrDefault(c => c.Name == name);

        /// <summary>
        /// An unknown name creates and stores a new empty location here, where the game returns
        /// null.
        /// </summary>
        public static GameLocation getLocationFromName(string name)
        {
            if (!locations.TryGetValue(name, out var location))
                locations[name] = location = new GameLocation(name);
            return location;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void drawDialogue(NPC speaker)
        {
            if (speaker.CurrentDialogue.Count == 0)
                return;
            activeClickableMenu = new DialogueBox(speaker.CurrentDialogue.Pop());
        }

        /* One game tick: 1/60 s of game time, the event, the open dialogue box, due delayed actions, UpdateTicked, then a frame. */
        public static void Tick()
        {
            var elapsed = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60);
            currentGameTime = new GameTime(currentGameTime.TotalGameTime + elapsed, elapsed);
            CurrentEvent?.Update(currentLocation, currentGameTime);
            activeClickableMenu?.update(currentGameTime);
            DelayedAction.RunDue();
            ModEvents.Shared.RaiseUpdateTicked();
            DrawFrame();
        }

        public static void DrawFrame()
        {
            var device = graphics.GraphicsDevice;
            device.SetRenderTarget(screen);
            device.Clear(Color.CornflowerBlue);
            ModEvents.Shared.RaiseRendering();
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
            currentLocation?.draw(spriteBatch);
            ModEvents.Shared.RaiseRenderingHud(spriteBatch);
            ModEvents.Shared.RaiseRenderedHud(spriteBatch);
            activeClickableMenu?.draw(spriteBatch);
            spriteBatch.End();
            device.SetRenderTarget(null);
        }

        /* Moves the player to a location and plays the first unseen event whose preconditions all pass. */
        public static void warpFarmer(string locationName, int tileX, int tileY)
        {
            currentLocation = getLocationFromName(locationName);
            player.currentLocation = currentLocation;
            player.TilePoint = new Point(tileX, tileY);
            player.locationsVisited.Add(currentLocation.Name);
            if (CurrentEvent == null)
                currentLocation.checkForEvents();
        }
    }

    /* Content from folders: asset name -> <name>.png (Texture2D) or <name>.json (Dictionary<string,string>); later folders win. */
    public class LocalizedContentManager
    {
        public static readonly List<string> Folders = new();
        private readonly Dictionary<string, object> loaded = new();

        public static string FindFile(string assetName, string extension)
        {
            string relative = assetName.Replace('\\', '/').TrimStart('/') + extension;
            for (int i = Folders.Count - 1; i >= 0; i--)
            {
                string path = Folders[i];
                foreach (string part in relative.Split('/', StringSplitOptions.RemoveEmptyEntries))
                {
                    path = Directory.Exists(path)
                        ? Directory.EnumerateFileSystemEntries(path).FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase))
                        : null;
                    if (path == null)
                        break;
                }
                if (path != null && File.Exists(path))
                    return path;
            }
            return null;
        }

        private static string Extension<T>() => typeof(T) == typeof(Texture2D) ? ".png" : ".json";

        public bool DoesAssetExist<T>(string assetName) => FindFile(assetName, Extension<T>()) != null;

        /// <summary>
        /// Reads loose .png and .json files instead of the game's compiled .xnb assets; an asset
        /// that is not found still throws ContentLoadException, as in the game.
        /// </summary>
        public T Load<T>(string assetName)
        {
            string key = assetName.Replace('\\', '/').ToLower() + Extension<T>();
            if (loaded.TryGetValue(key, out object value))
                return (T)value;
            string path = FindFile(assetName, Extension<T>())
                ?? throw new Microsoft.Xna.Framework.Content.ContentLoadException($"Asset not found: {assetName}");
            if (typeof(T) == typeof(Texture2D))
            {
                var texture = Texture2D.FromFile(Game1.graphics.GraphicsDevice, path, DefaultColorProcessors.PremultiplyAlpha);
                texture.Name = assetName.Replace('\\', '/'); // loaded once, under the asset's name with SMAPI's separator
                value = texture;
            }
            else
                value = System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(path));
            loaded[key] = value;
            return (T)value;
        }
    }
}

namespace xTile.Dimensions
{
    public struct Rectangle
    {
        public int X, Y, Width, Height;
        public Rectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
    }

    public struct Location
    {
        public int X, Y;
        public Location(int x, int y) { X = x; Y = y; }
    }
}
