/*
 * Registers custom game state queries for NPC sprite, appearance, location and existence, active
 * quests, worn clothing, spouse state and year parity. Each handler reads its arguments from
 * query, where query[0] is the query name itself. Handlers check Game1.player or look the NPC up
 * by name on every evaluation, and none keeps state between calls.
 */
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Delegates;
using StardewValley.Pathfinding;

namespace StardewCGEvents
{
    public static class GSQ
    {
        public static void Init(IModHelper helper)
        {
            GameStateQuery.Register("CHARACTER_HAS_SPRITE", CHARACTER_HAS_SPRITE);
            GameStateQuery.Register("CHARACTER_HAS_APPEARANCE", CHARACTER_HAS_APPEARANCE);

            GameStateQuery.Register("IS_WEDDING_ANNIVERSARY", IS_WEDDING_ANNIVERSARY);

            GameStateQuery.Register("SPOUSE_IS_PREGNANT", SPOUSE_IS_PREGNANT);
            GameStateQuery.Register("CHARACTER_EXISTS", CHARACTER_EXISTS);

            GameStateQuery.Register("QUEST_ACTIVE", QUEST_ACTIVE);

            GameStateQuery.Register("CHARACTER_IS_IN_LOCATION", CHARACTER_IS_IN_LOCATION);


            GameStateQuery.Register("PLAYER_WEARING_SHIRT", PLAYER_WEARING_SHIRT);
            GameStateQuery.Register("PLAYER_WEARING_PANTS", PLAYER_WEARING_PANTS);
            GameStateQuery.Register("PLAYER_WEARING_HAT", PLAYER_WEARING_HAT);
            GameStateQuery.Register("PLAYER_WEARING_BOOTS", PLAYER_WEARING_BOOTS);
            GameStateQuery.Register("PLAYER_WEARING_RING", PLAYER_WEARING_RING);

            GameStateQuery.Register("IS_EVEN_YEAR", IS_EVEN_YEAR);
            GameStateQuery.Register("IS_ODD_YEAR", IS_ODD_YEAR);
        }

        /// <summary>
        /// Logs Sam's appearance id and texture name at trace level once the world is ready.
        /// </summary>
        private static void GameLoop_UpdateTicked(object? sender, UpdateTickedEventArgs e)
        {
            if (!Context.IsWorldReady)
                return;

            NPC sam = Game1.getCharacterFromName("Sam");
            if (sam.LastAppearanceId is not null)
                ModEntry.monitor.Log("SAM LAST APPEARANCE ID: " + sam.LastAppearanceId, LogLevel.Trace);
            if (sam?.Sprite?.Texture is not null)
                ModEntry.monitor.Log("SAM TEXTURE NAME: " + sam?.Sprite?.Texture.Name, LogLevel.Trace);
        }

        /// <summary>
        /// Matches the NPC's current texture name, ignoring case, in three forms. For a texture
        /// named "Characters/Abigail_Beach", the targets "characters/abigail_beach",
        /// "abigail_beach" and "beach" all match. The shorter forms use only the segment after the
        /// first slash, and the last form drops everything up to and including that segment's first
        /// underscore.
        /// </summary>
        private static bool CHARACTER_HAS_SPRITE(string[] query, GameStateQueryContext context)
        {
            string characterName = ArgUtility.Get(query, 1, "", false);
            string targetTexturePath = ArgUtility.Get(query, 2, "", false).ToLower();

            NPC character = Game1.getCharacterFromName(characterName);

            if (character is null || character.Sprite is null || character.Sprite.Texture is null)
            {
                return false;
            }

            string firstTexturePath = character.Sprite.Texture.Name.ToLower();

            if (targetTexturePath == firstTexturePath)
                return true;

            if (firstTexturePath.Contains('/'))
            {
                string secondTexturePath = firstTexturePath.Split('/')[1];
                if (targetTexturePath == secondTexturePath)
                    return true;
                if (firstTexturePath.Contains('_'))
                {
                    int indexOf = secondTexturePath.IndexOf('_');
                    string thirdTexturePath = secondTexturePath[(indexOf + 1)..];
                    if (targetTexturePath == thirdTexturePath)
                        return true;
                }
            }



            return false;
        }
        /// <summary>
        /// Compares against LastAppearanceId, ignoring case. An NPC with no recorded appearance id
        /// never matches.
        /// </summary>
        private static bool CHARACTER_HAS_APPEARANCE(string[] query, GameStateQueryContext context)
        {
            string characterName = ArgUtility.Get(query, 1, "", false);
            string targetAppearance = ArgUtility.Get(query, 2, "", false);

            NPC character = Game1.getCharacterFromName(characterName);

            if (character is null)
                return false;

            if (character.LastAppearanceId is not null)
                return character.LastAppearanceId.ToLower() == targetAppearance.ToLower();

            return false;
        }
        /// <summary>
        /// Year 1 is odd, so IS_EVEN_YEAR first holds in year 2.
        /// </summary>
        private static bool IS_EVEN_YEAR(string[] query, GameStateQueryContext context) => Game1.year % 2 == 0;
        private static bool IS_ODD_YEAR(string[] query, GameStateQueryContext context) => Game1.year % 2 == 1;

        /// <summary>
        /// Every argument after the name is a location, and the query passes if the NPC's current
        /// location name equals any of them, ignoring case. With no locations given, it logs a
        /// warning and returns false.
        /// </summary>
        private static bool CHARACTER_IS_IN_LOCATION(string[] query, GameStateQueryContext context)
        {
            string characterName = ArgUtility.Get(query, 1, "", true);

            List<string> locations = new List<string>();
            for (int i = 2; i < query.Length; i++)
            {
                string location = query[i];
                locations.Add(location);
            }

            if (locations.Count == 0)
            {
                ModEntry.monitor.Log("GameStateQuery CHARACTER_IS_IN_LOCATION didn't get a location to check for. Returning false.", LogLevel.Warn);
                return false;
            }

            NPC? character = Game1.getCharacterFromName(characterName, true);
            if (character is not null)
            {
                foreach (string location in locations)
                {
                    if (character.currentLocation.Name.ToLower() == location.ToLower())
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An empty or missing id asks whether any ring is worn. Otherwise the id is compared with
        /// ItemId on either hand, exactly and case-sensitively.
        /// </summary>
        private static bool PLAYER_WEARING_RING(string[] query, GameStateQueryContext context)
        {
            string target = ArgUtility.Get(query, 1, "", true);

            if (target == "")
            {
                if (Game1.player.leftRing.Value is not null || Game1.player.rightRing.Value is not null)
                    return true;
                else return false;
            }
            else if (Game1.player.leftRing.Value?.ItemId == target)
            {
                return true;
            }
            else if (Game1.player.rightRing.Value?.ItemId == target)
            {
                return true;
            }
            else return false;
        }
        /// <summary>
        /// Follows the ring query's pattern for the single boots slot; the pants, hat and shirt
        /// queries below work the same way.
        /// </summary>
        private static bool PLAYER_WEARING_BOOTS(string[] query, GameStateQueryContext context)
        {
            string target = ArgUtility.Get(query, 1, "", true);

            if (target == "")
            {
                if (Game1.player.boots.Value is not null)
                    return true;
                else return false;
            }
            else if (Game1.player.boots.Value?.ItemId == target)
            {
                return true;
            }
            else return false;
        }
        private static bool PLAYER_WEARING_PANTS(string[] query, GameStateQueryContext context)
        {
            string target = ArgUtility.Get(query, 1, "", true);

            if (target == "")
            {
                if (Game1.player.pantsItem.Value is not null)
                    return true;
                else return false;
            }
            else if (Game1.player.pantsItem.Value?.ItemId == target)
            {
                return true;
            }
            else return false;
        }
        private static bool PLAYER_WEARING_HAT(string[] query, GameStateQueryContext context)
        {
            string target = ArgUtility.Get(query, 1, "", true);

            if (target == "")
            {
                if (Game1.player.hat.Value is not null)
                    return true;
                else return false;
            }
            else if (Game1.player.hat.Value?.ItemId == target)
            {
                return true;
            }
            else return false;
        }
        private static bool PLAYER_WEARING_SHIRT(string[] query, GameStateQueryContext context)
        {
            string target = ArgUtility.Get(query, 1, "", true);

            if (target == "")
            {
                if (Game1.player.shirtItem.Value is not null)
                    return true;
                else return false;
            }
            else if (Game1.player.shirtItem.Value?.ItemId == target)
            {
                return true;
            }
            else return false;
        }
        /// <summary>
        /// Looks for an exact match on the id of each quest in the player's quest log.
        /// </summary>
        private static bool QUEST_ACTIVE(string[] query, GameStateQueryContext context)
        {
            string questID = ArgUtility.Get(query, 1, "", true);

            foreach (var quest in Game1.player.questLog)
                if (quest.id.Value == questID)
                    return true;

            return false;
        }
        private static bool CHARACTER_EXISTS(string[] query, GameStateQueryContext context)
        {
            return Game1.getCharacterFromName(ArgUtility.Get(query, 1, "", true)) is not null;
        }
        /// <summary>
        /// Requires the same season and day with a strictly earlier wedding year, so the wedding
        /// day itself doesn't count. A couple married on spring 12 of year 1 matches on spring 12
        /// of year 2 and every year after.
        /// </summary>
        private static bool IS_WEDDING_ANNIVERSARY(string[] query, GameStateQueryContext context)
        {
            if (!Game1.player.isMarriedOrRoommates())
                return false;

            WorldDate weddingDate = Game1.player.GetSpouseFriendship().WeddingDate;
            if (weddingDate.Season == Game1.Date.Season && weddingDate.DayOfMonth == Game1.Date.DayOfMonth && weddingDate.Year < Game1.Date.Year)
                return true;

            return false;
        }
        /// <summary>
        /// True while the spouse friendship has a NextBirthingDate set. The null-conditional makes
        /// it false when there is no spouse friendship.
        /// </summary>
        private static bool SPOUSE_IS_PREGNANT(string[] query, GameStateQueryContext context)
        {
            if (Game1.player.GetSpouseFriendship()?.NextBirthingDate != null) return true;
            return false;
        }
    }
}
