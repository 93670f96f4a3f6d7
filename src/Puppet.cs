/*
 * Represents one sprite in a scripted scene. It holds a texture, the sheet cell currently shown, a
 * position relative to the screen centre, a rotation, a tint and a frame animation, and eases each
 * of these over game time. Callers start an effect with Animate, StartPosition, StartRotateTo or
 * StartFade, which record start values and a target time. They then call Update each tick, so
 * every Do method samples the current game time and interpolates. The results sit in public fields
 * such as position, source, origin, rotation, displayScale and color.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;

namespace StardewCGEvents
{
    public class Puppet
    {
        public Texture2D texture;
        /// <summary>
        /// Pixel rectangle of the frame shown now; its size stays the single-frame size from the
        /// constructor, and only X and Y change as frames change.
        /// </summary>
        public Rectangle source;
        /// <summary>
        /// Pixel position derived from x and y by ChangeScreenSize, truncated to whole pixels.
        /// </summary>
        public Vector2 position;
        public Rectangle destinationRect;
        public SpriteEffects flip = SpriteEffects.None;
        public int width, height;
        public float baseScale;
        /// <summary>
        /// baseScale multiplied by viewport height over 1080, recomputed on each screen-position
        /// update.
        /// </summary>
        public float displayScale;
        
        // Position
        public float x, y;

        /// <summary>
        /// Set by StartPosition and cleared by DoPosition. The start and goal fields hold the
        /// tween's endpoints in the same centre-relative units as x and y, and its times in total
        /// game milliseconds.
        /// </summary>
        public bool moving = false;
        public float startX;
        public float startY;

        public float goalX;
        public float goalY;

        public double startTime;
        public double goalTime;

        //rotation(radians)
        public float rotation;
        /// <summary>
        /// Same pattern as movement, with angles in radians.
        /// </summary>
        public bool rotating = false;
        public float startRotation = 0f;
        public float goalRotation = 0f;
        public int rotateTimer = 0;

        public double startTimeRotate = 0;
        public double goalTimeRotate = 0;

        //Animation
        public Vector2 origin = new Vector2();
        public int[] animationFrames;
        public bool animating = false;
        public int animationTimer = 0;
        public int frameIndex = 0;
        public int frame = 0;
        /// <summary>
        /// -1 means loop forever; numberOfLoops counts full passes through animationFrames.
        /// </summary>
        public int loopsGoal = -1;
        public int numberOfLoops = -1;
        public int endFrame;
        /// <summary>
        /// Milliseconds each animation frame stays on screen.
        /// </summary>
        public float timeBetweenFrames = 250.0f;

        // Extras
        public bool hidden = false;
        public Color color = Color.White;
        private bool fading = false;
        private bool fadeIn;
        private double fadeTimeStart = 0;
        private double fadeTimeGoal = 0;

        /// <summary>
        /// sourceX and sourceY are the size of one frame, not an offset; UpdateSource then moves
        /// the rectangle to the cell for frame. origin uses integer division, so a 15x31 frame gets
        /// origin (7,15).
        /// </summary>
        public Puppet(Texture2D texture, float x, float y, int sourceX, int sourceY, float scale, float rotation, int frame)
        {
            this.texture = texture;
            source = new Rectangle(0, 0, sourceX, sourceY);
            width = sourceX;
            height = sourceY;
            baseScale = scale;
            this.rotation = rotation;
            flip = SpriteEffects.None;
            this.x = x;
            this.y = y;
            this.frame = frame;
            origin = new Vector2(sourceX / 2, sourceY / 2);
            color = Color.White;
            UpdateScreenPosition();
            UpdateSource();
        }

        /// <summary>
        /// frames needs at least one element, because frames[0] is shown at once. With frames
        /// {3,4,5} and loops 2 the output is 3,4,5,3,4,5, then endFrame stays.
        /// </summary>
        public void Animate(int[] frames, int timeBetweenFrames, int loops, int endFrame)
        {
            this.timeBetweenFrames = timeBetweenFrames;
            animationFrames = frames;
            animating = true;
            this.endFrame = endFrame;
            numberOfLoops = 0;
            loopsGoal = loops;
            frameIndex = 0;
            animationTimer = 0;
            frame = frames[0];
            UpdateSource();
        }

        /// <summary>
        /// Tweens from the current x and y to the goal over time milliseconds. Unlike
        /// StartRotateTo, it has no branch that applies the value at once when time is zero.
        /// </summary>
        public void StartPosition(float _x, float _y, float time)
        {
            startX = x;
            startY = y;
            goalX = _x;
            goalY = _y;
            startTime = Game1.currentGameTime.TotalGameTime.TotalMilliseconds;
            goalTime = startTime + time;
            moving = true;
        }

        /// <summary>
        /// Takes degrees but stores radians. timeMs of 0 or less snaps the rotation immediately and
        /// cancels any tween in progress.
        /// </summary>
        public void StartRotateTo(float degrees, int timeMs)
        {
            if (timeMs <= 0)
            {
                rotation = MathHelper.ToRadians(degrees);
                rotating = false;
            }
            else
            {
                rotating = true;
                startRotation = rotation;
                goalRotation = MathHelper.ToRadians(degrees);
                startTimeRotate = Game1.currentGameTime.TotalGameTime.TotalMilliseconds;
                goalTimeRotate = Game1.currentGameTime.TotalGameTime.TotalMilliseconds + timeMs;
            }
        }
        public void DoPosition()
        {
            if (!moving)
                return;

            // t comes from PuppetManager.InvLerp over total game time; moving ends on the tick
            // where t reaches 1.
            float t = PuppetManager.InvLerp(startTime, goalTime, Game1.currentGameTime.TotalGameTime.TotalMilliseconds);
            x = Utility.Lerp(startX, goalX, t);
            y = Utility.Lerp(startY, goalY, t);

            // The pixel position is refreshed here only while a move runs, so changing x or y
            // directly needs its own UpdateScreenPosition call.
            UpdateScreenPosition();

            if (t >= 1f)
                moving = false;
        }
        public void DoRotateTo()
        {
            if (!rotating)
                return;

            float t = PuppetManager.InvLerp(startTimeRotate, goalTimeRotate, Game1.currentGameTime.TotalGameTime.TotalMilliseconds);
            rotation = Utility.Lerp(startRotation, goalRotation, t);

            if (t >= 1f)
                rotating = false;
        }

        public void DoAnimate()
        {
            if (!animating)
                return;

            if (animationFrames == null)
            {
                ModEntry.monitor.Log("puppet does not have animation frames at the moment for some reason.");
                return;
            }

            // Adds this tick's elapsed milliseconds. The reset to 0 below drops any overshoot, so
            // at most one frame advances per tick.
            animationTimer += Game1.currentGameTime.ElapsedGameTime.Milliseconds;
            if (animationTimer >= timeBetweenFrames)
            {
                animationTimer = 0;
                frameIndex = (frameIndex + 1) % (animationFrames.Length);
                // Wrapping back to index 0 counts as one completed loop.
                if (frameIndex == 0)
                {
                    numberOfLoops++;
                    // Once the loop goal is met, the animation stops on endFrame instead of
                    // showing frames[0] again.
                    if (loopsGoal != -1 && numberOfLoops >= loopsGoal)
                    {
                        UpdateScreenPosition();
                        animating = false;
                        frame = endFrame;
                        UpdateSource();
                        return;
                    }
                }
                frame = animationFrames[frameIndex];
                UpdateSource();
            }
        }
        public void Update()
        {
            // Runs each effect once per tick. The effects touch separate fields, except that the
            // screen position is recomputed inside DoPosition.
            DoAnimate();
            DoRotateTo();
            DoPosition();
            DoFade();
        }

        public void UpdateScreenPosition()
        {
            ChangeScreenSize();
        }

        public void ChangeScreenSize()
        {
            // Scales against a 1080-pixel-tall reference, so a 720-pixel viewport gives baseScale
            // times 0.667.
            displayScale = (Game1.uiViewport.Height / 1080.0f) * baseScale;
            float scale = Game1.uiViewport.Height / 1080.0f;
            Rectangle r = new Rectangle(0, 0, 0, 0);
            // Builds a 16:9 area sized to the viewport height. On a 1280x720 viewport the area is
            // 1280x720 and halfWidth is 640, so x = 0.5 lands at 640 + 320 = 960. On 2560x1080 the
            // area is 1920x1080, so x = 1 lands at 1280 + 960 = 2240, inside the centred area.
            r.Width = (int)MathF.Round((1920 * scale));
            r.Height = (int)MathF.Round((1080 * scale));
            r.X = (int)Math.Round((Game1.uiViewport.Width - r.Width) / 2.0f);
            r.Y = (int)Math.Round((Game1.uiViewport.Height - r.Height) / 2.0f);

            int w = Game1.uiViewport.Width / 2;
            int h = Game1.uiViewport.Height / 2;

            int halfWidth = r.Width / 2;
            int halfHeight = r.Height / 2;

            float finalX = (w + (x * halfWidth));
            float finalY = (h + (y * halfHeight));

            position = new Vector2((int)finalX, (int)finalY);
        }

        internal void UpdateSource()
        {
            // The returned point is used as a column and row, then multiplied by the frame size to
            // get pixel coordinates.
            Point p = PuppetManager.SpriteSheetPosition(texture, frame, width);
            source = new Rectangle(p.X * width, p.Y * height, source.Width, source.Height);
        }

        /// <summary>
        /// time is in milliseconds. fadeIn true goes from Transparent to White and false goes the
        /// other way.
        /// </summary>
        internal void StartFade(int time, bool fadeIn)
        {
            fading = true;
            this.fadeIn = fadeIn;
            fadeTimeStart = Game1.currentGameTime.TotalGameTime.TotalMilliseconds;
            fadeTimeGoal = fadeTimeStart + time;
        }

        public void DoFade()
        {
            if (!fading)
                return;

            float t = PuppetManager.InvLerp(fadeTimeStart, fadeTimeGoal, Game1.currentGameTime.TotalGameTime.TotalMilliseconds);

            // Lerping White toward Transparent scales all four channels together; at t = 0.5 the
            // tint is about (128,128,128,128).
            if (!fadeIn)
                color = Color.Lerp(Color.White, Color.Transparent, t);
            else
                color = Color.Lerp(Color.Transparent, Color.White, t);

            if (t >= 1f)
                fading = false;
        }
    }

    /// <summary>
    /// Holds a list of frame indices of the kind Animate takes.
    /// </summary>
    public class PuppetAnimation
    {
        public int[] frames;

        public PuppetAnimation(int[] frames) {
            this.frames = frames;
        }
    }
}
