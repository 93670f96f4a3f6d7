/*
 * Checks the mod's outside-event features against save files and content packs. It covers events
 * chosen on warp, trigger and tile actions, action lists, furniture and big craftable actions,
 * tokens, dynamic dialogue, game state queries and console commands. Many tests reset to the
 * married save first, because their expected values (money 4321, spouse Orla, the worn item ids)
 * come from that file. Results are read by counting log lines with Count or by matching the
 * `event>` trace.
 */
using System.Text.RegularExpressions;
using StardewValley;
using StardewValley.Objects;
using Xunit;

namespace StardewCGEvents.Tests;

/* Outside events (J26-J33, J35): packs Test.OutsidePack and Test.OutsideSingular, their assets in Content/, the NPCs
 * Orla (spouse) and Bram (dating) of outside-save.json. */
public class OutsideTests : GameTest
{
	/// <summary>
	/// Used with Game.Reset by the tests whose expected money, relationships or worn items come
	/// from this save.
	/// </summary>
	private static readonly string Married = Path.Combine(GameFixture.TestFolder, "outside-save.json");

	public OutsideTests(GameFixture game) : base(game) { }

	/* How many log lines are exactly `text`. */
	private static int Count(string output, string text)
		=> output.Split('\n').Count(l => l.EndsWith("] " + text));

	[Fact]
	public void WarpPlaysTheFirstEventWhosePreconditionsPass()
	{
		Game.Reset(Married);
		string output = Game.Host("warp OutsideTown");

		// The warp must pick out8 and none of out1 to out7; the regex catches any of those logging
		// that it played.
		Assert.Contains("Playing event 'out8' in OutsideTown.", output);
		Assert.Equal(1, Count(output, "out8 played"));
		Assert.DoesNotMatch(@"out[1-7] played", output);
	}

	[Fact]
	public void TriggerActionsPrintAndRunActionLists()
	{
		// Each count must be exactly 1, so an action or list that fires twice fails the test.
		string output = Game.Host("action print hello outside", "action actionList singularList");

		Assert.Equal(1, Count(output, "hello outside"));
		Assert.Equal(1, Count(output, "singular list ran"));
	}

	[Fact]
	public void TileActionsRunAnActionOrAnActionList()
	{
		// One tile runs a single action; the greet list produces two lines, each expected once.
		string output = Game.Host("tile action print from a tile", "tile actionList Test.OutsidePack_greet");

		Assert.Equal(1, Count(output, "from a tile"));
		Assert.Equal(1, Count(output, "greet from Test.OutsidePack"));
		Assert.Equal(1, Count(output, "greet again"));
	}

	[Fact]
	public void AnActionListNamingActionListIsRefused()
	{
		// The loop list contains a nested actionList call. That call is logged as an error and
		// skipped, while the list's own lines before and after it still run. greet's second line
		// never appears, which shows greet was not entered.
		string output = Game.Host("action actionList Test.OutsidePack_loop");

		Assert.Contains("ERROR StardewCGEvents] Ignored action: actionList Test.OutsidePack_greet called from Action_ActionList Test.OutsidePack_loop", output);
		Assert.Equal(1, Count(output, "before loop"));
		Assert.Equal(1, Count(output, "after loop"));
		Assert.Equal(0, Count(output, "greet again"));
	}

	[Fact]
	public void FurnitureAndBigCraftablesRunTheirActionsOrTheGamesOwn()
	{
		// The lamp has pack actions, which run and make checkForAction report true. The chair has
		// none, so the game's own behaviour runs ("nothing happens") and it reports false. The
		// keg's action runs and it is not hit.
		string output = Game.Host("use (F)OutsideLamp", "use (F)OutsideChair", "use (BC)OutsideKeg");

		Assert.Equal(1, Count(output, "lamp lit by Test.OutsidePack"));
		Assert.Equal(1, Count(output, "lamp glows"));
		Assert.Contains("checkForAction (F)OutsideLamp: True", output);
		Assert.Contains("(F)OutsideChair: nothing happens.", output);
		Assert.Contains("checkForAction (F)OutsideChair: False", output);
		Assert.Equal(1, Count(output, "keg tapped"));
		Assert.Contains("checkForAction (BC)OutsideKeg: True", output);
		Assert.DoesNotContain("was hit", output);
		// Calling checkForAction directly, with its second argument true, must also report true
		// for the lamp.
		Assert.True(Game.Run(() => new Furniture("(F)OutsideLamp") { Location = Game1.currentLocation }.checkForAction(Game1.player, true)));

		// walled in by four impassable fences
		Game.Reset(Married);
		// In the walled-in save both machines are hit instead. The keg still reports true and the
		// barrel false.
		output = Game.Host("use (BC)OutsideKeg", "use (BC)OutsideBarrel");

		Assert.Contains("(BC)OutsideKeg was hit.", output);
		Assert.Contains("checkForAction (BC)OutsideKeg: True", output);
		Assert.Contains("(BC)OutsideBarrel was hit.", output);
		Assert.Contains("checkForAction (BC)OutsideBarrel: False", output);
	}

	[Fact]
	public void ActionKeysGetTheirQualificationPrefixOnce()
	{
		var furniture = new Dictionary<string, List<string>>();
		var bigCraftables = new Dictionary<string, List<string>>();
		Game.Run(() =>
		{
			// The second pack adds its own furniture file to the same dictionary. Even so,
			// furniture ends with one key carrying the (F) prefix once, not "(F)(F)", and the lamp
			// keeps only OutsidePack's two actions.
			FurnitureManager.AddFileToDictionary("Test.OutsidePack", "CGEvents_FurnitureActions", furniture, "(F)");
			FurnitureManager.AddFileToDictionary("Test.OutsidePack", "CGEvents_BigCraftableActions", bigCraftables, "(BC)");
			FurnitureManager.AddFileToDictionary("Test.OutsideSingular", "CGEvents_FurnitureActions", furniture, "(F)");
		});

		Assert.Equal(new[] { "(F)OutsideLamp" }, furniture.Keys);
		Assert.Equal(new[] { "print lamp lit by Test.OutsidePack", "print lamp glows" }, furniture["(F)OutsideLamp"]);
		Assert.Equal(new[] { "(BC)OutsideKeg" }, bigCraftables.Keys);
	}

	[Fact]
	public void TokensGiveTheSavesAndTheEventsValues()
	{
		Game.Reset(Married);
		// One event sets an event var and array, then parseTokens expands every token inside the
		// print before it runs. Examples: H0=0 for an unknown NPC, R= one of the two texts, and
		// Pr= empty while Print logs its text on a line of its own, once.
		string output = Game.Host("play var pet cat/array fruit (apple)/parseTokens print S=(Skill) F=(Skill farming) M=(Level mining)"
			+ " I=(itemsInInventory 390) C=(itemCount 388) V=(var pet) A=(array fruit) FS=(FreeItemSlots) H=(Hearts Orla) H0=(Hearts Nobody)"
			+ " Fr=(Friendship Orla) Sp=(Spouse) Mo=(Money) Pr=(Print token seen) R=(RandomText one;two)/end");

		Assert.Matches(@"event> print S=20 F=6 M=5 I=10 C=9 V=cat A=apple FS=21 H=8 H0=0 Fr=2100 Sp=Orla Mo=4321 Pr= R=(one|two)\n", output);
		Assert.Equal(1, Count(output, "token seen"));
	}

	[Theory]
	[InlineData("outside-save.json", "Orla Bram Orla")]
	[InlineData("../../stubs/save.json", "null Abigail Abigail")]
	[InlineData("outside-empty-save.json", "null null null")]
	public void SpouseAndPartnerTokensFallBack(string save, string expected)
	{
		// Expected order is Spouse, Partner, SpouseOrPartner. Without a spouse, the combined token
		// takes the partner; with neither, all three print null.
		Game.Reset(Path.Combine(GameFixture.TestFolder, save));
		string output = Game.Host("play parseTokens print (Spouse) (Partner) (SpouseOrPartner)/end");

		Assert.Contains("event> print " + expected + "\n", output);
	}

	[Fact]
	public void TalkShowsTheDynamicDialogueLineWhoseConditionsHold()
	{
		Game.Reset(Married);
		string output = Game.Host("talk Orla dyn", "press Enter", "talk Orla odd", "press Enter", "talk Bram none");

		// redirect to weather, whose only line is a negative key; tokens parsed
		Assert.Contains("Orla: Weather talk for Orla, 4321g\n", output);
		// redirect condition false: the NPC's fallback entry
		Assert.Contains("Orla: Orla shrugs.\n", output);
		// nothing, and a fallback entry shorter than 3 letters: the given fallback
		Assert.Contains("Bram: Nothing to say\n", output);
	}

	[Fact]
	public void DynamicDialogueParsesOptionsAndChoosesByWeight()
	{
		Game.Reset(Married);
		string output = Game.Host("dd Orla p");

		// p_1 "Plain" and p_2 "IS_EVEN_YEAR/Even" weigh 100, p_4 "300/IS_EVEN_YEAR/Heavy" 300; p_3's condition fails
		Assert.InRange(Count(output, "Plain"), 120, 280);
		Assert.InRange(Count(output, "Even"), 120, 280);
		Assert.InRange(Count(output, "Heavy"), 500, 700);
		Assert.Equal(1000, Count(output, "Plain") + Count(output, "Even") + Count(output, "Heavy"));
	}

	/* The queries of `queries` that held, asked by `gsq` commands in an event. */
	private List<string> Held(out string output, params string[] queries)
	{
		// Each query becomes `gsq #query#print held{i}.`, so two queries A and B give `play gsq
		// #A#print held0./gsq #B#print held1./end`. The trailing dot keeps "held1." from matching
		// inside "held10." to "held15.".
		string log = output = Game.Host("play " + string.Join("/", queries.Select((q, i) => $"gsq #{q}#print held{i}.")) + "/end");
		return queries.Where((q, i) => log.Contains($"event> print held{i}.")).ToList();
	}

	[Fact]
	public void GameStateQueriesAnswerFromTheSave()
	{
		Game.Reset(Married);
		string[] holding =
		{
			"CHARACTER_HAS_SPRITE Orla orla_beach", "CHARACTER_HAS_SPRITE Orla Beach", "CHARACTER_HAS_APPEARANCE Orla orla_summer",
			"IS_WEDDING_ANNIVERSARY", "SPOUSE_IS_PREGNANT", "CHARACTER_EXISTS Bram", "QUEST_ACTIVE Test.OutsideQuest",
			"CHARACTER_IS_IN_LOCATION Orla Town OutsideFarm", "PLAYER_WEARING_SHIRT", "PLAYER_WEARING_SHIRT 1010", "PLAYER_WEARING_PANTS 2",
			"PLAYER_WEARING_HAT", "PLAYER_WEARING_BOOTS 511", "PLAYER_WEARING_RING 1215", "PLAYER_WEARING_RING 529", "IS_EVEN_YEAR",
		};
		string[] failing =
		{
			"CHARACTER_HAS_SPRITE Orla Summer", "CHARACTER_HAS_APPEARANCE Bram Orla_Summer", "CHARACTER_EXISTS Nobody", "QUEST_ACTIVE 6",
			"CHARACTER_IS_IN_LOCATION Bram OutsideFarm", "CHARACTER_IS_IN_LOCATION Orla", "PLAYER_WEARING_HAT 7", "IS_ODD_YEAR",
		};
		// Held keeps input order, so equality with holding means every holding query passed and no
		// failing one did.
		Assert.Equal(holding, Held(out string output, holding.Concat(failing).ToArray()));
		// `CHARACTER_IS_IN_LOCATION Orla`, given no location, logs this message and counts as
		// failing.
		Assert.Contains("CHARACTER_IS_IN_LOCATION didn't get a location to check for", output);
		// The sprite name also matches when given as a full asset path.
		Assert.True(Game.Run(() => GameStateQuery.CheckConditions("CHARACTER_HAS_SPRITE Orla Characters/Orla_Beach")));

		Game.Reset();
		// With the save Game.Reset loads by default, none of the married-save conditions hold and
		// the year is odd.
		Assert.Equal(new[] { "IS_ODD_YEAR" }, Held(out _, "IS_WEDDING_ANNIVERSARY", "SPOUSE_IS_PREGNANT", "PLAYER_WEARING_PANTS", "PLAYER_WEARING_RING", "IS_EVEN_YEAR", "IS_ODD_YEAR"));
	}

	[Fact]
	public void ConsoleCommandsTypedIntoTheHost()
	{
		Game.Reset(Married);
		// These are console commands typed into the host. Each worn slot must be listed exactly
		// once, the clothes test prints five True/False lines, and `dd Orla hatTalk` picks 1000
		// times, always the same weather line.
		string output = Game.Host("showWornItems", "testThoseDamnClothesCommands", "ShowSpritesAndAppearances", "dd Orla hatTalk");

		foreach (string worn in new[] { "Shirt: 1010", "Pants: 2", "Boots: 511", "Hat: 1", "Left Ring: 1215", "Right Ring: 529" })
			Assert.Equal(1, Count(output, worn));
		// hat 1, shirt 1215, ring 1215, boots 1215, pants 1215
		Assert.Equal("True False True False False", string.Join(" ", Regex.Matches(output, @"\] (True|False)\n").Select(m => m.Groups[1].Value)));
		Assert.Equal(1, Count(output, "Current Sprite Name: Characters/Orla_Beach"));
		Assert.Equal(1, Count(output, "Current Appearance ID: Orla_Summer"));
		Assert.Equal(1000, Count(output, "Weather talk for Orla, 4321g"));
	}
}
