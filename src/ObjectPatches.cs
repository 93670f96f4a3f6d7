/*
 * Replaces how the game's dialogue box draws and handles input while a CG or a full visual-novel
 * layout is showing, and prepares event commands and NPC dialogue before the game reads them. Each
 * hook checks CGManager flags (ShowingCg, ShowingVn, isHidingTextbox, fadeTimer) and returns false
 * to stop the game's own method or true to let it run, following the Harmony prefix convention.
 * Click and key hooks toggle text visibility through CGManager.ToggleText. The draw hook then
 * reads isHidingTextbox to choose between drawing only the hide/show button or the full layout.
 * Init must run before any drawing, because the textures stay null until it loads them.
 */
namespace StardewCGEvents;

using StardewValley;
using StardewValley.Menus;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using Microsoft.Xna.Framework.Input;
using HarmonyLib;
using System;
using static StardewValley.Menus.DialogueBox;
using StardewValley.BellsAndWhistles;

internal class ObjectPatches {
	internal static IMod _instance;
	static int drawTextX = 16;
	static int drawTextY = 16;
	static int drawTextWidth = 16;
	static int drawTextHeight = 16;
	public static bool usingController = false;

	public static Texture2D textGradientTexture;
	public static Texture2D textHideIcon;
	public static Texture2D textShowIcon;

	public static Texture2D selectedAnswerTexture;

	static IMonitor Monitor => ModEntry.monitor;

	internal static void Init(IModHelper helper) {
		textGradientTexture = helper.ModContent.Load<Texture2D>("assets/gradient.png");
		textHideIcon = helper.ModContent.Load <Texture2D>("assets/hide.png");
		textShowIcon = helper.ModContent.Load<Texture2D>("assets/show.png");
		selectedAnswerTexture = helper.ModContent.Load<Texture2D>("assets/selected_text.png");
	}

	public static void exitEvent_Postfix() {
		// this gets called when the event is over or skipped (including game cutscenes)
		PuppetManager.OnExitEvent();
		Commands.OnExitEvent();
		CGManager.OnExitEvent();
		EventScript_ViewportMoveTo.OnExitEvent();
	}
	public static string commandCache = "";
	/// <summary>
	/// commandCache holds the last rewritten command. Once a command is rewritten, its slot holds
	/// the same string as the cache, so later calls on the same command skip the replacement work.
	/// </summary>
	public static bool CheckForNextCommand_Prefix(
	GameLocation location,
	GameTime time,
	Event __instance) {
		// this runs for each command, but has much lower overhead in having all the replaced terms in a command beforehand
		int commandIndex = Math.Min(__instance.eventCommands.Length - 1, __instance.CurrentCommand);
		var command = __instance.eventCommands[commandIndex];
		if (command != commandCache) {
			var result = Commands.ReplaceVars(command);
			// The output of the first pass goes through ReplaceVars once more, so any text the
			// first pass produces is also processed. The result is written back into
			// eventCommands, so the event runs the rewritten command.
			result = Commands.ReplaceVars(result);
			__instance.eventCommands[commandIndex] = result;
			commandCache = result;
		}
		// Always returns true, so the game's own command handling runs on the rewritten text.
		return true;
	}
	public static Rectangle hideTextBounds() {
		// The icon is drawn at 4× its pixel size, 16 px from the left edge and 48 px above the
		// bottom of the UI viewport, and the rectangle is then passed through Utility.makeSafe.
		Rectangle result = new Rectangle(16, Game1.uiViewport.Height - 48, textHideIcon.Width * 4, textHideIcon.Height * 4);
		Utility.makeSafe(ref result);
		return result;
	}
	public static Rectangle nextIconBounds() {
		Rectangle result = new Rectangle(16, Game1.uiViewport.Height - 16, textHideIcon.Width * 4, textHideIcon.Height * 4);
		Utility.makeSafe(ref result);
		return result;
	}
	/// <summary>
	/// Stops the game from drawing the box frame while the visual-novel layout is shown. On any
	/// exception it logs the error and returns true, so the game draws normally. The hooks below
	/// follow the same fallback.
	/// </summary>
	public static bool prefixDialogBoxDrawBox(DialogueBox __instance, SpriteBatch b, int xPos, int yPos, int boxWidth, int boxHeight) {
		try {
			if (CGManager.ShowingVn) {
				return false;
			}
		} catch (System.Exception ex) {
			Monitor.Log($"StardewCGEvents: Failed in {nameof(prefixDialogBoxDrawBox)}:\n{ex}", LogLevel.Error);
			return true;
		}
		return true;
	}
	public static bool prefixDialogBoxDrawPortrait(DialogueBox __instance, SpriteBatch b) {
		try {
			if (CGManager.ShowingVn) {
				return false;
			}
		} catch (System.Exception ex) {
			Monitor.Log($"StardewCGEvents: Failed in {nameof(prefixDialogBoxDrawPortrait)}:\n{ex}", LogLevel.Error);
			return true;
		}
		return true;
	}
	public static bool prefixReceiveRightClick(DialogueBox __instance, int x, int y, bool playSound) {
		try {
			if (CGManager.ShowingCg) {
				CGManager.ToggleText();
				return false;
			}
		} catch (System.Exception ex) {
			Monitor.Log($"StardewCGEvents: Failed in {nameof(prefixReceiveRightClick)}:\n{ex}", LogLevel.Error);
			return true;
		}
		return true;
	}
	public static bool prefixReceiveLeftClick(DialogueBox __instance, int x, int y, bool playSound) {
		try {
			if (CGManager.ShowingCg) {
				// When the textbox is hidden, any left click brings it back. When the text is
				// visible, only a click on the hide button toggles it; any other click goes to the
				// game, which handles the dialogue as usual.
				if (CGManager.isHidingTextbox || (CGManager.ShowingCg && mouseOverHideTextButton())) {
					CGManager.ToggleText();
				} else {
					return true;
				}
				return false;
			}
		} catch (System.Exception ex) {
			Monitor.Log($"StardewCGEvents: Failed in {nameof(prefixReceiveLeftClick)}:\n{ex}", LogLevel.Error);
			return true;
		}
		return true;
	}
	public static bool prefixReceiveKeyPress(DialogueBox __instance, Keys key) {
		try {
			if (CGManager.ShowingCg) {
				if (CGManager.isHidingTextbox) {
					CGManager.ToggleText();
				} else if (key == Keys.E || key == Keys.None) {
					CGManager.ToggleText();
				} else {
					return true;
				}
				return false;
			}
		} catch (System.Exception ex) {
			Monitor.Log($"StardewCGEvents: Failed in {nameof(prefixReceiveKeyPress)}:\n{ex}", LogLevel.Error);
			return true;
		}
		return true;
	}
	public static bool prefixDialogBoxUpdate(DialogueBox __instance, GameTime time) {
		try {
			// Freezes the dialogue box, including its text typing, while a CG fade is running.
			if (CGManager.ShowingCg && CGManager.fadeTimer > 0f) {
				return false;
			}
		} catch (System.Exception ex) {
			Monitor.Log($"StardewCGEvents: Failed in prefixDialogBoxDrawPortrait:\n{ex}", LogLevel.Error);
			return true;
		}
		return true;
	}
	public static bool prefixDialogBoxDraw(DialogueBox __instance, SpriteBatch b) {
		try {
			// A CG without the VN layout and with hidden text: draw only the button and cursor,
			// not the box.
			if (CGManager.ShowingCg && !CGManager.ShowingVn && CGManager.isHidingTextbox) {
				if (CGManager.ShouldDrawMouseCursor()) {
					drawHideShowTextButton(b);
					__instance.drawMouse(b);
				}
				return false;
			} else if (CGManager.ShowingVn) {
				// While the box transitions or a CG fades, draw only the cursor, so no text shows
				// mid-fade.
				if (__instance.transitioning || CGManager.fadeTimer > 0) {
					if (CGManager.ShouldDrawMouseCursor()) __instance.drawMouse(b);
					return false;
				} else if (CGManager.isHidingTextbox) {
					if (CGManager.ShouldDrawMouseCursor()) {
						drawHideShowTextButton(b);
						__instance.drawMouse(b);
					}
					return false;
				}
				if (__instance.isQuestion) {
					// draw text gradient texture on the bottom
					Rectangle rect = new Rectangle(0, Game1.graphics.GraphicsDevice.Viewport.Height - textGradientTexture.Height, Game1.graphics.GraphicsDevice.Viewport.Width, textGradientTexture.Height);
					b.Draw(textGradientTexture, rect, Color.White);
					SpriteText.drawString(
						b,
						__instance.getCurrentString(),
						__instance.x + 8,
						__instance.y + 12 - (__instance.heightForQuestions - __instance.height),
						__instance.characterIndexInDialogue,
						__instance.width - 16);
					// Responses are drawn only once the typing reaches the last character of the
					// question.
					if (__instance.characterIndexInDialogue >= __instance.getCurrentString().Length - 1) {
						// The first response starts 48 px below the full height of the wrapped
						// question text. Each response then advances responseY by its own height
						// plus 16.
						int responseY = __instance.y - (__instance.heightForQuestions - __instance.height) + SpriteText.getHeightOfString(__instance.getCurrentString(), __instance.width - 16) + 48;
						int totalResponseHeight = 0;
						if (__instance.responses.Length != 0) {
							totalResponseHeight = Game1.graphics.GraphicsDevice.Viewport.Height / 2 - (SpriteText.getHeightOfString("aaa") + 8) * __instance.responses.Length / 2;
						}
						selectedAnswerTexture = ModEntry._instance.Helper.ModContent.Load<Texture2D>("assets/selected_text.png");
						for (int i = 0; i < __instance.responses.Length; i++) {
							// Only the selected response gets the highlight texture behind it,
							// padded 8 px above its text. Unselected responses are drawn at 0.6
							// instead of 1.
							if (i == __instance.selectedResponse) {
								b.Draw(
									selectedAnswerTexture,
									new Rectangle(
										__instance.x + 4,
										responseY - 8,
										__instance.width - 8,
										SpriteText.getHeightOfString(__instance.responses[i].responseText, __instance.width) + 16
										),
									Color.White);
							}
							SpriteText.drawStringHorizontallyCenteredAt(
								b,
								__instance.responses[i].responseText,
								Game1.graphics.GraphicsDevice.Viewport.Width / 2,
								responseY,
								999999,
								-1,
								999999,
								((__instance.selectedResponse == i) ? 1f : 0.6f),
								0.88f,
								false,
								Color.White);
							responseY += SpriteText.getHeightOfString(__instance.responses[i].responseText, __instance.width) + 16;
							totalResponseHeight += SpriteText.getHeightOfString(__instance.responses[i].responseText, __instance.width) + 16;
						}
					}
				} else {
					// draw text gradient texture on the bottom
					if (!__instance.isPortraitBox() && !__instance.isQuestion) {
						Rectangle rect = new Rectangle(0, Game1.graphics.GraphicsDevice.Viewport.Height - textGradientTexture.Height, Game1.graphics.GraphicsDevice.Viewport.Width, textGradientTexture.Height);
						b.Draw(textGradientTexture, rect, Color.White);
						int textWidth = __instance.width;
						// Widths strictly between 1200 and 1300 are cut to 1200. For example, 1260
						// becomes 1200, while 1300 and 1150 stay as they are.
						if (textWidth > 1200 && textWidth < 1300) //Magic 100 px difference exception
						{
							textWidth = 1200;
						}

						SpriteText.drawString(b, __instance.getCurrentString(), __instance.x + 8, Game1.graphics.GraphicsDevice.Viewport.Height - 192, __instance.characterIndexInDialogue, textWidth, 999999, 1f, 0.88f, false, -1, "", Color.White);
					}
				}
				if (__instance.isPortraitBox() && !__instance.isQuestion) {
					// Name
					if (!__instance.isQuestion) {
						Rectangle rect = new Rectangle(0, Game1.graphics.GraphicsDevice.Viewport.Height - textGradientTexture.Height, Game1.graphics.GraphicsDevice.Viewport.Width, textGradientTexture.Height);
						b.Draw(textGradientTexture, rect, Color.White);
						// For portrait boxes, the speaker's name is drawn 64 px above the dialogue
						// line, at the gradient's bottom band.
						var text = __instance.characterDialogue.speaker.name;
						SpriteText.drawString(b, text.Value, __instance.x - 16, Game1.graphics.GraphicsDevice.Viewport.Height - 192 - 64, 999999, -1, 999999, 1f, 0.88f, false, -1, "", Color.White);

						int textWidth = __instance.width;
						if (textWidth > 1200 && textWidth < 1300) //Magic 100 px difference exception
						{
							textWidth = 1200;
						}
						SpriteText.drawString(b, __instance.getCurrentString(), __instance.x + 8, Game1.graphics.GraphicsDevice.Viewport.Height - 192, __instance.characterIndexInDialogue, textWidth, 999999, 1f, 0.88f, false, -1, "", Color.White);
					}
				}
				// The VN path always returns false, so the game's own box is never drawn on top of
				// this layout.
				drawHideShowTextButton(b);
				if (CGManager.ShouldDrawMouseCursor())
					__instance.drawMouse(b);
				return false;
			} else {
				// A CG with visible text and no VN layout keeps the game's normal box and adds the
				// hide/show button over it.
				if (CGManager.ShowingCg) {
					drawHideShowTextButton(b);
				}
			}
		} catch (System.Exception ex) {
			Monitor.Log($"StardewCGEvents: Failed in prefixDialogBoxDrawPortrait:\n{ex}", LogLevel.Error);
			return true;
		}
		return true;
	}
	public static void drawHideShowTextButton(SpriteBatch b) {
		// When the textbox can't be hidden, this returns before reaching drawSkipButton, so the
		// skip button is not drawn either.
		if (!CGManager.canHideTextbox) return;
		Rectangle iconRect = hideTextBounds();
		// The icon shows the action a click would take: the show icon while the text is hidden,
		// otherwise the hide icon.
		Texture2D iconTexture = CGManager.isHidingTextbox ? textShowIcon : textHideIcon;
		Color colorMod = Color.White;
		if (mouseOverHideTextButton()) {
			// Multiplying the colour by 0.5 halves every channel, alpha included, which dims the
			// icon while the cursor is over it.
			colorMod *= 0.5f;
		}
		// The icon is skipped with snappy menus (controller-style navigation) and during map
		// screenshots. The skip button below is still drawn in both cases.
		if (!Game1.options.SnappyMenus && !Game1.game1.takingMapScreenshot) {
			b.Draw(iconTexture, iconRect, colorMod);
		}
		CGManager.drawSkipButton(b);
	}
	public static bool mouseOverHideTextButton() {
		if (!CGManager.canHideTextbox) return false;
		Rectangle iconRect = hideTextBounds();
		// The hit area reaches 10 px past each side of the drawn icon. For example, a 16×16 icon
		// drawn at 64×64 is hit-tested as 84×84.
		iconRect.Inflate(10, 10);
		
		// Uses the mouse position from the previous input state, which is the same one the click
		// hooks see.
		if (iconRect.Contains(Game1.getOldMouseX(), Game1.getOldMouseY())) return true;
		return false;
	}
	public static bool Game1_drawDialogue_prefix(NPC speaker) {
		if (speaker.CurrentDialogue.Count == 0) {
			return true;
		}
		var dialogue = speaker.CurrentDialogue.Peek();
		// Only the first entry of the speaker's top dialogue is checked for the "[DynamicDialogue"
		// prefix.
		if (dialogue.dialogues != null && dialogue.dialogues.Count > 0 && dialogue.dialogues[0].Text.StartsWith("[DynamicDialogue")) {
			var d = speaker.CurrentDialogue.Pop();
			// The marker is renamed to DynamicDialogueCode before TokenParser.ParseText runs. The
			// popped dialogue is then replaced by a new Dialogue built only from the parsed first
			// entry, with an empty translation key.
			string replacement = d.dialogues[0].Text.Replace("DynamicDialogue", "DynamicDialogueCode");
			var result = StardewValley.TokenizableStrings.TokenParser.ParseText(
				replacement
			);
			speaker.CurrentDialogue.Push(new Dialogue(
				speaker,
				"",
				result
				));
			return true;
		}
		return true;
	}
}
