/*
 * Loads the mod folder once for all tests and gives the test classes shared helpers: writing
 * map-file lines to a temporary file and loading them as a map, finding a pawn by cell, boarding a
 * pawn into a tractor's movement handler, and listing rectangles of cells. The static constructor
 * picks a fresh temp config folder before the mod loads, so this run's map and settings files go
 * under one new directory. Test parallelization is off for the assembly because every test shares
 * this loaded mod and its settings.
 */
using System;
using System.IO;
using System.Linq;
using AutoTractorAI;
using Vehicles;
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
            // Set before LoadMod, so anything the mod reads or writes under the config folder uses
            // this run's folder; the GUID keeps separate runs apart.
            StandInHost.ConfigFolder = Path.Combine(Path.GetTempPath(), "ata-tests-" + Guid.NewGuid().ToString("N"));
            // Single() fails the type initializer if the folder yields no AutoTractorAIMod or more
            // than one.
            Mod = StandInHost.LoadMod(ModFolder).OfType<AutoTractorAIMod>().Single();
        }

        /// <summary>Loads a map from the given map-file lines.</summary>
        public static Map LoadMap(params string[] lines)
        {
            string file = Path.Combine(StandInHost.ConfigFolder, "map-" + Guid.NewGuid().ToString("N") + ".txt");
            // CreateDirectory does nothing if the folder already exists, so each call can make
            // sure it is there before writing.
            Directory.CreateDirectory(StandInHost.ConfigFolder);
            File.WriteAllLines(file, lines);
            // Fails the calling test early if the mod did not load.
            Assert.NotNull(Mod);
            return StandInHost.LoadMap(file);
        }

        /// <summary>
        /// The y coordinate is always 0. The cast throws if the first pawn in the cell is not a T,
        /// and a null result passes through as null.
        /// </summary>
        public static T PawnAt<T>(this Map map, int x, int z) where T : Pawn => (T)new IntVec3(x, 0, z).GetFirstPawn(map);

        /// <summary>
        /// Asks the tractor for its next free movement handler for this pawn, and fails the test if
        /// the pawn cannot be added.
        /// </summary>
        public static void Board(this VehiclePawn tractor, Pawn pawn) =>
            Assert.True(tractor.TryAddPawn(pawn, tractor.GetNextAvailableHandler(pawn, HandlingType.Movement)));

        /// <summary>
        /// Both corners are inclusive, and x is the outer loop: Cells(0,0,1,1) gives
        /// (0,0),(0,1),(1,0),(1,1). Corners must be passed low to high.
        /// </summary>
        public static IntVec3[] Cells(int x1, int z1, int x2, int z2) =>
            Enumerable.Range(x1, x2 - x1 + 1).SelectMany(x => Enumerable.Range(z1, z2 - z1 + 1).Select(z => new IntVec3(x, 0, z))).ToArray();

        private static string FindModFolder()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binary folder to the first ancestor holding About/About.xml.
            // If no ancestor has one, dir becomes null and the loop throws.
            while (!File.Exists(Path.Combine(dir.FullName, "About", "About.xml")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }
}
