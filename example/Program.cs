// The start: loads the plug-in as BepInEx does, runs one frame of the lobby, then plays each line
// of standard input ("tab" presses Tab, any other line is typed into chat) and prints what it shows.
using System;
using System.Reflection;
using MoreSettings.Example;

Host.LoadPlugin(Assembly.Load("MoreSettings"));
var host = new Host();
host.Frame();
Console.Write(host.Describe());
string line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine();
    Console.WriteLine("> " + line);
    host.Step(line);
    Console.Write(host.Describe());
}
