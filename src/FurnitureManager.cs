/*
 * Lets content packs attach trigger actions to furniture and big craftables. On the first save
 * load, each installed mod's optional "<modId>_CGEvents_FurnitureActions" and
 * "<modId>_CGEvents_BigCraftableActions" assets are read into two maps from qualified item id to
 * action strings. Harmony-form prefixes for checkForAction look up the clicked item's id and, on a
 * match, run its actions and report the interaction as handled.
 */
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Objects;
using StardewValley.Triggers;

namespace StardewCGEvents
{
    class FurnitureManager
    {
        public static Dictionary<string, List<string>> furnitureActions = new();
        public static Dictionary<string, List<string>> bigCraftableActions = new();

        private static bool loaded = false;

        public static void Init(IModHelper helper)
        {
            helper.Events.GameLoop.SaveLoaded += GameLoop_SaveLoaded;
        }

        private static void GameLoop_SaveLoaded(object? sender, SaveLoadedEventArgs e)
        {
            LoadAll();
        }

        public static void LoadAll()
        {
            // The flag is never cleared here, so later save loads in the same session keep the
            // data from the first load.
            if (loaded) return;
            loaded = true;

            foreach (IModInfo mod in ModEntry.helper.ModRegistry.GetAll())
            {
                AddFileToDictionary(mod.Manifest.UniqueID, "CGEvents_FurnitureActions", furnitureActions, "(F)");
                AddFileToDictionary(mod.Manifest.UniqueID, "CGEvents_BigCraftableActions", bigCraftableActions, "(BC)");
            }
        }

        public static void AddFileToDictionary(string modID, string filename, Dictionary<string, List<string>> dictionary, string qualification)
        {
            string fullFilename = modID + "_" + filename;
            if (!Game1.temporaryContent.DoesAssetExist<Dictionary<string, string>>(fullFilename))
                return;

            Dictionary<string, string> data = Game1.temporaryContent.Load<Dictionary<string, string>>(fullFilename);

            foreach (KeyValuePair<string, string> entry in data)
            {
                // Replaces {{ModId}} in keys and adds the qualifier when it is missing, so
                // "{{ModId}}_Chair" from mod A.B becomes "(F)A.B_Chair". Values are split on ';'
                // into separate actions and appended, so several mods that name the same item all
                // contribute actions.
                string key = entry.Key.Replace("{{ModId}}", modID);
                if (!key.StartsWith(qualification))
                    key = qualification + key;
                if (!dictionary.ContainsKey(key)) dictionary[key] = new();
                string value = entry.Value.Replace("{{ModId}}", modID);
                string[] actions = value.Split(';');
                foreach (string action in actions)
                {
                    dictionary[key].Add(action);
                }
            }
        }

        public static bool Furniture_checkForAction_Prefix(Furniture __instance, Farmer who, bool justCheckingForActivity, ref bool __result)
        {
            if (__instance == null || __instance.Location == null)
                return true;

            // Returning false with __result true skips the game's own checkForAction and reports
            // the click as handled.
            if (DoActionLogic(__instance.QualifiedItemId, furnitureActions, justCheckingForActivity))
            {
                __result = true;
                return false;
            }

            return true;
        }

        public static bool Object_checkForAction_Prefix(StardewValley.Object __instance, Farmer who, bool justCheckingForActivity, ref bool __result)
        {
            if (__instance.isTemporarilyInvisible) return true;

            if (!justCheckingForActivity && who != null)
            {
                GameLocation location = __instance.Location;
                Point tile = who.TilePoint;

                // When all four of the player's neighbouring tiles hold impassable objects, the
                // object being checked gets performToolAction(null) before any action lookup.
                if (location.isObjectAtTile(tile.X, tile.Y - 1) && location.isObjectAtTile(tile.X, tile.Y + 1) && location.isObjectAtTile(tile.X + 1, tile.Y) && location.isObjectAtTile(tile.X - 1, tile.Y) &&
                    !location.getObjectAtTile(tile.X, tile.Y - 1).isPassable() &&
                    !location.getObjectAtTile(tile.X, tile.Y + 1).isPassable() &&
                    !location.getObjectAtTile(tile.X - 1, tile.Y).isPassable() &&
                    !location.getObjectAtTile(tile.X + 1, tile.Y).isPassable())
                {
                    __instance.performToolAction(null);
                }
            }

            if (DoActionLogic(__instance.QualifiedItemId, bigCraftableActions, justCheckingForActivity))
            {
                __result = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// When justCheckingForActivity is set, a match only reports the item as interactive and
        /// runs nothing. Otherwise each action runs in order, and a failing action is logged while
        /// the rest still run. The result is true either way.
        /// </summary>
        public static bool DoActionLogic(string qualifiedItemID, Dictionary<string, List<string>> dictionary, bool justCheckingForActivity)
        {
            if (dictionary.TryGetValue(qualifiedItemID, out List<string>? actions))
            {
                if (justCheckingForActivity)
                    return true;
                else
                {
                    foreach (string action in actions)
                    {
                        if (!TriggerActionManager.TryRunAction(action, out string error, out Exception ex))
                            ModEntry.monitor.Log($"Action: {action} of {qualifiedItemID} failed: {error}", LogLevel.Error);
                    }

                    return true;
                }
            }
            else
                return false;
        }
    }
}
