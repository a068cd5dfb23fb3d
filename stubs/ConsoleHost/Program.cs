// The console host: a plain stand-in for the host program. It loads every part next to it and runs
// their jobs from typed commands, one a line, printing plain text.
using System;
using System.IO;
using ConsoleHost;

var host = new PluginHost(args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "data"), Console.Out);
host.Load();
Console.Out.WriteLine("ready; type help for the commands");
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
    host.Execute(line);
