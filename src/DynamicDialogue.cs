/*
 * Builds NPC dialogue through the DynamicDialogueCode text token. The token names a character and
 * slash-separated categories, and that character's dialogue dictionary supplies both the category
 * conditions and the numbered option entries. GetAllOptions expands categories through redirect
 * entries and gathers every option whose conditions pass. GetDialogueFromAllOptions pools those
 * options and makes one weighted random pick, falling back to the character's "fallback" entry or
 * to the token's own fallback text. The chosen text is parsed for tokens again before it replaces
 * the token.
 */
using StardewValley;
using StardewValley.Characters;
using StardewValley.ItemTypeDefinitions;
using StardewValley.Objects;
using StardewValley.TokenizableStrings;

namespace StardewCGEvents
{
    public static class DynamicDialogue
    {
        public static void Init()
        {
            TokenParser.RegisterParser("DynamicDialogueCode", Token_DynamicDialogue);
        }

        /// <summary>
        /// query[0] is the token name, query[1] the character, query[2] the categories, and every
        /// later argument is joined with spaces as the fallback text. It always returns true, so
        /// even the missing-character message becomes the replacement.
        /// </summary>
        private static bool Token_DynamicDialogue(string[] query, out string replacement, Random random, Farmer player)
        {
            string characterName = ArgUtility.Get(query, 1);
            string[] dialogueCategories = ArgUtility.Get(query, 2, "").Split('/');

            string fallbackDialogue = "   ";

            if (query.Length > 3)
                fallbackDialogue = string.Join(' ', query[3..]);

            // Fallback text shorter than three characters gets three spaces appended, so "Hi"
            // becomes "Hi   ". The same three-character threshold is applied later to the
            // character's own "fallback" entry.
            if (fallbackDialogue.Length < 3)
                fallbackDialogue += "   ";

            Dictionary<string, string> dialogueFile = Game1.getCharacterFromName(characterName)?.Dialogue;

            if (dialogueFile is null)
            {
                replacement = "Did not find dialogue file for character: " + characterName;
                return true;
            }

            Dictionary<string, List<DialogueOption>> allOptions = GetAllOptions(dialogueFile, dialogueCategories);
            string dialogue = GetDialogueFromAllOptions(dialogueFile, allOptions, fallbackDialogue);
            // Parsed again so that the selected dialogue may itself contain tokens, including
            // another DynamicDialogueCode.
            dialogue = TokenParser.ParseText(dialogue);

            replacement = dialogue;
            return true;
        }

        /// <summary>
        /// Works in two passes. First, a requested category whose own entry has exactly two slash
        /// parts acts as a redirect of the form "condition/cat1 cat2": a failing condition drops
        /// the category, and a passing one appends the listed categories once each. Only the
        /// requested categories are expanded this way, not the added ones. For example, ["Greet"]
        /// with Greet = "SEASON spring/Rain Morning" yields Greet, Rain and Morning. Second, each
        /// category collects its valid numbered options, and categories that end up with none are
        /// left out of the result.
        /// </summary>
        public static Dictionary<string, List<DialogueOption>> GetAllOptions(Dictionary<string, string> dialogueFile, string[] categoriesArray)
        {
            Dictionary<string, List<DialogueOption>> result = new();
            List<string> allCategories = new(categoriesArray);

            foreach (string category in categoriesArray)
            {
                if (dialogueFile.TryGetValue(category, out string rawRedirects) && (rawRedirects.Split('/') is var redirectData) && redirectData.Length == 2)
                {
                    string redirectCondition = redirectData[0];
                    if (!GameStateQuery.CheckConditions(redirectCondition))
                    {
                        allCategories.Remove(category);
                        continue;
                    }

                    string[] rawRedirectTerms = redirectData[1].Split(' ');
                    foreach (string redirectTerm in rawRedirectTerms)
                        if (!string.IsNullOrWhiteSpace(redirectTerm) && !allCategories.Contains(redirectTerm))
                            allCategories.Add(redirectTerm);
                }
            }

            foreach (string category in allCategories)
            {
                bool isEnabled = true;
                // A category's own entry, when present and non-blank, gates the category through
                // its first slash segment. A category with no entry of its own counts as enabled.
                if (dialogueFile.TryGetValue(category, out string raw))
                {
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        string[] rawData = raw.Split('/');
                        string condition = rawData[0];
                        if (!string.IsNullOrWhiteSpace(condition))
                            isEnabled = GameStateQuery.CheckConditions(condition);
                    }
                }

                List<DialogueOption> options = new List<DialogueOption>();

                // Scans Category_1 to Category_1000 in ten blocks of 100. Five misses in a row end
                // only the current block, so Greet_101 is still found even when Greet_6 onward are
                // missing. A miss is either an absent key or an option that fails CheckConditions.
                for (int block = 0; block < 10; block++)
                {
                    if (!isEnabled)
                        break;

                    int consecutiveNotFoundPositive = 0;
                    for (int offset = 0; offset < 100; offset++)
                    {
                        int combined = block * 100 + offset + 1;
                        string key = $"{category}_{combined}";

                        if (!AddDialogueOptionToListIfValid(dialogueFile, options, key))
                        {
                            consecutiveNotFoundPositive++;
                            if (consecutiveNotFoundPositive >= 5)
                                break;
                        }
                        else
                        {
                            consecutiveNotFoundPositive = 0;
                        }
                    }
                }

                // Negative keys Category_-1, Category_-2 and so on are scanned the same way, but
                // only while no option has been found. This also covers a disabled category, whose
                // positive scan is skipped.
                for (int block = 0; block < 10; block++)
                {
                    if (options.Count > 0)
                        break;

                    int consecutiveNotFound = 0;
                    for (int offset = 0; offset < 100; offset++)
                    {
                        int combined = (block * 100) + offset + 1;

                        if (!AddDialogueOptionToListIfValid(dialogueFile, options, $"{category}_-{combined}"))
                        {
                            consecutiveNotFound++;
                            if (consecutiveNotFound >= 5)
                                break;
                        }
                        else
                            consecutiveNotFound = 0;
                    }
                }

                if (options.Count > 0)
                    result[category] = options;
            }

            return result;
        }

        /// <summary>
        /// Returns true only when the key exists and its parsed option passes CheckConditions. This
        /// return value drives the miss counters in GetAllOptions.
        /// </summary>
        public static bool AddDialogueOptionToListIfValid(Dictionary<string, string> dialogueFile, List<DialogueOption> list, string key)
        {
            if (dialogueFile.TryGetValue(key, out string rawDialogue))
            {
                DialogueOption option = GetOptionFromDialogue(rawDialogue);
                if (CheckConditions(option))
                {
                    list.Add(option);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Pools every category's options so that weights compete across categories; a category
        /// with many options is therefore more likely to supply the line. The character's
        /// "fallback" entry is used only when nothing qualifies and that entry is at least three
        /// characters long. Otherwise the token's fallback text is returned.
        /// </summary>
        public static string GetDialogueFromAllOptions(Dictionary<string, string> dialogueFile, Dictionary<string, List<DialogueOption>> allOptions, string finalFallback)
        {
            bool basedOnWeights = true;

            if (basedOnWeights)
            {
                List<DialogueOption> combinedOptions = new();
                foreach (KeyValuePair<string, List<DialogueOption>> entry in allOptions)
                    combinedOptions.AddRange(entry.Value);

                if (combinedOptions.Count > 0)
                {
                    string? combinedSelection = GetRandomDialogueOption(combinedOptions).dialogue;
                    if (combinedSelection is not null)
                        return combinedSelection;
                }
            }

            // With basedOnWeights false, one category is chosen uniformly first, and weights then
            // apply only inside that category.
            if (!basedOnWeights)
            {
                if (allOptions.Count > 0)
                {
                    List<DialogueOption> entry = allOptions.ElementAt(Random.Shared.Next(0, allOptions.Count)).Value;

                    if (entry.Count > 0)
                    {
                        string? entrySelection = GetRandomDialogueOption(entry).dialogue;
                        if (entrySelection is not null)
                            return entrySelection;
                    }
                }
            }

            if (dialogueFile.TryGetValue("fallback", out string rawFallback) && (rawFallback.Length >= 3))
                return rawFallback;

            return finalFallback;
        }

        /// <summary>
        /// Picks by cumulative weight. With weights 100, 50 and 50 the total is 200; a roll of 0.6
        /// gives 120, the running sum first reaches 120 at 150, and so the second option wins.
        /// Returns null for an empty list and returns a single item without rolling.
        /// </summary>
        public static DialogueOption? GetRandomDialogueOption(List<DialogueOption> options)
        {
            if (options.Count == 0)
                return null;

            if (options.Count == 1)
                return options[0];

            float totalWeight = 0;
            foreach (DialogueOption option in options)
                totalWeight += option.weight;

            float currentWeight = 0f;
            double weightIndicator = Random.Shared.NextDouble() * totalWeight;
            foreach (DialogueOption option in options)
            {
                currentWeight += option.weight;
                if (currentWeight >= weightIndicator)
                    return option;
            }

            return options[^1];
        }

        /// <summary>
        /// Reads "text", "condition/text" or "weight/condition/text", and a weight that can't be
        /// parsed stays 100; for example, "50/SEASON summer/Hot today!" gives weight 50. A slash
        /// inside the text changes the segment count, so part of the text is then read as a
        /// condition or weight. Four or more segments leave the dialogue empty, and CheckConditions
        /// rejects it.
        /// </summary>
        public static DialogueOption GetOptionFromDialogue(string rawDialogue)
        {
			float defaultOptionWeight = 100;
            string defaultCondition = "";
            string defaultDialogue = "";

            string[] split = rawDialogue.Split('/');

            if (split.Length == 1)
            {
                defaultDialogue = split[0];
            }

            if (split.Length == 2)
            {
                defaultCondition = split[0];
                defaultDialogue = split[1];
            }

            if (split.Length == 3)
            {
                if (float.TryParse(split[0], out float foundWeight))
                    defaultOptionWeight = foundWeight;
                defaultCondition = split[1];
                defaultDialogue = split[2];
            }

            return new DialogueOption(defaultOptionWeight, defaultCondition, defaultDialogue);
        }

        /// <summary>
        /// Blank dialogue is never usable, and a blank condition always passes.
        /// </summary>
        public static bool CheckConditions(DialogueOption option)
        {
            if (string.IsNullOrWhiteSpace(option.dialogue))
                return false;

            if (string.IsNullOrWhiteSpace(option.condition))
                return true;

            return GameStateQuery.CheckConditions(option.condition);
        }

        /// <summary>
        /// Holds one parsed option. Its weight only matters relative to the other options in the
        /// same pool.
        /// </summary>
        public class DialogueOption
		{
			public float weight;
            public string condition;
            public string dialogue;

            public DialogueOption(float weight, string condition, string dialogue)
			{
				this.weight = weight;
                this.condition = condition;
                this.dialogue = dialogue;
			}
		}
	}
}
