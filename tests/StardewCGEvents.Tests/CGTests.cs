using Microsoft.Xna.Framework;
using StardewValley;
using Xunit;

namespace StardewCGEvents.Tests;

/* CG and visual-novel jobs (J1-J4, J34, CG parts of J27/J28). CG/cgtest_base.png is 16x9: columns 0-3 the skin mark
 * (0,180,0), 4-7 the hair mark (0,0,120), 8-11 the eye mark (120,0,0), 12-15 white; each CG pixel is 80x80 on screen.
 * cgtest_layer.png: the same size, magenta on columns 12-15, half-transparent white on row 8 of columns 8-11, clear elsewhere;
 * cgtest_small.png: 2x2. */
public class CGTests : GameTest
{
	public CGTests(GameFixture game) : base(game) { }

	/// <summary>
	/// Palette colours for the skin, hair and eye marks. CGArgsReadEveryOptionAndColour checks that
	/// the colour names give the same values.
	/// </summary>
	static readonly Color Skin = new(225, 170, 130), Hair = new(140, 60, 30), Eyes = new(40, 90, 200), Sky = Color.CornflowerBlue;

	/* The pixel of the frame drawn now, as `screenshot` saves it. */
	Color Pixel(int x, int y) => Game.Run(() =>
	{
		// Draws a frame first, so the pixel shows the current state rather than the last frame
		// drawn before the host lines ran.
		Game1.DrawFrame();
		var data = new Color[1];
		Game1.screen.GetData(0, new Rectangle(x, y, 1, 1), data, 0, 1);
		return data[0];
	});

	/// <summary>
	/// Allows 3 per channel, so blending and rounding do not fail an exact match.
	/// </summary>
	static void Near(Color expected, Color actual)
		=> Assert.True(Math.Abs(expected.R - actual.R) <= 3 && Math.Abs(expected.G - actual.G) <= 3 && Math.Abs(expected.B - actual.B) <= 3, $"expected {expected}, drawn {actual}");

	bool Showing => Game.Run(() => CGManager.cgActive);

	[Fact]
	public void CgDrawsTheCGWithItsLayersAndPalettesAndCgLayerAddsAScaledFadedPlaceholder()
	{
		// Three layers fail in different ways: a 2x2 size mismatch, a missing asset, and a cgLayer
		// naming no CG. Each is only logged, and the event still reaches the speak.
		string output = Game.Host("play cg cgtest_base layer cgtest_small layer cgtest_nothing layer cgtest_layer palette skin palette hair palette eyes"
			+ "/cgLayer nosuchcg scale 0.5 opacity 0.5/speak Abigail \"Hi\"/end");

		Assert.Contains("Could not add layer to CG because dimensions were different. Source: 16x9 Layer: 2x2", output);
		Assert.Contains("Could not add cg layer: cgtest_nothing", output);
		Assert.Contains("Missing CG in CGManager GetCGLayerFromArgs(): nosuchcg", output);
		// Each CG pixel is 80 screen pixels, so x 40, 360, 680 and 1000 fall in CG columns 0, 4, 8
		// and 12.
		Near(Skin, Pixel(40, 40));
		Near(Hair, Pixel(360, 40));
		Near(Eyes, Pixel(680, 40));
		Near(Color.Magenta, Pixel(1000, 40));
		// the grey placeholder, half size and half opacity, over the eye column in the middle of the screen
		Near(new Color(64 + 20, 64 + 45, 64 + 100), Pixel(640, 360));
		// At half size the placeholder spans y 180 to 540, so y 170 is just above it and shows the
		// eye colour unfaded.
		Near(Eyes, Pixel(680, 170));

		// the same CG again in a new event: no palette nor layer left on it, and the ended event's clean-up leaves it shown
		Game.Host("press MouseLeft", "play cg cgtest_base/speak Abigail \"Again\"/end", "wait 1600");
		// The raw mark colour shows that no palette carried over from the previous event.
		Near(new Color(0, 180, 0), Pixel(40, 40));
		Near(Color.White, Pixel(1000, 40));
	}

	[Fact]
	public void VnDrawsTheDialogueAndTheQuestionInVnStyle()
	{
		Game.Host("mouse 600 200", "play vn cgtest_base/speak Abigail \"Hello there\"/quickQuestion Pick one#Yes please#No thanks(break)print cgtest-yes(break)print cgtest-no/end");
		Near(new Color(0, 180, 0), Pixel(100, 450)); // no box while the VN fades in
		Near(new Color(0, 180, 0), Pixel(76, 540));
		Game.Host("wait 600");
		Near(new Color(0, 180, 0), Pixel(100, 450)); // still no box: the text lies on the CG
		Near(Color.White, Pixel(52, 470)); // the speaker's name
		Near(Color.White, Pixel(76, 540)); // the text

		Game.Host("press MouseLeft", "wait 100");
		// x 300 is CG column 3, so the mark lies over the skin mark.
		Near(new Color(96, 208, 96), Pixel(300, 395)); // the selected answer's half-transparent mark over the CG, not the box
		Near(Color.White, Pixel(566, 410)); // its text shows through the mark
		// 0.6 × 255 = 153 on every channel, plus 0.4 × 120 = 48 blue from the hair mark.
		Near(new Color(153, 153, 153 + 48), Pixel(572, 476)); // "No thanks", faded, over the hair column
		Assert.Contains("cgtest-no", Game.Host("answer 2"));
	}

	[Fact]
	public void CgClearRemovesTheCGAfterTheOldOneFadedOutUnderTheNew()
	{
		// The black CG fades in over 1 s, so at 500 ms red lies about halfway between 255 and 0.
		Game.Host("play cg white/cg black fade 1/speak Abigail \"Hi\"/vnClear/speak Abigail \"Bye\"/end", "wait 500");
		Color halfway = Pixel(640, 100);
		Assert.InRange(halfway.R, 90, 160);
		Game.Host("wait 700");
		Near(Color.Black, Pixel(640, 100));

		Assert.Contains("Bye", Game.Host("press MouseLeft"));
		Assert.False(Showing);
		Near(Sky, Pixel(640, 100));
	}

	[Fact]
	public void SetCGFadeSetsTheFadeOfTheNextCGsAndTheEventGoesOn()
	{
		// setCGFade does not hold the event, so the print runs in the same call.
		string output = Game.Host("play setCGFade 2/cg white/cg black/print cgtest-after/speak Abigail \"Hi\"/end");
		Assert.Contains("cgtest-after", output);
		Assert.Equal(2f, Game.Run(() => CGManager.thisFadeTimerStart));
		Game.Host("wait 1000");
		// 1 s into a 2 s fade, red is about halfway.
		Assert.InRange(Pixel(640, 100).R, 100, 155);
	}

	[Fact]
	public void CgAnimChangesFramesOverGameTimeAndWaitHoldsTheEventUntilTheLoopsEnd()
	{
		// Frames split on commas and spaces. Three frames × 200 ms × 2 loops is 1200 ms, and wait
		// holds the print until then.
		Assert.DoesNotContain("cgtest-after", Game.Host("play cgAnim (red, green blue) interval 200 loops 2 wait/print cgtest-after/end"));
		Near(Color.Red, Pixel(640, 100));
		Assert.DoesNotContain("cgtest-after", Game.Host("wait 250"));
		Near(Color.Green, Pixel(640, 100));
		// 250 + 1200 ms runs past the 1200 ms animation, which then closes the CG and the event.
		Assert.Contains("cgtest-after", Game.Host("wait 1200"));
		Assert.False(Showing);
		Assert.Null(Game.Run(() => Game1.CurrentEvent));
	}

	[Fact]
	public void TriggerAndTileActionsShowACGThatAButtonPressCloses()
	{
		// Waiting 200 ms clears the 100 ms after closing during which new CGs are ignored.
		Game.Host("wait 200", "action cg cgtest_base palette eyes"); // the reset's clean-up closed the CG 1.5 s after its event
		Near(Eyes, Pixel(680, 40));
		Game.Host("press X", "action cg red"); // within 100 ms of closing: ignored
		Assert.False(Showing);

		Game.Host("wait 200", "tile cg red");
		Near(Color.Red, Pixel(640, 100));
		Game.Host("press X", "wait 200", "action cgLayer cgtest_layer transparent");
		Near(Color.Magenta, Pixel(1000, 100));
		// x 360 is where the layer is clear, so with transparent set the sky shows through.
		Near(Sky, Pixel(360, 100));
		// CornflowerBlue (100,149,237) under half white: 128 + 100/2 = 178, 128 + 149/2 ≈ 202, 128
		// + 237/2 ≈ 246.
		Near(new Color(178, 202, 246), Pixel(680, 700)); // a half-transparent pixel blends (premultiplied)

		Game.Host("press X", "wait 200", "action cgAnimate (red green) interval 100");
		Near(Color.Red, Pixel(640, 100));
		Game.Host("wait 150");
		Near(Color.Green, Pixel(640, 100));
		Game.Host("press X", "wait 200", "tile cgAnimate (blue green)");
		Near(Color.Blue, Pixel(640, 100));
		Game.Host("press X");
		Assert.False(Showing);
	}

	[Fact]
	public void DialogueOverACGHidesAndShowsItsTextAndWaitsForTheFade()
	{
		// The dialogue box is Wheat at this point, and the CG is not.
		bool BoxShown() => Pixel(100, 450) == Color.Wheat;
		Game.Host("mouse 600 200", "play cg cgtest_base/speak Abigail \"Hello there\"/print cgtest-done/end", "wait 100");
		Assert.True(BoxShown());
		Game.Host("press E");
		Assert.False(BoxShown());
		Game.Host("press E"); // too soon after hiding
		Assert.False(BoxShown());
		Game.Host("wait 200", "press E");
		Assert.True(BoxShown());
		Game.Host("press MouseRight");
		Assert.False(BoxShown());
		Game.Host("wait 200", "press MouseLeft");
		Assert.True(BoxShown());
		Game.Host("mouse 40 680", "press MouseLeft"); // the hide button
		Assert.False(BoxShown());
		Game.Host("wait 200", "press MouseLeft");
		Assert.True(BoxShown());
		// With the mouse back over the box, a click advances the dialogue instead of showing it
		// again.
		Assert.Contains("cgtest-done", Game.Host("mouse 600 200", "press MouseLeft"));

		Game.Host("play cg cgtest_base fade 1/speak Abigail \"Hello there\"/end", "wait 300");
		// The dialogue text does not start typing until the 1 s fade ends.
		Assert.Equal(0, Game.Run(() => Game1.activeClickableMenu.characterIndexInDialogue));
		Game.Host("wait 900");
		Assert.NotEqual(0, Game.Run(() => Game1.activeClickableMenu.characterIndexInDialogue));
	}

	[Fact]
	public void CGArgsReadEveryOptionAndColour()
	{
		Game.Run(() =>
		{
			var args = CGManager.GetCGArgsFromArgs("cgLayer cgtest_base fade 2 scale 0.5 opacity 0.25 transparent colour 1_2_3".Split(' '));
			Assert.True(args.isLayer && args.transparent);
			Assert.Equal((2f, 0.5f, 0.25f, new Color(1, 2, 3)), (args.fade, args.scale, args.opacity, args.color));
			Assert.False(CGManager.GetCGArgsFromArgs("vn cgtest_base".Split(' ')).isLayer);

			// hair, eyes and skin give the palette colours; any other name is read as a Color
			// property.
			Color Colour(string c) => CGManager.GetCGArgsFromArgs(("cg x colour " + c).Split(' ')).color;
			Assert.Equal(Hair, Colour("hair"));
			Assert.Equal(Eyes, Colour("eyes"));
			Assert.Equal(Skin, Colour("skin"));
			Assert.Equal(Color.Pink, Colour("pink"));
		});
	}

	[Fact]
	public void CGAnimationArgsAndLoopsEndTheAnimation()
	{
		Game.Run(() =>
		{
			// Frames split on commas, semicolons and spaces; the parentheses and padding are
			// dropped.
			var a = CGManager.GetCGAnimationArgs("cgAnim ( a, b;c ) interval 50 loops 3 wait transparent scale 2 colour red");
			Assert.Equal(new[] { "a", "b", "c" }, a.frames);
			Assert.Equal((50, 3, true, true, 2f, Color.Red), (a.timeBetweenFrames, a.loops, a.wait, a.transparent, a.scale, a.color));

			CGManager.Animate(new CGManager.CGAnimationArgs(new[] { "red", "green" }, 100, false, 1, 2, false, Color.White));
			for (int i = 0; i < 3; i++)
				CGManager.GoNextFrame();
			Assert.True(CGManager.animating); // red green red green: the second loop's last frame
			CGManager.GoNextFrame();
			Assert.False(CGManager.animating || CGManager.cgActive);

			// With -1 as the loops value, 20 frame changes still leave the animation running.
			CGManager.Animate(new CGManager.CGAnimationArgs(new[] { "red", "green" }, 100, false, 1, -1, false, Color.White));
			for (int i = 0; i < 20; i++)
				CGManager.GoNextFrame();
			Assert.True(CGManager.animating);
			// Stops the endless animation so it cannot outlive this test.
			CGManager.CGClear();
		});
	}
}
