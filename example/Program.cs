// The start: builds the app scene with its data in the folder of the executable, runs the commands
// typed on standard input, one a line, and quits as Unity does at the end of input. The argument
// "mouse" starts it as a machine without touch support, played with the mouse.
using System;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        Scenes.Start(AppDomain.CurrentDomain.BaseDirectory, Array.IndexOf(args, "mouse") < 0);
        string line;
        while ((line = Console.ReadLine()) != null) Console.Write(Commands.Run(line));
        EngineHost.Quit();
    }
}
