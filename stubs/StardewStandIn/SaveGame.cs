// Stand-in for Stardew Valley's save loading: reads a plain JSON save (format in README.md) into Game1.player,
// the NPCs, the date, the world flags and the locations.
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.GameData.Characters;
using StardewValley.Network;

namespace StardewValley
{
    /// <summary>
    /// Reads a JSON save instead of the game's XML save and fills the game statics directly. It
    /// sets the player, friendships (wedding and birthing dates only for the spouse's entry),
    /// inventory, clothing, quests, mail and world flags, then rebuilds Game1.locations and the NPC
    /// list from scratch, clears any event and menu, and places the player last. Locations named by
    /// NPCs or the player but absent from Locations are created empty by getLocationFromName.
    /// </summary>
    public class SaveGame
    {
        public class NpcData { public string Name, Location, Sprite, Appearance, Gender = "Female"; public int[] Tile; }
        public class FriendshipData { public int Points; public bool Dating; }
        public class DateData { public int Year = 1; public string Season = "spring"; public int Day = 1; }
        public class ItemData { public string Id; public int Stack = 1; }
        public class ObjectData { public string Id; public int X, Y; public bool Passable; }
        public class LocationData { public List<ObjectData> Objects = new(); public List<int[]> Doors = new(); }

        public int Money;
        public Dictionary<string, int> Skills = new();
        public List<ItemData> Inventory = new();
        public int MaxItems = 12;
        public Dictionary<string, FriendshipData> Friendship = new();
        public string Spouse;
        public DateData WeddingDate, NextBirthingDate;
        public string Shirt, Pants, Boots, Hat, LeftRing, RightRing;
        public int[] HairColor = { 120, 60, 20 }, EyeColor = { 40, 80, 200 };
        public int Skin;
        public List<string> LocationsVisited = new(), Quests = new(), MailFlags = new(), WorldFlags = new();
        public int Year = 1;
        public string Season = "spring";
        public int Day = 1;
        public string Location = "Town";
        public int[] Tile = { 10, 10 };
        public List<NpcData> Npcs = new();
        public Dictionary<string, LocationData> Locations = new();

        private static Item MakeItem(string id) => id == null ? null : new Item(id);
        private static WorldDate MakeDate(DateData d) => d == null ? null : new WorldDate(d.Year, d.Season, d.Day);

        public static void Load(string path)
        {
            var save = JsonSerializer.Deserialize<SaveGame>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true });
            var player = Game1.player = new Farmer();
            player.Money = save.Money;
            player.farmingLevel.Value = save.Skills.GetValueOrDefault("farming");
            player.miningLevel.Value = save.Skills.GetValueOrDefault("mining");
            player.combatLevel.Value = save.Skills.GetValueOrDefault("combat");
            player.fishingLevel.Value = save.Skills.GetValueOrDefault("fishing");
            player.foragingLevel.Value = save.Skills.GetValueOrDefault("foraging");
            player.Items.AddRange(save.Inventory.Select(i => new Item(i.Id, i.Stack)));
            player.MaxItems = save.MaxItems;
            player.spouse = save.Spouse;
            foreach (var (name, f) in save.Friendship)
                player.friendshipData[name] = new Friendship { Points = f.Points, Dating = f.Dating };
            if (save.Spouse != null && player.friendshipData.TryGetValue(save.Spouse, out var spouse))
            {
                spouse.WeddingDate = MakeDate(save.WeddingDate);
                spouse.NextBirthingDate = MakeDate(save.NextBirthingDate);
            }
            player.shirtItem.Value = MakeItem(save.Shirt);
            player.pantsItem.Value = MakeItem(save.Pants);
            player.boots.Value = MakeItem(save.Boots);
            player.hat.Value = MakeItem(save.Hat);
            player.leftRing.Value = MakeItem(save.LeftRing);
            player.rightRing.Value = MakeItem(save.RightRing);
            player.hairstyleColor.Value = new Color(save.HairColor[0], save.HairColor[1], save.HairColor[2]);
            player.newEyeColor.Value = new Color(save.EyeColor[0], save.EyeColor[1], save.EyeColor[2]);
            player.skin.Value = save.Skin;
            player.locationsVisited.UnionWith(save.LocationsVisited);
            player.questLog.AddRange(save.Quests.Select(q => new Quest { id = new Netcode.NetString(q) }));
            player.mailReceived.UnionWith(save.MailFlags);
            NetWorldState.worldStateIDs.Clear();
            NetWorldState.worldStateIDs.UnionWith(save.WorldFlags);
            Game1.year = save.Year;
            Game1.Date = new WorldDate(save.Year, save.Season, save.Day);

            Game1.locations.Clear();
            foreach (var (name, data) in save.Locations)
            {
                var location = Game1.getLocationFromName(name);
                foreach (var o in data.Objects)
                    location.objects[new Point(o.X, o.Y)] = new Object(o.Id) { Location = location, passable = o.Passable };
                foreach (var door in data.Doors)
                    location.doors[0][new Point(door[0], door[1])] = "door";
            }
            Game1.characters.Clear();
            Game1.characterData.Clear();
            foreach (var n in save.Npcs)
            {
                var npc = new NPC { Name = n.Name, LastAppearanceId = n.Appearance, Gender = Enum.Parse<Gender>(n.Gender, true) };
                npc.currentLocation = n.Location == null ? null : Game1.getLocationFromName(n.Location);
                // Tiles become pixel positions at 64 pixels per tile, the game's tile size.
                npc.Position = n.Tile == null ? Vector2.Zero : new Vector2(n.Tile[0], n.Tile[1]) * 64f;
                if (n.Sprite != null && Game1.content.DoesAssetExist<Texture2D>(n.Sprite))
                    npc.Sprite.Texture = Game1.content.Load<Texture2D>(n.Sprite);
                Game1.characters.Add(npc);
                Game1.characterData[n.Name] = new CharacterData { Gender = n.Gender };
            }
            Game1.CurrentEvent = null;
            Game1.activeClickableMenu = null;
            Game1.currentLocation = Game1.getLocationFromName(save.Location);
            player.currentLocation = Game1.currentLocation;
            player.TilePoint = new Point(save.Tile[0], save.Tile[1]);
            player.locationsVisited.Add(save.Location);
        }
    }
}
