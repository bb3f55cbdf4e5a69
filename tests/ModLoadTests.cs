/*
 * Checks what loading the mod folder leaves behind: Harmony patches on CompFarmVehicle,
 * JobGiver_GetFood and JobDriver, defs and DefOf fields bound to the mod's XML, translated
 * strings, and the settings page and the file it writes. The settings test queues a checkbox click
 * and one slider value on Listing_Standard before drawing. It then reads the file back through a
 * second Mod object for the same content pack.
 */
using System.IO;
using System.Linq;
using FarmVehicle;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace AutoTractorAI.Tests
{
    public class ModLoadTests
    {
        [Fact]
        public void LoadingTheModAppliesItsPatchesAndSetsSettings()
        {
            Assert.NotNull(Host.Mod);
            Assert.NotNull(AutoTractorAIMod.Settings);
            // Exactly one prefix on each method shows the patching ran only once, even though
            // every test shares the loaded mod.
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(CompFarmVehicle), "CheckPlant")).Prefixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(CompFarmVehicle), "CheckTerrain")).Prefixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(JobGiver_GetFood), "TryGiveJob")).Postfixes);
            // DriverTick may also carry finalizers from other owners, so the test only checks that
            // one belongs to the mod's PackageId.
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(JobDriver), "DriverTick")).Finalizers,
                p => p.owner == AutoTractorAIMod.PackageId);
        }

        [Fact]
        public void DefsPatchesDefOfsAndStringsComeFromTheModFolder()
        {
            // Same instance, not just the same name: the DefOf field is bound to the database
            // entry.
            Assert.Same(DefDatabase<JobDef>.GetNamed("ATA_BoardTractorAndFarm"), ATA_JobDefOf.ATA_BoardTractorAndFarm);
            Assert.Equal(typeof(JobDriver_BoardTractorAndFarm), ATA_JobDefOf.ATA_BoardTractorAndFarm.driverClass);
            Assert.Equal(typeof(JobDriver_UnloadTractor), ATA_JobDefOf.ATA_UnloadTractor.driverClass);
            Assert.Contains(DefDatabase<ThingDef>.GetNamed("Tractor").comps, c => c is CompProperties_AutoSowTractor);
            // The label argument fills the placeholder in the translated string.
            Assert.Equal("Tractor work area (Tractor1)", "ATA_TractorWorkAreaFor".Translate("Tractor1"));
        }

        [Fact]
        public void SettingsPageDrawsRowsAndWritesWhatChanged()
        {
            AutoTractorAIMod mod = Host.Mod;
            AutoTractorAISettings settings = AutoTractorAIMod.Settings;
            string file = Path.Combine(StandInHost.ConfigFolder, "Mod_" + AutoTractorAIMod.PackageId + "_AutoTractorAISettings.xml");
            try
            {
                // The click is matched by label, so drawing the page flips the tilled-soil
                // checkbox from off to on.
                Listing_Standard.CheckboxClicks.Add("ATA_SettingsEnableTilledSoilPlowing".Translate());
                // Only one slider value is queued. The test expects it to land in the
                // growing-skill slider and be stored as 8, while needThreshold keeps 0.3.
                Listing_Standard.SliderInput.Enqueue(7.6f);
                mod.DoSettingsWindowContents(default);
                Assert.Contains(Listing_Standard.Last.Rows, r => r.kind == "checkbox" && r.label == "ATA_SettingsEnableTilledSoilPlowing".Translate());
                Assert.Equal(2, Listing_Standard.Last.Rows.Count(r => r.kind == "slider"));

                // A new Mod reads from disk, so these values prove that drawing the page also
                // wrote the settings file.
                AutoTractorAISettings readBack = new SettingsReader(mod.Content).GetSettings<AutoTractorAISettings>();
                Assert.True(readBack.enableTilledSoilPlowing);
                Assert.Equal(8, readBack.minimumGrowingSkill);
                Assert.Equal(0.3f, readBack.needThreshold);

                // A file holding only enableAutoSow: every missing field must come back at its
                // default (true and 4).
                File.WriteAllText(file, "<SettingsBlock><enableAutoSow>False</enableAutoSow></SettingsBlock>");
                AutoTractorAISettings sparse = new SettingsReader(mod.Content).GetSettings<AutoTractorAISettings>();
                Assert.False(sparse.enableAutoSow);
                Assert.True(sparse.enableNeedParking);
                Assert.Equal(4, sparse.minimumGrowingSkill);
            }
            finally
            {
                // Puts the shared settings back and deletes the file, so later tests and reads see
                // the defaults.
                settings.enableTilledSoilPlowing = false;
                settings.minimumGrowingSkill = 4;
                File.Delete(file);
            }
        }

        /// <summary>A second mod object for the same package, to read the settings file anew.</summary>
        private sealed class SettingsReader : Mod
        {
            public SettingsReader(ModContentPack content) : base(content) { }
        }
    }
}
