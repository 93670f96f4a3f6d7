/*
 * Pans the camera during an event so that a given tile is centred after a set time, moving the
 * viewport a step on each rendered frame. Only one pan exists at a time, held in the static
 * current, and starting another pan ends the old one first. When pauseUntilDone is set, finishing
 * the pan advances the event's command index so the event script moves on.
 */
using Microsoft.Xna.Framework;
using StardewModdingAPI.Events;
using StardewValley;

namespace StardewCGEvents
{
    internal class EventScript_ViewportMoveTo
    {
        private Point start;
        private Point end;
        private double startTime;
        private double goalTime;
        public static bool pauseUntilDone = false;
        public static bool inProgress = false;
        public static EventScript_ViewportMoveTo? current;

        private Event @event;

        internal static void StartMoving(int x, int y, int time, bool pauseUntilDone, Event @event)
        {
            if (inProgress)
            {
                current!.End();
            }

            current = new EventScript_ViewportMoveTo(x, y, time, pauseUntilDone, @event);
        }

        public EventScript_ViewportMoveTo(int x, int y, float time, bool pauseUntilDone, Event @event)
        {
            start = new Point(Game1.viewport.X, Game1.viewport.Y);
            // Converts the tile to pixels as tile*64 plus 32 for the tile's centre, then subtracts
            // half the viewport. For example, tile (10,5) on a 1280x720 viewport gives (32,-8).
            end = new Point((x * 64) + 32 - (Game1.viewport.Width / 2), (y * 64) + 32 - (Game1.viewport.Height / 2));
            startTime = Game1.currentGameTime.TotalGameTime.TotalMilliseconds;
            goalTime = startTime + time;
            // This flag is static, so whichever pan ends next reads the value set by the most
            // recent start.
            EventScript_ViewportMoveTo.pauseUntilDone = pauseUntilDone;
            ModEntry.helper.Events.Display.Rendering += Display_Rendering;
            this.@event = @event;
            inProgress = true;
        }

        private void Display_Rendering(object? sender, RenderingEventArgs e)
        {
            DoMove();
        }

        public void End()
        {
            // The guard makes a second End call a no-op, so the command index is never advanced
            // twice.
            if (!inProgress) return;

            ModEntry.helper.Events.Display.Rendering -= Display_Rendering;
            EventScript_ViewportMoveTo.inProgress = false;
            if (pauseUntilDone)
            {
                // Moves the event past the command that was waiting on this pan.
                @event.CurrentCommand ++;
            }
            current = null;
        }

        public void DoMove()
        {
            float progress = PuppetManager.InvLerp(startTime, goalTime, Game1.currentGameTime.TotalGameTime.TotalMilliseconds);
            if (progress >= 1) progress = 1;

            float x = Utility.Lerp(start.X, end.X, progress);
            float y = Utility.Lerp(start.Y, end.Y, progress);

            Game1.viewport.X = (int)x;
            Game1.viewport.Y = (int)y;

            if (progress >= 1)
            {
                End();
            }
        }

        public static void OnExitEvent()
        {
            current?.End();
        }
    }
}
