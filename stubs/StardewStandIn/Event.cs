// Stand-in for Stardew Valley's Event: a script of '/'-separated commands run one a tick through the command
// registry, with the game's own speak, quickQuestion, switchEvent and end; other game commands are printed and passed.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using StardewValley.Delegates;
using StardewValley.Menus;

namespace StardewValley.Delegates
{
    public delegate void EventCommandDelegate(Event @event, string[] args, EventContext context);
    public delegate bool EventPreconditionDelegate(GameLocation location, string eventId, string[] args);
    public delegate bool TriggerActionDelegate(string[] args, TriggerActionContext context, out string error);
    public delegate bool TileActionDelegate(GameLocation location, string[] args, Farmer player, Point tile);
    public delegate bool TokenParserDelegate(string[] query, out string replacement, Random random, Farmer player);
    public delegate bool GameStateQueryDelegate(string[] query, GameStateQueryContext context);

    public class TriggerActionContext { }
    public class GameStateQueryContext { }
}

namespace StardewValley
{
    public class EventContext
    {
        public Event Event;
        public GameLocation Location;
        public GameTime Time;
        public string[] Args;

        public void LogErrorAndSkip(string error, bool noWarn = false)
        {
            Console.WriteLine($"[game] Event '{Event.id}' command '{string.Join(' ', Args)}' failed: {error}");
            Event.CurrentCommand++;
        }
    }

    public class Warp
    {
        public string TargetName;
        public int TargetX, TargetY;

        public Warp(int x, int y, string targetName, int targetX, int targetY, bool flipFarmer)
        {
            TargetName = targetName;
            TargetX = targetX;
            TargetY = targetY;
        }
    }

    public class Event
    {
        private static readonly Dictionary<string, EventCommandDelegate> commands = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> aliases = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, EventPreconditionDelegate> preconditions = new(StringComparer.OrdinalIgnoreCase);

        public static void RegisterCommand(string name, EventCommandDelegate action) => commands[name] = action;
        public static void RegisterCommandAlias(string alias, string commandName) => aliases[alias] = commandName;
        public static void RegisterPrecondition(string name, EventPreconditionDelegate action) => preconditions[name] = action;
        public static bool HasCommand(string name) => commands.ContainsKey(name) || aliases.ContainsKey(name);
        public static bool HasPrecondition(string name) => preconditions.ContainsKey(name);

        public static bool CheckPrecondition(GameLocation location, string eventId, string precondition)
        {
            string[] args = ArgUtility.SplitBySpaceQuoteAware(precondition);
            if (args.Length == 0)
                return true;
            if (preconditions.TryGetValue(args[0], out var check))
                return check(location, eventId, args);
            Console.WriteLine($"[game] Event '{eventId}' has unknown precondition '{args[0]}'.");
            return false;
        }

        public string id;
        public string[] eventCommands;
        public int CurrentCommand { get; set; }
        public bool skippable = true;
        public List<NPC> actors = new();
        public bool continueAfterMove;
        public HashSet<string> actorPositionsAfterMove = new();
        public Farmer farmer => Game1.player;
        private Warp exitLocation;
        private int printedIndex = -1;
        private string printedCommand;

        public Event(string script, string id = "-1")
        {
            this.id = id;
            eventCommands = script.Split('/');
            actors = Game1.characters.Where(c => c.currentLocation == Game1.currentLocation).ToList();
        }

        public string GetCurrentCommand() => eventCommands[Math.Min(eventCommands.Length - 1, CurrentCommand)];

        public void InsertNextCommand(string command)
        {
            var list = eventCommands.ToList();
            list.Insert(Math.Min(CurrentCommand + 1, list.Count), command);
            eventCommands = list.ToArray();
        }

        public void setExitLocation(Warp warp) => exitLocation = warp;

        public bool IsFarmerActorId(string actorName, out int farmerNumber)
        {
            farmerNumber = -1;
            if (actorName == null || !actorName.StartsWith("farmer", StringComparison.OrdinalIgnoreCase))
                return false;
            string rest = actorName[6..];
            if (rest == "")
                farmerNumber = 1;
            return rest == "" || int.TryParse(rest, out farmerNumber);
        }

        /// <summary>
        /// The number is ignored and the local player always comes back, unlike the game, which can
        /// resolve other farmers in a multiplayer event.
        /// </summary>
        public Farmer GetFarmerActor(int farmerNumber) => Game1.player;

        public NPC getActorByName(string name, out bool isOptionalNpc)
        {
            isOptionalNpc = false;
            return actors.FirstOrDefault(a => a.Name == name);
        }

        public void Update(GameLocation location, GameTime time)
        {
            if (Game1.activeClickableMenu != null || Game1.CurrentEvent != this)
                return;
            CheckForNextCommand(location, time);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void CheckForNextCommand(GameLocation location, GameTime time)
        {
            if (CurrentCommand >= eventCommands.Length)
            {
                exitEvent();
                return;
            }
            string command = eventCommands[CurrentCommand];
            if (CurrentCommand != printedIndex || command != printedCommand)
            {
                Console.WriteLine("event> " + command);
                printedIndex = CurrentCommand;
                printedCommand = command;
            }
            tryEventCommand(location, time, ArgUtility.SplitBySpaceQuoteAware(command));
        }

        public bool tryEventCommand(GameLocation location, GameTime time, string[] args)
        {
            string name = args.Length > 0 ? args[0] : "";
            name = aliases.GetValueOrDefault(name, name);
            if (commands.TryGetValue(name, out var handler))
            {
                var context = new EventContext { Event = this, Location = location, Time = time, Args = args };
                try
                {
                    handler(this, args, context);
                }
                catch (Exception ex)
                {
                    context.LogErrorAndSkip(ex.ToString());
                }
                return true;
            }
            switch (name.ToLower())
            {
                case "speak":
                    var speaker = getActorByName(args[1], out _) ?? Game1.getCharacterFromName(args[1]) ?? new NPC { Name = args[1] };
                    Game1.activeClickableMenu = new DialogueBox(new Dialogue(speaker, "", ArgUtility.Get(args, 2, "")));
                    CurrentCommand++;
                    break;
                case "quickquestion":
                    string[] parts = GetCurrentCommand()[(GetCurrentCommand().IndexOf(' ') + 1)..].Split("(break)");
                    string[] question = parts[0].Split('#');
                    int commandIndex = CurrentCommand;
                    Game1.activeClickableMenu = new DialogueBox(question[0], question[1..].Select(a => new Response(a)).ToArray(), answer =>
                    {
                        CurrentCommand = commandIndex;
                        if (answer + 1 < parts.Length)
                        {
                            var list = eventCommands.ToList();
                            list.InsertRange(commandIndex + 1, parts[answer + 1].Split('\\'));
                            eventCommands = list.ToArray();
                        }
                        CurrentCommand++;
                    });
                    break;
                case "switchevent":
                    string asset = "Data/Events/" + location?.Name;
                    var events = Game1.content.DoesAssetExist<Dictionary<string, string>>(asset) ? Game1.content.Load<Dictionary<string, string>>(asset) : new();
                    string key = events.Keys.FirstOrDefault(k => k == args[1] || k.Split('/')[0] == args[1]);
                    if (key == null)
                    {
                        new EventContext { Event = this, Args = args }.LogErrorAndSkip($"no event '{args[1]}' in {asset}");
                        break;
                    }
                    eventCommands = events[key].Split('/');
                    CurrentCommand = 0;
                    break;
                case "end":
                    exitEvent();
                    break;
                default:
                    if (name != ArgUtility.Get(args, 0, ""))
                        Console.WriteLine($"[game] {args[0]} runs {name}");
                    CurrentCommand++;
                    break;
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void exitEvent()
        {
            if (Game1.CurrentEvent == this)
                Game1.CurrentEvent = null;
            Game1.eventOver = true;
            Game1.player.eventsSeen.Add(id);
            Console.WriteLine("event> (event over)");
            if (exitLocation != null)
            {
                var warp = exitLocation;
                exitLocation = null;
                Game1.warpFarmer(warp.TargetName, warp.TargetX, warp.TargetY);
            }
        }

    }
}
