// Stand-in for Stardew Valley's dialogue box, dialogue and sprite text: plain boxes for the box, the portrait and
// each letter; a question box chooses a response. Text shown is also printed as `Speaker: text`.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley.BellsAndWhistles;

namespace StardewValley
{
    public class DialogueLine
    {
        public string Text;
        public DialogueLine(string text) => Text = text;
    }

    public class Response
    {
        public string responseText;
        public Response(string text) => responseText = text;
    }

    public class Dialogue
    {
        public NPC speaker;
        public string TranslationKey;
        public List<DialogueLine> dialogues;

        public Dialogue(NPC speaker, string translationKey, string text)
        {
            this.speaker = speaker;
            TranslationKey = translationKey;
            // Only the #$b# break splits the text into lines here; the game's Dialogue also reads
            // other $ codes, such as portrait changes, which this stub leaves inside the line
            // text.
            dialogues = text.Split("#$b#").Select(t => new DialogueLine(t)).ToList();
        }
    }
}

namespace StardewValley.Menus
{
    /* No static members or nested types: the mod imports it with `using static`. */
    public class DialogueBox
    {
        public bool transitioning;
        public bool isQuestion;
        public int x, y, width, height, heightForQuestions, characterIndexInDialogue, selectedResponse = -1;
        public Response[] responses = Array.Empty<Response>();
        public Dialogue characterDialogue;
        private readonly string text;
        private readonly Action<int> onAnswer;

        public DialogueBox(Dialogue dialogue)
        {
            characterDialogue = dialogue;
            text = string.Join(" ", dialogue.dialogues.Select(d => d.Text));
            Layout();
            Console.WriteLine($"{dialogue.speaker?.Name}: {text}");
        }

        public DialogueBox(string question, Response[] responses, Action<int> onAnswer)
        {
            isQuestion = true;
            text = question;
            this.responses = responses;
            this.onAnswer = onAnswer;
            selectedResponse = 0;
            Layout();
            Console.WriteLine("? " + question);
            for (int i = 0; i < responses.Length; i++)
                Console.WriteLine($"  {i + 1}. {responses[i].responseText}");
        }

        private void Layout()
        {
            width = Math.Min(1200, Game1.uiViewport.Width - 128);
            height = 256;
            heightForQuestions = height + responses.Length * 48;
            x = (Game1.uiViewport.Width - width) / 2;
            y = Game1.uiViewport.Height - height - 64;
        }

        public string getCurrentString() => text;

        public bool isPortraitBox() => characterDialogue?.speaker != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void draw(SpriteBatch b)
        {
            int top = y - (isQuestion ? heightForQuestions - height : 0);
            drawBox(b, x, top, width, isQuestion ? heightForQuestions : height);
            if (isPortraitBox())
                drawPortrait(b);
            SpriteText.drawString(b, text, x + 16, top + 16, characterIndexInDialogue, width - 32);
            for (int i = 0; i < responses.Length; i++)
                SpriteText.drawString(b, responses[i].responseText, x + 48, top + 96 + i * 48, 999999, width - 64, 999999, i == selectedResponse ? 1f : 0.6f);
            drawMouse(b);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void drawBox(SpriteBatch b, int xPos, int yPos, int boxWidth, int boxHeight)
            => b.Draw(Game1.staminaRect, new Rectangle(xPos, yPos, boxWidth, boxHeight), Color.Wheat);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void drawPortrait(SpriteBatch b)
            => b.Draw(Game1.staminaRect, new Rectangle(x + width - 224, y + 16, 192, 192), Color.SaddleBrown);

        public void drawMouse(SpriteBatch b)
            => b.Draw(Game1.staminaRect, new Rectangle(Game1.getOldMouseX(), Game1.getOldMouseY(), 12, 12), Color.Black);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void update(GameTime time)
        {
            if (characterIndexInDialogue < text.Length)
                characterIndexInDialogue++;
        }

        /* Closes the box; a question box first answers with the selected response. */
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void receiveLeftClick(int x, int y, bool playSound = true)
        {
            // One click closes the box at once, even while the letters are still being revealed,
            // unlike the game, where a click first finishes the text and then moves through the
            // remaining dialogue lines.
            if (Game1.activeClickableMenu == this)
                Game1.activeClickableMenu = null;
            if (isQuestion)
            {
                Console.WriteLine("> " + responses[selectedResponse].responseText);
                onAnswer(selectedResponse);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void receiveRightClick(int x, int y, bool playSound = true) => receiveLeftClick(x, y, playSound: false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void receiveKeyPress(Keys key)
        {
            if (isQuestion && key == Keys.Up)
                selectedResponse = Math.Max(0, selectedResponse - 1);
            else if (isQuestion && key == Keys.Down)
                selectedResponse = Math.Min(responses.Length - 1, selectedResponse + 1);
            else if (key == Keys.Enter || key == Keys.Space || key == Keys.X)
                receiveLeftClick(Game1.getOldMouseX(), Game1.getOldMouseY());
        }
    }
}

namespace StardewValley.BellsAndWhistles
{
    /* Draws each letter as a plain box, 16 px apart, lines 48 px apart. */
    public static class SpriteText
    {
        private const int LetterWidth = 16, LineHeight = 48;

        private static List<string> Lines(string s, int width)
        {
            int perLine = width > 0 ? Math.Max(1, width / LetterWidth) : int.MaxValue;
            var lines = new List<string>();
            string line = "";
            foreach (string word in (s ?? "").Split(' '))
            {
                if (line.Length > 0 && line.Length + 1 + word.Length > perLine)
                {
                    lines.Add(line);
                    line = word;
                }
                else
                    line = line.Length == 0 ? word : line + " " + word;
            }
            lines.Add(line);
            return lines;
        }

        public static int getHeightOfString(string s, int widthConstraint = 999999) => Lines(s, widthConstraint).Count * LineHeight;

        public static void drawString(SpriteBatch b, string s, int x, int y, int characterPosition = 999999, int width = -1, int height = 999999, float alpha = 1f, float layerDepth = 0.88f, bool junimoText = false, int drawBGScroll = -1, string placeHolderScrollWidthText = "", Color? color = null)
        {
            int shown = 0;
            var lines = Lines(s, width);
            for (int l = 0; l < lines.Count; l++)
                for (int i = 0; i < lines[l].Length && shown < characterPosition; i++, shown++)
                    if (lines[l][i] != ' ')
                        b.Draw(Game1.staminaRect, new Rectangle(x + i * LetterWidth, y + l * LineHeight, LetterWidth - 4, 24), (color ?? Color.Black) * alpha);
        }

        public static void drawStringHorizontallyCenteredAt(SpriteBatch b, string s, int x, int y, int characterPosition = 999999, int width = -1, int height = 999999, float alpha = 1f, float layerDepth = 0.88f, bool junimoText = false, Color? color = null)
        {
            int lineWidth = Lines(s, width).Max(l => l.Length) * LetterWidth;
            drawString(b, s, x - lineWidth / 2, y, characterPosition, width, height, alpha, layerDepth, junimoText, -1, "", color);
        }
    }
}
