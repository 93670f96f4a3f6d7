// Stand-in for Stardew Valley's world: locations with tile actions, doors, objects and temporary sprites; items
// from Data/Objects; furniture; delayed actions; world flags. Plain working behaviour only.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.Delegates;
using StardewValley.ItemTypeDefinitions;

namespace StardewValley
{
    public class GameLocation
    {
        private static readonly Dictionary<string, TileActionDelegate> tileActions = new(StringComparer.OrdinalIgnoreCase);

        public static void RegisterTileAction(string name, TileActionDelegate action) => tileActions[name] = action;
        public static bool HasTileAction(string name) => tileActions.ContainsKey(name);

        public string Name { get; }
        public List<TemporaryAnimatedSprite> TemporarySprites { get; } = new();
        public List<Dictionary<Point, string>> doors = new() { new() };
        public HashSet<Point> openDoors = new();
        public Dictionary<Point, Object> objects = new();

        public GameLocation(string name) => Name = name;

        /// <summary>
        /// Unlike the game, which handles many built-in actions itself, this stub runs only actions
        /// added through RegisterTileAction and logs the rest.
        /// </summary>
        public bool performAction(string action, Farmer who, Point tile)
        {
            string[] args = ArgUtility.SplitBySpaceQuoteAware(action);
            if (args.Length > 0 && tileActions.TryGetValue(args[0], out var handler))
                return handler(this, args, who, tile);
            Console.WriteLine($"[game] Unknown tile action '{action}'.");
            return false;
        }

        /// <summary>
        /// Unlike the game, which plays a sound and changes the map's door tiles, this stub only
        /// records the tile and ignores playSound.
        /// </summary>
        public void openDoor(xTile.Dimensions.Location tileLocation, bool playSound)
        {
            openDoors.Add(new Point(tileLocation.X, tileLocation.Y));
            Console.WriteLine($"[game] Door at {tileLocation.X},{tileLocation.Y} opened in {Name}.");
        }

        /// <summary>
        /// Empty here, where the game updates its door state.
        /// </summary>
        public void updateDoors() { }

        public bool isObjectAtTile(int tileX, int tileY) => objects.ContainsKey(new Point(tileX, tileY));
        public Object getObjectAtTile(int x, int y) => objects.GetValueOrDefault(new Point(x, y));

        /* Plays the first event of Data/Events/<Name> not yet seen whose preconditions all pass (keys `id/precondition/...`). */
        public void checkForEvents()
        {
            string asset = "Data/Events/" + Name;
            if (!Game1.content.DoesAssetExist<Dictionary<string, string>>(asset))
                return;
            foreach (var (key, script) in Game1.content.Load<Dictionary<string, string>>(asset))
            {
                string[] parts = key.Split('/');
                if (parts.Length < 2 || Game1.player.eventsSeen.Contains(parts[0]))
                    continue;
                if (parts[1..].All(p => Event.CheckPrecondition(this, parts[0], p)))
                {
                    Console.WriteLine($"[game] Playing event '{parts[0]}' in {Name}.");
                    Game1.CurrentEvent = new Event(script, parts[0]);
                    return;
                }
            }
        }

        public void draw(SpriteBatch b)
        {
            foreach (var sprite in TemporarySprites)
                sprite.draw(b);
            // The event's actors here: frame CurrentFrame of 16x32 cells in their sprite, at Position, flipped if flip.
            foreach (var npc in Game1.CurrentEvent?.actors ?? new())
            {
                if (npc.currentLocation != this || npc.Sprite.Texture is not { } texture)
                    continue;
                int perRow = Math.Max(1, texture.Width / 16), frame = npc.Sprite.CurrentFrame;
                var at = npc.Position - new Vector2(Game1.viewport.X, Game1.viewport.Y);
                b.Draw(texture, at, new Rectangle(frame % perRow * 16, frame / perRow * 32, 16, 32), Color.White, 0f, Vector2.Zero, 4f, npc.flip ? SpriteEffects.FlipHorizontally : SpriteEffects.None, 0f);
            }
        }
    }

    public class Tool : Item
    {
        public Tool(string id) : base(id) { }
    }

    public class Object : Item
    {
        public bool isTemporarilyInvisible;
        public bool passable;
        public GameLocation Location { get; set; }

        public Object(string id) : base(id) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool checkForAction(Farmer who, bool justCheckingForActivity = false)
        {
            Console.WriteLine($"[game] {QualifiedItemId}: nothing happens.");
            return false;
        }

        /// <summary>
        /// Unlike the game, where a tool hit can damage or remove the object, this stub only logs
        /// and returns false.
        /// </summary>
        public bool performToolAction(Tool t)
        {
            Console.WriteLine($"[game] {QualifiedItemId} was hit.");
            return false;
        }

        public bool isPassable() => passable;
    }

    public class TemporaryAnimatedSprite
    {
        public string textureName;
        public Rectangle sourceRect;
        public Vector2 Position;
        public Color color;
        public float scale;
        private readonly Texture2D texture;

        /// <summary>
        /// Unlike the game, this stub ignores the animation, flicker, flip, depth, fade, scale
        /// change and rotation arguments, never expires the sprite, and draws one fixed frame.
        /// </summary>
        public TemporaryAnimatedSprite(string textureName, Rectangle sourceRect, float animationInterval, int animationLength, int numberOfLoops, Vector2 position, bool flicker, bool flipped, float layerDepth, float alphaFade, Color color, float scale, float scaleChange, float rotation, float rotationChange)
        {
            this.textureName = textureName;
            this.sourceRect = sourceRect;
            Position = position;
            this.color = color;
            this.scale = scale;
            if (Game1.content.DoesAssetExist<Texture2D>(textureName))
                texture = Game1.content.Load<Texture2D>(textureName);
        }

        public void draw(SpriteBatch b)
        {
            if (texture == null)
                return;
            var at = new Vector2(Position.X - Game1.viewport.X, Position.Y - Game1.viewport.Y);
            b.Draw(texture, at, sourceRect, color, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
        }
    }

    public static class DelayedAction
    {
        private static readonly List<(double due, Action action)> pending = new();

        /// <summary>
        /// Unlike the game, which runs these from its own update loop, this stub runs them only
        /// when RunDue is called.
        /// </summary>
        public static void functionAfterDelay(Action func, int delay)
            => pending.Add((Game1.currentGameTime.TotalGameTime.TotalMilliseconds + delay, func));

        public static void RunDue()
        {
            double now = Game1.currentGameTime.TotalGameTime.TotalMilliseconds;
            var due = pending.Where(p => p.due <= now).ToList();
            pending.RemoveAll(due.Contains);
            foreach (var (_, action) in due)
                action();
        }
    }

    public static class DataLoader
    {
        public static Dictionary<string, string> AnimationDescriptions(LocalizedContentManager content)
            => content.Load<Dictionary<string, string>>("Data/animationDescriptions");
    }

    /* Items of type (O) from Data/Objects: `"id": "Name/SpriteIndex"`, drawn from Maps/springobjects. */
    public static class ItemRegistry
    {
        public static bool IsQualifiedItemId(string itemId) => itemId != null && itemId.StartsWith('(') && itemId.Contains(')');

        public static string QualifyItemId(string itemId) => IsQualifiedItemId(itemId) ? itemId : "(O)" + itemId;

        public static bool Exists(string itemId) => GetData(itemId) != null;

        /// <summary>
        /// Unlike the game, which also resolves other item types such as (BC) and (F), this stub
        /// knows only (O) items and returns null for all others.
        /// </summary>
        public static ParsedItemData GetData(string itemId)
        {
            string qualified = QualifyItemId(itemId);
            if (!qualified.StartsWith("(O)") || !Game1.content.DoesAssetExist<Dictionary<string, string>>("Data/Objects"))
                return null;
            string id = qualified[3..];
            if (!Game1.content.Load<Dictionary<string, string>>("Data/Objects").TryGetValue(id, out string data))
                return null;
            string[] fields = data.Split('/');
            return new ParsedItemData
            {
                ItemId = id,
                QualifiedItemId = qualified,
                DisplayName = fields[0],
                SpriteIndex = int.TryParse(ArgUtility.Get(fields, 1), out int index) ? index : 0,
                TextureName = "Maps/springobjects",
            };
        }
    }
}

namespace StardewValley.ItemTypeDefinitions
{
    public class ParsedItemData
    {
        public string ItemId, QualifiedItemId, DisplayName, TextureName;
        public int SpriteIndex;

        public Texture2D GetTexture() => Game1.content.Load<Texture2D>(TextureName);

        public Rectangle GetSourceRect()
        {
            int perRow = Math.Max(1, GetTexture().Width / 16);
            return new Rectangle(SpriteIndex % perRow * 16, SpriteIndex / perRow * 16, 16, 16);
        }
    }
}

namespace StardewValley.Objects
{
    public class Furniture : StardewValley.Object
    {
        public Furniture(string id) : base(id) { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool checkForAction(Farmer who, bool justCheckingForActivity = false)
        {
            Console.WriteLine($"[game] {QualifiedItemId}: nothing happens.");
            return false;
        }
    }
}

namespace StardewValley.Network
{
    public class NetWorldState
    {
        public static HashSet<string> worldStateIDs = new(StringComparer.OrdinalIgnoreCase);
        public static bool checkAnywhereForWorldStateID(string id) => worldStateIDs.Contains(id);
    }
}

namespace StardewValley.Minigames { public class TargetGame { } }

/* Placeholders: the mod imports these namespaces but names no type in them. */
namespace StardewValley.Buffs { public class Buff { } }
namespace StardewValley.Characters { public class Child { } }
namespace StardewValley.Extensions { public static class StringExtensions { } }
namespace StardewValley.GameData.HomeRenovations { public class HomeRenovation { } }
namespace StardewValley.GameData.Movies { public class MovieData { } }
namespace StardewValley.Locations { public class FarmHouse { } }
namespace StardewValley.Pathfinding { public class PathFindController { } }
namespace StardewValley.TerrainFeatures { public class Tree { } }
