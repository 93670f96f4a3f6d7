/*
 * Sets up a Stardew Valley mod built on SMAPI and Harmony. The SMAPI entry method keeps the
 * helper, monitor and mod instance in static fields, then initializes the feature managers. After
 * that it registers new event-script commands, preconditions, trigger actions and tile actions,
 * patches game methods with Harmony, and adds console commands for debugging. Everything it
 * registers points at static handlers in the managers and command classes, so this class mainly
 * does the wiring and starts no gameplay itself.
 */
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.GameData.Characters;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using StardewValley.Delegates;
using StardewValley.TokenizableStrings;
using StardewValley.Triggers;

namespace StardewCGEvents;

// Controller class for c# mod which adds commands
// to the event script for general CG control.
// https://stardewvalleywiki.com/Modding:Event_data
// https://bsmods.net/making-mods/intro-to-harmony
// https://stardewvalleywiki.com/Modding:TMX_format#Space_properties
// https://stardewvalleywiki.com/Modding:C%23_reference#Feature_hooks

internal sealed class ModEntry : Mod
{
	/// <summary>
	/// Static so that static members such as Harmony() and Action_Print can reach SMAPI without an
	/// instance; Entry assigns all three before anything else runs.
	/// </summary>
	internal static IModHelper helper;
	internal static IMonitor monitor;
	internal static IMod _instance;
	

	/// <summary>
	/// SMAPI calls this once at load. The static fields are set first because Harmony() reads
	/// helper.ModRegistry.ModID and Action_Print logs through monitor. The managers are initialized
	/// before the commands and patches that route into them are installed.
	/// </summary>
	public override void Entry(IModHelper helper)
	{
		_instance = this;
		monitor = this.Monitor;
		ModEntry.helper = helper;
		
		PuppetManager.Init(helper);
		Tokens.Init(helper);
		CGManager.Init(helper);
		ObjectPatches.Init(helper);
		GSQ.Init(helper);
		DynamicDialogue.Init();
		FurnitureManager.Init(helper);
		ActionList.Init(helper);
		RegisterCommands();
		Harmony();
		ConsoleCommands(helper);
	}
	
	/// <summary>
	/// Registers four debug commands for the SMAPI console, each with empty help text; SMAPI passes
	/// the typed command name and its space-separated arguments to the handler.
	/// </summary>
	private void ConsoleCommands(IModHelper helper) {
		helper.ConsoleCommands.Add("dd", "", this.DD);
		helper.ConsoleCommands.Add("showWornItems", "", this.ShowWornItems);
		helper.ConsoleCommands.Add("testThoseDamnClothesCommands", "", this.testThoseDamnClothesCommands);
		helper.ConsoleCommands.Add("ShowSpritesAndAppearances", "", this.ShowSpritesAndAppearances);
	}
	
	/// <summary>
	/// Walks every key in Game1.characterData and looks up a live NPC by that name. Keys with no
	/// NPC currently in the world return null and are skipped, so only spawned characters are
	/// logged, each with its texture asset name and last appearance ID.
	/// </summary>
	private void ShowSpritesAndAppearances(string command, string[] args) {
		IDictionary<string, CharacterData> characterData = Game1.characterData;
		monitor.Log("Showing All Characters' current sprites and appearances:", LogLevel.Info);
		foreach (KeyValuePair<string, CharacterData> characterDatum in characterData)
		{
			NPC? npc = Game1.getCharacterFromName(characterDatum.Key);
			if (npc == null)
				continue;
			monitor.Log("", LogLevel.Info);
			monitor.Log(characterDatum.Key + ": ", LogLevel.Info);
			monitor.Log("Current Sprite Name: " + npc.Sprite.Texture.Name, LogLevel.Info);
			monitor.Log("Current Appearance ID: " + npc.LastAppearanceId, LogLevel.Info);
		}
	}
	
	/// <summary>
	/// Runs five game state queries with fixed item IDs, one per clothing slot, and logs whether
	/// each one holds for the current player as True or False.
	/// </summary>
	private void testThoseDamnClothesCommands(string command, string[] args) {
		monitor.Log(GameStateQuery.CheckConditions("PLAYER_WEARING_HAT 1").ToString(), LogLevel.Debug);
		monitor.Log(GameStateQuery.CheckConditions("PLAYER_WEARING_SHIRT 1215").ToString(), LogLevel.Debug);
		monitor.Log(GameStateQuery.CheckConditions("PLAYER_WEARING_RING 1215").ToString(), LogLevel.Debug);
		monitor.Log(GameStateQuery.CheckConditions("PLAYER_WEARING_BOOTS 1215").ToString(), LogLevel.Debug);
		monitor.Log(GameStateQuery.CheckConditions("PLAYER_WEARING_PANTS 1215").ToString(), LogLevel.Debug);
	}
	
	/// <summary>
	/// Each slot starts as the literal text "null", so an empty slot logs that word and not an
	/// empty string. A filled slot is replaced by its item ID.
	/// </summary>
	private void ShowWornItems(string command, string[] args) {
		string shirt = "null";
		string pants = "null";
		string  boots = "null";
		string hat = "null";
		string leftRing = "null";
		string rightRing = "null";

		if (Game1.player.shirtItem.Value != null)
			shirt = Game1.player.shirtItem.Value.ItemId;
			
		if (Game1.player.pantsItem.Value != null)
			pants = Game1.player.pantsItem.Value.ItemId;

		if (Game1.player.boots.Value != null)
			boots = Game1.player.boots.Value.ItemId;

		if (Game1.player.hat.Value != null)
			hat = Game1.player.hat?.Value.ItemId;

		if (Game1.player.leftRing.Value != null)
			leftRing = Game1.player.leftRing.Value.ItemId;

		if (Game1.player.rightRing.Value != null)
			rightRing = Game1.player.rightRing.Value.ItemId;	
		
		monitor.Log("Shirt: " + shirt, LogLevel.Debug);
		monitor.Log("Pants: " + pants, LogLevel.Debug);
		monitor.Log("Boots: " + boots, LogLevel.Debug);
		monitor.Log("Hat: " + hat, LogLevel.Debug);
		monitor.Log("Left Ring: " + leftRing, LogLevel.Debug);
		monitor.Log("Right Ring: " + rightRing, LogLevel.Debug);
	}
	
	
	/// <summary>
	/// Echoes the command name and each argument, then needs at least two arguments. For "dd
	/// Abigail happy/sad" it builds "[DynamicDialogueCode Abigail happy/sad]", passes that token
	/// string through TokenParser 1000 times and logs the result of each pass.
	/// </summary>
	private void DD(string command, string[] args) {
		monitor.Log("Arg1:" + command, LogLevel.Debug);
		
		for (int i = 0; i < args.Length; i++) {
			monitor.Log("arg2:" + args[i], LogLevel.Debug);
		}
		if (args.Length < 2) {
			monitor.Log("Usage: dd <NPC> <category1/category2>", LogLevel.Error);
			return;
		}
		
		var dd = "[DynamicDialogueCode " + args[0] + " " + args[1] + "]";
		for (int i=0; i< 1000; i++)
		monitor.Log(TokenParser.ParseText(dd), LogLevel.Debug);
	}

	/// <summary>
	/// Harmony is keyed by the mod's unique ID so that its patches are grouped under this mod.
	/// AccessTools finds each target method by name. The DialogueBox.draw and Game1.drawDialogue
	/// lookups pass explicit parameter types to pick the SpriteBatch and NPC overloads. Patches on
	/// the same method are applied in the order listed.
	/// </summary>
	public static void Harmony() {
		Harmony harmony = new Harmony(helper.ModRegistry.ModID);
		//Patch Exit Event
		harmony.Patch(
		   original: AccessTools.Method(typeof(StardewValley.Event), "exitEvent"),
		   postfix: new HarmonyMethod(typeof(ObjectPatches), nameof(ObjectPatches.exitEvent_Postfix))
		);
		//Patch Run Event
		harmony.Patch(
		   original: AccessTools.Method(typeof(StardewValley.Event), "CheckForNextCommand"),
		   prefix: new HarmonyMethod(typeof(ObjectPatches), nameof(ObjectPatches.CheckForNextCommand_Prefix))
		);
		//Patch dialogue Box
		harmony.Patch(
		   original: AccessTools.Method(typeof(DialogueBox), "drawBox"),
		   prefix: new HarmonyMethod(typeof(ObjectPatches), nameof(ObjectPatches.prefixDialogBoxDrawBox))
		);
		// The remaining DialogueBox patches hook drawing, updating and each input path (right
		// click, left click and key press), all routed to prefixes in ObjectPatches.
		harmony.Patch(
		   original: AccessTools.Method(typeof(DialogueBox), "drawPortrait"),
		   prefix: new HarmonyMethod(typeof(ObjectPatches), nameof(ObjectPatches.prefixDialogBoxDrawPortrait))
		);
		harmony.Patch(
		   original: AccessTools.Method(typeof(DialogueBox), nameof(DialogueBox.draw), new Type[] {typeof(SpriteBatch)}),
		   prefix: new HarmonyMethod(typeof(ObjectPatches), nameof(ObjectPatches.prefixDialogBoxDraw))
		);
		harmony.Patch(
		   original: AccessTools.Method(typeof(DialogueBox), "update"),
		   prefix: new HarmonyMethod(typeof(ObjectPatches), nameof(ObjectPatches.prefixDialogBoxUpdate))
		);
		harmony.Patch(
		   original: AccessTools.Method(typeof(DialogueBox), "receiveRightClick"),
		   prefix: new HarmonyMethod(typeof(ObjectPatches), nameof(ObjectPatches.prefixReceiveRightClick))
		);
		harmony.Patch(
		   original: AccessTools.Method(typeof(DialogueBox), "receiveLeftClick"),
		   prefix: new HarmonyMethod(typeof(ObjectPatches), nameof(ObjectPatches.prefixReceiveLeftClick))
		);
		harmony.Patch(
		   original: AccessTools.Method(typeof(DialogueBox), "receiveKeyPress"),
		   prefix: new HarmonyMethod(typeof(ObjectPatches), nameof(ObjectPatches.prefixReceiveKeyPress))
		);
		// Targets the drawDialogue overload that takes an NPC.
		harmony.Patch(
		   original: AccessTools.Method(typeof(Game1), nameof(Game1.drawDialogue), new Type[] { typeof(NPC) }),
		   prefix: new HarmonyMethod(typeof(ObjectPatches), nameof(ObjectPatches.Game1_drawDialogue_prefix))
		   );
		// Furniture and plain objects each get their own checkForAction prefix from
		// FurnitureManager.
		harmony.Patch(
		   original: AccessTools.Method(typeof(Furniture), nameof(Furniture.checkForAction)),
		   prefix: new HarmonyMethod(typeof(FurnitureManager), nameof(FurnitureManager.Furniture_checkForAction_Prefix))
		   );
		harmony.Patch(
		   original: AccessTools.Method(typeof(StardewValley.Object), nameof(StardewValley.Object.checkForAction)),
		   prefix: new HarmonyMethod(typeof(FurnitureManager), nameof(FurnitureManager.Object_checkForAction_Prefix))
		);
	}
	
	/// <summary>
	/// Connects script command names to handlers. RegisterCommand binds a name to a delegate, and
	/// RegisterCommandAlias makes another name resolve to an already registered command, so "vn"
	/// and "cgLayer" both run DoCG.
	/// </summary>
	private static void RegisterCommands() {
		// Each alias must come after the command it points to is registered.
		Event.RegisterCommand("cg", Commands.DoCG);
		Event.RegisterCommandAlias("vn", "cg");
		Event.RegisterCommandAlias("cgLayer", "cg");
		
		Event.RegisterCommand("cgClear", Commands.DoCGClear);
		Event.RegisterCommandAlias("vnClear", "cgClear");
		
		Event.RegisterCommand("setCGFade", Commands.SetCGFade);
		Event.RegisterCommand("cgAnim", Commands.DoCGAnimation);
		Event.RegisterCommandAlias("cgAnimate", "cgAnim");
		Event.RegisterCommandAlias("cgAnimation", "cgAnim");
		
		Event.RegisterCommand("var", Commands.DoVar);
		Event.RegisterCommand("add", Commands.DoAdd);
		Event.RegisterCommand("sum", Commands.DoSum);
		
		Event.RegisterCommand("varAppend", Commands.DoVarAppend);
		Event.RegisterCommandAlias("append", "varAppend");
		
		Event.RegisterCommand("array", Commands.DoArray);
		Event.RegisterCommand("arrayAdd", Commands.DoArrayAdd);
		Event.RegisterCommand("arrayRemove", Commands.DoArrayRemove);
		Event.RegisterCommand("arraySep", Commands.DoArraySep);
		Event.RegisterCommandAlias("arraySeperator", "arraySep");
		Event.RegisterCommandAlias("arraySeparator", "arraySep");
		Event.RegisterCommandAlias("arraySepSpace", "arraySep");
		
		Event.RegisterCommand("class", Commands.DoClass);
		Event.RegisterCommand("for", Commands.DoFor);
		Event.RegisterCommand("foreach", Commands.DoForeach);
		
		Event.RegisterCommand("if", Commands.DoIf);
		Event.RegisterCommand("ifClass", Commands.DoIfClass);
		// The alias target is written "ifCLass", which differs in case from the "ifClass"
		// registered just above.
		Event.RegisterCommandAlias("ifClassNull", "ifCLass");
		Event.RegisterCommand("gsq", Commands.DoGameStateQuery);
		Event.RegisterCommand("else", Commands.DoElse);
		Event.RegisterCommand("ifChar", Commands.DoIfChar);
		Event.RegisterCommand("ifMod", Commands.DoIfMod);
		Event.RegisterCommand("ifRandom", Commands.DoIfRandom);
		Event.RegisterCommand("ifItem", Commands.DoIfItem);
		Event.RegisterCommand("ifFlag", Commands.DoIfFlag);
		
		Event.RegisterCommand("addAnswer", Commands.DoAddAnswer);
		Event.RegisterCommand("dynamicQuestion", Commands.DoDynamicQuestion);
		Event.RegisterCommand("clearDynamicQuestion", Commands.DoClearDynamicQuestion);
		Event.RegisterCommand("parseCommands", Commands.DoParseCommands);
		
		Event.RegisterCommand("gotoEvent", Commands.DoGotoEvent);
		Event.RegisterCommand("setGotoEvent", Commands.DoSetGotoEvent);
		Event.RegisterCommand("addRandomEvent", Commands.DoAddRandomEvent);
		Event.RegisterCommand("clearRandomEvent", Commands.DoClearRandomEvent);
		Event.RegisterCommand("switchRandomEvent", Commands.DoSwitchRandomEvent);
		Event.RegisterCommand("speakRandom", Commands.DoSpeakRandom);
		Event.RegisterCommand("tempActor", Commands.DoTempActor);
		Event.RegisterCommand("openAllDoors", Commands.DoOpenAllDoors);
		
		Event.RegisterCommand("spriteObject", Commands.DoSpriteObject);
		Event.RegisterCommandAlias("addTemporaryAnimatedSpriteObject", "spriteObject");
		
		Event.RegisterCommand("func", Commands.DoFunc);
		Event.RegisterCommandAlias("funcTemp", "func");
		
		Event.RegisterCommand("parseTokens", Commands.DoParseTokens);
		Event.RegisterCommandAlias("parseToken", "parseTokens");
		
		Event.RegisterCommand("endTeleport", Commands.DoEndTeleport);
		Event.RegisterCommand("viewportMoveTo", Commands.DoViewportMoveTo);
		Event.RegisterCommandAlias("moveCamera", "viewportMoveTo");
		Event.RegisterCommand("showFrameWithFlip", Commands.DoShowFrameWithFlip);
		
		Event.RegisterCommand("haltCharacter", Commands.DoHaltCharacter);
		
		Event.RegisterCommand("animateName",Commands.DoAnimateName);
		
		Event.RegisterCommand("print", Commands.DoPrint);
		Event.RegisterCommandAlias("printDebug", "print");
		Event.RegisterCommandAlias("printInfo", "print");
		Event.RegisterCommandAlias("printWarn", "print");
		Event.RegisterCommandAlias("printAlert", "print");
		Event.RegisterCommandAlias("printError", "print");
		Event.RegisterCommand("printClass", Commands.DoPrintClass);
		Event.RegisterCommand("printAllVars", Commands.DoPrintAllVars);
		
		Event.RegisterCommand("puppet", Commands.DoPuppet);
		Event.RegisterCommand("puppetPosition", Commands.DoPuppetPosition);
		Event.RegisterCommand("puppetDefinePosition", Commands.DoPuppetDefinePosition);
		Event.RegisterCommand("puppetPositionName", Commands.DoPuppetPositionName);
		Event.RegisterCommand("puppetFrame", Commands.DoPuppetFrame);
		Event.RegisterCommand("puppetAnimate", Commands.DoPuppetAnimate);
		Event.RegisterCommand("puppetFlip", Commands.DoPuppetFlip);
		Event.RegisterCommand("puppetRotateTo", Commands.DoPuppetRotateTo);
		Event.RegisterCommand("puppetScale", Commands.DoPuppetScale);
		
		Event.RegisterCommand("puppetShow", Commands.DoPuppetShow);
		Event.RegisterCommandAlias("puppetClear", "puppetShow");
		Event.RegisterCommandAlias("puppetHide", "puppetShow");
		
		Event.RegisterCommand("puppetFade", Commands.DoPuppetFade);
		// "puppetFadeIn" is a separate command bound to the same DoPuppetFade delegate, while
		// "puppetFadeOut" is an alias of "puppetFade". All three reach the same handler.
		Event.RegisterCommand("puppetFadeIn", Commands.DoPuppetFade);
		Event.RegisterCommandAlias("puppetFadeOut",  "puppetFade");
		
		Event.RegisterCommand("puppetFront", Commands.DoPuppetFront);
		
		// These add short names for beginSimultaneousCommand and endSimultaneousCommand. That pair
		// is not registered in this method.
		Event.RegisterCommandAlias("sim", "beginSimultaneousCommand");
		Event.RegisterCommandAlias("unsim", "endSimultaneousCommand");
		Event.RegisterCommandAlias("endsim", "endSimultaneousCommand");
		
		// register preconfitions
		Event.RegisterPrecondition("false", Preconditions.ReturnFalse);
		// Both "false" and "null" map to ReturnFalse, so an event that uses either precondition is
		// never chosen.
		Event.RegisterPrecondition("null", Preconditions.ReturnFalse);
		Event.RegisterPrecondition("ifChar", Preconditions.CheckIfChar);
		Event.RegisterPrecondition("ifMod", Preconditions.CheckIfMod);
		Event.RegisterPrecondition("ifModAll", Preconditions.CheckIfModAll);
		Event.RegisterPrecondition("ifModAny", Preconditions.CheckIfModAny);
		Event.RegisterPrecondition("visitedLocation", Preconditions.CheckVisitedLocation);
		
		// register trigger actions
		TriggerActionManager.RegisterAction("cg", CGManager.Action_CG);
		// "cg" and "cgLayer" share one trigger action handler, which mirrors the script command
		// aliases above.
		TriggerActionManager.RegisterAction("cgLayer", CGManager.Action_CG);
		TriggerActionManager.RegisterAction("cgAnimate", CGManager.Action_CGAnimate);
		TriggerActionManager.RegisterAction("actionList", ActionList.Action_ActionList);
		TriggerActionManager.RegisterAction("print", Action_Print);

		// register tile actions
		GameLocation.RegisterTileAction("cg", CGManager.TileAction_CG);
		// Tile actions reuse the CG and action-list handlers under the same names, so map tiles
		// can start them too.
		GameLocation.RegisterTileAction("cgAnimate", CGManager.TileAction_CGAnimate);
		GameLocation.RegisterTileAction("actionList", ActionList.TileAction_ActionList);
		GameLocation.RegisterTileAction("action", ActionList.TileAction_Action);
	}
	
	/// <summary>
	/// args[0] is the action name, so the slice from index 1 drops it. For "print Hello world" the
	/// array is ["print","Hello","world"] and the log reads "Hello world". With no further
	/// arguments an empty line is logged. The action always reports success with no error.
	/// </summary>
	private static bool Action_Print(string[] args, TriggerActionContext context, out string error) {
		monitor.Log(string.Join(' ', args[1..]), LogLevel.Debug);
		error = null;
		return true;
	}
}
