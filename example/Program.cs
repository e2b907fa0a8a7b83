// Runs the mod on the stand-in host. Commands come one a line from the file named, or from standard input.
// Usage: Example [--local N] [FILE]   (N: which lobby player is this one, 0-3, default 0)
using System;
using System.IO;
using System.Reflection;
using StandIn;

int local = 0; string file = null;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--local") local = int.Parse(args[++i]); else file = args[i];
}
Host.Echo = Console.WriteLine;
Host.Start(Assembly.Load("MonsterShapeshift"), local);
using TextReader input = file != null ? File.OpenText(file) : Console.In;
string line;
while ((line = input.ReadLine()) != null && Host.Run(line)) { }
