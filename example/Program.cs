/*
 * Starts the host program: the command script comes from the file named on the command line, from
 * standard input when that is "-", or else from the short built-in script below.
 */
using System;
using System.IO;
using HostExample;

string[] script = args.Length == 0 ? new[] { "land", "wait 8", "menu", "leave", "quit" }
    : args[0] == "-" ? Console.In.ReadToEnd().Split('\n') : File.ReadAllLines(args[0]);
HostProgram.Start();
foreach (string line in script)
    if (!HostProgram.Execute(line)) return;
HostProgram.Execute("quit");
