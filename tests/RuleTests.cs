/*
 * Exercises the rules a running TractorWorkSession follows: parking when the driver's food, rest
 * or joy runs low, skipping unreachable work cells and cooling the tractor down after repeated
 * failures, reservation and cooldown keeping other colonists and sessions away, manual control
 * ending a session, cold-snap and harvest-designation handling, and choosing food from cargo.
 * Sessions start directly through AutoTractorMapComponent.StartSession after boarding. Private
 * fields of the component and session are read by name with Harmony's Traverse. Tests that change
 * AutoTractorAIMod.Settings restore it, because the settings object is shared across tests.
 */
using System.Collections.Generic;
using System.Linq;
using FarmVehicle;
using HarmonyLib;
using RimWorld;
using Vehicles;
using Verse;
using Verse.AI;
using Xunit;

namespace AutoTractorAI.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// A gravel strip (2,1)-(5,1) as the work area, a two-cell parking zone (12,5)-(12,6) with
        /// the tractor on its first cell, and two skilled colonists next to it.
        /// </summary>
        private static readonly string[] Field =
        {
            "size 14 8", "terrain Soil", "terrain Gravel 2 1 5 1", "workarea 2 1 5 1", "parking 12 5 12 6",
            "tractor Tractor1 12 5", "colonist Alice 11 5 plants=8", "colonist Bob 11 6 plants=8",
        };

        private static TractorWorkSession Start(Map map, VehiclePawn tractor, Pawn driver)
        {
            tractor.Board(driver);
            AutoTractorMapComponent component = map.GetComponent<AutoTractorMapComponent>();
            component.StartSession(tractor, driver);
            // Returns the newest session, or null if StartSession added none.
            return Sessions(component).LastOrDefault();
        }

        private static List<TractorWorkSession> Sessions(AutoTractorMapComponent component) =>
            Traverse.Create(component).Field("sessions").GetValue<List<TractorWorkSession>>();

        /// <summary>
        /// Reads a private field by name. A wrong name or type fails only when the test runs.
        /// </summary>
        private static T Get<T>(TractorWorkSession session, string field) => Traverse.Create(session).Field(field).GetValue<T>();

        [Fact]
        public void LowDriverNeedsSendTheTractorToParkOnceAndOnlyWhenEnabled()
        {
            foreach (string need in new[] { "food", "rest", "joy" })
            {
                // A fresh map for each need keeps one need's low level from carrying over into the
                // next case.
                Map map = Host.LoadMap(Field);
                Pawn alice = map.PawnAt<Pawn>(11, 5);
                TractorWorkSession session = Start(map, map.PawnAt<VehiclePawn>(12, 5), alice);
                Need low = need == "food" ? alice.needs.food : need == "rest" ? alice.needs.rest : alice.needs.joy;
                // 0.2 is below the default needThreshold of 0.3.
                low.CurLevel = 0.2f;
                StandInHost.Tick(61);
                Assert.Equal(TractorSessionStage.Parking, Get<TractorSessionStage>(session, "stage"));
            }

            AutoTractorAIMod.Settings.debugLogging = true;
            Map again = Host.LoadMap(Field);
            Pawn driver = again.PawnAt<Pawn>(11, 5);
            TractorWorkSession parking = Start(again, again.PawnAt<VehiclePawn>(12, 5), driver);
            driver.needs.rest.CurLevel = 0.2f;
            // Only log lines written after this index are counted.
            int before = Log.Lines.Count;
            for (int i = 0; i < 300 && !parking.Finished; i++)
            {
                StandInHost.Tick();
            }
            AutoTractorAIMod.Settings.debugLogging = false;
            // Rest stays low for the whole run, yet the threshold message must be logged exactly
            // once.
            Assert.Single(Log.Lines.Skip(before), l => l.Contains("Driver need threshold reached"));

            // With need parking off, the same low rest must not lead to the Parking stage. The
            // finally block turns it back on for the other tests.
            AutoTractorAIMod.Settings.enableNeedParking = false;
            try
            {
                Map off = Host.LoadMap(Field);
                Pawn tired = off.PawnAt<Pawn>(11, 5);
                TractorWorkSession session = Start(off, off.PawnAt<VehiclePawn>(12, 5), tired);
                tired.needs.rest.CurLevel = 0.2f;
                StandInHost.Tick(61);
                Assert.NotEqual(TractorSessionStage.Parking, Get<TractorSessionStage>(session, "stage"));
            }
            finally
            {
                AutoTractorAIMod.Settings.enableNeedParking = true;
            }
        }

        [Fact]
        public void UnreachableWorkCellsAreSkippedAndTheEighthFailurePutsTheTractorOnCooldown()
        {
            // Walls seal row z=1 from x=1 to 9, so those work cells can't be reached from the
            // tractor at (12,4). The single work cell at (1,6) stays reachable.
            Map map = Host.LoadMap("size 14 8", "terrain Soil", "terrain Gravel 1 1 9 1", "terrain Gravel 1 6 1 6",
                "wall 0 0 10 0", "wall 0 2 10 2", "wall 0 1 0 1", "wall 10 1 10 1", "workarea 1 1 9 1", "workarea 1 6 1 6",
                "tractor Tractor1 12 4", "colonist Alice 11 4 plants=8");
            VehiclePawn tractor = map.PawnAt<VehiclePawn>(12, 4);
            AutoTractorMapComponent component = map.GetComponent<AutoTractorMapComponent>();
            TractorWorkSession session = Start(map, tractor, map.PawnAt<Pawn>(11, 4));
            // This is the session's own list, so the counts below see it grow without reading it
            // again.
            List<IntVec3> failed = Get<List<IntVec3>>(session, "failedWorkCells");
            StandInHost.Tick(6);
            Assert.Equal(7, failed.Count);
            Assert.False(component.IsVehicleOnCooldown(tractor));
            StandInHost.Tick();
            // The failures run from x=9 down to x=2. The eighth failure triggers the cooldown
            // before (1,1) is ever tried.
            Assert.Equal(Host.Cells(2, 1, 9, 1).Reverse(), failed);
            Assert.True(component.IsVehicleOnCooldown(tractor));

            for (int i = 0; i < 200 && Get<TractorSessionStage>(session, "stage") != TractorSessionStage.Working; i++)
            {
                StandInHost.Tick();
            }
            Assert.Equal(new IntVec3(1, 0, 6), tractor.Position);
            // Read again by name, so this passes whether the list was cleared or replaced.
            Assert.Empty(Get<List<IntVec3>>(session, "failedWorkCells"));
        }

        [Fact]
        public void CooldownAndAReservedTractorKeepColonistsAndSessionsAway()
        {
            Map map = Host.LoadMap(Field);
            VehiclePawn tractor = map.PawnAt<VehiclePawn>(12, 5);
            Pawn alice = map.PawnAt<Pawn>(11, 5);
            AutoTractorMapComponent component = map.GetComponent<AutoTractorMapComponent>();
            // A 100-tick cooldown: Alice stays idle for 99 ticks and gets the job on the
            // hundredth.
            component.CooldownVehicle(tractor, 100);
            StandInHost.Tick(99);
            Assert.Null(alice.jobs.curJob);
            StandInHost.Tick();
            Assert.Equal(ATA_JobDefOf.ATA_BoardTractorAndFarm, alice.jobs.curJob?.def);

            Map reserved = Host.LoadMap(Field);
            VehiclePawn busy = reserved.PawnAt<VehiclePawn>(12, 5);
            AutoTractorMapComponent busyComponent = reserved.GetComponent<AutoTractorMapComponent>();
            busyComponent.StartSession(busy, reserved.PawnAt<Pawn>(11, 6));
            // A second StartSession on an already reserved tractor, with a different driver, adds
            // no session.
            busyComponent.StartSession(busy, reserved.PawnAt<Pawn>(11, 5));
            Assert.Single(Sessions(busyComponent));
            // Undrafted and stopped, the tractor looks idle, but the work giver must still refuse
            // it because it is reserved.
            busy.ignition.Drafted = false;
            busy.vehiclePather.StopDead();
            WorkGiver_Scanner farming = (WorkGiver_Scanner)DefDatabase<WorkGiverDef>.GetNamed("ATA_TractorFarming").Worker;
            Assert.False(farming.HasJobOnThing(reserved.PawnAt<Pawn>(11, 5), busy));
        }

        [Fact]
        public void ManualControlEndsARunningSession()
        {
            Map map = Host.LoadMap(Field);
            VehiclePawn tractor = map.PawnAt<VehiclePawn>(12, 5);
            Start(map, tractor, map.PawnAt<Pawn>(11, 5));
            StandInHost.Tick(40);
            // After 40 ticks of work, turning on manual control must, within one tick, release the
            // reservation and clear the farm comp's harvest, sow and terrain flags.
            tractor.GetComp<CompAutoSowTractor>().ManualControl = true;
            StandInHost.Tick();
            Assert.False(map.GetComponent<AutoTractorMapComponent>().IsVehicleReserved(tractor));
            CompFarmVehicle farm = tractor.GetComp<CompFarmVehicle>();
            Assert.False(farm.isHarvestingPlant || farm.isSowingPlant || farm.isReplacingTerrain);
        }

        [Fact]
        public void ColdSnapStopsSowingAndDesignatedPlantsAreHarvestedEarly()
        {
            // The potato at (2,1) is ripe, and those at (3,1) and (4,1) are at 0.8, with (3,1)
            // designated for harvest. The cold snap is expected to block sowing.
            Map map = Host.LoadMap("size 14 8", "terrain Soil", "plant PlantPotato 1.0 2 1 2 1", "plant PlantPotato 0.8 3 1 4 1",
                "designate HarvestPlant 3 1", "growzone PlantPotato 2 1 4 1", "workarea 2 1 4 1", "condition ColdSnap",
                "parking 12 5 12 5", "tractor Tractor1 12 5", "colonist Alice 11 5 plants=8");
            VehiclePawn tractor = map.PawnAt<VehiclePawn>(12, 5);
            Start(map, tractor, map.PawnAt<Pawn>(11, 5));
            StandInHost.Tick(1000);

            // The harvested cells stay empty, so nothing was sown during the cold snap.
            Assert.Null(new IntVec3(2, 0, 1).GetPlant(map));
            Assert.Null(new IntVec3(3, 0, 1).GetPlant(map));
            Assert.Empty(map.designationManager.AllDesignations);
            Assert.Equal(0.8f, new IntVec3(4, 0, 1).GetPlant(map).Growth);
            // 22 from the ripe plant and 18 from the designated plant at 0.8 growth, in one stack.
            // The undesignated plant at (4,1) is left growing.
            Assert.Equal(22 + 18, tractor.inventory.innerContainer.Cast<Thing>().Single().stackCount);
        }

        [Fact]
        public void DriverEatsTheMostNutritiousThenMostPreferredFoodAndNoRawPlants()
        {
            Map map = Host.LoadMap("size 6 4", "terrain Soil", "tractor Tractor1 4 1", "colonist Alice 3 1 food=0.1");
            VehiclePawn tractor = map.PawnAt<VehiclePawn>(4, 1);
            Pawn alice = map.PawnAt<Pawn>(3, 1);
            tractor.Board(alice);
            ThingOwner cargo = tractor.inventory.innerContainer;
            // Builds a new def for each call, named by the current cargo count, with the given
            // preferability and nutrition. plant: true gives it plant properties.
            Thing Add(FoodPreferability preferability, float nutrition, bool plant = false)
            {
                ThingDef def = new ThingDef { defName = "Food" + cargo.Count, ingestible = new IngestibleProperties { preferability = preferability } };
                def.statBases.Add(new StatModifier { stat = StatDefOf.Nutrition, value = nutrition });
                def.plant = plant ? new PlantProperties() : null;
                Thing food = ThingMaker.MakeThing(def);
                cargo.TryAdd(food);
                return food;
            }

            Add(FoodPreferability.RawTasty, 5f, plant: true);
            // A raw plant is never picked, even with nutrition 5 as the only food aboard.
            Assert.Null(new JobGiver_GetFood().TryIssueJobPackage(alice));
            Add(FoodPreferability.MealLavish, 0.5f);
            Add(FoodPreferability.MealAwful, 0.9f);
            Thing best = Add(FoodPreferability.MealFine, 0.9f);
            Add(FoodPreferability.MealSimple, 0.9f);
            // Nutrition ranks first, so the 0.5 lavish meal loses. Among the three at 0.9,
            // MealFine beats MealSimple and MealAwful. One item is taken.
            Job job = new JobGiver_GetFood().TryIssueJobPackage(alice);
            Assert.Same(best, job.targetA.Thing);
            Assert.Equal(1, job.count);
        }
    }
}
