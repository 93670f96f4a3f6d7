// Stand-in host for SMAPI and the game: `StardewHost [--mod DIR]... [--content DIR]... [--save FILE]`, then one line a command on standard input.
using StardewHost;

var mods = new List<string>();
var content = new List<string>();
string save = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
	if (args[i] == "--mod") mods.Add(args[i + 1]);
	else if (args[i] == "--content") content.Add(args[i + 1]);
	else if (args[i] == "--save") save = args[i + 1];
}
mods.Insert(0, Runner.DefaultModFolder);
Runner.Start(mods, content, save);
string line;
while ((line = Console.ReadLine()) != null && Runner.Execute(line)) { }
