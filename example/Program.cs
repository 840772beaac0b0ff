/*
 * Checks that each argument is a mode or ship, loads the scene and runs typed commands until quit,
 * end of input or the menu.
 */
using System;
using System.Linq;

if (args.Any(a => a is not ("level" or "challenge" or "PROTO" or "PHOENIX")))
{
    Console.WriteLine("usage: dotnet run --project example -- [level|challenge] [PROTO|PHOENIX]");
    return 1;
}
Game.Load(args);
Console.WriteLine(Game.Screen());
string line;
while (!Game.AtMenu && (line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    Console.WriteLine(Game.Command(line));
}
return 0;
