using System;
using UnityEngine;

/// <summary>
/// The player: builds the scene, runs its first frames, then reads one command a line from standard input
/// (the file dialog stand-in reads its answers from the same input). End of input quits.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        SceneBuilder.Build();
        Engine.Frame();
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            if (!Commands.Run(line)) return 0;
        }
        Commands.Run("quit");
        return 0;
    }
}
