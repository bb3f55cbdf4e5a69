/*
 * Runs whole tractor sessions on a small field and checks the result cell by cell, along with the
 * setting that plows into tilled soil and how the patched CompFarmVehicle treats tractors outside
 * any work area. The field has ripe potatoes at (2,1) and (3,1), gravel at (4,1), a potato grow
 * zone and work area over (2,1)-(5,1), and one parking cell. BoardAndStart boards Alice and starts
 * the session directly, without the job giver.
 */
using System.Linq;
using FarmVehicle;
using RimWorld;
using Vehicles;
using Verse;
using Verse.Sound;
using Xunit;

namespace AutoTractorAI.Tests
{
    public class SessionTests
    {
        private static readonly string[] Field =
        {
            "size 12 8", "terrain Soil", "terrain Gravel 4 1 4 1", "plant PlantPotato 1.0 2 1 3 1",
            "growzone PlantPotato 2 1 5 1", "workarea 2 1 5 1", "parking 10 6 10 6",
            "tractor Tractor1 10 6", "colonist Alice 9 6 plants=8",
        };

        private static VehiclePawn BoardAndStart(Map map)
        {
            VehiclePawn tractor = map.PawnAt<VehiclePawn>(10, 6);
            Pawn alice = map.PawnAt<Pawn>(9, 6);
            tractor.Board(alice);
            map.GetComponent<AutoTractorMapComponent>().StartSession(tractor, alice);
            return tractor;
        }

        [Fact]
        public void SessionHarvestsPlowsSowsAndParks()
        {
            Map map = Host.LoadMap(Field);
            VehiclePawn tractor = BoardAndStart(map);
            AutoTractorMapComponent component = map.GetComponent<AutoTractorMapComponent>();
            // Within 10 ticks the session has drafted the tractor and set it moving.
            StandInHost.Tick(10);
            Assert.True(tractor.vehiclePather.Moving);
            Assert.True(tractor.Drafted);
            // The reservation is released when the session ends. The cap of 2000 ticks keeps a
            // stuck session from hanging the test.
            for (int i = 0; i < 2000 && component.IsVehicleReserved(tractor); i++)
            {
                StandInHost.Tick();
            }

            Assert.False(component.IsVehicleReserved(tractor));
            Thing crop = Assert.Single(tractor.inventory.innerContainer.Cast<Thing>());
            // 44 is the two ripe plants at 22 each, in one stack.
            Assert.Equal(("RawPotatoes", 44), (crop.def.defName, crop.stackCount));
            // With the tilled-soil setting off, gravel is plowed to plain Soil.
            Assert.Equal("Soil", new IntVec3(4, 0, 1).GetTerrain(map).defName);
            // Every work cell, including the plowed one and the empty (5,1), holds a fresh potato
            // below 0.1 growth.
            Assert.All(Host.Cells(2, 1, 5, 1), c => Assert.True(c.GetPlant(map).def.defName == "PlantPotato" && c.GetPlant(map).Growth < 0.1f));
            Assert.Equal(new IntVec3(10, 0, 6), tractor.Position);
            Assert.Empty(tractor.AllPawnsAboard);
            // Back on its parking cell, with the driver out, undrafted and cooling down.
            Assert.False(tractor.Drafted);
            Assert.True(component.IsVehicleOnCooldown(tractor));
            // The last started sound sustainer was maintained while the session ran and ended
            // afterwards.
            Assert.True(SoundStarter.LastSustainer.Ended);
            Assert.True(SoundStarter.LastSustainer.maintainCount > 0);
        }

        [Fact]
        public void PlowingMakesTilledSoilWhenThatSettingIsOn()
        {
            Map map = Host.LoadMap(Field);
            // Set after the map loads and before the session starts. The finally block restores
            // it, since the settings object is shared.
            AutoTractorAIMod.Settings.enableTilledSoilPlowing = true;
            try
            {
                BoardAndStart(map);
                StandInHost.Tick(300);
                Assert.Equal("GT_SoilTilled", new IntVec3(4, 0, 1).GetTerrain(map).defName);
            }
            finally
            {
                AutoTractorAIMod.Settings.enableTilledSoilPlowing = false;
            }
        }

        [Fact]
        public void FarmCompLeavesCellsOutsideWorkAreasAloneAndRunsItsOwnPlantingWithAutoSowOff()
        {
            // There are no work areas here. Each tractor stands on a ripe potato over gravel.
            Map map = Host.LoadMap("size 6 4", "terrain Gravel", "plant PlantPotato 1.0 1 1 1 1", "plant PlantPotato 1.0 3 1 3 1",
                "tractor Tractor1 1 1", "tractor Tractor2 3 1");
            foreach (VehiclePawn tractor in new[] { map.PawnAt<VehiclePawn>(1, 1), map.PawnAt<VehiclePawn>(3, 1) })
            {
                CompFarmVehicle farm = tractor.GetComp<CompFarmVehicle>();
                // Harvesting and terrain replacement are turned on directly, with no session
                // involved.
                farm.isHarvestingPlant = farm.isReplacingTerrain = true;
            }
            map.PawnAt<VehiclePawn>(3, 1).GetComp<CompAutoSowTractor>().AutoSowEnabled = false;
            StandInHost.Tick();

            Assert.NotNull(new IntVec3(1, 0, 1).GetPlant(map));
            Assert.Empty(map.PawnAt<VehiclePawn>(1, 1).inventory.innerContainer.Cast<Thing>());
            Assert.Equal("Gravel", new IntVec3(1, 0, 1).GetTerrain(map).defName);
            Assert.Null(new IntVec3(3, 0, 1).GetPlant(map));
            // With auto-sow on but no work area, Tractor1 leaves its plant and terrain alone. With
            // auto-sow off, Tractor2's farm comp runs its own harvest and collects 22 potatoes.
            Assert.Equal(22, map.PawnAt<VehiclePawn>(3, 1).inventory.innerContainer.Cast<Thing>().Single().stackCount);
        }
    }
}
