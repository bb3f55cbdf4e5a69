// Stand-in for the game itself: what the game does for a mod and the mod's code does not.
using System;
using System.Collections.Generic;
using System.IO;

namespace Verse
{
    public static class StandInHost
    {
        /// <summary>Where mod settings files are read and written.</summary>
        public static string ConfigFolder = Path.Combine(Path.GetTempPath(), "StandInHostConfig");

        /// <summary>The host's own lines (jobs started and ended, meals), kept for callers to read.</summary>
        public static readonly List<string> Reports = new List<string>();

        public static void Report(string line)
        {
            Reports.Add(line);
            Console.WriteLine("  [host] " + line);
        }
    }
}
