// The start: does the plug-in loader's part (loads the plug-in's assembly into the stand-in
// game, whose folder is ./game) and hands standard input to the game's console.
using System;
using System.IO;
using BepInEx;
using ValheimFrameBudget;

internal static class Program
{
    private static void Main(string[] args)
    {
        string gameRoot = Path.Combine(Environment.CurrentDirectory, "game");
        Chainloader.Load(typeof(FrameBudgetPlugin).Assembly, gameRoot);
        Game.Start(Array.IndexOf(args, "-client") >= 0);
        Game.RunConsole(Console.In);
    }
}
