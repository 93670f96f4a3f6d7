using System.Collections.Concurrent;
using System.Text;
using StardewHost;
using StardewValley;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StardewCGEvents.Tests;

/* Starts the game once, on its own thread (the GraphicsDevice belongs to it), and loads the mod's build output
 * through the host's loader, with the test content folder and the content packs under Packs/. */
public sealed class GameFixture : IDisposable
{
	public static string TestFolder => Path.Combine(Runner.Root, "tests", "StardewCGEvents.Tests");
	public static string DefaultSave => Path.Combine(Runner.Root, "stubs", "save.json");

	/// <summary>
	/// A single consumer thread runs every queued action in order, on the thread that owns the
	/// GraphicsDevice.
	/// </summary>
	private readonly BlockingCollection<Action> work = new();
	private readonly StringBuilder output = new();

	public GameFixture()
	{
		// A background thread never keeps the test process alive.
		new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true }.Start();
		Run(() =>
		{
			// Set before Start so every log line lands in output, which Host slices.
			Console.SetOut(new StringWriter(output));
			var mods = new[] { AppContext.BaseDirectory }.Concat(Directory.GetDirectories(Path.Combine(TestFolder, "Packs")));
			Runner.Start(mods, new[] { Path.Combine(TestFolder, "Content") }, DefaultSave);
		});
	}

	/* Runs code on the game thread. */
	public T Run<T>(Func<T> func)
	{
		T result = default;
		Exception error = null;
		using var done = new ManualResetEventSlim();
		work.Add(() =>
		{
			// Caught here and rethrown to the caller. An escaping exception would end the worker,
			// and every later Run would block for ever.
			try { result = func(); }
			catch (Exception ex) { error = ex; }
			done.Set();
		});
		// Never call Run from inside a Run: the only worker would wait on itself.
		done.Wait();
		if (error != null)
			throw new Exception("On the game thread: " + error.Message, error);
		return result;
	}

	public void Run(Action action) => Run(() => { action(); return 0; });

	/* Carries out host lines, as typed into the host, and returns what they printed. */
	public string Host(params string[] lines) => Run(() =>
	{
		// Remembers the offset so only the text printed by these lines is returned.
		int start = output.Length;
		foreach (string line in lines)
			Runner.Execute(line);
		return output.ToString(start, output.Length - start);
	});

	/* Ends any event, lets the mod's delayed clean-up run, and reloads a save. */
	public void Reset(string save = null) => Run(() =>
	{
		Game1.CurrentEvent?.exitEvent();
		Game1.activeClickableMenu = null;
		// 1600 ms runs past the mod's 1.5 s delayed clean-up, so nothing from the last test
		// lingers.
		Runner.Wait(1600);
		SaveGame.Load(save ?? DefaultSave);
	});

	public void Dispose() => work.CompleteAdding();
}

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameFixture> { }

/// <summary>
/// All tests share one fixture, and with parallelisation off they run one at a time.
/// </summary>
[Collection("Game")]
public abstract class GameTest
{
	protected readonly GameFixture Game;

	protected GameTest(GameFixture game)
	{
		Game = game;
		// Every test starts with no event or menu, on a freshly loaded save.
		game.Reset();
	}
}
