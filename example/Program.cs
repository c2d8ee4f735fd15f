/*
 * Plays the host for the plug-in: builds the scene, loads the plug-in as BepInEx does, then runs
 * one game event per line of standard input and prints the group alphas after each.
 */
using System;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            var scene = new GameScene();
            scene.Load();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                bool running = scene.Run(line);
                Console.WriteLine(scene.Describe());
                if (!running) break;
            }
        }
    }
}
