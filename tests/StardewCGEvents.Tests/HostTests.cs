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
		var pixel = Game.Run(() =>
		{
			var texture = Microsoft.Xna.Framework.Graphics.Texture2D.FromFile(Game1.graphics.GraphicsDevice, shot);
			var data = new Color[texture.Width * texture.Height];
			texture.GetData(data);
			return data[texture.Width * 100 + 640];
		});
		Assert.Equal(Color.Red, pixel);

		output = Game.Host("press MouseLeft");
		Assert.Contains("event> end", output);
		Assert.Null(Game.Run(() => Game1.CurrentEvent));
	}
}
