/*
 * Each test joins script commands with '/' into one event, plays it through the host, and reads
 * back the mod's own log messages. Those messages show what print received after the mod replaced
 * `$` names and tokens. Logs keeps only lines tagged with the mod's name and cuts each down to its
 * message, or to "LEVEL message" when level is set. Tests that switch events, or insert func
 * entries, warp to ScriptTown first, because those keys are looked up in that location.
 */
using Xunit;

namespace StardewCGEvents.Tests;

/* The event script language (J5-J16, J23-J25), played through the host; what later commands received is seen in
 * the lines the mod logs (print) and the `event>` trace, after the mod's $ replacement. */
public class ScriptTests : GameTest
{
	public ScriptTests(GameFixture game) : base(game) { }

	/* The messages the mod logged, in order, and the "LEVEL message" form. */
	private static string[] Logs(string output, bool level = false) => output.Split('\n')
		.Where(l => l.Contains(" StardewCGEvents] "))
		.Select(l => level ? l[(l.IndexOf(' ') + 1)..].Replace(" StardewCGEvents]", "") : l[(l.IndexOf("] ") + 2)..])
		.ToArray();

	/// <summary>
	/// A command that itself contains '/' would be split into two commands.
	/// </summary>
	private string Play(params string[] commands) => Game.Host("play " + string.Join('/', commands));

	[Fact]
	public void VariablesAreSetAddedSummedAppendedAndReplaced()
	{
		// add on an unset variable starts from zero (fresh = 5). append on an unset variable keeps
		// a leading space (" hi"). `var ink = $pen` copies pen's value at that moment, so ink
		// stays "blue" after pen becomes "blue ink".
		string output = Play("var hero Alex", "var count 1", "add count 2", "add fresh 5", "sum total $count 4 6", "varAppend hero the Great", "append greet hi",
			"var pen = blue", "var ink = $pen", "varAppend pen ink", "print $hero|$count|$total|$fresh|$greet|$pen|$ink");

		// $count is replaced before sum runs, as the trace shows; 3 + 4 + 6 = 13.
		Assert.Contains("event> sum total 3 4 6", output);
		Assert.Equal(new[] { "Alex the Great|3|13|5| hi|blue ink|blue" }, Logs(output));
	}

	[Fact]
	public void ArraysAreBuiltJoinedIndexedAndPickedFrom()
	{
		// After the add and remove, fruit is apple, plum, fig. $fruit joins with the separator (a
		// space by default), .0 and .2 index into the array, and $$fruit picks one element at
		// random. A bare arraySep sets an empty separator; arraySepSpace restores the space.
		string output = Play("array fruit (apple; pear; plum)", "arrayAdd fruit fig", "arrayRemove fruit pear", "print $fruit = $fruit.0 $fruit.2 $$fruit",
			"arraySep ,", "print $fruit", "arraySeparator -", "print $fruit", "arraySeperator + ", "print $fruit", "arraySep", "print $fruit",
			"array fruit copy", "arraySepSpace", "print $copy");

		string[] logs = Logs(output);
		Assert.StartsWith("apple plum fig = apple fig ", logs[0]);
		// The random pick is only checked for being one of the array's elements.
		Assert.Contains(logs[0].Split(' ')[^1], new[] { "apple", "plum", "fig" });
		Assert.Equal(new[] { "apple,plum,fig", "apple-plum-fig", "apple+ plum+ fig", "appleplumfig", "apple plum fig" }, logs[1..]);
	}

	[Fact]
	public void ClassesHoldFieldsAndAreChecked()
	{
		// A class copied from a missing source is null. Printing it says so, $ghost.name is left
		// unreplaced, and setting a field reports that the class does not exist.
		string output = Play("class hero(name = Alex, hp = 10)", "print $hero.name $hero.hp", "var hero.hp 12", "class copy hero", "printClass copy",
			"class ghost nobody", "printClass ghost", "print $ghost.name", "var ghost.hp 3", "ifClass hero print has hero", "ifClass nope print no", "ifClassNull nope {print none;print nope}",
			"ifClassNull hero print no");

		Assert.Equal(new[] { "Alex 10", "Class: copy", "name = Alex", "hp = 12", "Class ghost is null.", "$ghost.name", "Class does not exist: ghost", "has hero", "none", "nope" }, Logs(output));
	}

	[Fact]
	public void IfRunsAPlainCommandOrABlockAndElseTheOther()
	{
		string output = Play("var level 5", "if $level == 5 print one", "if $level == 5 && 1 == 1 && 2 == 2 print three conditions",
			"if $level == 4 && 1 == 1 print no", "else print else plain", "if $level == 4 || 1 == 1 {print or1;print or2}",
			"if 1 == 2 print no", "else {print e1;print e2}", "if 2 == 2 print two", "else print no", "if 1 == 1 print semi1;print semi2");

		Assert.Contains("event> if 5 == 5 print one", output);
		Assert.Equal(new[] { "one", "three conditions", "else plain", "or1", "or2", "e1", "e2", "two", "semi1", "semi2" }, Logs(output));
	}

	[Fact]
	public void ConditionsCompareNumbersTextNullAndBooleans()
	{
		string[] holds = { "2 == 2", "a != b", "3 > 2", "3 >= 3", "2 < 3", "3 <= 3", "1.5 > 1", "$unset == null", "$known != null", "TRUE == true", "false == False" };
		string[] fails = { "2 == 3", "a != a", "2 > 3", "2 >= 3", "b > a", "3 < 2", "4 <= 3", "$known == null", "$unset != null", "true != true", "false == true" };
		// Each condition gets its own numbered print. Logs equal to h0 to h10 therefore means
		// every condition in holds passed and none in fails did. An unset variable compares equal
		// to null, and true/false compare without regard to case.
		string output = Play(new[] { "var known yes" }.Concat(holds.Select((c, i) => $"if {c} print h{i}")).Concat(fails.Select((c, i) => $"if {c} print f{i}")).ToArray());

		Assert.Equal(holds.Select((c, i) => $"h{i}"), Logs(output));
	}

	[Fact]
	public void ForAndForeachInsertTheirCommandsInOrder()
	{
		// The loop bodies are inserted before `print end`. (i) is the index, from 0, and (item) is
		// the element.
		string output = Play("for 3 {print loop (i); print after (i)}", "array fruit (apple;pear)", "foreach fruit {print (i) is (item)}", "print end");

		Assert.Equal(new[] { "loop 0", "after 0", "loop 1", "after 1", "loop 2", "after 2", "0 is apple", "1 is pear", "end" }, Logs(output));
	}

	[Fact]
	public void GsqRunsItsCommandWhenTheQueryHolds()
	{
		// The query sits between '#' marks and a leading '!' negates it; braces run several
		// commands.
		string output = Play("gsq #PLAYER_WEARING_HAT 1#print hat", "gsq #!PLAYER_WEARING_HAT 1#print no", "gsq #PLAYER_WEARING_HAT 2#print no", "gsq #PLAYER_WEARING_HAT 1#{print g1;print g2}");

		Assert.Equal(new[] { "hat", "g1", "g2" }, Logs(output));
	}

	[Fact]
	public void ConditionalCommandsCheckCharactersModsChanceItemsAndFlags()
	{
		// A leading '!' on ifChar negates the check. ifRandom 100 always runs and 0 never does.
		// ifItem passes at 20 stones and fails at 21. An unknown flag is logged, and the else
		// after it runs.
		string output = Play("ifChar Abigail print char", "ifChar Nobody print no", "ifChar !Nobody print not char",
			"ifMod stardewcgevents print mod", "ifMod no.such.mod print no", "ifRandom 100 print always", "ifRandom 0 print no",
			"ifItem 390 print one stone", "ifItem 390 20 print twenty", "ifItem 390 21 print no", "ifItem 999 print no", "ifItem (O)388 {print w1;print w2}",
			"ifFlag ccDoorUnlock print mail", "ifFlag communityCenterRestored print world", "ifFlag nope print no", "else print no flag");

		Assert.Equal(new[] { "char", "not char", "mod", "always", "one stone", "twenty", "w1", "w2", "mail", "world", "Flag nope does not exist.", "no flag" }, Logs(output));
	}

	[Fact]
	public void DynamicQuestionAnswersRunCommandsOrSwitchEvent()
	{
		string[] script = { "addAnswer \"Old\" print no", "clearDynamicQuestion", "addAnswer \"Go there\" scriptGo", "addAnswer \"Stay here\" print stayed;print still", "dynamicQuestion Where to?", "print after" };
		// clearDynamicQuestion drops "Old". An answer naming an event key becomes switchEvent;
		// other commands go through parseCommands, as the trace shows.
		string output = Game.Host("warp ScriptTown", "play " + string.Join('/', script), "answer 2");

		Assert.Contains("event> quickQuestion Where to? #Go there#Stay here(break)switchEvent scriptGo(break)parseCommands #####print stayed;print still", output);
		Assert.Equal(new[] { "arrived in ScriptTown", "stayed", "still", "after" }, Logs(output));
		// Answer 1 switches event, so the rest of this event, including "after", never prints.
		Assert.Equal(new[] { "went to scriptGo" }, Logs(Game.Host("play " + string.Join('/', script), "answer 1")));
	}

	[Fact]
	public void ParseCommandsAndParseTokensInsertCommands()
	{
		// Text after ##### is inserted as commands, with or without braces. Tokens in [ ] or ( )
		// are replaced before insertion.
		string output = Play("parseCommands #####{print p1;print p2}", "parseCommands #####print p3;print p4", "parseTokens print money [Money]", "parseToken {print farming (Skill Farming);print done}");

		Assert.Equal(new[] { "p1", "p2", "p3", "p4", "money 1500", "farming 3", "done" }, Logs(output));
	}

	[Fact]
	public void FuncInsertsAnEntryOfTheLocationOrTempEvents()
	{
		// func inserts scriptFn twice (count 2) and funcTemp inserts scriptTmp once, all before
		// `print end`.
		string output = Game.Host("warp ScriptTown", "play func scriptFn 2/funcTemp scriptTmp/print end");

		Assert.Equal(new[] { "arrived in ScriptTown", "fn 0 0", "fn2 0 1", "fn 1 0", "fn2 1 1", "tmp 0 0", "end" }, Logs(output));
	}

	[Fact]
	public void GotoAndRandomEventsSwitchToEventsByKey()
	{
		Game.Host("warp ScriptTown");

		// An unknown goto key is logged and the event goes on; a known one switches at once, so
		// `print no` never runs.
		Assert.Equal(new[] { "Unknown goto event: nowhere", "went to scriptGo" }, Logs(Play("setGotoEvent there scriptGo", "gotoEvent nowhere", "gotoEvent there", "print no")));
		// clearRandomEvent empties the list, so the first switch finds nothing. After that,
		// scriptGo at weight 100 is picked over scriptAlt at 0.
		string output = Play("addRandomEvent scriptAlt", "clearRandomEvent", "switchRandomEvent", "addRandomEvent scriptGo 100", "addRandomEvent scriptAlt 0", "switchRandomEvent", "print no");
		Assert.Equal(new[] { "No event found in DoSwitchRandomEvent()", "went to scriptGo" }, Logs(output));
		Assert.Contains(Logs(Play("switchRandomEvent scriptGo scriptAlt", "print no")).Single(), new[] { "went to scriptGo", "went to scriptAlt" });
	}

	[Fact]
	public void PrintLogsAtItsLevelsAndPrintAllVarsListsVariables()
	{
		string output = Play("print a line", "printDebug b", "printInfo c", "printWarn d", "printAlert e", "printError f", "print", "var hero Alex", "var count 2", "printAllVars");

		// A bare print logs nothing. printAllVars lists the variables in the order they were set.
		Assert.Equal(new[] { "TRACE a line", "DEBUG b", "INFO c", "WARN d", "ALERT e", "ERROR f", "TRACE Variable: hero = Alex", "TRACE Variable: count = 2" }, Logs(output, level: true));
	}

	[Fact]
	public void SpeakRandomSpeaksOneOfTheLines()
	{
		string output = Play("speakRandom Abigail Hello there;Hi you;Hey", "print spoke");

		Assert.Contains(output.Split('\n').Single(l => l.StartsWith("Abigail: ")), new[] { "Abigail: Hello there", "Abigail: Hi you", "Abigail: Hey" });
		// speak waits for a click, so "spoke" is logged only after the press.
		Assert.Equal(new[] { "spoke" }, Logs(Game.Host("press MouseLeft")));
	}

	[Fact]
	public void SimAndUnsimRunTheSimultaneousMarkers()
	{
		// The three markers are handed to the game's simultaneous commands, and the prints around
		// them still run.
		string output = Play("sim", "print a", "unsim", "endsim", "print b");

		Assert.Contains("[game] sim runs beginSimultaneousCommand", output);
		Assert.Contains("[game] unsim runs endSimultaneousCommand", output);
		Assert.Contains("[game] endsim runs endSimultaneousCommand", output);
		Assert.Equal(new[] { "a", "b" }, Logs(output));
	}

	[Fact]
	public void EventEndForgetsEverythingTheEventSetUp()
	{
		Game.Host("warp ScriptTown");
		Play("var hero Alex", "array fruit (a;b)", "class cls(f = 1)", "addAnswer \"Go\" scriptGo", "addRandomEvent scriptGo", "setGotoEvent there scriptGo");
		// A second play starts a new event, so none of what the first set up survives: variables
		// stay unreplaced, lookups fail and the question has no answers.
		string output = Play("print $place $hero $fruit $cls.f", "switchRandomEvent", "gotoEvent there", "dynamicQuestion Q");

		Assert.Equal(new[] { "$place $hero $fruit $cls.f", "No event found in DoSwitchRandomEvent()", "Unknown goto event: there" }, Logs(output));
		Assert.Contains("event> quickQuestion Q \n", output);
	}

	[Fact]
	public void ReplacementTakesLongestNamesAndHighIndexesFirstAndRandomItems()
	{
		// Names sharing a prefix, and indexes 1, 10 and 11. Replacing the longest names and
		// highest indexes first stops $name from taking the start of $nameLong and $nums.1 from
		// taking the start of $nums.11.
		string items = string.Join(';', Enumerable.Range(0, 12).Select(i => "n" + i));
		string output = Play(new[] { "var name short", "var nameLong long", $"array nums ({items})", "print $nameLong $name $nums.11 $nums.10 $nums.1" }
			.Concat(Enumerable.Repeat("print $$nums", 30)).ToArray());

		string[] logs = Logs(output);
		Assert.Equal("long short n11 n10 n1", logs[0]);
		Assert.All(logs[1..], l => Assert.Contains(l, items.Split(';')));
		// Thirty random picks from 12 items should not all match; the chance they do is 12^-29.
		Assert.True(logs[1..].Distinct().Count() > 1);
	}

	[Fact]
	public void HarmlessMistakesAreLoggedAndTheEventGoesOn()
	{
		// Each bad line is logged. The event still reaches its end, so no event is current
		// afterwards.
		string output = Play("if 1 == 1", "gsq PLAYER_WEARING_HAT 1 print no", "foreach nothing {print no}", "arrayAdd nothing x", "sum lonely", "print goes on");

		Assert.Contains("Bad command: if 1 == 1", output);
		Assert.Contains("Incorrect format. Needs a # in there", output);
		Assert.Contains("Unknown array: nothing", output);
		Assert.Contains("No array found with name: nothing in DoArrayAdd()", output);
		Assert.Contains("missing args to sum: sum lonely", output);
		Assert.Equal("goes on", Logs(output)[^1]);
		Assert.Null(Game.Run(() => StardewValley.Game1.CurrentEvent));
	}
}
