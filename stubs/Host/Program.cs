// The start: boots the stand-in game, loads the plug-in and reads the player's actions, one a line,
// from standard input until `quit` or the end of input; the world is saved before it ends.
using System;
using UnityEngine;

Engine.Output = Console.WriteLine;
Launcher.Boot(AppContext.BaseDirectory);
string line;
while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    Console.WriteLine("> " + line);
    if (!Launcher.Execute(line)) break;
}
Launcher.Shutdown();
