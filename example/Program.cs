using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using PeldeBex.ZoneStorage;
using StandIn;
using UnityEngine;

namespace ZoneStorage.Example
{
    // The start: plays the host's part. It loads the plug-in as BepInEx does, builds the stand-in
    // world, runs frames, and turns each typed line into one game action (see README).
    public static class Program
    {
        private static World _world;

        public static void Main(string[] args)
        {
            Chainloader.Load(typeof(Plugin));
            Host.Frame();
            _world = new World();
            Host.Frame();
            Console.WriteLine("Zone Storage example. Type 'help' for the lines it takes, 'quit' to end.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit") break;
                Console.WriteLine("> " + line);
                try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception ex) { Console.WriteLine("! " + ex.Message); }
            }
        }

        private static void Run(string[] w)
        {
            switch (w[0])
            {
                case "help": Console.WriteLine(Help); break;
                case "frames": Host.Frames(w.Length > 1 ? int.Parse(w[1]) : 1); break;
                default: Console.WriteLine("Unknown line; type 'help'."); break;
            }
        }

        private const string Help = "frames [n]   run n frames (default 1)\nquit         end";
    }
}
