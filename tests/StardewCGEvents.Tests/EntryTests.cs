/*
 * Checks, on the game thread, that loading the mod registered its event commands, preconditions,
 * trigger and tile actions, token parsers, game state queries and console commands by name, and
 * that ending an event empties Commands.variables.
 */
using StardewModdingAPI.Framework;
using StardewValley;
using StardewValley.TokenizableStrings;
using StardewValley.Triggers;
using Xunit;

namespace StardewCGEvents.Tests;

public class EntryTests : GameTest
{
	public EntryTests(GameFixture game) : base(game) { }

	[Fact]
	public void EntryRegistersEverythingAndPatchesTheGame()
	{
		Game.Run(() =>
		{
			// Each name is passed as the assertion message, so a failure shows which name was not
			// registered.
			foreach (string name in new[] { "cg", "vn", "cgLayer", "setCGFade", "cgAnimation", "var", "arraySepSpace", "ifClassNull", "puppetFadeOut", "moveCamera", "sim" })
				Assert.True(Event.HasCommand(name), name);
			foreach (string name in new[] { "false", "ifChar", "ifModAny", "visitedLocation" })
				Assert.True(Event.HasPrecondition(name), name);
			foreach (string name in new[] { "cg", "cgLayer", "cgAnimate", "actionList", "print" })
				Assert.True(TriggerActionManager.HasAction(name), name);
			foreach (string name in new[] { "cg", "cgAnimate", "actionList", "action" })
				Assert.True(GameLocation.HasTileAction(name), name);
			foreach (string name in new[] { "Skill", "var", "RandomText", "DynamicDialogueCode" })
				Assert.True(TokenParser.HasParser(name), name);
			foreach (string name in new[] { "CHARACTER_HAS_SPRITE", "PLAYER_WEARING_RING", "IS_ODD_YEAR" })
				Assert.True(GameStateQuery.Exists(name), name);
			foreach (string name in new[] { "dd", "showWornItems", "testThoseDamnClothesCommands", "ShowSpritesAndAppearances" })
				Assert.True(ModHelper.Commands.ContainsKey(name), name);

			// A value set before exitEvent must be gone afterwards, so variables do not carry into
			// the next event.
			Commands.variables["left"] = "over";
			new Event("end").exitEvent();
			Assert.Empty(Commands.variables);
		});
	}
}
