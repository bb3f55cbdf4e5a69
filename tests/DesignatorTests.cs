/*
 * Exercises the tractor designators, the tractor gizmos and the map loader against small text maps
 * built by Host.LoadMap, then reads the results back from the map's area and zone managers, the
 * tractor's comp and Messages.Lines. Menus are driven as a user would drive them: each test
 * expects ProcessInput to put a FloatMenu on Find.WindowStack, and Choose picks an entry by its
 * translated label before cells are painted. Find, Messages and the mod settings are static and
 * shared between tests, so a test that changes a setting puts it back before it ends.
 */
using System.IO;
using System.Linq;
using RimWorld;
using Vehicles;
using Verse;
using Xunit;

namespace AutoTractorAI.Tests
{
    public class DesignatorTests
    {
        /// <summary>
        /// This is a 12 by 8 soil map, so x runs from 0 to 11 and z from 0 to 7, with Tractor1 at
        /// (10, 6) and Tractor2 at (11, 6); later tests find each tractor by its cell.
        /// </summary>
        private static Map FarmMap() => Host.LoadMap("size 12 8", "terrain Soil", "tractor Tractor1 10 6", "tractor Tractor2 11 6");

        [Fact]
        public void WorkZoneDesignatorPaintsAnAreaForAnyTractorOrOneChosenFromTheMenu()
        {
            Map map = FarmMap();
            new Designator_TractorWorkZone().ProcessInput(null);
            Find.WindowStack.Last<FloatMenu>().Choose("ATA_AnyTractor".Translate());
            // A fresh designator does the painting, so the test expects the menu choice to outlast
            // the instance that opened the menu.
            Designator_TractorWorkZone designator = new Designator_TractorWorkZone();
            designator.DesignateMultiCell(Host.Cells(1, 1, 3, 2));

            new Designator_TractorWorkZone_Expand().ProcessInput(null);
            Find.WindowStack.Last<FloatMenu>().Choose("Tractor2");
            designator.DesignateMultiCell(Host.Cells(5, 5, 5, 6));

            // Two areas are expected: the first, for any tractor, with no tractor assigned, and
            // the second, for Tractor2, checked against the pawn standing at (11, 6).
            Area_TractorWork[] areas = map.areaManager.AllAreas.OfType<Area_TractorWork>().ToArray();
            Assert.Equal(2, areas.Length);
            Assert.Null(areas[0].AssignedTractor);
            // The rectangle from (1, 1) to (3, 2) holds 3 × 2 = 6 cells, with both corners
            // included.
            Assert.Equal(6, areas[0].ActiveCells.Count());
            Assert.Same(map.PawnAt<VehiclePawn>(11, 6), areas[1].AssignedTractor);
            Assert.Equal("ATA_TractorWorkAreaFor".Translate("Tractor2"), areas[1].Label);
            Assert.Equal(Host.Cells(5, 5, 5, 6), areas[1].ActiveCells.ToArray());
        }

        [Fact]
        public void ClearDesignatorTakesCellsOutOfEveryTractorAreaAndRefusesOthers()
        {
            Map map = FarmMap();
            // This builds one area for any tractor and one area for Tractor1, and both hold the
            // cell (2, 2).
            foreach (string choice in new[] { "ATA_AnyTractor".Translate(), "Tractor1" })
            {
                new Designator_TractorWorkZone().ProcessInput(null);
                Find.WindowStack.Last<FloatMenu>().Choose(choice);
                new Designator_TractorWorkZone().DesignateSingleCell(new IntVec3(2, 0, 2));
            }
            Designator_TractorWorkAreaClear clear = new Designator_TractorWorkAreaClear();

            // (4, 4) lies in no tractor area, so the clear designator must refuse it.
            Assert.False(clear.CanDesignateCell(new IntVec3(4, 0, 4)).Accepted);
            clear.DesignateMultiCell(Host.Cells(2, 2, 2, 2));
            // Clearing empties both areas but leaves them in place, so the count stays at 2.
            Assert.Equal(2, map.areaManager.AllAreas.Count);
            Assert.All(map.areaManager.AllAreas, a => Assert.Empty(a.ActiveCells));
        }

        [Fact]
        public void ParkingDesignatorsPlaceAndExpandAParkingZone()
        {
            Map map = FarmMap();
            new Designator_TractorParkingZone().DesignateMultiCell(Host.Cells(0, 0, 1, 1));
            new Designator_TractorParkingZone_Expand().DesignateMultiCell(Host.Cells(2, 0, 2, 1));

            Zone_TractorParking zone = Assert.Single(map.zoneManager.AllZones.OfType<Zone_TractorParking>());
            // The block from (0, 0) to (1, 1) gives 4 cells, and the expand adds the 2 cells at x
            // 2, for 6 cells in the single zone.
            Assert.Equal(6, zone.Cells.Count);
        }

        [Fact]
        public void TractorGizmosToggleTheirStateAndAutoSowFollowsTheGlobalSetting()
        {
            Map map = FarmMap();
            VehiclePawn tractor = map.PawnAt<VehiclePawn>(10, 6);
            CompAutoSowTractor comp = tractor.GetComp<CompAutoSowTractor>();
            Command_Toggle[] gizmos = tractor.GetGizmos().OfType<Command_Toggle>().ToArray();
            // As the assertions below read them, gizmos[0] toggles auto-sow and gizmos[1] turns on
            // manual control; clicking the second one last makes its message the last line.
            gizmos[0].ProcessInput(null);
            gizmos[1].ProcessInput(null);

            Assert.False(comp.AutoSowEnabled);
            Assert.True(comp.ManualControl);
            Assert.False(gizmos[1].isActive());
            Assert.Equal("ATA_AutoUseTractorDisabled".Translate(), Messages.Lines.Last());
            Assert.Contains("ATA_AutoSowDisabled".Translate(), Messages.Lines);
            Assert.False(gizmos[0].disabled);

            // The setting is static, so the finally block restores it even when an assertion
            // fails; otherwise later tests would see auto-sow switched off.
            AutoTractorAIMod.Settings.enableAutoSow = false;
            try
            {
                Command_Toggle autoSow = tractor.GetGizmos().OfType<Command_Toggle>().First();
                Assert.True(autoSow.disabled);
                Assert.Equal("ATA_SettingsEnableAutoSow".Translate(), autoSow.disabledReason);
            }
            finally
            {
                AutoTractorAIMod.Settings.enableAutoSow = true;
            }
        }

        [Fact]
        public void BadMapFilesAreReportedWithFileLineAndProblem()
        {
            Assert.Contains("no such map file", Assert.Throws<FileNotFoundException>(() => StandInHost.LoadMap("missing.txt")).Message);
            Assert.EndsWith(":2: unknown command lake", Assert.Throws<InvalidDataException>(() => Host.LoadMap("size 4 4", "lake 1 1")).Message);
            Assert.EndsWith(":3: unknown ThingDef Cabbage", Assert.Throws<InvalidDataException>(() => Host.LoadMap("size 4 4", "# plants", "plant Cabbage 1 0 0 1 1")).Message);
            // In a 4 by 4 map, x runs only from 0 to 3, so the wall's corner at x 9 is out of
            // bounds.
            Assert.EndsWith(":2: cell (9, 0, 1) is out of bounds", Assert.Throws<InvalidDataException>(() => Host.LoadMap("size 4 4", "wall 0 0 9 1")).Message);
        }
    }
}
