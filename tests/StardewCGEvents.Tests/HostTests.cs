/*
 * Drives the game through text commands passed to Game.Host and checks two things: the returned
 * log text, and game state read back through Game.Run. One test plays a CG script, checks pixels
 * of the screenshots and clicks through to the end of the event. The other checks that a failing
 * script line is logged while the later lines, and the later host commands, still run.
 */
using Microsoft.Xna.Framework;
using StardewValley;
using Xunit;

namespace StardewCGEvents.Tests;

public class HostTests : GameTest
{
	public HostTests(GameFixture game) : base(game) { }

	[Fact]
	public void PlaysAnEventScriptAndDrawsItsCG()
	{
		string shot = Path.Combine(Path.GetTempPath(), "host-test.png");
		string output = Game.Host("play cg red/speak Abigail \"Hi there\"/end", "wait 500", "screenshot " + shot);

		Assert.Contains("event> cg red", output);
		Assert.Contains("event> speak Abigail \"Hi there\"", output);
		Assert.Contains("Abigail: Hi there", output);
		Assert.True(Game.Run(() => CGManager.cgActive));
		// Reloads whatever file the last `screenshot` command wrote to `shot` and reads one pixel,
		// so each call reflects the most recent screenshot.
		Color ShotPixel(int x, int y) => Game.Run(() =>
		{
			var texture = Microsoft.Xna.Framework.Graphics.Texture2D.FromFile(Game1.graphics.GraphicsDevice, shot);
			var data = new Color[1];
			texture.GetData(0, new Rectangle(x, y, 1, 1), data, 0, 1);
			return data[0];
		});
		// Red at the top comes from the `cg red` image; lower down, Wheat covers it while the
		// speak text is shown.
		Assert.Equal(Color.Red, ShotPixel(640, 100));
		Assert.Equal(Color.Wheat, ShotPixel(640, 500));

		Game.Host("press MouseRight", "screenshot " + shot); // the screenshot right after the press shows the text hidden
		Assert.Equal(Color.Red, ShotPixel(640, 500));

		// Two left clicks after a short wait get past the speak line, so the script reaches `end`
		// and the current event is cleared.
		output = Game.Host("wait 200", "press MouseLeft", "press MouseLeft");
		Assert.Contains("event> end", output);
		Assert.Null(Game.Run(() => Game1.CurrentEvent));
	}

	[Fact]
	public void AnExceptionIsLoggedAndTheNextCommandsAndLinesRun()
	{
		string output = Game.Host("play puppet red Characters\\Abigail 0 0 16 32 2 0/puppetFlip red/speak Abigail \"after\"", "press MouseLeft", "tile cg", "play speak Sam \"still here\"");

		// The flip has no direction argument; the exception is logged, and the speak line and
		// later host commands still run.
		Assert.Contains("command 'puppetFlip red' failed: System.NullReferenceException", output);
		Assert.Contains("Abigail: after", output);
		Assert.Contains("[SMAPI] 'tile cg' failed:", output);
		Assert.Contains("Sam: still here", output);
	}
}
