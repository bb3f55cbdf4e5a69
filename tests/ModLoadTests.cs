using System.Linq;
using FarmVehicle;
using HarmonyLib;
using RimWorld;
using Verse.AI;
using Xunit;

namespace AutoTractorAI.Tests
{
    public class ModLoadTests
    {
        [Fact]
        public void ConstructingTheModAppliesItsPatchesAndSetsSettings()
        {
            Assert.NotNull(Host.Mod);
            Assert.NotNull(AutoTractorAIMod.Settings);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(CompFarmVehicle), "CheckPlant")).Prefixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(CompFarmVehicle), "CheckTerrain")).Prefixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(JobGiver_GetFood), "TryGiveJob")).Postfixes);
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(JobDriver), "DriverTick")).Finalizers,
                p => p.owner == AutoTractorAIMod.PackageId);
        }
    }
}
