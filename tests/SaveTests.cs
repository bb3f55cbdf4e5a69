/*
 * Builds a game with a tractor work area drawn through Designator_TractorWorkZone, a zone work
 * area registered by hand for a second tractor, that tractor's auto-sow and manual-control
 * switches flipped, and a session running on the first tractor. It then saves, loads, and checks
 * that each piece came back bound to the loaded objects. A final 300 ticks show the restored
 * session still farms.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Vehicles;
using Verse;
using Xunit;

namespace AutoTractorAI.Tests
{
    public class SaveTests
    {
        [Fact]
        public void SavedGameComesBackWithAreasZonesSessionAndCompSwitches()
        {
            Map map = Host.LoadMap("size 12 8", "terrain Soil", "plant PlantPotato 1.0 2 1 5 1", "parking 10 6 10 7",
                "tractor Tractor1 10 6", "tractor Tractor2 10 7", "colonist Alice 9 6 plants=8");
            VehiclePawn tractor = map.PawnAt<VehiclePawn>(10, 6), idle = map.PawnAt<VehiclePawn>(10, 7);
            // ProcessInput opens a float menu of tractors. Choosing Tractor1 assigns the cells
            // designated next to it.
            new Designator_TractorWorkZone().ProcessInput(null);
            Verse.Find.WindowStack.Last<FloatMenu>().Choose("Tractor1");
            // These cells become one Area_TractorWork for Tractor1.
            new Designator_TractorWorkZone().DesignateMultiCell(Host.Cells(2, 1, 5, 1));
            // A work area of the other kind, a Zone_TractorWorkArea, assigned to Tractor2 and
            // holding the single cell (1,1).
            Zone_TractorWorkArea workZone = new Zone_TractorWorkArea(map.zoneManager) { AssignedTractor = idle };
            map.zoneManager.RegisterZone(workZone);
            workZone.AddCell(new IntVec3(1, 0, 1));
            idle.GetComp<CompAutoSowTractor>().AutoSowEnabled = false;
            idle.GetComp<CompAutoSowTractor>().ManualControl = true;
            Pawn alice = map.PawnAt<Pawn>(9, 6);
            tractor.Board(alice);
            map.GetComponent<AutoTractorMapComponent>().StartSession(tractor, alice);
            // 40 ticks in, the session is mid-work when the game is saved.
            StandInHost.Tick(40);
            string file = Path.Combine(StandInHost.ConfigFolder, "save.xml");
            StandInHost.SaveGame(file);

            Map loaded = StandInHost.LoadGame(file);
            // The loaded map is a new object, so the Same checks below prove references resolve to
            // loaded pawns and not the old ones.
            Assert.NotSame(map, loaded);
            // Tractors are found by label because the loaded pawns are new objects.
            VehiclePawn tractorBack = loaded.mapPawns.AllPawnsSpawned.OfType<VehiclePawn>().Single(v => v.LabelShort == "Tractor1");
            VehiclePawn idleBack = loaded.mapPawns.AllPawnsSpawned.OfType<VehiclePawn>().Single(v => v.LabelShort == "Tractor2");
            Area_TractorWork area = Assert.Single(loaded.areaManager.AllAreas.OfType<Area_TractorWork>());
            Assert.Same(tractorBack, area.AssignedTractor);
            Assert.Equal(Host.Cells(2, 1, 5, 1), area.ActiveCells.ToArray());
            Assert.Single(loaded.zoneManager.AllZones.OfType<Zone_TractorParking>());
            Assert.Same(idleBack, loaded.zoneManager.AllZones.OfType<Zone_TractorWorkArea>().Single().AssignedTractor);
            Assert.False(idleBack.GetComp<CompAutoSowTractor>().AutoSowEnabled);
            Assert.True(idleBack.GetComp<CompAutoSowTractor>().ManualControl);

            AutoTractorMapComponent component = loaded.GetComponent<AutoTractorMapComponent>();
            TractorWorkSession session = Assert.Single(Traverse.Create(component).Field("sessions").GetValue<List<TractorWorkSession>>());
            Assert.Same(tractorBack, session.Vehicle);
            // The session's driver field must point at the pawn aboard the loaded tractor.
            Assert.Same(tractorBack.AllPawnsAboard.Single(), Traverse.Create(session).Field("driver").GetValue<Pawn>());
            Assert.Equal(TractorSessionStage.Working, Traverse.Create(session).Field("stage").GetValue<TractorSessionStage>());

            StandInHost.Tick(300);
            // Non-empty cargo shows the restored session keeps harvesting the ripe potatoes at
            // (2,1)-(5,1).
            Assert.NotEmpty(tractorBack.inventory.innerContainer.Cast<Thing>());
        }
    }
}
