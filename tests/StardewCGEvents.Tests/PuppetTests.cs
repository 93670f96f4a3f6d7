/*
 * Plays puppet, camera, actor and sprite commands through the host and checks the results in two
 * ways: fields of the live Puppet objects in PuppetManager.puppets, and pixels of screenshots.
 * Timed moves are checked by stepping Game1.Tick one frame at a time, to land just before and just
 * after an end time. Positions follow one rule: a puppet at x, y in -0.5..0.5 sits at (640 +
 * x·640, 360 + y·360). CornflowerBlue in a screenshot means no puppet or sprite covers that pixel.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using Xunit;

namespace StardewCGEvents.Tests;

/* Puppets, camera moves, actor frames and animations, temporary sprites, endTeleport and openAllDoors (J17-J22). */
public class PuppetTests : GameTest
{
	/// <summary>
	/// A single file, overwritten by each Pixel call.
	/// </summary>
	private static readonly string Shot = Path.Combine(Path.GetTempPath(), "puppet-test.png");

	public PuppetTests(GameFixture game) : base(game) { }

	/// <summary>
	/// Returns the live object, so fields read later reflect the ticks run since the call.
	/// </summary>
	private Puppet P(string name) => Game.Run(() => PuppetManager.puppets[name]);

	/* Takes a screenshot through the host and returns its pixel at x, y. */
	private Color Pixel(int x, int y)
	{
		Game.Host("screenshot " + Shot);
		return Game.Run(() =>
		{
			// Loads the screenshot as a texture, reads one pixel, and disposes the texture when
			// the lambda ends.
			using var texture = Texture2D.FromFile(Game1.graphics.GraphicsDevice, Shot);
			var data = new Color[1];
			texture.GetData(0, new Rectangle(x, y, 1, 1), data, 0, 1);
			return data[0];
		});
	}

	/* Ticks (1/60 s each) while the next tick is still before the goal time. */
	private void TickUntilBefore(Func<double> goal) => Game.Run(() =>
	{
		// The goal is evaluated before every tick. The loop stops when one more 1/60 s step would
		// reach it, leaving the next Game1.Tick to cross it. For example, at 9983.33 ms with a
		// goal of 10000, 9983.33 + 16.67 is not below 10000, so the loop stops there.
		while (Game1.currentGameTime.TotalGameTime.TotalMilliseconds + TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60).TotalMilliseconds < goal())
			Game1.Tick();
	});

	[Fact]
	public void PuppetsComeFromEverySourceAndAreDrawnOnTheHudInListOrder()
	{
		// Five sources: a Puppets asset (the extra argument 3 picks frame 3), a Puppet asset by
		// bare name, a Characters asset, object id 390, and an unknown name that falls back to the
		// pufferfish on springobjects.
		string output = Game.Host("play puppet f Puppets\\ptest_a 0 0 16 16 6 3/puppet b ptest_b 0 0 16 16 6/"
			+ "puppet d Characters\\Abigail -0.5 0 16 32 6/puppet c 390 0.5 0 16 16 6/puppet e nope 0 0.5 16 16 6");

		Assert.Contains("ERROR StardewCGEvents] Could not find texture for puppet with source \"nope\". Have a Pufferfish instead.", output);
		Assert.Equal(new[] { "Puppets/ptest_a", "Puppet/ptest_b", "Characters/Abigail", "Maps/springobjects", "Maps/springobjects" },
			new[] { "f", "b", "d", "c", "e" }.Select(n => P(n).texture.Name));
		Assert.Equal(new Rectangle(16, 16, 16, 16), P("f").source);
		Assert.Equal(new Rectangle(0, 0, 16, 32), P("d").source);
		Assert.Equal(new Rectangle(96, 256, 16, 16), P("c").source);
		Assert.Equal(new Rectangle(128, 80, 16, 16), P("e").source);
		// d at x -0.5 sits at 640 - 320 = 320; e at y 0.5 sits at 360 + 180 = 540.
		Assert.Equal(new Vector2(320, 360), P("d").position);
		Assert.Equal(new Vector2(640, 540), P("e").position);

		// f and b both sit at the centre. b, later in the list, is drawn over f, so its magenta
		// shows.
		Assert.Equal(new Color(255, 0, 255), Pixel(640, 360));
		// c is drawn 16 px at 4x, i.e. 64 px centred on 960. So x 991 is its last pixel and x 993
		// is past its edge.
		Assert.Equal(new Color(230, 230, 230), Pixel(960 + 31, 360 + 31));
		Assert.Equal(Color.CornflowerBlue, Pixel(960 + 33, 360));
		// puppetFront moves f to the end of the drawing order, so its yellow now covers b.
		Game.Host("play puppetFront f");
		Assert.Equal(new Color(255, 255, 0), Pixel(640, 360));
	}

	[Fact]
	public void PuppetsMoveTurnAndScaleAtOnceOrReachTheGoalExactlyAtTheEndTime()
	{
		Game.Host("play puppet a ptest_a 0 0 16 16 6/puppet b ptest_b 0 0 16 16 6/puppet c ptest_b 0 0 16 16 6/"
			+ "puppetDefinePosition corner -0.5 -0.5/puppetPosition b corner/puppetRotateTo b 45 0/puppetScale b 3/"
			+ "puppetPositionName c corner 300/puppetRotateTo a 90 500/puppetPosition a 0.5 0.5 500");
		var (a, b, c) = (P("a"), P("b"), P("c"));

		Assert.Equal(new Vector2(320, 180), b.position);
		Assert.Equal(MathHelper.ToRadians(45), b.rotation);
		// A scale argument of 3 yields displayScale 2, matching size 6 giving 4 in the frame test.
		Assert.Equal(2f, b.displayScale, 0.001f);
		// One tick before the rotation's goal the angle is still short of 90°. The next tick sets
		// it exactly and ends rotating, and one more tick lands the move exactly on 0.5, 0.5, i.e.
		// 960, 540.
		TickUntilBefore(() => a.goalTimeRotate);
		Assert.True(a.rotating && a.rotation < MathHelper.ToRadians(90));
		Game.Run(Game1.Tick);
		Assert.Equal(MathHelper.ToRadians(90), a.rotation);
		Assert.True(!a.rotating && a.moving && a.x < 0.5f);
		Game.Run(Game1.Tick);
		Assert.Equal((0.5f, 0.5f, new Vector2(960, 540), false), (a.x, a.y, a.position, a.moving));
		Assert.Equal((-0.5f, -0.5f), (c.x, c.y));
	}

	[Fact]
	public void PuppetsFlipHideShowAndFadeAndAreGoneAfterTheEvent()
	{
		Game.Host("play puppet a ptest_a 0 0 16 16 6/puppet b ptest_b 0.5 0 16 16 6/puppet c ptest_b -0.5 0 16 16 6/"
			+ "puppetFlip a left/puppetFlip b up/puppetFlip c right/puppetHide a b/puppetShow b/puppetFadeOut 300 c");
		var (a, b, c) = (P("a"), P("b"), P("c"));

		// left flips horizontally, up flips vertically and right flips nothing. puppetHide takes
		// several names.
		Assert.Equal((SpriteEffects.FlipHorizontally, SpriteEffects.FlipVertically, SpriteEffects.None), (a.flip, b.flip, c.flip));
		Assert.Equal((true, false), (a.hidden, b.hidden));
		// a at the centre is hidden and nothing else is drawn there.
		Assert.Equal(Color.CornflowerBlue, Pixel(640, 360));
		Game.Host("wait 350");
		// The 300 ms fade has ended by 350 ms, leaving c fully transparent.
		Assert.Equal(Color.Transparent, c.color);
		// puppetClear hides every puppet, whatever fade each is in.
		Game.Host("play puppetFadeIn 300 c/puppetFade 300 b/puppetClear");
		Assert.True(a.hidden && b.hidden && c.hidden);
		// puppetShow with no names shows all. By 350 ms c has faded in to White and b has faded to
		// Transparent.
		Game.Host("play puppetShow", "wait 350");
		Assert.Equal((Color.White, Color.Transparent, false), (c.color, b.color, a.hidden));
		Assert.Equal(new Color(127, 0, 0), Pixel(640 + 31, 360));

		// By now the puppets' event has ended long enough for them to be removed from the
		// dictionary and no longer drawn.
		Game.Host("wait 1200");
		Assert.Empty(Game.Run(() => PuppetManager.puppets));
		Assert.Equal(Color.CornflowerBlue, Pixel(640 - 31, 360));

		// a new event within the 1.5 s keeps its puppets
		Game.Host("play puppet x ptest_a 0 0 16 16 6", "wait 1000", "play puppet y ptest_b 0 0 16 16 6/speak Abigail \"Hi\"", "wait 600");
		// x's event ended 1000 + 600 = 1600 ms ago, past 1.5 s, so x is gone. y belongs to the
		// event still waiting on speak. The dictionary and the drawing list agree.
		Assert.Equal(new[] { "y" }, Game.Run(() => PuppetManager.puppets.Keys.ToArray()));
		Assert.Equal(new[] { P("y") }, Game.Run(() => PuppetManager.puppetList.ToArray()));
	}

	[Fact]
	public void PuppetFramesPickSheetCellsAndAnimationsPlayTheirLoopsThenTheEndFrame()
	{
		// On ptest_a, frames fill rows of two 16 px cells: 1 → 16,0, 2 → 0,16, 3 → 16,16. A 64 px
		// wide cell does not fit a second frame, so w stays at 0,0 and the error is logged.
		string output = Game.Host("play puppet a ptest_a 0 0 16 16 6 1/puppet w ptest_a 0 0 64 16 6/puppetFrame a 2/puppetFrame w 1");
		Assert.Equal(new Rectangle(0, 16, 16, 16), P("a").source);
		Assert.Equal(new Rectangle(0, 0, 64, 16), P("w").source);
		Assert.Contains("Error in calculating puppet spritesheet", output);

		Game.Host("play puppetFrame a 1/puppetAnimate a (2 3) time 100 loops 2 endFrame 1");
		// Collects each distinct frame shown while animating, for at most 60 ticks. Two loops of
		// (2 3) at 100 ms each, then endFrame 1, give 2, 3, 2, 3, 1.
		var shown = Game.Run(() =>
		{
			var a = PuppetManager.puppets["a"];
			var frames = new List<int> { a.frame };
			for (int i = 0; i < 60 && a.animating; i++)
			{
				Game1.Tick();
				if (frames[^1] != a.frame)
					frames.Add(a.frame);
			}
			return frames;
		});
		Assert.Equal(new[] { 2, 3, 2, 3, 1 }, shown);
		Assert.Equal(new Rectangle(16, 0, 16, 16), P("a").source);
		Assert.Equal(4f, P("a").displayScale, 0.001f);
	}

	[Fact]
	public void CameraMovesOverTimeAndAWaitingMoveHoldsTheEvent()
	{
		// A known viewport origin makes the camera results absolute; it is restored at the end of
		// the test.
		Game.Run(() => Game1.viewport = new(0, 0, 1280, 720));
		// moveCamera does not hold the event, so speak runs at once. The view ends centred on tile
		// 20,15: 20·64 + 32 - 640 = 672 and 15·64 + 32 - 360 = 632.
		string output = Game.Host("play moveCamera 20 15 500/speak Sam \"on\"");
		Assert.Contains("Sam: on", output);
		Game.Host("wait 520");
		Assert.Equal((672, 632), Game.Run(() => (Game1.viewport.X, Game1.viewport.Y)));

		output = Game.Host("press MouseLeft", "play viewportMoveTo 10 8 500 true/speak Sam \"after\"", "wait 250");
		// Halfway through 500 ms the view is midway between the two positions: (672 + 32) / 2 =
		// 352 and (632 + 184) / 2 = 408.
		Assert.Equal((352, 408), Game.Run(() => (Game1.viewport.X, Game1.viewport.Y)));
		var current = Game.Run(() => EventScript_ViewportMoveTo.current);
		// A moveCamera issued during a waiting move must leave the running move in
		// EventScript_ViewportMoveTo.current, and the speak line after it stays held.
		Game.Run(() => Game1.CurrentEvent.tryEventCommand(Game1.currentLocation, Game1.currentGameTime, new[] { "moveCamera", "0", "0" }));
		Assert.Same(current, Game.Run(() => EventScript_ViewportMoveTo.current));
		Assert.DoesNotContain("Sam: after", output);
		output = Game.Host("wait 270");
		// The move has reached tile 10,8: 10·64 + 32 - 640 = 32 and 8·64 + 32 - 360 = 184. Only
		// now does the held speak line run.
		Assert.Equal((32, 184), Game.Run(() => (Game1.viewport.X, Game1.viewport.Y)));
		Assert.Contains("Sam: after", output);
		Game.Run(() => Game1.viewport = new(0, 0, 1280, 720));
	}

	[Fact]
	public void ActorsShowFramesHaltAndAnimate()
	{
		var (abigail, sam) = Game.Run(() => (Game1.getCharacterFromName("Abigail"), Game1.getCharacterFromName("Sam")));
		// Set by hand so that haltCharacter has movement to clear.
		sam.isMoving = true;
		// A bare frame number applies to the farmer. The event stops at the speak line, so only
		// frame 9 is set before the click.
		string output = Game.Host("play showFrameWithFlip 9/speak Sam \"one\"/showFrameWithFlip farmer 7 true/showFrameWithFlip Abigail 5 true/"
			+ "haltCharacter Sam/animateName Abigail stretch false true 80 offset/animateName Sam wave/animateName Sam nope/tempActor Sam 5 6 2");
		var farmer = Game.Run(() => Game1.player.FarmerSprite);
		Assert.Equal((9, 9, false), (farmer.currentFrame, farmer.CurrentAnimation[0].frame, farmer.CurrentAnimation[0].flip));

		output = Game.Host("press MouseLeft");
		Assert.Equal((7, 7, true), (farmer.currentFrame, farmer.CurrentAnimation[0].frame, farmer.CurrentAnimation[0].flip));
		Assert.Equal((5, true), (abigail.Sprite.CurrentFrame, abigail.flip));
		Assert.False(sam.isMoving);
		// animateName expands into the game's animate command with frames from a named
		// description; the offset flag adds a positionOffset line.
		Assert.Contains("event> animate Abigail False True 80 22\nevent> positionOffset Abigail 4 -8\n", output);
		Assert.Contains("event> animate Sam False True 100 16\n", output);
		Assert.Contains("WARN StardewCGEvents] Error in DoAnimateName: Did not find animation in animationDescriptions: nope", output);
		Assert.Contains("event> addTemporaryActor Sam 16 32 5 6 2 true Character", output);
	}

	[Fact]
	public void SpriteObjectsAreTemporarySpritesAtTheirTile()
	{
		Game.Run(() => Game1.viewport = new(0, 0, 1280, 720));
		// Tiles become pixels at 64 px each: 12,8 → 768,512 and 3,2 → 192,128.
		Game.Host("play spriteObject 390 12 8/addTemporaryAnimatedSpriteObject Puppets\\ptest_a 3 2");
		var sprites = Game.Run(() => Game1.currentLocation.TemporarySprites.Select(s => (s.textureName, s.sourceRect, s.Position)).ToList());

		Assert.Equal(new[] { ("Maps/springobjects", new Rectangle(96, 256, 16, 16), new Vector2(768, 512)),
			("Puppets\\ptest_a", new Rectangle(0, 0, 16, 16), new Vector2(192, 128)) }, sprites);
		// The object is drawn 64 px square from 768,512, so 768 + 63 is still inside it.
		Assert.Equal(new Color(230, 230, 230), Pixel(768 + 63, 512 + 63));
		Assert.Equal(new Color(255, 0, 0), Pixel(192 + 63, 128));
	}

	[Fact]
	public void EndTeleportEndsTheEventThereAndFacesThatWayAfterTheDelay()
	{
		// endTeleport ends the event at once, so speak never runs. The player lands at Farm 3,4
		// facing 0, and turns to direction 3 only after the further wait.
		string output = Game.Host("play endTeleport Farm 3 4 3/speak Sam \"never\"", "wait 1000");
		Assert.DoesNotContain("Sam: never", output);
		Assert.Equal(("Farm", new Point(3, 4), 0), Game.Run(() => (Game1.currentLocation.Name, Game1.player.TilePoint, Game1.player.FacingDirection)));
		Game.Host("wait 600");
		Assert.Equal(3, Game.Run(() => Game1.player.FacingDirection));
	}

	[Fact]
	public void OpenAllDoorsOpensEveryDoorOfTheLocation()
	{
		Game.Reset(Path.Combine(GameFixture.TestFolder, "puppet-save.json"));
		Game.Host("play openAllDoors");
		// Doors are sorted by X so the comparison does not depend on the order the set returns
		// them in.
		Assert.Equal(new[] { new Point(1, 2), new Point(6, 3) }, Game.Run(() => Game1.getLocationFromName("PuppetTown").openDoors.OrderBy(p => p.X).ToArray()));
	}

	[Fact]
	public void HarmlessMistakesAreLoggedAndTheEventGoesOn()
	{
		// Each line holds a mistake: too few arguments to puppet, unknown puppet names,
		// puppetFrame with no frame, and an unknown NPC. Each is logged and speak still runs.
		// puppets stays empty because `puppet a` failed.
		string output = Game.Host("play puppet a ptest_a 0 0/puppetPosition ghost 0.5 0.5 100/puppetScale ghost 2/puppetFrame a/showFrameWithFlip Nobody 3/speak Sam \"on\"");
		Assert.Contains("ERROR StardewCGEvents] Bad number of args in DoPuppet in Commands.cs", output);
		Assert.Contains("TRACE StardewCGEvents] Unknown puppet: ghost", output);
		Assert.Contains("Bad number of args in DoPuppetFrame", output);
		Assert.Contains("Unknown puppet name in SetScale(): ghost", output);
		Assert.Contains("command 'showFrameWithFlip Nobody 3' failed: no NPC found with name 'Nobody'", output);
		Assert.Contains("Sam: on", output);
		Assert.Empty(Game.Run(() => PuppetManager.puppets));
	}
}
