/*
 * Shows full-screen still images, stacked overlays and frame animations over the Stardew Valley
 * HUD through SMAPI events. Trigger and tile actions parse their string arguments into CGArgs or
 * CGAnimationArgs. Those become CGLayer objects built from CG assets or generated single-colour
 * textures, optionally recoloured or overlaid by EditTexture, and are stored in shared static
 * lists. Each update tick advances the fade, animation, mouse-idle and debounce timers, and each
 * HUD render draws the backdrop, the current layers, the fading previous layers and a skip button.
 * Init must run before any of this reacts to input or ticks, and CGClear returns the shared state
 * to idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Delegates;

namespace StardewCGEvents
{
    internal static class CGManager
    {
        /// <summary>
        /// Gates all drawing and input handling; ShowCG and Animate set it, and CGClear turns it
        /// off.
        /// </summary>
        public static bool cgActive = false;
        /// <summary>
        /// Layers drawn this frame in list order, so later entries cover earlier ones. A full
        /// ShowCG replaces the list object, a layer ShowCG appends to it, and during an animation
        /// it points at one of the animationLayers lists itself rather than a copy.
        /// </summary>
        static List<CGLayer> cgLayers = new();
        /// <summary>
        /// The list that the last full ShowCG replaced; DrawCGs keeps drawing it over the new one
        /// while fadeTimer is above zero.
        /// </summary>
        static List<CGLayer> cgLayersPrevious = new();
        /// <summary>
        /// One single-layer list per animation frame, in the order the frame names were given.
        /// </summary>
        static List<List<CGLayer>> animationLayers = new();

        /// <summary>
        /// A 1x1 pixel stretched over the whole viewport as the backdrop. It is created by the
        /// static initializer, so Game1.graphics must already exist when this class is first used.
        /// </summary>
        static Texture2D backTexture = new(Game1.graphics.GraphicsDevice, 1, 1);

        /// <summary>
        /// Total game milliseconds at the last CGClear. Both CG actions do nothing while the
        /// current time is at most 100 ms past this value.
        /// </summary>
        public static double closedTime = 0;

        /// <summary>
        /// CGClear puts this back to CG; ShowingVn is true only while a CG is active and this is
        /// VN.
        /// </summary>
        public static Mode mode = Mode.CG;

        public static float FADE_TIMER_VN_DEFAULT = 0.5f;

        /// <summary>
        /// Update advances animation frames only while this is true.
        /// </summary>
        public static bool animating = false;
        /// <summary>
        /// When true, DrawCGs skips the black backdrop so the game shows behind the layers.
        /// </summary>
        public static bool transparent = false;
        /// <summary>
        /// Milliseconds per frame; Update converts it to seconds before comparing.
        /// </summary>
        static int timeBetweenFrames = 100;
        /// <summary>
        /// Passes to play before stopping; -1 means play until closed.
        /// </summary>
        static int loops = -1;
        /// <summary>
        /// When set, StopAnimation moves the running event on to its next command.
        /// </summary>
        internal static bool progressEventWhenAnimationDone = false;

        /// <summary>
        /// All four actions set this before showing anything, which lets any button press close the
        /// CG.
        /// </summary>
        public static bool allowClosingCGThroughInput = false;

        static Point mousePos = Point.Zero;
        /// <summary>
        /// Seconds the mouse has stayed on the same position; the skip button is hidden once this
        /// reaches 3.
        /// </summary>
        static float mouseStillTimer = 0;

        /// <summary>
        /// Fade length of the current transition, used as the divisor that turns fadeTimer into an
        /// opacity.
        /// </summary>
        public static float thisFadeTimerStart = 0;
        /// <summary>
        /// Counts down in seconds from the fade length; the previous layers are drawn only while it
        /// is above zero.
        /// </summary>
        public static float fadeTimer = 0;
        /// <summary>
        /// Default fade length, used when CG arguments give no fade.
        /// </summary>
        public static float fadeTimerStart = 0;
        public static bool hasSetFade = false;
        public static bool isHidingTextbox = false;
        public static bool canHideTextbox = true;
        /// <summary>
        /// Seconds during which a just-hidden textbox cannot be shown again; Update lowers it every
        /// tick.
        /// </summary>
        public static float debounceTimer = 0;
        /// <summary>
        /// Set by the latest texture lookup and copied into each new CGLayer, where a field of the
        /// same name decides the layer's reported size.
        /// </summary>
        static bool flatColour = false;

        /// <summary>
        /// loopCount and frameIndex start at -1 in Animate, so the first GoNextFrame lands on frame
        /// 0 with a loop count of 0.
        /// </summary>
        static int loopCount = 0;
        static int frameIndex = 0;
        static float animationTimer = 0;

        /// <summary>
        /// Hooks HUD rendering, button presses and update ticks; it should run once, since each
        /// call adds another set of handlers.
        /// </summary>
        public static void Init(IModHelper helper)
        {
            // Fills the backdrop pixel with black once; DrawCGs stretches it over the viewport.
            backTexture.SetData(new Color[] { Color.Black });

            helper.Events.Display.RenderingHud += Display_RenderingHud;
            helper.Events.Input.ButtonPressed += Input_ButtonPressed;

            helper.Events.GameLoop.UpdateTicked += Game_Updated;
        }

        private static void Game_Updated(object sender, UpdateTickedEventArgs e)
        {
            // Update works in seconds, so the tick's elapsed time is passed as a float number of
            // seconds.
            Update((float)Game1.currentGameTime.ElapsedGameTime.TotalSeconds);
        }

        private static void Display_RenderingHud(object sender, RenderingHudEventArgs e)
        {
            // Drawing happens in RenderingHud, so CGs appear before the HUD is drawn for that
            // frame.
            drawAboveAlwaysFront(e.SpriteBatch);
        }

        /// <summary>
        /// If hiding is disallowed it forces the textbox visible. A shown textbox is hidden and a
        /// 0.15 s debounce starts; a hidden one is shown again only after the debounce runs out.
        /// Example: hide at 0 s, a toggle at 0.1 s does nothing, and a toggle at 0.2 s shows it.
        /// </summary>
        public static void ToggleText()
        {
            if (canHideTextbox is false)
            {
                isHidingTextbox = false;
            }
            else if (isHidingTextbox && debounceTimer <= 0 )
            {
                isHidingTextbox = !isHidingTextbox;
            }
            else if (isHidingTextbox is false)
            {
                debounceTimer = 0.15f;
                isHidingTextbox = !isHidingTextbox;
            }
        }

        public static bool ShowingCg => cgActive;
        public static bool ShowingVn => ShowingCg && mode == Mode.VN;

        /// <summary>
        /// Tile action handler: args[0] is the action name and args[1] the CG name, followed by
        /// keyword options. It returns true even when the 100 ms guard ignores the call.
        /// </summary>
        public static bool TileAction_CG(GameLocation location, string[] args, Farmer farmer, Point point)
        {
            // Ignores the action within 100 ms of the last close, measured on total game time.
            if (closedTime + 100 >= Game1.currentGameTime.TotalGameTime.TotalMilliseconds)
            {
                return true;
            }

            allowClosingCGThroughInput = true;
            var cg = GetCGArgsFromArgs(args);
            // The transparent flag is global, so every CG shown this way sets it for the whole
            // display.
            transparent = cg.transparent;
            ShowCG(cg);
            return true;
        }

        // handle our CG trigger action, which consists of using arguments from the trigger
        // action entry in content files.
        internal static bool Action_CG(string[] args, TriggerActionContext context, out string error)
        {
            // The error is always null and true is returned even when the call is ignored, so a
            // failed asset lookup surfaces only through the log.
            error = null;

            if (closedTime + 100 >= Game1.currentGameTime.TotalGameTime.TotalMilliseconds)
            {
                return true;
            }

            allowClosingCGThroughInput = true;

            var cg = GetCGArgsFromArgs(args);
            
            transparent = cg.transparent;
            ShowCG(cg);
            return true;
        }

        /// <summary>
        /// Captures the current list object; after 1500 ms the CG is cleared only if that same
        /// object is still shown or no event is running. Adding layers keeps the object, while a
        /// full ShowCG or an animation frame change swaps it.
        /// </summary>
        internal static void OnExitEvent()
        {
            // a new event may have shown its own CG by then
            var endedLayers = cgLayers;
            DelayedAction.functionAfterDelay(() => { if (cgLayers == endedLayers || Game1.CurrentEvent == null) CGClear(); }, 1500);
        }

        /// <summary>
        /// Any button press closes an active CG once closing through input is allowed.
        /// </summary>
        private static void Input_ButtonPressed(object sender, ButtonPressedEventArgs e)
        {
            if (!cgActive)
                return;
            if (!allowClosingCGThroughInput)
                return;
            CGClear();
        }

        /// <summary>
        /// Returns the display to idle and stops animation; transparent, canHideTextbox and
        /// allowClosingCGThroughInput keep their values.
        /// </summary>
        internal static void CGClear()
        {
            animating = false;
            // Clears the lists in place, so any other reference to these list objects sees them
            // empty too.
            cgLayers.Clear();
            cgLayersPrevious.Clear();
            // Records the close time that the 100 ms guard in the CG actions compares against.
            closedTime = Game1.currentGameTime.TotalGameTime.TotalMilliseconds;
            fadeTimerStart = 0;
            mode = Mode.CG;
            isHidingTextbox = false;
            hasSetFade = false;
            debounceTimer = 0;
            cgActive = false;
        }

        /// <summary>
        /// Lowercase colour names used for plain-colour CGs, for the color option, and for the
        /// animation colour.
        /// </summary>
        public static Dictionary<string, Color> colors = new Dictionary<string, Color>()
        {
            { "black", Color.Black},
            { "white", Color.White},
            { "gray", Color.Gray},
            { "grey", Color.Gray},
            { "yellow", Color.Yellow},
            { "red", Color.Red},
            { "green", Color.Green},
            { "blue", Color.Blue},
            { "pink", Color.Pink},
            { "purple", Color.Purple},
            { "cyan", Color.Cyan},
        };

        /// <summary>
        /// One texture edit: either a map from exact marker colours to replacement colours, or an
        /// overlay texture. Each constructor fills only one of the two, and EditTexture checks the
        /// overlay first.
        /// </summary>
        public class CGTextureEdit
        {
            public Dictionary<Color, Color> colorSwaps = null;
            public Texture2D layer = null;

            public CGTextureEdit(Dictionary<Color, Color> colorSwaps)
            {
                this.colorSwaps = colorSwaps;
            }

            public CGTextureEdit(Texture2D layer)
            {
                this.layer = layer;
            }
        }

        /// <summary>
        /// Parsed options for one CG; fade -1 means use fadeTimerStart.
        /// </summary>
        public class CGArgs
        {
            public bool transparent;
            public string name = "grey";
            public float scale = 1f;
            public float opacity = 1f;
            public float fade = -1;
            public Color color = Color.White;
            public bool isLayer = false;
            public List<CGTextureEdit> textureEdits = null;

            public CGArgs(string name, float scale, float opacity, float fadeTimer, Color color, bool isLayer, bool transparent, List<CGTextureEdit> textureEdits = null)
            {
                this.name = name;
                this.scale = scale;
                this.opacity = opacity;
                fade = fadeTimer;
                this.color = color;
                this.isLayer = isLayer;
                this.textureEdits = textureEdits;
                this.transparent = transparent;
            }
        }

        /// <summary>
        /// args[0] is the command name, and any name containing "layer" stacks the CG on the
        /// current one; args[1] is the CG name. From index 2 each token is matched as a keyword and
        /// its value read from the next token. Example:
        /// ["CGLayer","sunset","fade","0.5","palette","hair"] gives a layer CG "sunset" with a 0.5
        /// s fade and one hair colour-swap edit.
        /// </summary>
        public static CGArgs GetCGArgsFromArgs(string[] args)
        {
            string name = ArgUtility.Get(args, 1);
            float fade = -1;
            Color color = Color.White;
            float scale = 1f;
            float opacity = 1f;
            bool isLayer = false;
            bool transparent = false;
            if (args[0].ToLower().Contains("layer"))
                isLayer = true;
            List<CGTextureEdit> textureEdits = new List<CGTextureEdit>();

            for (int j = 2; j < args.Length; j++)
            {
                switch (ArgUtility.Get(args, j, "").ToLower())
                {
                    case "fade":
                        {
                            // The third argument is the fallback, so a missing fade value uses the
                            // current default fade.
                            fade = ArgUtility.GetFloat(args, j + 1, fadeTimerStart);
                            break;
                        }
                    case "scale":
                        {
                            scale = ArgUtility.GetFloat(args, j + 1, 1f);
                            break;
                        }
                    case "opacity":
                        {
                            opacity = ArgUtility.GetFloat(args, j + 1, 1f);
                            break;
                        }
                    case "transparent":
                        {
                            transparent = true;
                            break;
                        }
                    case "layer":
                        {
                            string layer = ArgUtility.Get(args, j + 1, "null");
                            // Overlays are looked up under the CG folder; a missing asset is
                            // logged and that option skipped.
                            string path = "CG/" + layer;

                            if (!Game1.temporaryContent.DoesAssetExist<Texture2D>(path))
                            {
                                ModEntry.monitor.Log($"Could not add cg layer: {layer}. Did not find asset {path}.", LogLevel.Error);
                                break;
                            }
                            var layerTexture = Game1.temporaryContent.Load<Texture2D>(path);
                            textureEdits.Add(new CGTextureEdit(layerTexture));
                            break;
                        }
                    case "colour":
                    case "color":
                        {
                            string swap = ArgUtility.Get(args, j + 1, "null");
                            // Player-based choices come first; a name found in colors then
                            // overrides them, and otherwise a value containing "_" is read as
                            // red_green_blue, so "255_128_0" gives Color(255, 128, 0). Names here
                            // are matched exactly as written, without lowercasing.
                            switch (swap)
                            {
                                case "hair":
                                    {
                                        color = Game1.player.hairstyleColor.Value;
                                        break;
                                    }
                                case "eye":
                                case "eyes":
                                    {
                                        color = Game1.player.newEyeColor.Value;
                                        break;
                                    }
                                case "skin":
                                    {
                                        var myTexture = Game1.temporaryContent.Load<Texture2D>("Characters\\Farmer\\skinColors");
                                        var colors2 = new Color[myTexture.Width * myTexture.Height];
                                        myTexture.GetData(colors2);
                                        // Each skin tone takes three consecutive pixels of the
                                        // skinColors texture; the third is used, so skin 2 reads
                                        // pixel index 8.
                                        var baseIndex = Game1.player.skin.Value * 3;
                                        var shadow = baseIndex;
                                        var darkBase = baseIndex + 1;
                                        var lightBase = baseIndex + 2;
                                        color = colors2[lightBase];
                                        break;
                                    }
                            }
                            if (colors.TryGetValue(swap, out Color color2) is true)
                            {
                                color = color2;
                            }
                            else if (swap.Contains('_'))
                            {
                                var c = swap.Split('_');
                                color = new Color(ArgUtility.GetInt(c, 0), ArgUtility.GetInt(c, 1), ArgUtility.GetInt(c, 2));
                            }
                            break;
                        }
                    // Palettes build a swap map from marker shades to player colours. The markers
                    // are pure single-channel shades from 240 down to 30 in steps of 30, at full
                    // alpha, and only pixels that match exactly are replaced.
                    case "palette":
                        {
                            // create a colour palette
                            // instead of a layer, we can edit the texture directly.
                            string palette = ArgUtility.Get(args, j + 1, "skin");
                            switch (palette)
                            {
                                case "skin":
                                    {
                                        var myTexture = Game1.temporaryContent.Load<Texture2D>("Characters\\Farmer\\skinColors");
                                        var colors2 = new Color[myTexture.Width * myTexture.Height];
                                        myTexture.GetData(colors2);
                                        var baseIndex = Game1.player.skin.Value * 3;
                                        var colorSwaps = new Dictionary<Color, Color>();
                                        // Green markers map from brightest to darkest across the
                                        // player's three skin pixels, lerping halfway between
                                        // neighbours and scaling the ends by 1.5 and 0.75.
                                        colorSwaps[new Color(0, 240, 0)] = colors2[baseIndex + 2] * 1.5f;
                                        colorSwaps[new Color(0, 210, 0)] = colors2[baseIndex + 2] * 1.25f;
                                        colorSwaps[new Color(0, 180, 0)] = colors2[baseIndex + 2];
                                        colorSwaps[new Color(0, 150, 0)] = Color.Lerp(colors2[baseIndex + 2], colors2[baseIndex + 1], 0.5f);
                                        colorSwaps[new Color(0, 120, 0)] = colors2[baseIndex + 1];
                                        colorSwaps[new Color(0, 90, 0)] = Color.Lerp(colors2[baseIndex + 1], colors2[baseIndex], 0.5f);
                                        colorSwaps[new Color(0, 60, 0)] = colors2[baseIndex];
                                        colorSwaps[new Color(0, 30, 0)] = colors2[baseIndex] * 0.75f;
                                        textureEdits.Add(new CGTextureEdit(colorSwaps));
                                        break;
                                    }
                                case "hair":
                                    {
                                        var hairColor = Game1.player.hairstyleColor.Value;
                                        var colorSwaps = new Dictionary<Color, Color>();
                                        // Blue markers scale the hair colour from 3x down to
                                        // 0.25x. XNA colour multiplication scales alpha too and
                                        // clamps at 255, so factors below 1 also make the pixels
                                        // partly transparent.
                                        colorSwaps[new Color(0, 0, 240)] = hairColor * 3f;
                                        colorSwaps[new Color(0, 0, 210)] = hairColor * 2.5f;
                                        colorSwaps[new Color(0, 0, 180)] = hairColor * 2f;
                                        colorSwaps[new Color(0, 0, 150)] = hairColor * 1.5f;
                                        colorSwaps[new Color(0, 0, 120)] = hairColor;
                                        colorSwaps[new Color(0, 0, 90)] = hairColor * 0.75f;
                                        colorSwaps[new Color(0, 0, 60)] = hairColor * 0.5f;
                                        colorSwaps[new Color(0, 0, 30)] = hairColor * 0.25f;
                                        textureEdits.Add(new CGTextureEdit(colorSwaps));
                                        break;
                                    }
                                case "eye":
                                case "eyes":
                                    {
                                        var eyeColor = Game1.player.newEyeColor.Value;
                                        var colorSwaps = new Dictionary<Color, Color>();
                                        // Red markers scale the eye colour with the same factors
                                        // as the hair palette.
                                        colorSwaps[new Color(240, 0, 0)] = eyeColor * 3f;
                                        colorSwaps[new Color(210, 0, 0)] = eyeColor * 2.5f;
                                        colorSwaps[new Color(180, 0, 0)] = eyeColor * 2f;
                                        colorSwaps[new Color(150, 0, 0)] = eyeColor * 1.5f;
                                        colorSwaps[new Color(120, 0, 0)] = eyeColor;
                                        colorSwaps[new Color(90, 0, 0)] = eyeColor * 0.75f;
                                        colorSwaps[new Color(60, 0, 0)] = eyeColor * 0.5f;
                                        colorSwaps[new Color(30, 0, 0)] = eyeColor * 0.25f;
                                        textureEdits.Add(new CGTextureEdit(colorSwaps));
                                        break;
                                    }
                            }
                            break;
                        }
                }
            }

            return new CGArgs(name, scale, opacity, fade, color, isLayer, transparent, textureEdits);
        }

        // return the texture for the CG layer
        public static CGLayer GetCGLayerFromArgs(CGArgs args)
        {
            // Tries a CG asset of that name first, then a named plain colour.
            Texture2D texture = GetTexture(args.name);

            if (texture == null)
            {
                // something wrong happened!
                ModEntry.monitor.Log("Missing CG in CGManager GetCGLayerFromArgs(): " + args.name, LogLevel.Error);

                // Falls back to a grey pixel and marks it flat, so the layer is sized as 16x9 and
                // fills the screen height.
                texture = new Texture2D(Game1.graphics.GraphicsDevice, 1, 1);
                texture.SetData(new Color[] { Color.Gray });
                flatColour = true;
            }

            texture = EditTexture(texture, args);

            // flatColour here is whatever the latest lookup or the fallback set.
            return new CGLayer(texture, args.opacity, args.color, args.scale, flatColour);
        }

        /// <summary>
        /// Resets the fade to the given length or the default, then replaces or extends the current
        /// layers. Example: fade 0.5 sets fadeTimer and thisFadeTimerStart to 0.5, so the old
        /// layers fade over half a second.
        /// </summary>
        public static void ShowCG(CGArgs args)
        {
            isHidingTextbox = false;
            cgActive = true;

            // -1 is the marker CGArgs uses for no fade given.
            if (args.fade != -1)
                fadeTimer = args.fade;
            else
                fadeTimer = fadeTimerStart;

            thisFadeTimerStart = fadeTimer;

            var CGLayer = GetCGLayerFromArgs(args);

            if (args.isLayer == false)
            {
                // The old list object becomes the fading list and a new list is built, so the two
                // never share an object.
                cgLayersPrevious = cgLayers;
                cgLayers = new List<CGLayer>()
                {
                    CGLayer
                };
            }
            else
            {
                cgLayers.Add(CGLayer);
            }
        }

        // edits a copy, so the loaded CG that others share stays as it is
        public static Texture2D EditTexture(Texture2D texture, CGArgs args)
        {
            // With no edits the loaded texture itself is returned, not a copy.
            if (args.textureEdits == null || args.textureEdits.Count == 0)
                return texture;
            var colours = new Color[texture.Width * texture.Height];
            texture.GetData(colours);
            foreach (CGTextureEdit item in args.textureEdits)
            {
                if (item.layer != null)
                {
                    // Only the pixel counts are compared, so an overlay must have as many pixels
                    // as the base.
                    if (colours.Length != item.layer.Width * item.layer.Height)
                    {
                        ModEntry.monitor.Log($"Could not add layer to CG because dimensions were different. Source: {texture.Width}x{texture.Height} Layer: {item.layer.Width}x{item.layer.Height}", LogLevel.Error);
                        continue;
                    }

                    Color[] layerColours = new Color[item.layer.Width * item.layer.Height];
                    item.layer.GetData(layerColours);

                    // Any pixel that is not fully transparent replaces the base pixel without
                    // blending. Edits run in argument order, so a palette given after a layer also
                    // recolours that layer's marker pixels.
                    for (int i = 0; i < layerColours.Length; i++)
                    {
                        var c = layerColours[i];
                        if (c.A == 0)
                        {
                            continue;
                        }
                        else
                            colours[i] = c;
                    }
                }
                else if (item.colorSwaps != null && item.colorSwaps.Count >= 1)
                {
                    for (int i = 0; i < colours.Length; i++)
                    {
                        if (item.colorSwaps.TryGetValue(colours[i], out Color newColour))
                        {
                            colours[i] = newColour;
                        }
                    }
                }

            }
            // Each edited CG gets a new texture built from the edited pixels.
            var edited = new Texture2D(texture.GraphicsDevice, texture.Width, texture.Height);
            edited.SetData(colours);
            return edited;
        }

        /// <summary>
        /// Assets win over colour names, so an asset called "black" hides the plain black colour;
        /// null means neither exists.
        /// </summary>
        public static Texture2D GetTexture(string cgName)
        {
            Texture2D texture = GetTextureFromName(cgName);
            if (texture != null)
                return texture;

            texture = GetTextureFromColor(cgName);
            if (texture != null)
                return texture;
            return null;
        }

        /// <summary>
        /// Loads from the CG folder and marks the texture as not flat.
        /// </summary>
        public static Texture2D GetTextureFromName(string cgName)
        {
            // load texture from file
            if (Game1.temporaryContent.DoesAssetExist<Texture2D>("CG\\" + cgName))
            {
                var t = Game1.temporaryContent.Load<Texture2D>("CG\\" + cgName);
                flatColour = false;
                return t;
            } 
            return null;
        }

        /// <summary>
        /// The name is lowercased before the lookup, unlike the color option in GetCGArgsFromArgs.
        /// </summary>
        public static Texture2D GetTextureFromColor(string cgName)
        {
            // create texture with colour
            if (colors.TryGetValue(cgName.ToLower(), out Color colour))
            {
                
                Texture2D texture = new Texture2D(Game1.graphics.GraphicsDevice, 1, 1);
                texture.SetData(new Color[] { colour });
                flatColour = true;
                return texture;
            } 
            return null;
        }

        /// <summary>
        /// One drawable layer; opacity is already folded into the colour by the constructor.
        /// </summary>
        public class CGLayer
        {
            public Texture2D texture;
            public float opacity;
            public Color color;
            public float scale;
            /// <summary>
            /// Flat colour layers report a 16x9 size, so GetScreenRectangle stretches their single
            /// pixel to a 16:9 area.
            /// </summary>
            public int Width { get
                {
                    if (flatColour)
                    {
                        return 16;
                    }
                    else return texture.Width;
                }
            }
            public int Height
            {
                get
                {
                    if (flatColour)
                    {
                        return 9;
                    }
                    else return texture.Height;
                }
            }
            /// <summary>
            /// Per-layer copy of the flag, set from the constructor argument.
            /// </summary>
            public bool flatColour = false;


            public CGLayer(Texture2D texture, float opacity, Color color, float scale, bool flatColour)
            {
                this.texture = texture;
                this.opacity = opacity;
                this.color = color;
                this.scale = scale;
                // XNA colour multiplication scales alpha as well, so opacity 0.5 on white draws
                // the layer at half strength.
                if (opacity != 1)
                    this.color *= opacity;
                this.flatColour = flatColour;
            }
        }

        /// <summary>
        /// Stops frame advance and drops the pending event step, leaving the current frame on
        /// screen.
        /// </summary>
        internal static void CancelAnimationIfActive()
        {
            animating = false;
            progressEventWhenAnimationDone = false;
        }

        /// <summary>
        /// CGClear does not reset progressEventWhenAnimationDone, so the flag still holds the
        /// animation's wait setting when it is read after the clear.
        /// </summary>
        public static void StopAnimation()
        {
            CGClear();
            if (progressEventWhenAnimationDone)
            {
                // progress the event when done
                if (Game1.CurrentEvent != null)
                    Game1.CurrentEvent.CurrentCommand++;
            }
        }

        /// <summary>
        /// Builds a full-opacity, non-layer CGLayer for each frame name using the shared scale and
        /// colour, then shows frame 0 at once. There must be at least one frame, since GoNextFrame
        /// takes the frame index modulo the frame count.
        /// </summary>
        internal static void Animate(CGAnimationArgs animationArgs)
        {
            animating = true;
            timeBetweenFrames = animationArgs.timeBetweenFrames; // from user, is MS between frames
            transparent = animationArgs.transparent;
            loops = animationArgs.loops; // loops is how many times to play the animation through. Default is -1, which means infinite until pressed.
            progressEventWhenAnimationDone = animationArgs.wait; // wait is whether we should wait for user to close the CG and can progress the event

            loopCount = -1;
            frameIndex = -1;

            // load all the textures
            cgActive = true;
            animationLayers = new List<List<CGLayer>>();

            foreach (var item in animationArgs.frames)
            {
                animationLayers.Add( new List<CGLayer>()
                {
                    GetCGLayerFromArgs(new CGArgs(item,animationArgs.scale, 1, -1, animationArgs.color, false, false))
                });
            }
            GoNextFrame();
        }

        /// <summary>
        /// Advances with wraparound and counts a loop each time frame 0 comes round. Example: 3
        /// frames with loops 2 show 0,1,2,0,1,2 and stop when frame 0 comes round the third time.
        /// Loops 0 and 1 both stop after one pass because a count of 0 never stops, and -1 never
        /// stops.
        /// </summary>
        public static void GoNextFrame()
        {
            animationTimer = 0;
            frameIndex = (frameIndex + 1) % animationLayers.Count;
            if (frameIndex == 0)
                loopCount++;
            if (loopCount >= loops && loops != -1 && loopCount != 0)
            {
                // stop the animation
                StopAnimation();
            }
            else
                cgLayers = animationLayers[frameIndex];
        }

        /// <summary>
        /// Runs each tick for the animation, fade, mouse-idle and debounce timers.
        /// </summary>
        public static void Update(float delta_time)
        {
            if (animating)
            {
                animationTimer += delta_time;
                // At most one frame advances per tick, so an interval shorter than a tick still
                // changes frames only once per tick.
                if (animationTimer > timeBetweenFrames / 1000f)
                {
                    GoNextFrame();
                }
            }

            if (ShowingCg)
            {
                // This is so that when we're fading from one cg to another, the old one also fades out
                fadeTimer -= delta_time;

            }

            // The idle timer grows while the mouse stays put and resets when it moves.
            if (Game1.getMousePosition() == mousePos)
            {
                mouseStillTimer += delta_time;
            }
            else
            {
                mouseStillTimer = 0;
            }
            
            debounceTimer -= delta_time;

            mousePos = Game1.getMousePosition();
        }

        /// <summary>
        /// Sets the default fade that later CGs use when they give none.
        /// </summary>
        public static void SetStartingFade(float fade)
        {
            fadeTimerStart = fade;
            hasSetFade = true;
        }

        /// <summary>
        /// Scales the size so that its height equals the viewport height times textureScale,
        /// keeping the aspect ratio, then centres it. Example: in a 1920x1080 viewport a 320x180
        /// texture at scale 0.5 becomes 960x540 at (480, 270). Wider images can overflow the sides,
        /// giving a negative X.
        /// </summary>
        public static Rectangle GetScreenRectangle(int width, int height, float textureScale)
        {
            // Line up width and height, such that height (from 0 > 1) multiplies onto width so the bottom never exceeds
            float multiplier = Game1.uiViewport.Height / (float)height * textureScale;

            Rectangle rectangle = new();
            rectangle.Width = (int)Math.Round(width * multiplier);
            rectangle.Height = (int)Math.Round(height * multiplier);

            rectangle.X = (int)Math.Round((Game1.uiViewport.Width - rectangle.Width) / 2f);
            rectangle.Y = (int)Math.Round((Game1.uiViewport.Height - rectangle.Height) / 2f);

            return rectangle;
        }

        public static bool ShouldDrawMouseCursor()
        {
            // hide for 3s if mouse has stopped moving
            if (mouseStillTimer < 3)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The skip button shows only while the textbox is visible and the mouse has moved within
        /// the last 3 seconds.
        /// </summary>
        public static void drawAboveAlwaysFront(SpriteBatch b)
        {
            // dont show any cut scene info. UI info will still show
            if (cgActive == false)
                return;

            DrawCGs(b);
            if (isHidingTextbox is false)
            {
                if (ShouldDrawMouseCursor())
                    drawSkipButton(b);
            }
        }

        /// <summary>
        /// Draw order is backdrop, current layers, then previous layers on top at opacity fadeTimer
        /// / thisFadeTimerStart. Example: a 0.5 s fade after 0.2 s draws them at 0.6. When the fade
        /// length is 0, fadeTimer starts at 0 and the division is never reached.
        /// </summary>
        public static void DrawCGs(SpriteBatch b)
        {
            if (transparent == false)
                b.Draw(backTexture, new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height), Color.White);
            foreach (var CGLayer in cgLayers)
            {
                if (CGLayer.texture == null)
                    continue;
                Rectangle rect = GetScreenRectangle(CGLayer.Width, CGLayer.Height, CGLayer.scale);
                b.Draw(CGLayer.texture,
                rect, CGLayer.color);
            }

            if (fadeTimer > 0 && cgLayersPrevious != null)
            {
                foreach (var CGLayer in cgLayersPrevious)
                {
                    if (CGLayer.texture == null)
                        continue;
                    Rectangle rect = GetScreenRectangle(CGLayer.Width, CGLayer.Height, CGLayer.scale);
                    float fadeOpacity = fadeTimer / thisFadeTimerStart;
                    b.Draw(CGLayer.texture,
                        rect, CGLayer.color * fadeOpacity);
                }
            }
        }

        public static void drawSkipButton(SpriteBatch b)
        {
            // Drawn only for skippable events, without snappy menus and outside map screenshots;
            // hovering halves its colour.
            if (Game1.CurrentEvent != null && Game1.CurrentEvent.skippable && !Game1.options.SnappyMenus && !Game1.game1.takingMapScreenshot)
            {
                Rectangle skipButtonBounds = skipBounds();
                Color skipButtonColour = Color.White;
                if (skipButtonBounds.Contains(Game1.getOldMouseX(), Game1.getOldMouseY()))
                {
                    skipButtonColour *= 0.5f;
                }
                b.Draw(Game1.mouseCursors, Utility.PointToVector2(skipButtonBounds.Location), new Rectangle(205, 406, 22, 15), skipButtonColour, 0f, Vector2.Zero, 4, SpriteEffects.None, 0.92f);
            }
        }

        /// <summary>
        /// The 22x15 source area at 4x gives an 88x60 rectangle placed 8 pixels from the right edge
        /// and 64 from the bottom before Utility.makeSafe adjusts it.
        /// </summary>
        public static Rectangle skipBounds()
        {
            int drawSize = 4;
            int width = 22 * drawSize;
            Rectangle result = new Rectangle(Game1.uiViewport.Width - width - 8, Game1.uiViewport.Height - 64, width, 15 * drawSize);
            Utility.makeSafe(ref result);
            return result;
        }

        internal static bool Action_CGAnimate(string[] args, TriggerActionContext context, out string error)
        {
            // Joins the arguments back into one string because the frame list is parsed from
            // parentheses.
            string command = String.Join(" ", args);
            var animationArgs = GetCGAnimationArgs(command);

            allowClosingCGThroughInput = true;
            // Turns off textbox hiding for the animation; nothing in this class turns it back on.
            canHideTextbox = false;

            Animate(animationArgs);

            error = null;
            return true;
        }

        internal static bool TileAction_CGAnimate(GameLocation location, string[] args, Farmer farmer, Point point)
        {
            string command = String.Join(" ", args);
            var animationArgs = GetCGAnimationArgs(command);

            allowClosingCGThroughInput = true;
            canHideTextbox = false;

            Animate(animationArgs);
            return true;
        }

        /// <summary>
        /// Expects text like "CGAnimate (a b c) time 200 loops 2 wait": the part between the first
        /// '(' and the next ')' lists the frames, split on spaces, commas or semicolons, and the
        /// words after ')' are keywords with their values. Without parentheses the indexing fails.
        /// That example gives frames a, b and c at 200 ms, two passes, and an event step when done.
        /// </summary>
        public static CGAnimationArgs GetCGAnimationArgs(string command)
        {
            var anim = command.Split(new char[] { '(', ')' })[1].Trim().Split(new char[] { ' ', ';', ',' }, StringSplitOptions.RemoveEmptyEntries); // command( a1, a2, a3) trim rest and splitting along space, ;, or ,
            int timeBetweenFrames = 100;
            bool transparent = false;
            float scale = 1;
            int loops = -1;
            bool wait = false;
            Color color = Color.White;

            var rest = command.Split(')')[1].Split(' ');

            for (int i = 0; i < rest.Length; i++)
            {
                switch (rest[i].ToLower())
                {
                    case "interval":
                    case "timebetweenframes":
                    case "frametime":
                    case "time":
                        {
                            timeBetweenFrames = ArgUtility.GetInt(rest, i + 1, timeBetweenFrames);
                            break;
                        }
                    case "transparent":
                        {
                            transparent = true;
                            break;
                        }
                    case "scale":
                        {
                            scale = ArgUtility.GetFloat(rest, i + 1, scale);
                            break;
                        }
                    case "loop":
                    case "loops":
                        {
                            loops = ArgUtility.GetInt(rest, i + 1, loops);
                            break;
                        }
                    case "wait":
                    case "pause":
                        {
                            wait = true;
                            break;
                        }
                    case "color":
                    case "colour":
                        {
                            string value = ArgUtility.Get(rest, i + 1);
                            // Only named colours are accepted here, matched exactly, with no
                            // red_green_blue form.
                            if (colors.TryGetValue(value, out Color color2))
                                color = color2;
                            break;
                        }
                }
            }



            return new CGAnimationArgs(anim, timeBetweenFrames, transparent, scale, loops, wait, color);
        }

        /// <summary>
        /// Parsed animation options; loops -1 plays until closed.
        /// </summary>
        public class CGAnimationArgs
        {
            public string[] frames;
            public int timeBetweenFrames;
            public bool transparent = false;
            public float scale = 1;
            public int loops = -1;
            public bool wait = false;
            public Color color = Color.White;

            public CGAnimationArgs(string[] frames, int timeBetweenFrames, bool transparent, float scale, int loops, bool wait, Color color)
            {
                this.frames = frames;
                this.timeBetweenFrames = timeBetweenFrames;
                this.transparent = transparent;
                this.scale = scale;
                this.loops = loops;
                this.wait = wait;
                this.color = color;
            }
        }

        /// <summary>
        /// Display mode; VN is read by ShowingVn.
        /// </summary>
        public enum Mode
        {
            CG,
            VN
        }
    }
}
