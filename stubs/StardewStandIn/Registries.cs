// Stand-in for Stardew Valley's registries (trigger actions, tokens, game state queries) and its argument helpers.
// Names are matched in any letter case; handlers get the args split by spaces with args[0] as written.
using System.Globalization;
using System.Text;
using Microsoft.Xna.Framework;
using StardewValley.Delegates;

namespace StardewValley.Triggers
{
    public static class TriggerActionManager
    {
        private static readonly Dictionary<string, TriggerActionDelegate> actions = new(StringComparer.OrdinalIgnoreCase);

        public static void RegisterAction(string name, TriggerActionDelegate action) => actions[name] = action;
        public static bool HasAction(string name) => actions.ContainsKey(name);

        public static bool TryRunAction(string action, out string error, out Exception exception)
        {
            exception = null;
            string[] args = ArgUtility.SplitBySpaceQuoteAware(action);
            if (args.Length == 0 || !actions.TryGetValue(args[0], out var handler))
            {
                error = $"unknown action '{ArgUtility.Get(args, 0)}'";
                return false;
            }
            try
            {
                return handler(args, new TriggerActionContext(), out error);
            }
            catch (Exception ex)
            {
                exception = ex;
                error = ex.Message;
                return false;
            }
        }
    }
}

namespace StardewValley.TokenizableStrings
{
    /* Replaces `[Name args]` with the registered parser's value; unknown tokens stay as they are. */
    public static class TokenParser
    {
        private static readonly Dictionary<string, TokenParserDelegate> parsers = new(StringComparer.OrdinalIgnoreCase);

        public static void RegisterParser(string name, TokenParserDelegate parser) => parsers[name] = parser;
        public static bool HasParser(string name) => parsers.ContainsKey(name);

        /// <summary>
        /// customParser is accepted but never called here, unlike the game, which offers it tokens
        /// that have no registered parser.
        /// </summary>
        public static string ParseText(string text, Random random = null, TokenParserDelegate customParser = null, Farmer player = null)
        {
            if (text == null || !text.Contains('['))
                return text;
            int index = 0;
            return Parse(text, ref index, false, out _, random ?? Random.Shared, player ?? Game1.player);
        }

        private static string Parse(string text, ref int index, bool inToken, out bool closed, Random random, Farmer player)
        {
            closed = false;
            var result = new StringBuilder();
            while (index < text.Length)
            {
                char c = text[index++];
                if (c == ']' && inToken)
                {
                    closed = true;
                    return result.ToString();
                }
                if (c != '[')
                {
                    result.Append(c);
                    continue;
                }
                string inner = Parse(text, ref index, true, out bool innerClosed, random, player);
                string[] query = ArgUtility.SplitBySpaceQuoteAware(inner);
                if (innerClosed && query.Length > 0 && parsers.TryGetValue(query[0], out var parser) && parser(query, out string replacement, random, player))
                    result.Append(replacement);
                else
                    result.Append('[').Append(inner).Append(innerClosed ? "]" : "");
            }
            return result.ToString();
        }
    }
}

namespace StardewValley
{
    /* Comma-separated queries, each `[!]NAME args`, all must hold; an empty query holds. */
    public static class GameStateQuery
    {
        private static readonly Dictionary<string, GameStateQueryDelegate> queries = new(StringComparer.OrdinalIgnoreCase);

        public static void Register(string queryKey, GameStateQueryDelegate queryDelegate) => queries[queryKey] = queryDelegate;
        public static bool Exists(string queryKey) => queries.ContainsKey(queryKey);

        public static bool CheckConditions(string queryString, GameLocation location = null, Farmer player = null, Item targetItem = null, Item inputItem = null, Random random = null, HashSet<string> ignoreQueryKeys = null)
        {
            if (string.IsNullOrWhiteSpace(queryString))
                return true;
            foreach (string raw in queryString.Split(','))
            {
                string query = raw.Trim();
                bool negate = query.StartsWith('!');
                string[] args = ArgUtility.SplitBySpaceQuoteAware(negate ? query[1..] : query);
                if (args.Length == 0)
                    continue;
                if (!queries.TryGetValue(args[0], out var check))
                {
                    Console.WriteLine($"[game] Unknown game state query '{args[0]}'.");
                    return false;
                }
                // Each handler gets an empty context, so the location, player, items, random and
                // ignoreQueryKeys passed to CheckConditions never reach it, unlike the game, which
                // hands them to every query through the context.
                if (check(args, new GameStateQueryContext()) == negate)
                    return false;
            }
            return true;
        }
    }

    public static class ArgUtility
    {
        /* Splits on spaces, keeping "quoted text" as one argument without its quotes. */
        public static string[] SplitBySpaceQuoteAware(string input)
        {
            var args = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in input ?? "")
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (c == ' ' && !quoted)
                {
                    if (any)
                        args.Add(current.ToString());
                    current.Clear();
                    any = false;
                }
                else
                {
                    current.Append(c);
                    any = true;
                }
            }
            if (any)
                args.Add(current.ToString());
            return args.ToArray();
        }

        public static string Get(string[] array, int index, string defaultValue = null, bool allowBlank = true)
        {
            if (array == null || index < 0 || index >= array.Length)
                return defaultValue;
            return !allowBlank && string.IsNullOrWhiteSpace(array[index]) ? defaultValue : array[index];
        }

        public static float GetFloat(string[] array, int index, float defaultValue = 0)
            => float.TryParse(Get(array, index), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : defaultValue;

        public static int GetInt(string[] array, int index, int defaultVal = 0)
            => int.TryParse(Get(array, index), out int value) ? value : defaultVal;

        public static bool GetBool(string[] array, int index, bool defaultVal = false)
            => bool.TryParse(Get(array, index), out bool value) ? value : defaultVal;

        public static bool TryGet(string[] array, int index, out string value, out string error)
        {
            value = Get(array, index);
            error = value == null ? $"required index {index} not found" : null;
            return value != null;
        }

        public static bool TryGetInt(string[] array, int index, out int value, out string error)
        {
            error = null;
            if (int.TryParse(Get(array, index), out value))
                return true;
            error = $"required index {index} ({Get(array, index)}) is not an integer";
            return false;
        }

        public static bool TryGetFloat(string[] array, int index, out float value, out string error)
        {
            error = null;
            if (float.TryParse(Get(array, index), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;
            error = $"required index {index} ({Get(array, index)}) is not a number";
            return false;
        }

        public static bool TryGetOptionalInt(string[] array, int index, out int value, out string error, int defaultValue = 0)
        {
            error = null;
            value = defaultValue;
            if (Get(array, index) == null)
                return true;
            if (int.TryParse(array[index], out value))
                return true;
            value = defaultValue;
            error = $"optional index {index} ({array[index]}) is not an integer";
            return false;
        }

        public static bool TryGetOptionalBool(string[] array, int index, out bool value, out string error, bool defaultValue = false)
        {
            error = null;
            value = defaultValue;
            if (Get(array, index) == null)
                return true;
            if (bool.TryParse(array[index], out value))
                return true;
            value = defaultValue;
            error = $"optional index {index} ({array[index]}) is not a boolean";
            return false;
        }
    }

    public static class Utility
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * t;

        public static Vector2 PointToVector2(Point p) => new(p.X, p.Y);

        /* Keeps a rectangle inside the UI viewport. */
        public static void makeSafe(ref Rectangle rect)
        {
            rect.X = Math.Clamp(rect.X, 0, Math.Max(0, Game1.uiViewport.Width - rect.Width));
            rect.Y = Math.Clamp(rect.Y, 0, Math.Max(0, Game1.uiViewport.Height - rect.Height));
        }
    }
}
