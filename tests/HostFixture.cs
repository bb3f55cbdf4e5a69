using System;
using System.IO;
using System.Linq;
using AutoTractorAI;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoTractorAI.Tests
{
    /// <summary>Harmony patches are process-wide, so the mod folder is loaded once for every test.</summary>
    public static class Host
    {
        public static readonly string ModFolder = FindModFolder();
        public static readonly AutoTractorAIMod Mod;

        static Host()
        {
            StandInHost.ConfigFolder = Path.Combine(Path.GetTempPath(), "ata-tests-" + Guid.NewGuid().ToString("N"));
            Mod = StandInHost.LoadMod(ModFolder).OfType<AutoTractorAIMod>().Single();
        }

        private static string FindModFolder()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "About", "About.xml")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }
}
