/*
 * Keeps event "puppets", which are textured sprites, under two collections: a name dictionary used
 * by the commands to find a puppet, and a list whose order is the draw order. Puppet() adds each
 * new puppet to both. Every tick, each puppet in the dictionary runs Update; after the HUD
 * renders, the visible ones are drawn in list order; on a window resize, their screen positions
 * are recalculated. When an event ends, the named positions and animations are cleared at once,
 * while that event's puppets are removed 1500 ms later.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.Delegates;
using StardewValley.Triggers;
using Microsoft.Xna.Framework.Input;

namespace StardewCGEvents;

internal static class PuppetManager {
	/// <summary>
	/// Draw order: later entries are drawn over earlier ones.
	/// </summary>
	public static List<Puppet> puppetList = new();
	public static Dictionary<string, Puppet> puppets = new();
	public static Dictionary<string, PuppetAnimation> definedAnimations = new Dictionary<string, PuppetAnimation>();
	public static Dictionary<string, Vector2> definedPositions = new Dictionary<string, Vector2>();

	public static void OnExitEvent() {
		definedAnimations = new();
		definedPositions = new();
		var ended = puppetList.ToList(); // only the ended event's puppets: a new event may have made its own by then
		DelayedAction.functionAfterDelay(new Action(() => {
			// Entries are removed by puppet object rather than by name, so a name that a new event
			// has reused keeps its new puppet.
			puppets = puppets.Where(p => !ended.Contains(p.Value)).ToDictionary(p => p.Key, p => p.Value);
			puppetList = puppetList.Except(ended).ToList();
		}), 1500);
	}

	public static void Init(IModHelper helper) {
		helper.Events.Display.RenderedHud += Display_RenderedHud;
		helper.Events.Display.WindowResized += Display_WindowResized;

		helper.Events.GameLoop.UpdateTicked += GameLoop_UpdateTicked;
	}

	static void Display_RenderedHud(object? sender, RenderedHudEventArgs e) {
		DrawPuppets(e.SpriteBatch);
	}
	static void GameLoop_UpdateTicked(object? sender, UpdateTickedEventArgs e) {
		// even though we can do this in rendering update
		// it is cleaner putting it here
		// b/c it guaruntees that it only updates once

		foreach (KeyValuePair<string, Puppet> entry in puppets) {
			entry.Value.Update();
		}
	}
	static void Display_WindowResized(object? sender, WindowResizedEventArgs e) {
		foreach (KeyValuePair<string, Puppet> entry in puppets) {
			entry.Value.UpdateScreenPosition();
		}
	}

	internal static void ShowOrHide(bool hidden, string[]? puppetNames = null) {
		if (puppetNames is null) {
			foreach (KeyValuePair<string, Puppet> p in puppets) {
				p.Value.hidden = hidden;
			}
		} else {
			foreach (KeyValuePair<string, Puppet> p in puppets) {
				// Names not found among the puppets are ignored.
				if (puppetNames.Contains(p.Key))
					p.Value.hidden = hidden;
			}
		}
	}

	internal static void PuppetRotateTo(string name, float rotationDegrees, int timeMs) {
		puppets.TryGetValue(name, out Puppet? puppet);
		if (puppet is null) {
			ModEntry.monitor.Log("Unknown puppet in PuppetRotateTo(): " + name, LogLevel.Trace);
			return;
		}
		puppet.StartRotateTo(rotationDegrees, timeMs);
	}

	/// start from 0, left to right, top to bottom
	public static Point SpriteSheetPosition(Texture2D texture, int frame, int spriteWidth) {
		// numWide is the number of frames per row. For example, a 64 px wide texture with 16 px
		// sprites gives 4, so frame 6 maps to column 6 % 4 = 2 and row 6 / 4 = 1. The result is
		// column and row, not pixels.
		int numWide = texture.Width / spriteWidth;
		if (numWide == 0) {
			ModEntry.monitor.Log("Error in calculating puppet spritesheet. The dimensions are probably off.", LogLevel.Trace);
			return new Point(0, 0);
		}
		int x = frame % numWide;
		int y = frame / numWide;
		return new Point(x, y);
	}
	internal static void PuppetFrame(string name, int frame) {
		puppets.TryGetValue(name, out Puppet? puppet);
		if (puppet is not null) {
			// Stops any running animation, so the set frame is not overwritten by the next Update.
			puppet.animating = false;
			puppet.frame = frame;
			puppet.UpdateSource();
		}
	}

	internal static void DefinePosition(string positionName, float x, float y) {
		definedPositions[positionName] = new Vector2(x, y);
	}

	public static void PuppetDefineAnimation(string name, PuppetAnimation animation) {
		definedAnimations[name] = animation;
	}

	internal static void PuppetFlip(string name, string direction) {
		if (!puppets.TryGetValue(name, out Puppet? puppet)) return;
		direction = direction.ToLower();
		// Matching is by substring on the lowercased text. "-1" is tested first, because it also
		// contains '1'. "up" is checked last and replaces any horizontal flip, so "upleft" ends up
		// flipped only vertically. Text that matches none of these leaves the flip unchanged.
		if (direction.Contains("left") || direction.Contains("-1")) {
			puppet.flip = SpriteEffects.FlipHorizontally;
		}
		else if (direction.Contains("right") || direction.Contains('1')) {
			puppet.flip = SpriteEffects.None;
		}
		if (direction.Contains("up")) {
			puppet.flip = SpriteEffects.FlipVertically;
		}
	}

	///rearranges PuppetList to bring a puppet to the front
	internal static void PuppetFront(string name) {
		if(puppets.TryGetValue(name, out Puppet puppet)) {
			// Removing and re-adding moves the puppet to the end of the list, so it is drawn last,
			// on top.
			puppetList.Remove(puppet);
			puppetList.Add(puppet);
		}
		else {
			ModEntry.monitor.Log("Unkown Puppet: " + name + " in PuppetManager PuppetFront()", LogLevel.Trace);
		}
	}

	internal static void PuppetFade(string[] names, int time, bool fadeIn) {
		foreach (string name in names) {
			if (puppets.TryGetValue(name, out Puppet? puppet))
				puppet.StartFade(time, fadeIn);
		}
	}
	static void GetPositionByName(string name, out float x, out float y) {
		// An undefined position name yields (0, 0) instead of an error.
		x = 0;
		y = 0;
		if (definedPositions.TryGetValue(name, out var position)) {
			x = position.X;
			y = position.Y;
		}
	}
	static void SetPosition(Puppet puppet, float x, float y) {
		puppet.x = x;
		puppet.y = y;
		puppet.moving = false;
		puppet.UpdateScreenPosition();
	}
	internal static void PuppetPositionName(string puppetName, string positionName, float time) {
		if(!puppets.TryGetValue(puppetName, out Puppet puppet)) {
			ModEntry.monitor.Log("Unknown puppet: " + puppetName, LogLevel.Trace);
			return;
		}
		GetPositionByName(positionName, out float x, out float y);
		// A time of 0 places the puppet at once and cancels any movement; otherwise StartPosition
		// handles the move.
		if(time == 0) {
			SetPosition(puppet, x, y);
			return;
		}
		puppet.StartPosition(x, y, time);
	}
	public static void PuppetAnimate(string name, int[] frames, int timeBetweenFrames, int loops, int endFrame) {
		if(!puppets.TryGetValue(name, out Puppet puppet)) return;
		puppet.Animate(frames, timeBetweenFrames, loops, endFrame);
	}

	public static Texture2D GetTexture(string source, ref int frame, ref int sourceX, ref int sourceY) {
		// Sources are tried in order: the asset name as given, an item ID, then under "Puppets/",
		// then under "Puppet/". For items, the caller's frame and source size are overwritten with
		// the item's sprite index and 16×16.
		if (Game1.temporaryContent.DoesAssetExist<Texture2D>(source)) {
			return Game1.temporaryContent.Load<Texture2D>(source);
		} else if (ItemRegistry.Exists(source)) {
			var item = ItemRegistry.GetData(source);
			frame = item.SpriteIndex;
			sourceX = 16;
			sourceY = 16;
			return item.GetTexture();
		} else if (Game1.temporaryContent.DoesAssetExist<Texture2D>("Puppets/"+ source)) {
			return Game1.temporaryContent.Load<Texture2D>("Puppets/" + source);
		} else if (Game1.temporaryContent.DoesAssetExist<Texture2D>("Puppet/" + source)) {
			return Game1.temporaryContent.Load<Texture2D>("Puppet/" + source);
		}

		ModEntry.monitor.Log("Could not find texture for puppet with source \"" + source + "\". Have a Pufferfish instead.", LogLevel.Error);
		// If nothing matches, the result falls back to item "128" with frame 128 and a 16×16
		// source.
		sourceX = 16;
		sourceY = 16;
		frame = 128;
		return ItemRegistry.GetData("128").GetTexture();
	}

	public static void Puppet(string name, string source, float x, float y, int sourceX, int sourceY, float scale, int frame) {
		Texture2D texture = GetTexture(source, ref frame, ref sourceX, ref sourceY);
		//deletes and overwrites puppet if one exists
		if (puppets.TryGetValue(name, out Puppet? existing)) {
			// Replacing a puppet with the same name drops the old one from the draw list. The new
			// one is appended, so it is drawn on top.
			puppetList.Remove(existing);
		}
		var puppet = new Puppet(texture, x, y, sourceX, sourceY, scale, 0, frame);
		puppetList.Add(puppet);
		puppets[name] = puppet;
	}

	public static void PuppetPosition(string name, float x, float y, float time) {
		if (!puppets.TryGetValue(name, out Puppet? puppet)) {
			ModEntry.monitor.Log("Unknown puppet: " + name, LogLevel.Trace);
			return;
		}
		if(time == 0) {
			SetPosition(puppet, x, y);
			return;
		}
		// Sets up a timed move from the current position. For example, if startTime is 10000 ms
		// and time is 500, goalTime is 10500.
		puppet.startX = puppet.x;
		puppet.startY = puppet.y;
		puppet.goalX = x;
		puppet.goalY = y;
		puppet.startTime = Game1.currentGameTime.TotalGameTime.TotalMilliseconds;
		puppet.goalTime = puppet.startTime + time;
		puppet.moving = true;
	}

	/// <summary>
	/// Gives the fraction of the way v has gone from a to b, capped at 1 but not at 0. With a =
	/// 10000 and b = 10500, v = 10250 gives 0.5, and v = 11000 gives 1.
	/// </summary>
	public static float InvLerp(double a, double b, double v) => Math.Min(1f, (float)((v - a) / (b - a)));

	public static void DrawPuppets(SpriteBatch b) {
		foreach (var p in puppetList) {
			if (p.hidden) continue;
			// Drawn at layer depth 0 in list order, so later entries appear over earlier ones.
			b.Draw(p.texture, p.position, p.source, p.color, p.rotation, p.origin, p.displayScale, p.flip, 0);
		}
	}

	internal static void SetScale(string puppetName, float scale) {
		if (!puppets.TryGetValue(puppetName, out Puppet? puppet)) {
			ModEntry.monitor.Log("Unknown puppet name in SetScale(): " + puppetName, LogLevel.Trace);
			return;
		}
		puppet.baseScale = scale;
		// The screen position is recalculated with the new base scale, in the same way as after a
		// window resize.
		puppet.UpdateScreenPosition();
	}
}
