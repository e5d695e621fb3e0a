using System;
using UnityEngine;

namespace Host
{
    /// <summary>The start: does the Unity player's part for the game, then reads play commands from standard input.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Boot.Start();
            Boot.Frames(2);
            var commands = new ConsoleCommands();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!commands.Run(line))
                    break;
            }
            // The player's end: the game's background threads end with the process.
            Environment.Exit(0);
            return 0;
        }
    }
}
