using Microsoft.Xna.Framework;
using Netcode;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.GameData.Characters;
using StardewValley.ItemTypeDefinitions;
using StardewValley.Network;
using StardewValley.TokenizableStrings;
using System.Runtime.CompilerServices;
using System.Text;

namespace StardewCGEvents
{
    /// <summary>
    /// Event command handlers and the static state they share: variables, classes, arrays, dynamic
    /// answers, and random and goto events, all reset by OnExitEvent. A handler that returns
    /// without advancing CurrentCommand is run again on the next update.
    /// </summary>
    internal class Commands
    {
        internal static IMod _instance;
        public static List<string> allTypes = new();
        public static Dictionary<string, string> variables = new();                    // $varName.subvar
        public static Dictionary<string, Dictionary<string, string>> classes = new();  // $className
        public static Dictionary<string, List<string>> arrays = new();                 // $arrayName and $arrayName.index
        public static bool lastIfTrue = false;
        private static List<DynamicAnswer> dynamicAnswers = new();
        public static Dictionary<string, float> randomEvents = new();
        public static Dictionary<string, string> gotoEvents = new();
        /// <summary>
        /// Single letters and words that vanilla "$" dialogue commands use. A variable with one of
        /// these names would be replaced inside such a command. Using one only raises a warning.
        /// </summary>
        private static string[] variableNameBlacklist = new string[] { "query", "action", "h", "s", "u", "l", "a", "t", "q", "r", "p", "b", "e", "k", "c", "d", "y", "1", "t", "v" };
        /// <summary>
        /// All four tags are the same "$", so a name's kind cannot be told from the text. A
        /// variable, class and array sharing one name compete for the same "$name", which
        /// PrintErrorIfVariableExists warns about.
        /// </summary>
        private const string variableTag = "$";
        private const string classTag = "$";
        private const string arrayFullTag = "$";
        private const string arrayIndexTag = "$";
        /// <summary>
        /// Random picks must be replaced before plain "$name", because "$$list" also contains
        /// "$list".
        /// </summary>
        private const string arrayRandomTag = "$$";
        public static string arraySeperator = " ";
        private static IMonitor Monitor => ModEntry.monitor;
        private enum VarReplaceType {
            _variable,
            _class,
            _arrayFull,
            _arrayIndex,
            _arrayRandom,
        }
        public enum FieldType
        {
            _variable,
            _class,
            _array,
        }
        public enum TextureModificationType
        {
            colorSwap,
            layer,
        }
        /// <summary>
        /// One match found in a string: the bare name and the form in which to replace it.
        /// </summary>
        private class AnyType
        {
            public string varName;
            public VarReplaceType type;

            public AnyType(string varName, VarReplaceType replaceType)
            {
                this.varName = varName;
                this.type = replaceType;
            }
        }

        /* An answer option and the command it runs in a dynamic question */
        public class DynamicAnswer
        {
            public string answer;
            public string command;

            public DynamicAnswer(string answer, string command)
            {
                this.answer = answer;
                this.command = command;
            }
        }

        /* Checks if you're using a $ variable that already exists, and if so prints an error */
        public static void PrintErrorIfVariableExists(string newVariable, FieldType type)
        {
            string typeName = "";
            switch (type)
            {
                case FieldType._variable:
                    typeName = "Variable";
                    break;
                case FieldType._class:
                    typeName = "Class";
                    break;
                case FieldType._array:
                    typeName = "Array";
                    break;
            }

            // Only a clash with another kind is reported, and only the first one found. Reusing a
            // name of the same kind just overwrites.
            if (
                variables.ContainsKey(newVariable) && 
                type != FieldType._variable)
            {
                ModEntry.monitor.Log($"{typeName} was created with the name: \"{newVariable}\".\nA variable already exists with this name.\nThis will cause unpredictable replacement behaviour.\nPlease rename the {typeName} to be unique.", LogLevel.Warn);
            }

            else if (
                classes.ContainsKey(newVariable) &&
                type != FieldType._class)
            {
                ModEntry.monitor.Log($"{typeName} was created with the name: \"{newVariable}\".\nA class already exists with this name.\nThis will cause unpredictable replacement behaviour.\nPlease rename the {typeName} to be unique.", LogLevel.Warn);
            }

            else if (
                arrays.ContainsKey(newVariable) &&
                type != FieldType._array)
            {
                ModEntry.monitor.Log($"{typeName} was created with the name: \"{newVariable}\".\nAn array already exists with this name.\nThis will cause unpredictable replacement behaviour.\nPlease rename the {typeName} to be unique.", LogLevel.Warn);
            }
        }

        private static void PrintClass(string className)
        {
            if (classes.TryGetValue(className, out var classChecker)) {
                // Get the vars
                ModEntry.monitor.Log("Class: " + className, LogLevel.Trace);
                foreach (var item in classChecker)
                {
                    ModEntry.monitor.Log("Variable: " + item.Key + " = " + item.Value, LogLevel.Trace);
                }
            }
        }

        /* Loads a class into the classes dictionary */
        internal static void DoClass(Event @event, string[] args, EventContext context)
        {
            string command = @event.GetCurrentCommand();
            if (command.Contains('('))
            {
                char splitter = ',';
                // Fields are separated by ';' whenever the command contains one anywhere,
                // otherwise by ','.
                if (command.Contains(';')) splitter = ';';

                // The name is the second word when splitting on spaces and '('. "class pet(kind =
                // cat)" and "class pet (kind = cat)" both give "pet".
                string name = command.Split(new char[] { ' ', '(' })[1].Trim();
                // The field list is the text inside the first parentheses.
                string[] vars = command.Split(new char[] { '(', ')' })[1].Split(splitter);

                // To add a class, we need to parse its name and variables in the form:
                // $className.varName1 = varValue1, varName2 = varValue2, varName3 = varValue3
                // so it's: $name.varName1 = varValue1, and so on.
                classes[name] = new Dictionary<string, string>();
                // Redefining a class replaces all its fields.
                foreach (string varr in vars)
                {
                    // Each field must read name = value. The value ends at a second '=', if there
                    // is one.
                    string varName = varr.Split('=')[0].Trim();
                    string varValue = varr.Split('=')[1].Trim();
                    classes[name][varName] = varValue;

                    // Print an error if the variable name exists elsewhere
                    PrintErrorIfVariableExists(varName, FieldType._class);
                }
            }
            // Alternatively passing in a pre-existing class
            else
            {
                // "class newName existingClass" makes args[1] another name for args[2]. An unknown
                // source leaves a null entry, which lookups treat as missing.
                string varName = args[1];
                string className = args[2];
                if (classes.TryGetValue(className, out var foundClass))
                {
                    // The same dictionary is shared, so later field changes through either name
                    // show under both.
                    classes[varName] = foundClass;
                }
                else classes[varName] = null;
            }

            @event.CurrentCommand++;
        }

        /* Used for printing null variables */
        private static string GetReplaceValue(string input)
        {
            // "null" in any letter case is printed as empty text.
            if (input.ToLower() == "null") return "";
            return input;
        }

        public static string ReplaceVars(string input)
        {
            if (input == null) return input;
            if (!input.Contains('$')) return input;

            // We need to figure out how we're replacing.
            // Is it a $variableName? A $variableName.subVarName? A $(class), an array($arrayName, $$arrayName, $a.index)?
            // Go through each variable in the dictionaries. If the input contains $ + VarName, then,
            // add to a list and the bool what type it is:
            List<AnyType> types = new();
            foreach (var item in variables)
                if (input.Contains("$" + item.Key)) types.Add(new(item.Key, VarReplaceType._variable));
            foreach (var item in classes)
                if (item.Value != null && input.Contains("$" + item.Key + '.')) types.Add(new(item.Key, VarReplaceType._class));
            foreach (var item in arrays)
            {
                if (input.Contains("$" + item.Key)) types.Add(new(item.Key, VarReplaceType._arrayFull));
                if (input.Contains("$" + item.Key + '.')) types.Add(new(item.Key, VarReplaceType._arrayIndex));
                // An array can be listed up to three times. Each entry handles all three forms, so
                // later entries find nothing left for that name.
                if (input.Contains(arrayRandomTag + item.Key)) types.Add(new(item.Key, VarReplaceType._arrayRandom));
            }

            // No match
            if (types.Count == 0) return input;

            // Sort by longest length, which will match longer words first.
            if (types.Count > 1)
                types = types.OrderByDescending(x => x.varName.Length).ToList();

            // Split the input into space-based words
            string[] words = input.Split(' ');

            // Start rebuilding the input
            string newInput = "";
            // Words are split on single spaces and rejoined with one space each. Leading and
            // trailing spaces are trimmed from the result.
            for (int i = 0;  i < words.Length; i++)  // Go through every word  
            {
                string word = words[i];  // Target to replace variables
                foreach (AnyType type in types)  // Look through our types for what we are replacing
                {
                    // Once a word has no '$' left, the remaining, shorter names are skipped for
                    // it.
                    if (!word.Contains('$')) break;  // Means we probably already replaced at least one var in this word

                    if (type.type == VarReplaceType._variable)
                        word = word.Replace("$" + type.varName, variables[type.varName]);

                    else if (type.type == VarReplaceType._class)
                    {
                        // The GOAL is to get $varName.OtherVar, so go through all options.
                        // Sort the values from longest length, again so we can match longer ones first if needed.
                        List<string> sortedKeys = classes[type.varName].Keys.OrderByDescending(x => x.Length).ToList();
                        foreach (var varr in sortedKeys)
                        {
                            // If the word contains the var we're targeting
                            word = word.Replace("$" + type.varName + "." + varr, classes[type.varName][varr]);
                        }
                    }

                    else if (type.type == VarReplaceType._arrayFull ||
                             type.type == VarReplaceType._arrayIndex ||
                             type.type == VarReplaceType._arrayRandom)
                    {
                        // Order matters here too. "$$name" goes first. Then indexes go from
                        // highest to lowest, so "$a.11" is not read as "$a.1" followed by "1". The
                        // whole array goes last, since "$name" is a prefix of both other forms.
                        // Every "$$name" in one word gets the same pick.
                        word = word.Replace(arrayRandomTag + type.varName, arrays[type.varName][Random.Shared.Next(arrays[type.varName].Count)]);
                        for (int a = arrays[type.varName].Count - 1; a >= 0; a--)
                        {
                            word = word.Replace($"{variableTag}{type.varName}.{a}", arrays[type.varName][a]);
                        }
                        word = word.Replace("$" + type.varName, string.Join(arraySeperator, arrays[type.varName]));
                    }
                }
                // Finalize the word and add it to the string
                newInput += word + " ";
            }
            return newInput.Trim();
        }

        /* Replaces $varName variables with their value */
        public static string ReplaceVarsWorks(string input)
        {
            if (input == null) return input;
            if (!input.Contains(variableTag)) return input;

            // Order matters. Indexes and class fields ("$x.y") go before "$$x" random picks, then
            // whole arrays, then plain variables, because each later pattern is a prefix of the
            // earlier ones. With array a = [p, q], "$a.1" gives "q". Replacing "$a" first would
            // give "p q.1".
            input = ReplaceArrayIndex(input);
            input = ReplaceClassesIndex(input);
            input = ReplaceArrayRandom(input);
            input = ReplaceArrayFull(input);
            input = ReplaceVariables(input);

            return input;
        }

        /* Replaces $varName variables with their value */
        public static string ReplaceVarsOld(string input)
        {
            if (!input.Contains(variableTag)) return input;

            ModEntry.monitor.Log("BEFORE ARRAY INDEX: " + input, LogLevel.Trace);
            input = ReplaceArrayIndexOld(input);
            ModEntry.monitor.Log("BEFORE CLASS INDEX: " + input, LogLevel.Trace);
            input = ReplaceClassesOld(input);
            ModEntry.monitor.Log("BEFORE ARRAY RANDOM: " + input, LogLevel.Trace);
            input = ReplaceArrayRandomOld(input);
            ModEntry.monitor.Log("BEFORE ARRAY FULL: " + input, LogLevel.Trace);
            input = ReplaceArrayFullOld(input);
            ModEntry.monitor.Log("BEFORE VAR: " + input, LogLevel.Trace);
            input = ReplaceVariablesOld(input);
            ModEntry.monitor.Log("AFTER VAR: " + input, LogLevel.Trace);

            return input;
        }

        /* Replaces $$arrayName variables with a random array value from that array */
        public static string ReplaceArrayRandom(string input)
        {
            if (!input.Contains(arrayRandomTag)) return input;

            // $$ variables are random from each array.
            // Get each variable string in the array first by splitting the command. The split words:
            // /sp addNPC Lance -650 475 0/textAboveHead "$abc" 2000/waitForAllStationary/

            var rand = new Random();
            string[] words = input.Split(" ");

            // Now we have to replace all this junk in the command with random array values.
            StringBuilder newString = new StringBuilder();
            for (int i = 0; i < words.Length; i++)
            {
                string variable = words[i];
                if (!variable.Contains(arrayRandomTag))
                {
                    newString.Append(variable + " ");
                    continue;
                }

                // Go through all arrays to see which one it is that we're targeting so we can Replace()
                List<string> targetedArrays = new List<string>();
                foreach (KeyValuePair<string, List<string>> entry in arrays)
                {
                    // Check if THIS VARIABLE in this array contains our array variable
                    if (variable.Contains(arrayRandomTag + entry.Key)) targetedArrays.Add(entry.Key);
                }

                // No match, add the variable as it is, or else we will duplicate stuff.
                if (targetedArrays.Count == 0)
                {
                    newString.Append(variable + " ");
                    continue;
                }

                // If multiple targeted arrays, figure out longest name so it doesn't conflict with smaller names.
                string longestName = FindLongestLetterKey(targetedArrays);
                // One pick per word, from the longest array name found in it. All of that array's
                // "$$name" in the word get the same pick. A value of "null", in any letter case,
                // is written as empty text.
                string replace = GetReplaceValue(arrays[longestName][rand.Next(arrays[longestName].Count)]);
                variable = variable.Replace(arrayRandomTag + longestName, replace);

                newString.Append(variable + " ");
            }
            input = newString.ToString();
            // Drops the single space added after the last word, so an empty input comes back
            // empty.
            input = input[..^1]; // Remove last space added

            return input;
        }

        /* Replaces $className.varName with the value of that class variable */
        public static string ReplaceClassesIndex(string input)
        {
            if (!input.Contains(variableTag) || !input.Contains('.')) return input;

            // Get each word split by spaces; search for variables by name
            string[] words = input.Split(" ");

            // Now we have to replace all this junk in the command with class values.
            var newString = new StringBuilder();
            for (int i = 0; i < words.Length; i++)
            {
                string variable = words[i];
                if (!variable.Contains(variableTag) || !variable.Contains('.'))
                {
                    newString.Append(variable + " ");
                    continue;
                }

                // Go through all classes to see which one it is that we're targeting so we can Replace()
                var targetedClasses = new List<string>();
                foreach (KeyValuePair<string, Dictionary<string, string>> entry in classes)
                {
                    var key = entry.Key;
                    // Check if THIS VARIABLE contains our class variable
                    if (entry.Value != null && variable.Contains(variableTag + key + '.')) targetedClasses.Add(key);
                }

                // No match, add the variable as it is, or else we will duplicate stuff.
                if (targetedClasses.Count == 0)
                {
                    newString.Append(variable + " ");
                    continue;
                }

                // If multiple targeted classes, figure out longest name so it doesn't conflict with smaller names.
                string longestName = FindLongestLetterKey(targetedClasses);

                // Get all $str.var and let's replace them with the value
                foreach (var item in classes[longestName])
                {
                    // Only the longest matching class in each word is replaced. Its fields are
                    // replaced in dictionary order.
                    variable = variable.Replace(variableTag + longestName + '.' + item.Key, item.Value);
                }

                newString.Append(variable + " ");
            }
            input = newString.ToString();
            input = input[..^1]; // Remove last space added

            return input;
        }

        /* Replaces $variables with their value */
        public static string ReplaceVariables(string input)
        {
            if (!input.Contains(variableTag)) return input;

            string[] words = input.Split(" ");

            // Now we have to replace all this junk in the command with variable values.
            StringBuilder newString = new StringBuilder();
            for (int i = 0; i < words.Length; i++)
            {
                string variable = words[i];
                if (!variable.Contains(variableTag))
                {
                    newString.Append(variable + " ");
                    continue;
                }

                List<string> targetedVariables = new List<string>();
                foreach (KeyValuePair<string, string> entry in variables)
                {
                    // Check if this word contains our variable
                    if (variable.Contains(variableTag + entry.Key))
                    {
                        targetedVariables.Add(entry.Key);
                    }
                }

                // No match, add the variable as it is, or else we will duplicate stuff.
                if (targetedVariables.Count == 0)
                {
                    newString.Append(variable + " ");
                    continue;
                }

                // If multiple targeted variables, figure out longest name so it doesn't conflict with smaller names.
                string longestName = FindLongestLetterKey(targetedVariables);
                // One variable per word, the one with the longest name found.
                var word = variable.Replace(variableTag + longestName, variables[longestName]);
                newString.Append(word + " ");
            }
            input = newString.ToString();
            input = input[..^1]; // Remove last space added

            return input;
        }

        /* Replaces $arrayName variables with their entire array value with an array sep */
        public static string ReplaceArrayFull(string input)
        {
            // Gets the $arrayName returns an arrays[arrayName] in a string with array seperator
            if (!input.Contains(variableTag)) return input;

            // Get each variable string in the array first by splitting the command. The split words:
            string[] words = input.Split(" ");

            // Now we have to replace all this junk in the command with array values.
            StringBuilder newString = new StringBuilder();
            for (int i = 0; i < words.Length; i++)
            {
                string variable = words[i];
                if (!variable.Contains(variableTag))
                {
                    newString.Append(variable + " ");
                    continue;
                }

                List<string> targetedArrays = new List<string>();
                foreach (KeyValuePair<string, List<string>> entry in arrays)
                {
                    // Check if this array contains our variable
                    if (variable.Contains(variableTag + entry.Key))
                    {
                        targetedArrays.Add(entry.Key);
                    }
                }
                
                // No match, add the variable as it is, or else we will duplicate stuff.
                if (targetedArrays.Count == 0)
                {
                    newString.Append(variable + " ");
                    continue;
                }

                // If multiple targeted arrays, figure out longest name so it doesn't conflict with smaller names.
                string longestName = FindLongestLetterKey(targetedArrays);
                // Joined with arraySeperator, which arraySep can change.
                string arrayFull = string.Join(arraySeperator, arrays[longestName]);
                newString.Append(variable.Replace(variableTag + longestName, arrayFull) + " ");
            }
            input = newString.ToString();
            input = input[..^1]; // Remove last space added

            return input;
        }

        private static string ReplaceArrayIndex(string input)
        {
            if (!input.Contains(variableTag) || !input.Contains('.')) return input;

            // Get each word split by spaces; search for variables by name
            string[] words = input.Split(" ");

            // Now we have to replace all this junk in the command with array values.
            var newString = new StringBuilder();
            for (int i = 0; i < words.Length; i++)
            {
                string variable = words[i];
                if (!variable.Contains(variableTag) || !variable.Contains('.'))  // Go to next word if no arrayName. match
                {
                    newString.Append(variable + " ");
                    continue;
                }

                // Go through all arrays to see which one it is that we're targeting so we can Replace()
                var targetedArrays = new List<string>();
                foreach (KeyValuePair<string, List<string>> entry in arrays)
                {
                    var key = entry.Key;
                    // Check if THIS VARIABLE in this array contains our array variable
                    if (variable.Contains(variableTag + key + '.')) targetedArrays.Add(key);
                }

                // No match, add the variable as it is, or else we will duplicate stuff.
                if (targetedArrays.Count == 0)
                {
                    newString.Append(variable + " ");
                    continue;
                }

                // If multiple targeted arrays, figure out longest name so it doesn't conflict with smaller names.
                string longestName = FindLongestLetterKey(targetedArrays);

                // Replace the number, highest index first so $array.11 is not matched as $array.1
                for (int a = arrays[longestName].Count - 1; a >= 0; a--)
                {
                    // Replace all instances in the input of $text.#
                    variable = variable.Replace($"{variableTag}{longestName}.{a}", arrays[longestName][a]);
                }

                // An index past the end of the array, like $a.5 for three values, is left as
                // written.
                newString.Append(variable + " ");
            }
            string newInput = newString.ToString();
            newInput = newInput[..^1]; // Remove last space added
            return newInput;
        }

        /* Finds the longest string match between array keys */
        public static string FindLongestLetterKey(List<string> input)
        {
            // Every caller in this class returns early on an empty list.
            if (input.Count == 0) return "nullError";
            if (input.Count == 1) return input[0];

            string longestStr = "";
            int longestLen = -1;
            foreach (string item in input)
            {
                // Strict '>' keeps the first of equal-length names, so ties follow dictionary
                // order.
                if (item.Length > longestLen)
                {
                    longestStr = item;
                    longestLen = item.Length;
                }
            }
            return longestStr;
        }

        /* Replaces $$arrayName variables with a random array value from that array */
        public static string ReplaceArrayRandomOld(string input)
        {
            if (!input.Contains(arrayRandomTag)) return input;

            // $$ variables are random from each array.
            // Get each variable string in the array first by splitting the command. The split words:
            // /sp addNPC Lance -650 475 0/textAboveHead "$abc" 2000/waitForAllStationary/

            var rand = new Random();

            foreach (KeyValuePair<string, List<string>> entry in arrays)
            {
                string[] words = input.Split(" ");

                // Now we have to replace all this junk in the command with random array values.
                StringBuilder newString = new StringBuilder();
                for (int i = 0; i < words.Length; i++)
                {
                    // A new pick is drawn for every word, not once per command.
                    string replace = GetReplaceValue(entry.Value[rand.Next(entry.Value.Count)]);
                    newString.Append(words[i].Replace(arrayRandomTag + entry.Key, replace) + " ");
                }
                input = newString.ToString();
                input = input[..^1];
            }

            return input;
        }

        private static string ReplaceVariablesOld(string input)
        {
            if (!input.Contains(variableTag)) return input;

            // Replace every var in the input with its value from variables dictionary
            foreach (KeyValuePair<string, string> entry in variables)
            {
                // Replaced in dictionary order, across the whole input rather than word by word.
                string replace = GetReplaceValue(entry.Value);

                // Replace $varName with its variable value
                input = input.Replace(variableTag + entry.Key, replace);
            }

            return input;
        }

        private static string ReplaceClassesOld(string input)
        {
            if (!input.Contains(variableTag)) return input;

            // Replace every class $variable.varName. in the input with its value from variables dictionary

            foreach (KeyValuePair<string, Dictionary<string, string>> classVar in classes)
            {
                if (classVar.Value == null)
                {
                    continue;
                }
                foreach (KeyValuePair<string, string> classEntry in classVar.Value)
                {
                    string replace = GetReplaceValue(classEntry.Value);

                    // Replace $varName with its variable value
                    input = input.Replace(variableTag + classVar.Key + '.' + classEntry.Key, replace);
                }
            }

            return input;
        }

        private static string ReplaceArrayFullOld(string input)
        {
            if (!input.Contains(variableTag)) return input;

            // Replace every var in the input with its value from arrays dictionary
            foreach (KeyValuePair<string, List<string>> entry in arrays)
            {
                // "Turn This Array Into A String"
                string val = string.Join(arraySeperator, entry.Value);

                // Replace $arrayName with its array value
                input = input.Replace(variableTag + entry.Key, val);
            }

            return input;
        }

        private static string ReplaceArrayIndexOld(string input)
        {
            if (!input.Contains(variableTag) || !input.Contains('.')) return input;

            // Replace every $var.# with its value from arrays dictionary using # to access array
            foreach (KeyValuePair<string, List<string>> entry in arrays)
            {
                for (int i = 0; i < entry.Value.Count; i++)
                {
                    string replace = GetReplaceValue(entry.Value[i]);
                    input = input.Replace($"{variableTag}{entry.Key}.{i}", replace);
                }
            }
            return input;
        }

        /* Parses tokens in the text after the command (or inside {}) and inserts the result as commands */
        internal static void DoParseTokens(Event @event, string[] args, EventContext context)
        {
            string command = @event.GetCurrentCommand();        // Ex: title (param)

            string stringAfterCommand;
            if (command.Contains('{'))
            {
                int start = command.IndexOf('{');
                int end = command.LastIndexOf('}');
                // Uses the text between the first '{' and the last '}', so inner braces stay
                // inside. Without braces it uses the text after the first space. With no space at
                // all, IndexOf gives -1 and the whole command is used.
                stringAfterCommand = command[(start + 1)..end];
            }
            else
            {
                stringAfterCommand = command[(command.IndexOf(' ') + 1)..];
            }

            // Round brackets are turned into square ones before parsing, so "(X)" reaches
            // TokenParser as "[X]".
            stringAfterCommand = stringAfterCommand.Replace('(', '[').Replace(')', ']');
            stringAfterCommand = TokenParser.ParseText(stringAfterCommand);

            InsertCommands(stringAfterCommand);

            @event.CurrentCommand++;
        }

        /* Adds an object sprite temporarily to the current location */
        internal static void DoSpriteObject(Event @event, string[] args, EventContext context)
        {
            // Usage: /spriteObject (O)390 2 4

            string objectName = ArgUtility.Get(args, 1);
            // These are tile coordinates, multiplied by 64 for pixels. A 16-pixel cell drawn at
            // scale 4 covers one tile.
            int tileX = ArgUtility.GetInt(args, 2);
            int tileY = ArgUtility.GetInt(args, 3);

            // A one-frame animation with a 1,000,000,000 ms frame, about 11.6 days, does not
            // advance during an event.
            int interval = 1_000_000_000;
            int frames = 1;
            int timer = 1_000_000;

            // A known item ID draws from the item's own texture and source rectangle. Anything
            // else is taken as a texture path, and its top-left 16×16 cell is used.
            ParsedItemData itemData = ItemRegistry.GetData(objectName);
            if (itemData != null)
            {
                objectName = itemData.TextureName;

                TemporaryAnimatedSprite spriteObject = new TemporaryAnimatedSprite(
                    objectName,
                    itemData.GetSourceRect(),
                    interval,
                    frames,
                    timer,
                    new Microsoft.Xna.Framework.Vector2(tileX, tileY) * 64f,
                    false,
                    false,
                    1000000,
                    0f,
                    Color.White,
                    4f,
                    0f,
                    0f,
                    0f);

                context.Location.TemporarySprites.Add(spriteObject);
                @event.CurrentCommand++;
            }
            else
            {
                const int sourceRectSize = 16;
                Microsoft.Xna.Framework.Rectangle sourceRect = new Microsoft.Xna.Framework.Rectangle(0, 0, sourceRectSize, sourceRectSize);
                TemporaryAnimatedSprite spriteObject = new TemporaryAnimatedSprite(
                    objectName,
                    sourceRect,
                    interval,
                    frames,
                    timer,
                    new Microsoft.Xna.Framework.Vector2(tileX, tileY) * 64f,
                    false,
                    false,
                    1000000,
                    0f,
                    Color.White,
                    4f,
                    0f,
                    0f,
                    0f);

                context.Location.TemporarySprites.Add(spriteObject);
                @event.CurrentCommand++;
            }
        }

        /* Only has a percent chance to activate the commands until the next if statement or the end */
        internal static void DoIfRandom(Event @event, string[] args, EventContext context)
        {
            float percentNumber = ArgUtility.GetFloat(args, 1);
            // The percent runs from 0 to 100. 0 never passes and 100 always does, since NextDouble
            // is below 1. 25 passes about one time in four.
            bool result = Random.Shared.NextDouble() < (percentNumber / 100f);
            // Commands start after two spaces, as in "ifRandom 25 say hi".
            EvaluateIfResult(result, 2);
        }

        /* Parses code inside of {{}} that use ; seperated and runs it */
        internal static void DoParseCommands(Event @event, string[] args, EventContext context)
        {
            // Usage: parseCommands (break)speak Maru "How are you doing?"(break)speak Maru "I didn't think that would happen"

            string command = @event.GetCurrentCommand();
            // Uses the text after the first "#####". With braces, only the part between the first
            // '{' and the next brace is used, then split on ';'.
            string argsString = command.Split("#####")[1];

            string[] argsWords;
            if (argsString.Contains('{'))
            {
                // Pull bits out of brackets and parse them.
                string bracketsBit = argsString.Split(new char[] { '{', '}' })[1];
                argsWords = bracketsBit.Split(';');
            }
            else
            {
                argsWords = argsString.Split(';');
            }

            
            InsertCommands(argsWords);
            @event.CurrentCommand++;
        }

        /* Very simple; moves the viewport using variables x, y,  timeToMove in miliseconds, and waitToFinish boolean*/
        internal static void DoViewportMoveTo(Event @event, string[] args, EventContext context)
        {
            // If you want to overlap the viewport but not the sprite movement.
            if (EventScript_ViewportMoveTo.inProgress && EventScript_ViewportMoveTo.pauseUntilDone)
            {
                // Returning without advancing repeats this command on each update until a waiting
                // move finishes.
                return;
            }

            int x = ArgUtility.GetInt(args, 1);
            int y = ArgUtility.GetInt(args, 2);
            // Defaults are 2500 ms and no wait. When waiting, the command is not advanced here.
            int timeToMove = ArgUtility.GetInt(args, 3, 2500);
            bool waitToFinish = ArgUtility.GetBool(args, 4, false);

            EventScript_ViewportMoveTo.StartMoving(x, y, timeToMove, waitToFinish, @event);

            if (!waitToFinish)
                @event.CurrentCommand++;
        }

        /* Moves a puppet to the front from its current position */
        internal static void DoPuppetFront(Event @event, string[] args, EventContext context)
        {
            // Usage: puppetFront aliceMother

            string name = args[1];

            PuppetManager.PuppetFront(name);
            @event.CurrentCommand++;
        }

        /* Rotates a puppet over a few seconds */
        internal static void DoPuppetRotateTo(Event @event, string[] args, EventContext context)
        {
            // Usage: puppetRotateTo nameHere 94.5 1500 <-- rotates 94.5 degrees over 1500ms

            string name = ArgUtility.Get(args, 1);
            float degrees = ArgUtility.GetFloat(args, 2);
            int time = ArgUtility.GetInt(args, 3);

            PuppetManager.PuppetRotateTo(name, degrees, time);
            @event.CurrentCommand++;
        }

        /* Fades a puppet's opacity over a few seconds */
        internal static void DoPuppetFade(Event @event, string[] args, EventContext context)
        {
            // Script: puppetFadeIn 500 Alice with the cheese on his face 0 1

            bool fadeIn = args[0].ToLower() == "puppetfadein";
            int time = ArgUtility.GetInt(args, 1);

            string[] subArgs = args[2..];
            PuppetManager.PuppetFade(subArgs, time, fadeIn);

            @event.CurrentCommand++;
        }

        /* Checks if a player has an item, if so parse the commands into the next bracket */
        internal static void DoIfItem(Event @event, string[] args, EventContext context)
        {
            // Usage: ifItem 390 1 {{say "You have a stone."}} OR ifItem 390 {{say "You have a stone."}} OR ifItem qualifiedItemIdHere 1 {{say "You have a stone."}}

            string itemId = args[1];
            bool evaluation = false;

            int stack;
            int commandStart = 2;
            // When args[2] parses as a count, it is one more word before the commands. "ifItem 390
            // 5 say hi" skips three spaces; "ifItem 390 say hi" skips two.
            if (ArgUtility.TryGetOptionalInt(args, 2, out stack, out var error, 1))
                commandStart++;

            // Unqualified IDs are treated as objects: "390" becomes "(O)390".
            if(!ItemRegistry.IsQualifiedItemId(itemId))
                itemId = $"(O){itemId}";

            // Returns true if the same item is found > or = than stack.
            if (Game1.player.Items.ContainsId(itemId, stack))
                evaluation = true;

            EvaluateIfResult(evaluation, commandStart);
        }

        /* Sets a key and value for a goto event name */
        internal static void DoSetGotoEvent(Event @event, string[] args, EventContext context)
        {
            // Usage: setGotoEvent nameHere valueHere

            gotoEvents[args[1]] = args[2];      // arg 1 is the key for the command, arg 2 is the command the event will run
            @event.CurrentCommand++;
        }

        /* Inserts a command at the target, switchEvent event name associated with the key */
        internal static void DoGotoEvent(Event @event, string[] args, EventContext context)
        {
            // Usage: gotoEvent keyNameHere

            string key = ArgUtility.Get(args, 1);
            if (gotoEvents.TryGetValue(key, out string eventName))
            {
                // The switchEvent runs next, once CurrentCommand is advanced below.
                @event.InsertNextCommand("switchEvent " + eventName);
            }
            else
            {
                ModEntry.monitor.Log("Unknown goto event: " + args[1], LogLevel.Error);
            }
            @event.CurrentCommand++;
        }

        /* Shows a puppet if all arguments after are with any other puppets */
        internal static void DoPuppetShow(Event @event, string[] args, EventContext context)
        {
            // Usage: puppetShow argumentsHere

            bool puppetHide = args[0].ToLower().Contains("hide") || args[0].ToLower().Contains("clear");

            // Puppets to show
            if (args.Length <= 1)
            {
                PuppetManager.ShowOrHide(puppetHide);
            }
            else
            {
                // Command names containing "hide" or "clear" hide the listed puppets; the rest
                // show them.
                string[] subArgs = args[1..];
                PuppetManager.ShowOrHide(puppetHide, subArgs);
            }

            @event.CurrentCommand++;
        }

        /* Empties random events*/
        internal static void DoClearRandomEvent(Event @event, string[] args, EventContext context)
        {
            // Usage: clearRandomEvent

            randomEvents = new();
            @event.CurrentCommand++;
        }

        /* Adds a key with a random chance of being popped */
        internal static void DoAddRandomEvent(Event @event, string[] args, EventContext context)
        {
            // Usage: addRandomEvent eventname chance

            string key = ArgUtility.Get(args, 1);
            // Default weight is 100. Weights are relative, and adding the same key again replaces
            // its weight.
            float chance = ArgUtility.GetFloat(args, 2 , 100);

            randomEvents[key] = chance;
            @event.CurrentCommand++;
        }

        /* Inserts a command using a random key from randomEvents dictionary given a random float option */
        internal static void DoSwitchRandomEvent(Event @event, string[] args, EventContext context)
        {
            // Usage: switchRandomEvent

            if(args.Length > 1)
            {
                // Names given on the command line are picked uniformly, and the stored weights are
                // ignored.
                string[] subArgs = args[1..];
                string chosenKey = subArgs[Random.Shared.Next(subArgs.Length)];
                string command = "switchEvent " + chosenKey;
                // CurrentCommand is not advanced on this path; the switchEvent command takes over.
                @event.tryEventCommand(context.Location, context.Time, command.Split(' '));
                return;
            }
            float sum = 0;
            foreach(KeyValuePair<string,float> key in randomEvents)
            {
                sum += key.Value;
            }
            // Weighted pick; the weights need not add up to 100. With a = 25 and b = 75 the sum is
            // 100. A selection of 40 passes a (40 > 25, leaving 15) and lands on b (15 ≤ 75).
            float selection = (float)(Random.Shared.NextDouble() * sum); // Random value within the total chance
            string chosenKey1 = "";

            foreach(KeyValuePair<string, float> key in randomEvents)
            {
                if(selection <= key.Value)
                {
                    chosenKey1 = key.Key;
                    break;
                }
                selection -= key.Value;
            }

            // In case of failure to find key
            if(chosenKey1 == "")
            {
                // Reached when no weights are stored, since sum and selection are both 0 and the
                // loop never runs. If entries exist but all weigh 0, the first one is taken
                // because 0 ≤ 0.
                ModEntry.monitor.Log("No event found in DoSwitchRandomEvent()", LogLevel.Error);
                @event.CurrentCommand++;
                return;
            }

            string command1 = "switchEvent " + chosenKey1;
            @event.tryEventCommand(context.Location, context.Time, command1.Split(' '));
        }

        /* Defines a position for a character's name that can be called later using other commands */
        internal static void DoPuppetDefinePosition(Event @event, string[] args, EventContext context)
        {
            string name = ArgUtility.Get(args, 1);

            float x = ArgUtility.GetFloat(args, 2);
            float y = ArgUtility.GetFloat(args, 3);

            PuppetManager.DefinePosition(name, x, y);
            @event.CurrentCommand++;
        }

        /* Flips a target puppet's render depending on the name inputted */
        internal static void DoPuppetFlip(Event @event, string[] args, EventContext context)
        {
            // Usage: puppetFlip nameHere left

            string name = ArgUtility.Get(args, 1);

            string direction = ArgUtility.Get(args, 2);
            PuppetManager.PuppetFlip(name, direction);

            @event.CurrentCommand++;
        }

        /* Sets the current frame of the puppet's sprite sheet */
        internal static void DoPuppetFrame(Event @event, string[] args, EventContext context)
        {
            // Usage: puppetFrame 3

            if (args.Length < 3)
            {
                ModEntry.monitor.Log("Bad number of args in DoPuppetFrame in Commands.cs", LogLevel.Trace);
                @event.CurrentCommand++;
                return;
            }

            string name = ArgUtility.Get(args, 1);
            int frame = ArgUtility.GetInt(args, 2);

            PuppetManager.PuppetFrame(name, frame);

            @event.CurrentCommand++;
        }

        /* Checks if a mod exists with this uniqueID */
        internal static void DoIfMod(Event @event, string[] args, EventContext context)
        {
            int commandNumArgs = 2;
            string targetUID = args[1];
            bool result = false;

            // Look through mod registry
            foreach (IModInfo mod in ModEntry.helper.ModRegistry.GetAll())
            {
                // UniqueID is compared without regard to letter case.
                if (mod.Manifest.UniqueID.ToLower() == targetUID.ToLower()) { result = true; break; }
            }

            EvaluateIfResult(result, commandNumArgs);
        }

        /* Animates the puppet using an input list for a series of image frame texture coordinates */
        internal static void DoPuppetAnimate(Event @event, string[] args, EventContext context)
        {
            // Ex. Usage to animate using frames 0, 1, and 2 with 100 timeBetweenFrames and a 3 loop var: 
            // puppetAnimate Alice (0 1 2) timeBetweenFrames 100 loops 3 endFrame -1

            string command = @event.GetCurrentCommand();
            string name = ArgUtility.Get(args, 1);

            // Get each frame they want to animate using ()
            string framesInBrackets = command.Split(new char[] { '(', ')' })[1];
            string[] framesStr = framesInBrackets.Split(' ');
            // Options come after the first ')' and may appear in any order. Each option word takes
            // the next word as its value and is matched regardless of letter case.
            string[] optionArgs = command.Split(')')[1].Trim().Split(' ');

            // Default values
            int timeBetweenFrames = 100;
            int loops = -1;
            int endFrame = 0;

            // Parse optional arguments
            for (int i = 0; i < optionArgs.Length; i++)
            {
                string targetOption = optionArgs[i].ToLower();
                switch (targetOption)
                {
                    case "timebetweenframes":
                    case "time":
                        timeBetweenFrames = ArgUtility.GetInt(optionArgs, i + 1, 100);
                        break;
                    case "loop":
                    case "loops":
                        loops = ArgUtility.GetInt(optionArgs, i + 1, -1);
                        break;
                    case "endframe":
                    case "frame":
                        // A bad or missing value after "endFrame" gives -1, not the default 0.
                        endFrame = ArgUtility.GetInt(optionArgs, i + 1, -1);
                        break;
                }
            }

            // Make the frame list
            List<int> frames = new List<int>();
            foreach (string item in framesStr)
            {
                int num;
                // Non-numbers in the frame list are skipped.
                if (int.TryParse(item, out num)) frames.Add(num);
            }

            PuppetManager.PuppetAnimate(name, frames.ToArray(), timeBetweenFrames, loops, endFrame);
            @event.CurrentCommand++;
        }

        /* Moves a puppet to an x and y position over time, or to a defined position name */
        // Usage: puppetPosition NameHere 500 350 4
        internal static void DoPuppetPosition(Event @event, string[] args, EventContext context)
        {
            // A third word that is not a number means the form "puppetPosition name positionName
            // time".
            if (!ArgUtility.TryGetFloat(args, 2, out var x, out var error))
            {
                DoPuppetPositionName(@event, args, context);
                return;
            }
            string name = ArgUtility.Get(args, 1);
            float y = ArgUtility.GetFloat(args, 3);
            float time = ArgUtility.GetFloat(args, 4);

            PuppetManager.PuppetPosition(name, x, y, time);
            @event.CurrentCommand++;
        }

        /* Moves a puppet to a defined position by its name */
        internal static void DoPuppetPositionName(Event @event, string[] args, EventContext context)
        {
            // Usage: puppetPositionName name "leftOfTheScreenStart" 4
            string name = ArgUtility.Get(args, 1);
            string targetPosition = ArgUtility.Get(args, 2);
            float time = ArgUtility.GetFloat(args, 3);

            // An unknown position name moves nothing, but the command still advances.
            if (PuppetManager.definedPositions.ContainsKey(targetPosition)) 
            {
                // Get X and Y then move name to this pos
                Microsoft.Xna.Framework.Vector2 vector = PuppetManager.definedPositions[targetPosition];
                PuppetManager.PuppetPosition(name, vector.X, vector.Y, time);
            }
            @event.CurrentCommand++;
        }

        /* creates a puppet */
        internal static void DoPuppet(Event @event, string[] args, EventContext context)
        {
            // Usage: puppet square images/catty start 0 1 16 16 2 -1

            if (args.Length < 7)
            {
                // Needs name, texture, x, y, width and height. Scale defaults to 1.
                ModEntry.monitor.Log("Bad number of args in DoPuppet in Commands.cs", LogLevel.Error);
                @event.CurrentCommand++;
                return;
            }

            // Get all values
            string name = ArgUtility.Get(args, 1);
            string texturePath = ArgUtility.Get(args, 2);
            float x = ArgUtility.GetFloat(args, 3);
            float y = ArgUtility.GetFloat(args, 4);

            int width = ArgUtility.GetInt(args, 5, 16);   // width
            int height = ArgUtility.GetInt(args, 6, 16);   // height
            float scale = ArgUtility.GetFloat(args, 7, 1f);
            int frame = ArgUtility.GetInt(args, 8);

            PuppetManager.Puppet(name, texturePath, x, y, width, height, scale, frame);

            @event.CurrentCommand++;
        }

        /* Checks if a variable exists inside variables OR as a class variable of the form $a.subVarA */
        private static bool VariableExists(string variableName, bool mustStartWithDollarSign = false)
        {
            if (mustStartWithDollarSign && !variableName.StartsWith("$")) return false;
            // Every '$' is removed, not only the leading one.
            variableName = variableName.Replace("$", "").Trim();
            if (variables.ContainsKey(variableName)) return true;
            else if (variableName.Contains('.'))
            {
                // Check if $varName.subVarName in classes
                string className = variableName.Split('.')[0];
                // Only the first two parts of a dotted name count: "$a.b.c" checks key "b" in
                // class "a".
                string subVarName = variableName.Split('.')[1];

                if (classes.GetValueOrDefault(className) == null) return false;
                if (classes[className].ContainsKey(subVarName)) return true;
            }

            return false;
        }

        /* Returns a variable value */
        public static string GetVariableValue(string variableName, bool mustStartWithDollarSign = false)
        {
            if (mustStartWithDollarSign && !variableName.StartsWith("$"))
            {
                // With mustStartWithDollarSign, text without '$' is a literal and comes back
                // unchanged.
                return variableName;
            }
            variableName = variableName.Replace("$", "").Trim();

            // Dotted names are looked up only as class fields. A missing name or field gives ""
            // rather than an exception.
            if (variableName.Contains('.'))
            {
                string className = variableName.Split('.')[0];
                string subVarName = variableName.Split('.')[1];

                if (classes.GetValueOrDefault(className) == null) return "";
                if (!classes[className].ContainsKey(subVarName)) return "";
                return classes[className][subVarName];
            }
            else if (variables.ContainsKey(variableName)) return variables[variableName];
            return "";
        }

        public static float GetVariableFloat(string variableName, float defaultValue = 0)
        {
            string input = GetVariableValue(variableName);
            float result;
            // Parsed with the current culture. Unknown or non-numeric values give defaultValue.
            if (float.TryParse(input, out result)) return result;
            return defaultValue;
        }

        /* Set a variable to a value, including checking for classes */
        private static void SetVariableValue(string variableName, string value)
        {
            // Does nothing for unknown names, so callers create the variable first.
            if (!VariableExists(variableName, false)) return;

            // If a variable exists in the value like: var $a = $b
            if (value.StartsWith("$")) value = GetVariableValue(value);

            // Check classes
            if (variableName.Contains('.'))
            {
                string[] splitName = variableName.Split('.');
                // VariableExists has already found this class holding the key, so the class is not
                // null here.
                classes[splitName[0]][splitName[1]] = value;
            }    
            else variables[variableName] = value;
        }

        /* Sets a variable equal to another variable */
        public static void DoVar(Event @event, string[] args, EventContext context)
        {
            // Usage: var YOURVARIABLE = SECONDVARIABLE

            string input = ArgUtility.Get(args, 1);
            string command = @event.GetCurrentCommand();
            // Works with or without "=". "var hp = 10 20" takes the text after the third space,
            // "10 20"; "var hp 10 20" takes the text after the second.
            int lastArgIndex = GetNthIndex(command, ' ', ArgUtility.Get(args, 2) == "=" ? 3 : 2);
            string thingWeSet = command[(lastArgIndex + 1)..];

            // Only warns; the variable is still created.
            if (variableNameBlacklist.Contains(input) || int.TryParse(input, out int result))
            {
                ModEntry.monitor.Log($"\nWarning. A variable was created with the name \"{input}\" with the value of \"{thingWeSet}\", event command number {@event.CurrentCommand}.\nThis is a vanilla dialogue command.\nWhen this command is used, for example $h for happy portrait if the variable's name is h,\nit will get replaced by the variable's value which will break things.\nThis is rare but might happen.\nPlease rename the variable to be not 1 letter long, not be a number, and not be on this list:\n\n{string.Join('\n', variableNameBlacklist)}\n\n", LogLevel.Warn);
            }

            // If the variable is actually another variable, because we need the variable's text, not the var's name
            if (VariableExists(thingWeSet)) thingWeSet = GetVariableValue(thingWeSet);

            // Set the variable name and value
            if (VariableExists(input))
            {
                SetVariableValue(input, thingWeSet);
                @event.CurrentCommand++;
                return;
            }
            CreateVariable(input, thingWeSet);
            @event.CurrentCommand++;
        }

        /* Creates the actual $ variables */
        private static void CreateVariable(string name, string value)
        {
            // If this is a $ variable being placed, like $a = $b
            if (value.StartsWith("$")) value = GetVariableValue(value);

            // When setting a class var via class.var = value
            if (name.Contains('.'))
            {
                // Only the first two dot parts are used. The class must exist and be non-null,
                // otherwise the value is dropped with a trace log.
                string[] splitName = name.Split('.');
                string className = splitName[0];
                string varName = splitName[1];
                if (classes.GetValueOrDefault(className) == null)
                {
                    Monitor.Log("Class does not exist: " + className, LogLevel.Trace);
                    return;
                }
                
                classes[className][varName] = value;
            }

            // Creates a variable at $varName
            else
            {
                // Warns when the name is already a class or array. Reusing a variable name
                // overwrites without a warning.
                PrintErrorIfVariableExists(name, FieldType._variable);
                variables[name] = value;
            }
        }

        /* Prints the contents of a class given its name */
        public static void DoPrintClass(Event @event, string[] args, EventContext context)
        {
            // Usage: printClass classNameHere
            if (args.Length == 1)
            {
                @event.CurrentCommand++;
                return;
            }

            string className = ArgUtility.Get(args, 1);
            if (classes.TryGetValue(className, out var targetClass) && targetClass != null)
            {
                Monitor.Log("Class: " + className, LogLevel.Trace);
                foreach (var item in targetClass)
                {
                    Monitor.Log(item.Key + " = " + item.Value, LogLevel.Trace);
                }
            }
            else
            {
                Monitor.Log("Class " + className + " is null.", LogLevel.Trace);
            }
            @event.CurrentCommand++;
        }

        /* Table keyword to print to target terminal a given string */
        public static void DoPrint(Event @event, string[] args, EventContext context)
        {
            // Usage: print SMAPI.error toPrintHere

            // No data error
            if (args.Length == 1)
            {
                @event.CurrentCommand++;
                return;
            }

            // Trace by default; the command name can pick Debug, Info, Warn, Alert or Error
            var whatKind = LogLevel.Trace;
            // The level comes from the command name only, taking the first match in this order.
            if (args[0].ToLower().Contains("debug")) whatKind = LogLevel.Debug;
            else if (args[0].ToLower().Contains("info")) whatKind = LogLevel.Info;
            else if (args[0].ToLower().Contains("warn")) whatKind = LogLevel.Warn;
            else if (args[0].ToLower().Contains("alert")) whatKind = LogLevel.Alert;
            else if (args[0].ToLower().Contains("error")) whatKind = LogLevel.Error;

            // Find where the message starts and ends
            string command = @event.GetCurrentCommand();    // Ex. print console this is the message!
            // The message is everything after the first space.
            string message = command[(GetNthIndex(@event.GetCurrentCommand(), ' ', 1) + 1)..];

            Monitor.Log(message, whatKind);
            @event.CurrentCommand++;
        }

        /* Table keyword to append a variable with a string */
        internal static void DoVarAppend(Event @event, string[] args, EventContext context)
        {
            // Usage: varAppend name hello world
            string name = args[1];

            // Get rest of string
            string appending = @event.GetCurrentCommand().Split(" " + name, 2)[1];
            // The appended text is everything after the first " name", leading space included.
            // "varAppend greet hello world" adds " hello world".
            if (VariableExists(name))
            {
                string data = GetVariableValue(name);
                data += appending;
                SetVariableValue(name, data);
            }
            else
            {
                CreateVariable(name, appending);
            }
            @event.CurrentCommand++;
        }

        /* Table keyword to check if a QualifiedWorldStateKey exists */
        internal static void DoIfFlag(Event @event, string[] args, EventContext context)
        {
            int commandNumArgs = 2;
            string key = args[1];
            // World state IDs are checked first, then mail the player has or will receive. Either
            // one passes.
            if(NetWorldState.checkAnywhereForWorldStateID(key))
            {
                EvaluateIfResult(true, commandNumArgs);
            }
            else if(Game1.player.hasOrWillReceiveMail(key))
            {
                EvaluateIfResult(true, commandNumArgs);
            }
            else
            {
                Monitor.Log("Flag " + key + " does not exist.", LogLevel.Trace);
                EvaluateIfResult(false, commandNumArgs);
            }
        }

        /* Table keyword to check if a NPC's name exists within the game's character data given a string name. Use ! to invert result. */
        internal static void DoIfChar(Event @event, string[] args, EventContext context)
        {
            // Usage: ifChar Maru (only under this)

            int commandNumArgs = 2;
            string name = ArgUtility.Get(args, 1, "");

            bool normalOutput = true;
            if (name.StartsWith("!"))
            {
                normalOutput = false;
                name = name[1..];
            }
            
            CharacterData _;
            // "!" inverts the test by comparing the lookup result with the expected one. "ifChar
            // !Maru" passes only when no character data exists for Maru.
            if (NPC.TryGetData(name, out _) == normalOutput)
            {
                EvaluateIfResult(true, commandNumArgs);
                return;
            }
            EvaluateIfResult(false, commandNumArgs);
        }

        /* Table keyword to sum variables together */
        internal static void DoSum(Event @event, string[] args, EventContext context)
        {
            // Usage: sum toSetVarNameHere Vars OR #s OR $s

            if (args.Length < 3)
            {
                context.LogErrorAndSkip("Bad event command DoSum, missing args to sum: " + string.Join(' ', args));
                return;
            }
            string targetName = ArgUtility.Get(args, 1);
            float totalSum = 0;
            // Terms are taken from args[2] on. Variable names, with or without '$', are resolved,
            // and anything that does not parse as a number is skipped. "sum t 2 x 3" with no x
            // gives 5.
            for (int i = 2; i < args.Length; i++)
            {
                // Check for variable
                string term = args[i];
                if (VariableExists(term)) term = GetVariableValue(term);

                // Add to sum
                float added;
                if (float.TryParse(term, out added)) totalSum += added;
            }

            if (VariableExists(targetName)) SetVariableValue(targetName, totalSum.ToString());
            else CreateVariable(targetName, totalSum.ToString());
            @event.CurrentCommand++;
        }

        /* Let you add a variable by a number */
        public static void DoAdd(Event @event, string[] args, EventContext context)
        {
            string varName = ArgUtility.Get(args, 1, "namelessVar");
            float num = ArgUtility.GetFloat(args, 2);

            float totalNum = GetVariableFloat(varName);
            // A missing variable is created with the amount itself, the same as adding it to 0.
            if (!VariableExists(varName))
            {
                CreateVariable(varName, num.ToString());
                @event.CurrentCommand++;
                return;
            }
            totalNum += num;
            SetVariableValue(varName, totalNum.ToString());
            @event.CurrentCommand++;
        }

        /* Lets you check if a condition is true or false using variables for each part */
        public static void DoIf(Event @event, string[] args, EventContext context)
        {
            // Usage: if $varA == $varB <{{then execute like A B C D}} OR normal command OR {{command1;command2} 
            // Use && or || to check multiple conditions.
            // Use (break) to seperate commands like this example:
            // if 5 == 5 {{speak Maru "Yes = 5"(break)speak Maru "Yes = 5"}} otherRandomText

            // If bad minimum command
            if (args.Length <= 4)
            {
                Monitor.Log("Bad command: " + @event.GetCurrentCommand(), LogLevel.Error);
                @event.CurrentCommand++;
                return;
            }

            List<ConditionIf> conditions = new();
            int x = 0;
            while (true)
            {
                // Each condition reads four words: joining word, A, operator, B. The first
                // condition has no joining word before it, so it takes args[4], the word after its
                // B. For "if $a == 1 && $b == 2 say hi" the first condition reads words 1 to 3 and
                // the second reads 5 to 7, and both carry "&&".
                string lastArg = args[x];
                string comparisonA = args[x + 1];
                string operatorSymbol = args[x + 2];
                string comparisonB = args[x + 3];

                if (x == 0) lastArg = args[x + 4];    // No and/or operator in first
                ConditionIf cond = new ConditionIf(comparisonA, comparisonB, operatorSymbol, lastArg);
                conditions.Add(cond);

                // No more ifs to form
                if (!args[x + 4].Contains('|') && 
                    !args[x + 4].Contains('&')) 
                    break;
                    
                // Extra check to see if we run out of args
                if (args.Length <= x + 3) break;

                // Another condition is read only when the word after this one's B contains '|' or
                // '&'. The next group starts at that joining word.
                x += 4;
            }

            bool result = false;
            bool foundTrueOr = false;
            bool foundTrueAnd = true;
            string resultOpString = "";
            foreach (ConditionIf item in conditions)
            {
                bool check = item.CheckCondition();
                if (check) foundTrueOr = true;
                if (!check) foundTrueAnd = false;
                result = check;
                resultOpString = item.orAnd;
            }

            // Conditions are not grouped by operator. Only the joining word stored on the last
            // condition decides, and it applies to the whole chain. With one condition that word
            // is the first word of the command, so unless it contains '|' or '&' the single check
            // stands.
            if (resultOpString.Contains('|')) result = foundTrueOr;
            else if (resultOpString.Contains('&')) result = foundTrueAnd;

            // Insert commands after checking condition; 4 is how many args ("if 1 == 1 ") should all be before the command you use if true
            int numOfParams = conditions.Count * 4;
            EvaluateIfResult(result, numOfParams);
        }

        /* Ends the event and teleports the player to a location */
        internal static void DoEndTeleport(Event @event, string[] args, EventContext context)
        {
            // Usage: endTeleport Town 83 93 2

            // Get location name then point
            string locationName = ArgUtility.Get(args, 1);
            int tileX = ArgUtility.GetInt(args, 2);
            int tileY = ArgUtility.GetInt(args, 3);
            int facingDirection = ArgUtility.GetInt(args, 4);
            Warp warp = new Warp(0, 0, locationName, tileX, tileY, false);

            // Move them to the new map
            @event.setExitLocation(warp);
            Game1.eventOver = true;
            @event.CurrentCommand += 2;
            Game1.screenGlowHold = false;
            @event.exitEvent();

            // Make them face the target direction afterwards. Couldn't use makePlayerFaceDirection because
            // apperantly it doesn't stop some places so they start moving again.
            DelayedAction.functionAfterDelay(() => Game1.player.faceDirection(facingDirection), 1550);
        }

        /* Table keyword to check if a query is true */
        internal static void DoGameStateQuery(Event @event, string[] args, EventContext context)
        {
            // Usage: gsq #QUERY#COMMAND
            // Or: gameStateQuery QUERY#COMMAND

            // Minimum length check
            string eventCommand = @event.GetCurrentCommand();
            string[] splitCommand = eventCommand.Split('#');
            if (splitCommand.Length == 1)
            {
                context.LogErrorAndSkip($"Bad command: {eventCommand} \nIncorrect format. Needs a # in there to seperate the command from the GSQ.");
                return;
            }

            int start1 = GetNthIndex(eventCommand, '#', 1);
            int start2 = GetNthIndex(eventCommand, '#', 2);
            int start3 = GetNthIndex(eventCommand, ' ', 1);

            // Get the query
            string query = "";
            string commandToExecute = "";
            // Two layouts. In "gsq #Q#C" the query lies between the first and second '#', and the
            // command follows the second. In "gameStateQuery Q#C" the query lies between the first
            // space and the first '#', and the command follows it. The short form is recognised
            // only as "gsq #", in any letter case. The command runs to the end of the line, so it
            // may contain more '#'.
            if (!eventCommand.ToLower().StartsWith("gsq #"))
            {
                // Then we know this is gameStateQuery GSQ#Command
                query = eventCommand[(start3 + 1)..start1];
                commandToExecute = eventCommand[(start1 + 1)..];
            }
            else
            {
                // Then we know this is gsq #GSQ#Command
                query = eventCommand[(start1 + 1)..start2];
                commandToExecute = eventCommand[(start2 + 1)..];
            }

            // Execute the command
            if (string.IsNullOrWhiteSpace(query) ||
                string.IsNullOrWhiteSpace(commandToExecute))
            {
                context.LogErrorAndSkip($"Bad command: {eventCommand} \nMissing either query or command");
                return;
            }
            bool gsqIsTrue = GameStateQuery.CheckConditions(query);
            // Goes through InsertCommands(string), so ';' or braces can queue several commands.
            EvaluateIfResult(gsqIsTrue, commandToExecute);
        }

        /* Reset the dynamic question table */
        public static void DoClearDynamicQuestion(Event @event, string[] args, EventContext context)
        {
            dynamicAnswers.Clear();
            @event.CurrentCommand++;
        }

        /* Insert A Dynamic Question after answers have been setup */
        public static void DoDynamicQuestion(Event @event, string[] args, EventContext context)
        {
            string question = "";
            for (int i = 1; i < args.Length; i++)
            {
                // The question keeps a trailing space from this loop.
                question += args[i] + " ";
            }

            // Add the question
            string insert = $"quickQuestion {question}";

            // Add answer options
            foreach (DynamicAnswer item in dynamicAnswers)
            {
                insert += '#' + item.answer;
            }

            // Add commands associated with answers
            foreach (DynamicAnswer item in dynamicAnswers)
            {
                // An answer whose command names an event in the current location's Data\Events
                // asset becomes a switchEvent. Anything else runs as inline commands through
                // parseCommands. Answers and commands are added in the same order, so the nth
                // answer maps to the nth (break) block.
                var eventsPath = "Data\\Events\\" + Game1.currentLocation.Name;
                if (Game1.content.DoesAssetExist<Dictionary<string, string>>(eventsPath))
                    if (Game1.content.Load<Dictionary<string, string>>(eventsPath).TryGetValue(item.command, out _))
                    {
                        insert += $"(break)switchEvent {item.command}";
                        continue;
                    }
                // "#####" is the marker DoParseCommands splits on; everything after it is the
                // command text.
                insert += "(break)parseCommands #####" + item.command;
            }

            // The inserted line reads: quickQuestion question
            // #answer1#answer2(break)command1(break)command2.
            @event.InsertNextCommand(insert);
            @event.CurrentCommand++;
        }

        /* Get the Nth character in a string, useful for getting single characters like # in GSQs or " in quotes
         GSQ example: #NPCOwnsDog Maru golden#That is a nice dog
        */
        public static int GetNthIndex(string fullMessage, char letter, int findNumber)
        {
            // findNumber counts from 1. The result is -1 when there are fewer matches, so callers
            // slicing from index + 1 then get the whole string.
            int count = 0;
            for (int i = 0; i < fullMessage.Length; i++)
            {
                if (fullMessage[i] == letter)
                {
                    ++count;
                    if (count == findNumber)
                    {
                        return i;
                    }
                }
            }
            // Not found
            return -1;
        }

        /* Lets you add an answer to the dyanmic question setup */
        public static void DoAddAnswer(Event @event, string[] args, EventContext context)
        {
            string command = @event.GetCurrentCommand();
            string name = ArgUtility.Get(args, 1);

            // Find where the answer option message starts and ends
            int quoteIndex = GetNthIndex(command, '"', 2);
            string answer = command[(quoteIndex + 1)..].Trim();

            // Add answer
            dynamicAnswers.Add(new DynamicAnswer(name, answer));
            @event.CurrentCommand++;
        }

        /* Inserts commands into current event */
        public static void InsertCommands(string command)
        {
            Event currentEvent = Game1.CurrentEvent;
            var commands = new List<string>(currentEvent.eventCommands);

            // Bracket insert
            if (command.Contains('{'))
            {
                // Uses the text between the first '{' and the next brace, split on ';'.
                string[] commandsInBracket = command.Split(new char[] { '{', '}' })[1].Split(';');
                // Inserted right after the current command, so they run next once the caller
                // advances CurrentCommand. A new array is assigned because eventCommands cannot
                // grow in place.
                commands.InsertRange(currentEvent.CurrentCommand + 1, commandsInBracket);
                currentEvent.eventCommands = commands.ToArray();
            }
            // Semi insert
            else if (command.Contains(';'))
            {
                string[] commandsBySemi = command.Split(';');
                commands.InsertRange(currentEvent.CurrentCommand + 1, commandsBySemi);
                currentEvent.eventCommands = commands.ToArray();
            }
            // Normal insert
            else
            {
                currentEvent.InsertNextCommand(command);
            }
        }

        /* Insert many commands using a string array at an index */
        public static void InsertCommands(string[] commands)
        {
            Event currentEvent = Game1.CurrentEvent;
            var currentCommands = new List<string>(currentEvent.eventCommands);

            // Each call inserts in front of anything inserted earlier in the same step. Loops that
            // insert several batches therefore go from the last batch to the first to keep them in
            // order.
            currentCommands.InsertRange(currentEvent.CurrentCommand + 1, commands);

            currentEvent.eventCommands = currentCommands.ToArray();
        }

        /* Used for if statement */
        public class ConditionIf
        {
            /* if x = y or x != y */
            // Ex. if 1 == 1 diploPortrait queen (break) etc
            public string comparisonA;
            public string comparisonB;
            public string op;
            public string orAnd;

            public ConditionIf(string comparisonA, string comparisonB, string op, string orAnd)
            {
                this.comparisonA = comparisonA;
                this.comparisonB = comparisonB;
                this.op = op;
                this.orAnd = orAnd;
            }

            /* Returns a printable string in 'syntax form' */
            public string prnt()
            {
                return comparisonA + ' ' + op + ' ' + comparisonB;
            }

            public void ConvertArgsToValues()
            {
                // Only words starting with '$' are looked up, and only when that variable exists.
                // Anything else is compared as written.
                if (comparisonA.StartsWith('$'))
                    if (VariableExists(comparisonA))
                        comparisonA = GetVariableValue(comparisonA);

                if (comparisonB.StartsWith('$'))
                    if (VariableExists(comparisonB))
                        comparisonB = GetVariableValue(comparisonB);
            }

            /* Run this in DoIfStatement to then parse the command (if true) */
            public bool CheckCondition()
            {
                // The original texts are kept for the "null" test. A is null when it is still a
                // $name that names no variable, or when it resolves to blank text.
                string ogComparisonA = comparisonA;
                string ogComparisonB = comparisonB;
                // Resolution writes back into the fields, so a second call compares the already
                // resolved values.
                ConvertArgsToValues();

                bool Aisfloat;
                float numA;
                Aisfloat = float.TryParse(comparisonA, out numA);

                bool Bisfloat;
                float numB;
                Bisfloat = float.TryParse(comparisonB, out numB);
                

                // The ordering operators need both sides to parse as numbers, otherwise they give
                // false. "==" and "!=" compare text, so "5" and "5.0" are unequal. Only "true" and
                // "false" match regardless of letter case.
                bool bothAreFloats = Aisfloat && Bisfloat;

                if (op.Equals("=="))
                {
                    // "null" on the right means missing: A is blank, or still an unresolved $name.
                    if (comparisonB == "null")
                    {
                        if ((comparisonA.StartsWith("$") && !VariableExists(ogComparisonA)) ||
                            string.IsNullOrWhiteSpace(comparisonA)) return true;
                        return false;
                    }
                    if (comparisonA.ToLower() == "true" && comparisonB.ToLower() == "true") return true;
                    if (comparisonA.ToLower() == "false" && comparisonB.ToLower() == "false") return true;
                    if (comparisonA == comparisonB) return true;
                }
                else if (op.Equals("!="))
                {
                    if (comparisonB == "null")
                    {
                        if ((comparisonA.StartsWith("$") && !VariableExists(ogComparisonA)) ||
                            string.IsNullOrWhiteSpace(comparisonA)) return false;
                        return true;
                    }
                    if (comparisonA.ToLower() == "true" && comparisonB.ToLower() == "true") return false;
                    if (comparisonA.ToLower() == "false" && comparisonB.ToLower() == "false") return false;
                    if (comparisonA != comparisonB) return true;
                }
                else if (op.Equals(">") && bothAreFloats)
                {
                    if (numA > numB) return true;
                }
                else if (op.Equals(">=") && bothAreFloats)
                {
                    if (numA >= numB) return true;
                }
                else if (op.Equals("<") && bothAreFloats)
                {
                    if (numA < numB) return true;
                }
                else if (op.Equals("<=") && bothAreFloats)
                {
                    if (numA <= numB) return true;
                }
                return false;
            }
        }

        /* Used for else statements putting parse of command results in line after event */
        public static void EvaluateIfResult(bool result, string command)
        {
            Event currentEvent = Game1.CurrentEvent;
            // Stored before anything is inserted, so a later else command sees this result.
            lastIfTrue = result;

            // Parse the command
            if (result) InsertCommands(command);

            // Continue scripting after IF statement.
            currentEvent.CurrentCommand++;
        }

        /* Evaluate if using background command*/
        public static void EvaluateIfResult(bool result, int numberOfSpacesBeforeCommand)
        {
            Event currentEvent = Game1.CurrentEvent;
            lastIfTrue = result;

            // A false result only advances. lastIfTrue has already been stored for a following
            // else.
            if (!result)  // If evaluated as false
            {
                currentEvent.CurrentCommand++;
                return;
            }

            // Command is CURRENT command
            string command = currentEvent.GetCurrentCommand();
            // A '{' anywhere in the command overrides the space count. The text after the first
            // '{' up to the next brace is inserted instead.
            if (command.Contains('{'))
            {
                InsertCommands(command.Split(new char[] { '{', '}' })[1]);
                currentEvent.CurrentCommand++;
                return;
            }

            // Parse "normal command"
            int index = 0;
            int spaceIndex = 0;
            // Skips exactly the given number of spaces, and index ends just past the last one. For
            // "ifMod some.mod say hi" with 2, the pasted text is "say hi".
            while (spaceIndex < numberOfSpacesBeforeCommand)
            {
                char value = command[index];
                if (value == ' ') spaceIndex++;
                ++index;
            }

            // Once you're at the right index (after all the if statement arguments) insert the rest and then increment the
            // current event.

            string pasted = command[index..];
            // InsertCommands(string) splits on ';' when present, so one if can queue several
            // commands.
            InsertCommands(pasted);
            currentEvent.CurrentCommand++;
        }

        /* Inserts commands like a function */
        public static void DoFunc(Event @event, string[] args, EventContext context)
        {
            // Usage: func name 2

            var eventsPath = "Data\\Events\\" + (args[0].ToLower().Contains("temp") ? "temp" : context.Location.Name);

            // Get the events and get the event with the name after the function keyword
            string input = Game1.content.Load<Dictionary<string, string>>(eventsPath)[args[1]];
            // The event script is stored under args[1] in Data\Events\temp when the command name
            // contains "temp", and in the current location's events otherwise. The dictionary
            // indexer throws when the key is missing. The script is split on '/' as in event data.
            string[] commands = input.Split('/');
            int loops = ArgUtility.GetInt(args, 2, 1); // Number of times function is called and it's commands inserted into the event

            // Pre-parse the commands
            for (int c = 0; c < commands.Length; c++)
            {
                // Tokens are parsed once, before (i) and (j) are put in, so a token does not see
                // the loop numbers. DoFor and DoForeach replace first and parse after.
                commands[c] = TokenParser.ParseText(commands[c]);
            }
            
            // Go through the loops (so we insert more commands multiple times or else it only ones the very first iteration command (a for loop),
            // and then go through the commands within (so we insert every command in the correct order, we start at the last command just like normal
            // as well since we're inserting instead of going 1, 2, 3 and inserting 1 before 2 etc).

            // This way we push in new commands to the CurrentEvent.eventCommands and you can loop it too, useful for making command categories!
            for (int i = loops - 1; i >= 0; i--)
            {
                // Go through the functions commands
                string[] commandsCopy = new List<string>(commands).ToArray();
                for (int j = 0; j < commandsCopy.Length; j++)
                {
                    // (i) is the call number from 0 to loops − 1, and (j) is the command's
                    // position within the function. Both count from 0.
                    commandsCopy[j] = commandsCopy[j].Replace("(i)", i.ToString()); // i = increment counter for simple for() loops w/ FUNCTIONS
                    commandsCopy[j] = commandsCopy[j].Replace("(j)", j.ToString()); // Second var for func inside of for (i)
                }
                InsertCommands(commandsCopy);
            }

            @event.CurrentCommand++;
        }

        /* Sets the render fade's speed  */
        public static void SetCGFade(Event @event, string[] args, EventContext context)
        {
            // Usage: fadeCG 30

            if(args.Length < 2)
            {
                Monitor.Log("Bad setCgFade command: " + @event.GetCurrentCommand() + " in DoSetCGFade()", LogLevel.Error);
                @event.CurrentCommand++;
                return;
            }

            float fadeTime;
            if (!float.TryParse(args[1], out fadeTime))
                Monitor.Log($"Bad fade parameter '{args[1]}', must be a valid floating point number: {@event.GetCurrentCommand()} in DoVN()", LogLevel.Error);
            else
                CGManager.SetStartingFade(fadeTime);
            // Advances even when the value does not parse.
            @event.CurrentCommand++;
        }

        /* Shows a CG */
        public static void DoCG(Event @event, string[] args, EventContext context)
        {
            // Usage: CG sprites/whatImageNameHere specialEffectHere

            // Minimum length check
            if (args.Length < 2)
            {
                context.LogErrorAndSkip("Bad cg command: " + @event.GetCurrentCommand() + " in DoCG(). Missing CG arg.");
                return;
            }

            // See if this is a VN or a CG, (most functions will work the same)
            string cg = ArgUtility.Get(args, 0).ToLower();
            if (cg.Contains("vn"))
            {
                // VN mode uses its default fade only when none was set with fadeCG.
                if (!CGManager.hasSetFade) CGManager.fadeTimerStart = CGManager.FADE_TIMER_VN_DEFAULT;
                CGManager.mode = CGManager.Mode.VN;
            }
            else
            {
                CGManager.mode = CGManager.Mode.CG;
            }
            CGManager.CancelAnimationIfActive();

            // Get args so it's not A LOT of crap in one function call
            CGManager.CGArgs cgParams = CGManager.GetCGArgsFromArgs(args);

            // Let closing be false throughout this event
            CGManager.allowClosingCGThroughInput = false;

            CGManager.transparent = cgParams.transparent;
            CGManager.canHideTextbox = true;

            // Draw CG
            CGManager.ShowCG(cgParams);
            @event.CurrentCommand++;      // Prepare for next command
        }

        public static void GetValuesFromCG()
        {
        }

        /* Clears a CG, it's name so it's 100% gone */
        public static void DoCGClear(Event @event, string[] args, EventContext context)
        {
            CGManager.CGClear();
            @event.CurrentCommand++;
        }

        /* Used to clear variables and classes */
        public static void OnExitEvent()
        {
            allTypes.Clear();
            // Resets the event-scoped state. arraySeperator is not reset here and keeps its value.
            variables = new();
            classes = new();
            arrays = new();
            lastIfTrue = false;
            dynamicAnswers = new();
            randomEvents = new();
            gotoEvents = new();
        }

        /* Sets a classed array's string and parses the event commands */
        internal static void DoArray(Event @event, string[] args, EventContext context)
        {
            string name = ArgUtility.Get(args, 1);
            string arrayIdentifier = ArgUtility.Get(args, 2);
            string eventCmd = @event.GetCurrentCommand();

            // This is a reference of another array
            if (!arrayIdentifier.Contains('[') &&
                !arrayIdentifier.Contains(']') &&
                !arrayIdentifier.Contains('(') &&
                !arrayIdentifier.Contains(')'))
            {
                // "array a b" makes b another name for existing array a. They share the same list,
                // so adds and removes show under both. args[1] must already exist.
                if (arrays.ContainsKey(name))
                {
                    arrays[arrayIdentifier] = arrays[name];
                    @event.CurrentCommand++;
                }
                else
                    context.LogErrorAndSkip($"Bad command: {eventCmd}. Unknown array: {name}\nIf you're trying to create a new array, use /array arrayName (a,b,c,d)/");

                return;
            }

            string[] newValues = Array.Empty<string>();
            // Remove square brackets from our array and make list
            if (eventCmd.Contains('['))
            {
                // Square brackets are checked first. Values are split on ';' and trimmed, and
                // empty brackets give one empty value.
                newValues = eventCmd.Split(new char[] { '[', ']' })[1].Split(';');
            }
            // Remove parentheses from our array and make list
            else if (eventCmd.Contains('('))
            {
                newValues = eventCmd.Split(new char[] { '(', ')' })[1].Split(';');
            }
            // Trim each value lol
            for (int i = 0; i < newValues.Length; i++)
            {
                newValues[i] = newValues[i].Trim();
            }

            // Pre-check for errors
            PrintErrorIfVariableExists(name, FieldType._array);

            // Redefining replaces the list. Names aliased earlier keep the old list.
            arrays[name] = new List<string>(newValues);
            @event.CurrentCommand++;
        }

        /* Adds to an array the input string */
        internal static void DoArrayAdd(Event @event, string[] args, EventContext context)
        {
            // Usage: arrayAdd name string

            string name = ArgUtility.Get(args, 1);
            // Only args[2] is used. A value starting with '$' is replaced by that variable's
            // value, or by "" when none exists.
            string valToAdd = ArgUtility.Get(args, 2);

            // If variable then replace with its text first
            valToAdd = GetVariableValue(valToAdd, mustStartWithDollarSign: true);

            // Add the val into the array if it exists
            if (arrays.ContainsKey(name))
            {
                arrays[name].Add(valToAdd);
            }
            else Monitor.Log("No array found with name: " + name + " in DoArrayAdd()", LogLevel.Error);
            @event.CurrentCommand++;
        }

        /* Removes from an array the entire string matching the target */
        internal static void DoArrayRemove(Event @event, string[] args, EventContext context)
        {
            // Usage: arrayRemove name string

            string name = ArgUtility.Get(args, 1);
            string valToRemove = ArgUtility.Get(args, 2);

            // If variable then replace with its text first
            valToRemove = GetVariableValue(valToRemove, mustStartWithDollarSign: true);

            // Remove the val from the array if it exists
            if (arrays.ContainsKey(name))
            {
                // List.Remove drops only the first equal entry.
                arrays[name].Remove(valToRemove);
            }
            else Monitor.Log("No array found with name: " + name + " in DoArrayRemove()", LogLevel.Error);
            @event.CurrentCommand++;
        }

        /* What happens if an if statement returned false (Parses a command after bracket) */
        internal static void DoElse(Event @event, string[] args, EventContext context)
        {
            // Usage: else command OR else { other commands }
            EvaluateIfResult(!lastIfTrue, 1);
        }

        /* Repeats a command some amount of times  */
        internal static void DoFor(Event @event, string[] args, EventContext context)
        {
            // Usage: 
            // for 5 {{speak Lewis (i) }}

            // Get the number of times to loop
            int iterations = ArgUtility.GetInt(args, 1);
            // Capped at 1000 iterations. Zero or a negative count inserts nothing.
            if(iterations > 1000)
            {
                iterations = 1000;
            }

            string[] commands = GetCommandsFromBracketsWithSemiColons(@event.GetCurrentCommand());

            // Go through the loops from the last, since each iteration is inserted right after the current command,
            // so the iterations end up in order.
            for (int i = iterations - 1; i >= 0; i--)
            {
                // We want to keep in the added order.
                List<string> cmdList = new List<string>(commands);
                for (int j = 0; j < cmdList.Count; j++)
                {
                    // (i) is replaced before token parsing, so tokens can use the index. "for 3"
                    // with "speak Lewis (i)" queues speak Lewis 0, 1 and 2 in that order.
                    cmdList[j] = cmdList[j].Replace("(i)", i.ToString());
                    cmdList[j] = TokenParser.ParseText(cmdList[j]);
                }
                InsertCommands(cmdList.ToArray());
            }

            @event.CurrentCommand++;
        }

        /* Helper function for commands like foreach or for */
        public static string[] GetCommandsFromBracketsWithSemiColons(string command)
        {
            var result = command.Split(new char[] { '{', '}' })[1].Split(';');
            for (int i = 0; i < result.Length; i++)
            {
                // Maybe you typed "yeet;yeet; whatever" and don't want any extra errors because of a space.
                result[i] = result[i].Trim();
            }
            return result;
        }

        /* Loops through a list and parses the list using (item), index using (i) */
        internal static void DoForeach(Event @event, string[] args, EventContext context)
        {
            // Usage:
            // foreach $fruit {{speak $Alex (item) }}

            string name = ArgUtility.Get(args, 1);           // The array name

            List<string> arrayInfo;                         // The values inside of that array
            if (!arrays.TryGetValue(name, out arrayInfo))
            {
                context.LogErrorAndSkip($"Bad event command: {@event.CurrentCommand}\nUnknown array: {name}");
                return;
            }

            string[] commands = GetCommandsFromBracketsWithSemiColons(@event.GetCurrentCommand());
            // Goes from the last item first because of the insertion order. (item) is the value
            // and (i) its index.
            for (int i = arrayInfo.Count - 1; i >= 0; i--)
            {
                var commandsList = new List<string>(commands);
                for (int j = 0; j < commands.Length; j++)
                {
                    commandsList[j] = commandsList[j].Replace("(item)", arrayInfo[i]);
                    commandsList[j] = commandsList[j].Replace("(i)", i.ToString()); // i = index of the item
                    commandsList[j] = TokenParser.ParseText(commandsList[j]);
                }
                InsertCommands(commandsList.ToArray());
            }
            @event.CurrentCommand++;
        }

        /* Randomly speaks one of the inputted options from the same array*/
        internal static void DoSpeakRandom(Event @event, string[] args, EventContext context)
        {
            // Usage: 
            // speakrandom {name} a bunch of values;like;this

            // Can only speak one NPC at a time.
            string name = ArgUtility.Get(args, 1);

            // New args starting at the option list
            int lastArgIndex = GetNthIndex(@event.GetCurrentCommand(), ' ', 2);

            // Cycle the command let's do this!
            string[] newArgs = @event.GetCurrentCommand()[lastArgIndex..].Trim().Split(';');
            // The options are everything after the second space, split on ';' and chosen
            // uniformly.
            string bubbleText = newArgs[Random.Shared.Next(newArgs.Length)];

            // Add speak command to the next command
            string speakCmd = $"speak {name} \"{bubbleText}\"";
            @event.InsertNextCommand(speakCmd);
            @event.CurrentCommand++;
        }

        /* Animates a hardcoded image's opacity with time and flip or no flip */
        internal static void DoCGAnimation(Event @event, string[] args, EventContext context)
        {
            // Usage: CGAnimation opacity 1 toOpacity 0 over 2000ms flip false

            // A waiting animation is still playing; StopAnimation moves the event on when its loops end
            if (CGManager.animating && CGManager.progressEventWhenAnimationDone) return;

            // Animate this speed, and how long it will last
            CGManager.CGAnimationArgs newAnimationArgs = CGManager.GetCGAnimationArgs(@event.GetCurrentCommand());
            CGManager.Animate(newAnimationArgs);

            // Let closing be false throughout this event
            CGManager.allowClosingCGThroughInput = false;
            CGManager.canHideTextbox = true;

            if (!newAnimationArgs.wait) @event.CurrentCommand++;      // Prepare for next command
        }

        /* Changes the array separator from spaces to a custom setup */
        internal static void DoArraySep(Event @event, string[] args, EventContext context)
        {
            // Usage: arraySep ewfwefwe

            // Reset to space.
            if (args[0].ToLower() == "arraysepspace")
            {
                arraySeperator = " ";
                @event.CurrentCommand++;
                return;
            }

            // No args = default
            if (args.Length == 1)
            {
                // A bare arraySep joins values with nothing between them.
                arraySeperator = "";
                @event.CurrentCommand++;
                return;
            }

            // Anything else: use the rest of the command after the command name and its space.
            string cmd = @event.GetCurrentCommand();
            // Takes everything after the command name and one space, further spaces included.
            // "arraySep , " gives ", ".
            arraySeperator = cmd[(args[0].Length + 1)..];
            @event.CurrentCommand++;
        }

        /*
         * Substitutes in an addTemporaryActor command with simplified parameters. Usage:
         * 
         * tempActor Sam [int x] [int y] [int facingDir]
         * 
         * for an actor in all default positions, simply run /tempActor Sam/.
         */
        internal static void DoTempActor(Event @event, string[] args, EventContext context)
        {
            // NPC name, x, y, in this case it's really tile X and Tile Y not x and y
            string npcName = ArgUtility.Get(args, 1);
            int x = ArgUtility.GetInt(args, 2, -100);
            int y = ArgUtility.GetInt(args, 3, -100);
            int facingDirection = ArgUtility.GetInt(args, 4, 0);
            // Expands to a 16×32 temporary actor. Missing coordinates default to tile −100, −100
            // and facing to 0.
            string newCommand = "addTemporaryActor " + npcName + " 16 32 " + x + " " + y + " " + facingDirection + " true Character";

            @event.InsertNextCommand(newCommand);
            @event.CurrentCommand++;
        }

        /* Checks if a class exists, or if null check if it does NOT exist */
        internal static void DoIfClass(Event @event, string[] args, EventContext context)
        {
            int commandNumArgs = 2;
            // Any command name containing "null" inverts the test. A name stored with a null class
            // still counts as present, since only the key is checked.
            bool nullness = args[0].ToLower().Contains("null");
            string className = ArgUtility.Get(args, 1);
            var hasClass = classes.ContainsKey(className);

            bool result = false;
            if (hasClass && !nullness) result = true;
            if (!hasClass && nullness) result = true;

            EvaluateIfResult(result, commandNumArgs);
        }

        /* Prints all variables that exist - Does not print class variables */
        internal static void DoPrintAllVars(Event @event, string[] args, EventContext context)
        {
           // Print all vars
           foreach (KeyValuePair<string, string> var in variables)
            {
                ModEntry.monitor.Log("Variable: " + var.Key + " = " + var.Value, LogLevel.Trace);
            }
            @event.CurrentCommand++;
        }

        /* Opens all doors in a map */
        internal static void DoOpenAllDoors(Event @event, string[] args, EventContext context)
        {
            foreach (var dict in context.Location.doors)
            {
                foreach (var position in dict)
                {
                    context.Location.openDoor(new xTile.Dimensions.Location(position.Key.X, position.Key.Y), false);
                }
            }
            context.Location.updateDoors();
            @event.CurrentCommand++;
        }

        /* Scales a puppet by its current size */
        // Usage: /puppetScale Maru 2.5
        // Input the scale in percentage, where 1 = default size, 2 = 200% bigger.
        internal static void DoPuppetScale(Event @event, string[] args, EventContext context)
        {
            string name = ArgUtility.Get(args, 1);
            float scale = ArgUtility.GetFloat(args, 2);

            PuppetManager.SetScale(name, scale);
            @event.CurrentCommand++;
        }

        /* Set an animation frame to a map sprite */
        internal static void DoShowFrameWithFlip(Event @event, string[] args, EventContext context)
        {
            // Usage 1: showframe targetName frame flip
            // Usage 2: (no npc name defaults to farmer): showframe 5
            // Usage 3: (no flip defaults to false): showframe targetName frame

            string actorName = ArgUtility.Get(args, 1);
            int frame = ArgUtility.GetInt(args, 2);
            bool flip = ArgUtility.GetBool(args, 3);

            // If no targetName, default to farmer
            // Usage: showFrame frameNumberHere
            if (args.Length == 2)
            {
                // With only two words, the one argument is the frame and the farmer is used.
                actorName = "farmer";
                if(!ArgUtility.TryGetInt(args, 1, out frame, out var error))
                {
                    context.LogErrorAndSkip(error);
                    return;
                }
            }
            // If not default to farmer
            // Usage: showFrame targetName frameNumberHere flip
            else if (!ArgUtility.TryGet(args, 1, out actorName, out var error1) ||
                !ArgUtility.TryGetInt(args, 2, out frame, out error1) ||
                !ArgUtility.TryGetOptionalBool(args, 3, out flip, out error1, false))
            {
                context.LogErrorAndSkip(error1);
                return;
            }

            // Normal Npc
            int actorId;
            if (!@event.IsFarmerActorId(actorName, out actorId))
            {
                NPC npcActor = @event.getActorByName(actorName, out var isEventActor);
                if (npcActor is null)
                {
                    context.LogErrorAndSkip($"no NPC found with name '{actorName}'", isEventActor);
                    return;
                }

                // Spouse bed frames get shifted to the aligned frame
                if (actorName == "spouse" && npcActor.Gender == Gender.Male)
                    if (frame >= 36 && frame <= 38)
                        frame += 12;

                // A male spouse's frames 36 to 38 become 48 to 50.
                npcActor.Sprite.CurrentFrame = frame;
                npcActor.flip = flip;
            }
            // Farmer
            else
            {
                Farmer farmerActor = @event.GetFarmerActor(actorId);
                if(farmerActor != null)
                {
                    FarmerSprite.AnimationFrame[] frames = {
                      new FarmerSprite.AnimationFrame(frame, 100, false, flip, null, false)
                    };
                    // The farmer gets a looping one-frame animation of 100 ms, so the frame holds.
                    farmerActor.FarmerSprite.setCurrentAnimation(frames);
                    farmerActor.FarmerSprite.loop = true;
                    farmerActor.FarmerSprite.loopThisAnimation = true;
                    farmerActor.FarmerSprite.PauseForSingleAnimation = true; // Animation frames will not update in EventScript
                    farmerActor.Sprite.currentFrame = frame; // Used in EventScript animateFrameEfficiently condition
                }
            }

            // Go forward
            @event.CurrentCommand++;
            // Updating right away lets the next command start in this same tick.
            @event.Update(context.Location, context.Time);
        }

        /* Halts their movement, forcing an image frame, useful for repeatedly calling animate */
        internal static void DoHaltCharacter(Event @event, string[] args, EventContext context)
        {
            string actorName = ArgUtility.Get(args, 1);
            // "farmer" halts the event farmer. The NPC actors are still searched for that exact
            // name, and only the first match is halted.
            if (actorName == "farmer")
            {
                @event.farmer.Halt();
            }

            // Check each actor so you can stop whomever you want.
            foreach (NPC npc in @event.actors)
            {
                if (npc.Name == actorName)
                {
                    npc.Halt();
                    break;
                }
            }

            // Go forward
            @event.CurrentCommand++;
            // Clearing the pending moves stops the event from waiting on movement that was halted.
            @event.continueAfterMove = false;
            @event.actorPositionsAfterMove.Clear();
        }

        /* Adds commands to animate a name with an animation dictionary target name */
        internal static void DoAnimateName(Event @event, string[] args, EventContext context)
        {
            // Usage: animateName townfolk animationname false true 100 if offset is present

            string actorName = ArgUtility.Get(args, 1);
            string animationName = ArgUtility.Get(args, 2);
            bool positionFlipped = ArgUtility.GetBool(args, 3);
            bool oldFrameReset = ArgUtility.GetBool(args, 4, defaultVal: true);
            int interval = ArgUtility.GetInt(args, 5, defaultVal: 100);
            Dictionary<string, string> descriptions = DataLoader.AnimationDescriptions(Game1.temporaryContent);

            if (!descriptions.TryGetValue(animationName, out string description))
            {
                ModEntry.monitor.Log("Error in DoAnimateName: Did not find animation in animationDescriptions: " + animationName, LogLevel.Warn);
                @event.CurrentCommand++;               // Prepare for next command
                return;
            }


            string[] parts = description.Split('/');
            string frames = ArgUtility.Get(parts, 0, ""); // e.g. "0 0 1 2 3 90"
            // parts[1] is passed unchanged as animate's trailing words, and "0 1" is used when it
            // is missing.
            string loopAndFlipped = ArgUtility.Get(parts, 1, "0 1"); // frames used for the animate command
            string easing = ArgUtility.Get(parts, 3, ""); // currently ignored

            bool paused = false;    // If passed laying down and will freeze in that position for last frame indefinetly
            int offsetX = 0;
            int offsetY = 0;

            bool canOffset = false;
            // The offset from the description is applied only when one of the command's words is
            // "offset".
            for (int i = 0; i < args.Length; i++)
                if (args[i].ToLower() == "offset")
                    canOffset = true;

            // Find the options instead so they can be in any order, or parts 2 - 4 can be blank. For example the frog has nothing between loops and flipped settings.
            for (int i = 0; i < parts.Length; i++)
            {
                string option = ArgUtility.Get(parts, i, "");
                if(option.ToLower() == "laying_down")
                {
                    paused = true;
                }

                if (option.ToLower().StartsWith("offset"))
                {
                    // Get the numbers.
                    string[] parseables = option.Split(' ');
                    // An "offset" part needs two numbers after it, as in "offset 4 -8".
                    if (parseables.Length < 3) continue;

                    offsetX = ArgUtility.GetInt(parseables, 1, 0);
                    offsetY = ArgUtility.GetInt(parseables, 2, 0);
                }
            }

            // Offset before flip in case you want to centre the target
            string offsetCommand = $"positionOffset {actorName} {offsetX} {offsetY}";
            if(canOffset)
                @event.InsertNextCommand(offsetCommand);

            // The bools print as "True" or "False" in the inserted animate command.
            string cmd = $"animate {actorName} {positionFlipped} {oldFrameReset} {interval} {loopAndFlipped}";
            @event.InsertNextCommand(cmd);
            @event.CurrentCommand++;
            @event.Update(context.Location, context.Time);
        }
    }
}
