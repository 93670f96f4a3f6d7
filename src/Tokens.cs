/*
 * Declares project-wide aliases for the dictionaries that map names to puppets and names to string
 * lists. It also registers custom game text tokens that expand from player state, mod variables
 * and mod arrays. Each handler receives the token's words in query, with the name at index 0 and
 * its arguments after it, and writes the text to substitute into replacement. Every branch returns
 * true, so problems come out as text such as "null", "0" or an error message rather than a failed
 * parse. Several names share one handler.
 */
global using PuppetLayer = System.Collections.Generic.Dictionary<string, StardewCGEvents.Puppet>;
global using EventLayer = System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>;

using System.Linq.Expressions;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.TokenizableStrings;
using System;
using StardewValley.GameData.Characters;
using StardewValley.Locations;
using Microsoft.Xna.Framework.Graphics;
using xTile;
using StardewModdingAPI.Events;
using StardewValley.Menus;
using StardewValley.Objects;
using System.Collections.Generic;
using StardewValley.GameData.HomeRenovations;
using StardewValley.GameData;
using StardewValley.Extensions;
using StardewValley.GameData.Movies;

namespace StardewCGEvents
{
    static class Tokens
    {
        /// <summary>
        /// helper is not read; the tokens are only recognised after this registration runs.
        /// </summary>
        public static void Init(IModHelper helper)
        {
            RegisterTokens();
        }

        private static void RegisterTokens()
        {
            // Names registered together here share one handler; Token_Spouse is the only handler
            // that checks query[0] to tell them apart.
            TokenParser.RegisterParser("Skill", Skill);
            TokenParser.RegisterParser("Level", Skill);
            TokenParser.RegisterParser("itemsInInventory", ItemsInInventory);
            TokenParser.RegisterParser("itemCount", ItemsInInventory);
            TokenParser.RegisterParser("var", Var);
            TokenParser.RegisterParser("array", Token_ArrayRandom);
            TokenParser.RegisterParser("FreeItemSlots", FreeItemSlots); //How many item slots in the player inv are free
            TokenParser.RegisterParser("Hearts", Token_Hearts);
            TokenParser.RegisterParser("Friendship", Token_Friendship);
            TokenParser.RegisterParser("Spouse", Token_Spouse);
            TokenParser.RegisterParser("Partner", Token_Spouse);
            TokenParser.RegisterParser("SpouseOrPartner", Token_Spouse);
            TokenParser.RegisterParser("Money", Token_Money);
            TokenParser.RegisterParser("Print", Print);
            TokenParser.RegisterParser("RandomText", RandomText);
        }

        /// <summary>
        /// Rejoins the arguments with spaces, then splits on semicolons. For example, [RandomText
        /// Hello there;Hi] yields the options "Hello there" and "Hi". The pick uses Random.Shared,
        /// not the supplied random.
        /// </summary>
        private static bool RandomText(string[] query, out string replacement, Random random, Farmer player)
        {
            string textOptions = string.Join(" ", query[1..]);
            string[] list = textOptions.Split(';');
            string chosen = list[Random.Shared.Next(list.Length)];
            replacement = chosen.Trim();
            return true;
        }

        /// <summary>
        /// Logs the arguments, or a fixed message when there are none, and expands to empty text.
        /// </summary>
        private static bool Print(string[] query, out string replacement, Random random, Farmer player)
        {
            string print = "Print token parsed.";
            if(query.Length > 1)
            {
                print = string.Join(' ', query[1..]);
            }
            ModEntry.monitor.Log(print);

            replacement = "";
            return true;
        }

        private static bool Token_Money(string[] query, out string replacement, Random random, Farmer player)
        {
            replacement = player.Money.ToString();
            return true;
        }

        private static bool Token_Spouse(string[] query, out string replacement, Random random, Farmer player)
        {
            // Lowercased, so any casing of Spouse or Partner matches; SpouseOrPartner falls
            // through to the spouse-then-partner check.
            string token = query[0].ToLower();
            if(token == "spouse")
            {
                replacement = GetSpouse(player);
                return true;
            }
            if (token == "partner")
            {
                replacement = GetPartner(player);
                return true;
            }

            // The literal text "null" marks no spouse, and it is also what reaches the output when
            // neither a spouse nor a dating partner exists.
            if (GetSpouse(player) != "null")
            {
                replacement = GetSpouse(player);
                return true;
            }
            else
            {
                replacement = GetPartner(player);
                return true;
            }
        }

        /// <summary>
        /// Returns the first dating entry in dictionary iteration order, so with several dating
        /// NPCs the result depends on that order.
        /// </summary>
        private static string GetPartner(Farmer player)
        {
            foreach (var item in player.friendshipData.Pairs)
            {
                var f = item.Value;
                if (f.IsDating())
                {
                    return item.Key;
                }
            }
            return "null";
        }

        private static string GetSpouse(Farmer player)
        {
            if (player.spouse != null)
            {
                return player.spouse;
            }
            else
            {
                return "null";
            }

        }


        /// <summary>
        /// Picks a uniformly random entry from a named list in Commands.arrays.
        /// </summary>
        private static bool Token_ArrayRandom(string[] query, out string replacement, Random random, Farmer player)
        {
            string arrayName = ArgUtility.Get(query, 1);
            if (Commands.arrays.ContainsKey(arrayName))
            {
                replacement = Commands.arrays[arrayName][Random.Shared.Next(Commands.arrays[arrayName].Count)];
                return true;
            }
            // An unknown name logs an error and puts placeholder text into the output.
            ModEntry.monitor.Log($"Invalid array key in Token: [array]", LogLevel.Error);
            replacement = "BAD ARRAY NAME";
            return true;
        }

        /// <summary>
        /// Expands to raw friendship points, or "0" when the player has no friendship data for that
        /// NPC.
        /// </summary>
        private static bool Token_Friendship(string[] query, out string replacement, Random random, Farmer player)
        {
            string target = ArgUtility.Get(query, 1, "");
            int? f = player.tryGetFriendshipLevelForNPC(target);
            if (f != null)
            {
                replacement = f.ToString();
                return true;
            }
            replacement = "0";
            return true;
        }

        private static bool Token_Hearts(string[] query, out string replacement, Random random, Farmer player)
        {
            string target = ArgUtility.Get(query, 1, "");
            int? f = player.tryGetFriendshipLevelForNPC(target);
            if (f != null)
            {
                // 250 points per heart, truncated: 1249 points gives 4 and 1250 gives 5.
                int value = (int)(f / 250);
                replacement = value.ToString();
                return true;
            }
            replacement = "0";
            return true;
        }


        private static bool FreeItemSlots(string[] query, out string replacement, Random random, Farmer player)
        {
            int freespots = player.freeSpotsInInventory();


            replacement = freespots.ToString();
            return true;
        }

        public static bool ItemsInInventory(string[] query, out string replacement, Random random, Farmer player)
        {
            int count = 0;
            string itemID = ArgUtility.Get(query, 1, "");
            // An unqualified ID is assumed to be an object, so "388" is searched as "(O)388".
            if (!ItemRegistry.IsQualifiedItemId(itemID))
            {
                itemID = "(O)" + itemID;
            }
            foreach (var item in player.Items)
            {
                // Empty slots are skipped, and stacks of every matching slot are summed.
                if (item != null)
                    if (item.QualifiedItemId == itemID)
                        count += item.Stack;
            }

            replacement = count.ToString();
            return true;
        }

        public static bool Skill(string[] query, out string replacement, Random random, Farmer player)
        {
            // With no argument, expands to the sum of the five skill levels.
            if (query.Length == 1)
            {
                replacement = (player.farmingLevel.Value + player.miningLevel.Value + player.combatLevel.Value + player.fishingLevel.Value + player.foragingLevel.Value).ToString();
                return true;
            }
            else
            {
                string skill = query[1].ToLower();
                if (skill.Contains("farm"))
                {
                    replacement = player.farmingLevel.Value.ToString();
                    return true;
                }
                // Checks run in order and the first substring match wins. "mining" does not
                // contain "mine", so it needs its own check.
                if (skill.Contains("mine") || skill.Contains("mining"))
                {
                    replacement = player.miningLevel.Value.ToString();
                    return true;
                }
                if (skill.Contains("fish"))
                {
                    replacement = player.fishingLevel.Value.ToString();
                    return true;
                }
                if (skill.Contains("forag"))
                {
                    replacement = player.foragingLevel.Value.ToString();
                    return true;
                }
                if (skill.Contains("combat") || skill.Contains("fight") || skill.Contains("attack"))
                {
                    replacement = player.combatLevel.Value.ToString();
                    return true;
                }

                // An unrecognised skill expands to this message instead of a number.
                replacement = $"Unknown skill: {skill}";
                return true;
            }
        }
        internal static bool Var(string[] query, out string replacement, Random random, Farmer player)
        {

            string id = ArgUtility.Get(query, 1, "");
            // Delegates to Commands.GetVariableValue; an absent argument is passed as an empty id.
            replacement = Commands.GetVariableValue(id);
            return true;
        }
    }
}
