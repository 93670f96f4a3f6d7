// Stand-in for Stardew Valley's characters: Character, NPC, Farmer and the small types they hold, filled from the save file.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;

namespace Netcode
{
    public class NetRef<T> where T : class
    {
        public T Value;
        public NetRef(T value = null) => Value = value;
    }

    public class NetInt
    {
        public int Value;
        public NetInt(int value = 0) => Value = value;
    }

    public class NetColor
    {
        public Color Value;
        public NetColor(Color value) => Value = value;
    }

    public class NetString
    {
        public string Value;
        public NetString(string value = null) => Value = value;
    }

    public class NetStringDictionary<T> : Dictionary<string, T>
    {
        public NetStringDictionary() : base(StringComparer.OrdinalIgnoreCase) { }
        public IEnumerable<KeyValuePair<string, T>> Pairs => this;
    }
}

namespace StardewValley.GameData.Characters
{
    public class CharacterData
    {
        public string Gender;
    }
}

namespace StardewValley
{
    public enum Gender { Male, Female, Undefined }

    public enum Season { Spring, Summer, Fall, Winter }

    public class WorldDate
    {
        public int Year;
        public Season Season;
        public int DayOfMonth;

        public WorldDate(int year, string season, int dayOfMonth)
        {
            Year = year;
            Season = Enum.Parse<Season>(season, ignoreCase: true);
            DayOfMonth = dayOfMonth;
        }
    }

    public class Item
    {
        public string ItemId;
        public string QualifiedItemId;
        public int Stack = 1;

        public Item(string id, int stack = 1)
        {
            QualifiedItemId = ItemRegistry.QualifyItemId(id);
            ItemId = QualifiedItemId[(QualifiedItemId.IndexOf(')') + 1)..];
            Stack = stack;
        }
    }

    public class Inventory : List<Item>
    {
        public bool ContainsId(string itemId, int minimum)
            => this.Where(i => i?.QualifiedItemId == ItemRegistry.QualifyItemId(itemId)).Sum(i => i.Stack) >= minimum;
    }

    public class Quest
    {
        public NetString id = new();
    }

    public class Friendship
    {
        public int Points;
        public bool Dating;
        public WorldDate WeddingDate;
        public WorldDate NextBirthingDate;
        public bool IsDating() => Dating;
    }

    public class AnimatedSprite
    {
        public Texture2D Texture;
        public int currentFrame;
        public int CurrentFrame { get => currentFrame; set => currentFrame = value; }
    }

    public class FarmerSprite : AnimatedSprite
    {
        public class AnimationFrame
        {
            public int frame;
            public int milliseconds;
            public bool flip;

            /// <summary>
            /// Only frame, milliseconds and flip are stored; secondaryArm, frameBehavior and
            /// behaviorAtEndOfFrame are dropped, so no frame behavior ever runs in this stub,
            /// unlike the game, where a frame's behavior callback is invoked while the animation
            /// plays.
            /// </summary>
            public AnimationFrame(int frame, int milliseconds, bool secondaryArm, bool flip, Action<Farmer> frameBehavior, bool behaviorAtEndOfFrame)
            {
                this.frame = frame;
                this.milliseconds = milliseconds;
                this.flip = flip;
            }
        }

        public AnimationFrame[] CurrentAnimation;
        public bool loop;
        public bool loopThisAnimation;
        public bool PauseForSingleAnimation;

        public void setCurrentAnimation(AnimationFrame[] animation)
        {
            CurrentAnimation = animation;
            currentFrame = animation[0].frame;
        }
    }

    public class Character
    {
        public AnimatedSprite Sprite { get; set; } = new();
        public GameLocation currentLocation;
        public Vector2 Position;
        public bool isMoving;

        public void Halt() => isMoving = false;
    }

    public class NPC : Character
    {
        public NetString name = new();
        public string Name { get => name.Value; set => name.Value = value; }
        public string LastAppearanceId { get; set; }
        public Gender Gender { get; set; }
        public bool flip;
        public Stack<Dialogue> CurrentDialogue { get; } = new();

        /* The NPC's dialogue entries, from the asset Characters/Dialogue/<name>. */
        public Dictionary<string, string> Dialogue
        {
            get
            {
                string asset = "Characters/Dialogue/" + Name;
                return Game1.content.DoesAssetExist<Dictionary<string, string>>(asset)
                    ? Game1.content.Load<Dictionary<string, string>>(asset)
                    : null;
            }
        }

        public static bool TryGetData(string name, out StardewValley.GameData.Characters.CharacterData data)
            => Game1.characterData.TryGetValue(name ?? "", out data);
    }

    public class Farmer : Character
    {
        public NetColor hairstyleColor = new(Color.Brown);
        public NetColor newEyeColor = new(Color.Blue);
        public NetInt skin = new();
        public NetRef<Item> shirtItem = new(), pantsItem = new(), boots = new(), hat = new(), leftRing = new(), rightRing = new();
        public HashSet<string> locationsVisited = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> mailReceived = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> eventsSeen = new();
        public NetStringDictionary<Friendship> friendshipData = new();
        public List<Quest> questLog = new();
        public NetInt farmingLevel = new(), miningLevel = new(), combatLevel = new(), fishingLevel = new(), foragingLevel = new();
        public string spouse;
        public int Money { get; set; }
        public int MaxItems = 12;
        public Inventory Items { get; } = new();
        public Point TilePoint { get; set; }
        public int FacingDirection;
        public FarmerSprite FarmerSprite => (FarmerSprite)Sprite;

        public Farmer() => Sprite = new FarmerSprite();

        public int? tryGetFriendshipLevelForNPC(string name)
            => friendshipData.TryGetValue(name, out var friendship) ? friendship.Points : null;

        public int freeSpotsInInventory() => MaxItems - Items.Count(i => i != null);
        public bool isMarriedOrRoommates() => spouse != null;
        public Friendship GetSpouseFriendship() => spouse != null && friendshipData.TryGetValue(spouse, out var f) ? f : null;
        /// <summary>
        /// Only mailReceived is checked here, so mail that is still in the mailbox or queued for
        /// tomorrow counts as absent, unlike the game, which also counts those.
        /// </summary>
        public bool hasOrWillReceiveMail(string id) => mailReceived.Contains(id);
        public void faceDirection(int direction) => FacingDirection = direction;
    }
}
