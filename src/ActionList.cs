/*
 * Gathers named lists of trigger actions from assets supplied by each installed mod, then runs a
 * list by name from a trigger action or a tile action. Init subscribes to SaveLoaded, which calls
 * LoadAll to fill the shared actionLists dictionary; DoActionList later reads that dictionary and
 * runs each entry through TriggerActionManager. TileAction_Action instead runs a single action
 * rebuilt from the tile's arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Locations;
using StardewModdingAPI.Events;
using StardewValley.Menus;
using static StardewValley.Minigames.TargetGame;
using StardewValley.Buffs;
using StardewValley.GameData;
using StardewValley.Extensions;
using StardewValley.Triggers;
using StardewValley.BellsAndWhistles;
using System.Runtime.CompilerServices;
using StardewValley.Delegates;
using StardewValley.Objects;

namespace StardewCGEvents
{
    internal static class ActionList
    {

        /// <summary>
        /// Maps a list name, with {{ModId}} already substituted, to its actions in run order.
        /// </summary>
        static Dictionary<string, List<string>> actionLists = new();

        static bool loaded = false;

        public static void Init(IModHelper helper)
        {
            helper.Events.GameLoop.SaveLoaded += GameLoop_SaveLoaded;
        }
        private static void GameLoop_SaveLoaded(object sender, SaveLoadedEventArgs e)
        {
            LoadAll();
        }
        public static void LoadAll()
        {
            // The flag is set before loading and is not cleared in this class, so later save loads
            // keep the lists from the first load.
            if (loaded) return;
            loaded = true;
            foreach(var mod in ModEntry.helper.ModRegistry.GetAll())
            {
                var modid = mod.Manifest.UniqueID;
                var key = modid + "_CGEvents_ActionLists";
                // Prefers the plural asset name and falls back to the singular one; a mod with
                // neither is skipped.
                if (!Game1.temporaryContent.DoesAssetExist<Dictionary<string, string>>(key)) key = modid + "_CGEvents_ActionList";
                if (!Game1.temporaryContent.DoesAssetExist<Dictionary<string, string>>(key)) { continue; }
                var list = Game1.temporaryContent.Load<Dictionary<string, string>>(key);

                foreach (var l in list)
                {
                    // change the keys with {{ModID}}
                    var key2 = l.Key.Replace("{{ModId}}", modid);
                    // Existing lists are appended to rather than replaced, so if two mods define
                    // the same key, their actions run one after the other in registry order.
                    if (!actionLists.ContainsKey(key2)) actionLists[key2] = new List<string>();
                    var v2 = l.Value.Replace("{{ModId}}", modid);
                    // A value such as "A;B" becomes two separate actions, "A" and "B".
                    var vs = v2.Split(';');
                    foreach(var v in vs)
                    {
                        actionLists[key2].Add(v);
                    }
                }
            }
        }
        /// <summary>
        /// Always reports success to the trigger system; failures of individual actions are only
        /// logged.
        /// </summary>
        internal static bool Action_ActionList(string[] args, TriggerActionContext context, out string error)
        {
            var actionName = ArgUtility.Get(args, 1);
            error = null;

            DoActionList(actionName);

            return true;
        }
        
        internal static bool TileAction_ActionList(GameLocation location, string[] args, Farmer farmer, Point point)
        {
            var actionName = ArgUtility.Get(args, 1);
            DoActionList(actionName);

            return true;
        }

        public static void DoActionList(string name)
        {
            // A missing argument gives a null name, which is looked up as the empty string.
            if(actionLists.TryGetValue(name ?? "", out var al))
            {
                foreach(var a in al)
                {
                    // This case-insensitive substring check skips any entry naming an action list,
                    // so a list cannot start itself or another list and recurse.
                    if (a.ToLower().Contains("actionlist"))
                    {
                        ModEntry.monitor.Log($"Ignored action: {a} called from Action_ActionList {name} because it might cause a bad loop.", LogLevel.Error);
                        continue;
                    }
                    if (!TriggerActionManager.TryRunAction(a, out var error, out var ex))
                        ModEntry.monitor.Log($"Action: {a} in Action_ActionList {name} failed: {error}", LogLevel.Error);
                }
            }
        }

        internal static bool TileAction_Action(GameLocation location, string[] args, Farmer farmer, Point point)
        {
            ModEntry.monitor.Log("AAA", LogLevel.Trace);
            // Drops the tile action's own name at index 0 and rejoins the rest, so ["X","A","B"]
            // runs "A B".
            var action = String.Join(" ", args[1..]);
            if (!TriggerActionManager.TryRunAction(action, out var error, out var ex))
                ModEntry.monitor.Log($"Action: {action} failed: {error}", LogLevel.Error);

            return true;
        }
    }
}
