// Stand-in host for SMAPI and the game: starts the game, loads the mods from their manifests and the save,
// then carries out one typed line at a time (the formats are in README.md). The tests use it too.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI;
using StardewModdingAPI.Framework;
using StardewValley;
using StardewValley.Objects;
using StardewValley.Triggers;

namespace StardewHost;

public static class Runner
{
	/* The repository root: the folder holding StardewCGEvents.slnx above this program. */
	public static string Root
	{
		get
		{
			var dir = new DirectoryInfo(AppContext.BaseDirectory);
			while (dir != null && !File.Exists(Path.Combine(dir.FullName, "StardewCGEvents.slnx")))
				dir = dir.Parent;
			return dir?.FullName ?? Directory.GetCurrentDirectory();
		}
	}

	public static string DefaultModFolder => Path.Combine(Root, "src", "bin", AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug", "net10.0");

	public static void Start(IEnumerable<string> modFolders, IEnumerable<string> contentFolders, string savePath)
	{
		new Game1().CreateDevice();
		LocalizedContentManager.Folders.Add(Path.Combine(Root, "stubs", "Content"));
		LocalizedContentManager.Folders.AddRange(contentFolders.Select(Path.GetFullPath));
		Game1.mouseCursors = Game1.content.Load<Texture2D>("LooseSprites/Cursors");
		ModLoader.LoadAll(modFolders);
		SaveGame.Load(savePath ?? Path.Combine(Root, "stubs", "save.json"));
		Context.IsWorldReady = true;
		ModEvents.Shared.RaiseSaveLoaded();
		Game1.Tick();
	}

	/* Ticks until the event ends, waits for input (a dialogue box) or waits on time (its command does not advance). */
	public static void RunEvent()
	{
		for (int i = 0; i < 100000 && Game1.CurrentEvent is Event e && Game1.activeClickableMenu == null; i++)
		{
			int index = e.CurrentCommand;
			string command = e.GetCurrentCommand();
			Game1.Tick();
			if (Game1.CurrentEvent == e && e.CurrentCommand == index && e.GetCurrentCommand() == command)
				break;
		}
	}

	public static void Wait(int milliseconds)
	{
		for (int i = 0; i < Math.Ceiling(milliseconds * 60 / 1000.0); i++)
			Game1.Tick();
	}

	/* Carries out one line; returns false on `quit`. As SMAPI does, an exception that escapes the line is logged. */
	public static bool Execute(string line)
	{
		try
		{
			return Carry(line);
		}
		catch (Exception ex)
		{
			Console.WriteLine($"[SMAPI] '{line.Trim()}' failed: {ex}");
			return true;
		}
	}

	private static bool Carry(string line)
	{
		string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0)
			return true;
		string rest = line.Trim()[words[0].Length..].Trim();
		var menu = Game1.activeClickableMenu;
		switch (words[0].ToLower())
		{
			case "quit":
				return false;
			case "play":
				Game1.CurrentEvent = new Event(rest);
				break;
			case "warp":
				Game1.warpFarmer(words[1], words.Length > 3 ? int.Parse(words[2]) : 10, words.Length > 3 ? int.Parse(words[3]) : 10);
				break;
			case "action":
				if (!TriggerActionManager.TryRunAction(rest, out string error, out _))
					Console.WriteLine($"[game] Action '{rest}' failed: {error}");
				break;
			case "tile":
				Game1.currentLocation.performAction(rest, Game1.player, Game1.player.TilePoint);
				break;
			case "use":
				var item = rest.StartsWith("(F)") ? new Furniture(rest) : new StardewValley.Object(rest);
				item.Location = Game1.currentLocation;
				Console.WriteLine($"[game] checkForAction {rest}: {item.checkForAction(Game1.player)}");
				break;
			case "talk":
				var npc = Game1.getCharacterFromName(words[1]);
				if (npc?.Dialogue is not { } dialogue || !dialogue.TryGetValue(words[2], out string text))
				{
					Console.WriteLine($"[game] {words[1]} has no dialogue '{words[2]}'.");
					break;
				}
				npc.CurrentDialogue.Push(new Dialogue(npc, words[2], text));
				Game1.drawDialogue(npc);
				break;
			case "press":
				ModEvents.Shared.RaiseButtonPressed(words[1]);
				if (words[1].Equals("MouseLeft", StringComparison.OrdinalIgnoreCase))
					menu?.receiveLeftClick(Game1.getOldMouseX(), Game1.getOldMouseY());
				else if (words[1].Equals("MouseRight", StringComparison.OrdinalIgnoreCase))
					menu?.receiveRightClick(Game1.getOldMouseX(), Game1.getOldMouseY());
				else if (Enum.TryParse(words[1], true, out Keys key))
					menu?.receiveKeyPress(key);
				break;
			case "mouse":
				Game1.mousePosition = new Point(int.Parse(words[1]), int.Parse(words[2]));
				break;
			case "answer":
				if (menu is { isQuestion: true })
				{
					menu.selectedResponse = int.Parse(words[1]) - 1;
					menu.receiveLeftClick(Game1.getOldMouseX(), Game1.getOldMouseY());
				}
				break;
			case "wait":
				Wait(int.Parse(words[1]));
				return true;
			case "screenshot":
				using (var stream = File.Create(rest))
					Game1.screen.SaveAsPng(stream, Game1.screen.Width, Game1.screen.Height);
				return true;
			default:
				if (ModHelper.Commands.TryGetValue(words[0], out var command))
					command(words[0], words[1..]);
				else
					Console.WriteLine($"Unknown command: {words[0]}");
				break;
		}
		if (Game1.CurrentEvent != null && Game1.activeClickableMenu == null)
			RunEvent();
		else
			Game1.Tick();
		return true;
	}
}
