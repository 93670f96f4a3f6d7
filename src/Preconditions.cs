/*
 * Condition checks called with a location, an event ID and an args array. Each check skips args[0]
 * and reads its values from args[1] on.
 */
using StardewModdingAPI;

namespace StardewCGEvents;

public static class Preconditions {
	static IModHelper helper => ModEntry.helper;
	
	public static bool CheckIfChar(StardewValley.GameLocation location, string eventId, string[] args) {
		// True when NPC data exists for the name in args[1]. The data found is not used.
		return StardewValley.NPC.TryGetData(args[1], out var character);
	}
	public static bool CheckIfMod(StardewValley.GameLocation location, string eventId, string[] args) {
		if (helper.ModRegistry.IsLoaded(args[1])) return true;
		return false;
	}
	public static bool CheckIfModAll(StardewValley.GameLocation location, string eventId, string[] args) {
		// Every listed mod must be loaded; an empty list passes.
		foreach (string arg in args[1..]) {
			if (!helper.ModRegistry.IsLoaded(arg)) return false;
		}
		return true;
	}
	public static bool CheckIfModAny(StardewValley.GameLocation location, string eventId, string[] args) {
		// At least one listed mod must be loaded; an empty list fails.
		foreach (string arg in args[1..]) {
			if (helper.ModRegistry.IsLoaded(arg)) return true;
		}
		return false;
	}
	// this is a trigger condition
	internal static bool CheckVisitedLocation(StardewValley.GameLocation location, string eventId, string[] args) {
		string locName = StardewValley.ArgUtility.Get(args, 1);
		// Matches the location name against the current player's locationsVisited.
		if (StardewValley.Game1.player.locationsVisited.Contains(locName)) return true;
		return false;
	}
	// allows action doesn't have a commands to pass args to so we use this as a quick gate
	internal static bool ReturnFalse(StardewValley.GameLocation location, string eventId, string[] args) {
		return false;
	}
}
