/*
 * Checks the mod's job side on small loaded maps: which colonist is sent to board and farm,
 * unloading parked cargo into a stockpile, a driver eating from the tractor's cargo, and how the
 * DriverTick finalizer handles null references. Each test builds a map from map-file lines,
 * advances the host with StandInHost.Tick, then inspects jobs, cargo and cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Vehicles;
using Verse;
using Verse.AI;
using Xunit;

namespace AutoTractorAI.Tests
{
    public class JobTests
    {
        private static Thing Make(string defName, int count)
        {
            // The stack size is set directly after creation.
            Thing thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName));
            thing.stackCount = count;
            return thing;
        }

        [Fact]
        public void SkilledColonistIsAssignedWalksBoardsAndStartsTheSession()
        {
            // Bob (plants=2) stands nearer the tractor than Alice (plants=8), but only Alice
            // should get the job. Bob's skill is also below the default minimum of 4 that
            // ModLoadTests reads back.
            Map map = Host.LoadMap("size 12 8", "terrain Soil", "plant PlantPotato 1.0 2 1 3 1", "workarea 2 1 5 1",
                "parking 10 6 10 6", "tractor Tractor1 10 6", "colonist Bob 5 6 plants=2", "colonist Alice 2 6 plants=8");
            VehiclePawn tractor = map.PawnAt<VehiclePawn>(10, 6);
            Pawn alice = map.PawnAt<Pawn>(2, 6), bob = map.PawnAt<Pawn>(5, 6);
            StandInHost.Tick();
            Assert.Equal(ATA_JobDefOf.ATA_BoardTractorAndFarm, alice.jobs.curJob?.def);
            Assert.Null(bob.jobs.curJob);
            // Capped at 100 ticks, so a walk that never ends fails the assertion instead of
            // hanging.
            for (int i = 0; i < 100 && !tractor.AllPawnsAboard.Any(); i++)
            {
                StandInHost.Tick();
            }

            Assert.Equal(new[] { alice }, tractor.AllPawnsAboard);
            // A reservation after boarding shows that the work session actually started.
            Assert.True(map.GetComponent<AutoTractorMapComponent>().IsVehicleReserved(tractor));
        }

        [Fact]
        public void ParkedCargoIsUnloadedStackByStackIntoTheStockpile()
        {
            // The only colonist has plants=0, so the unload job must not depend on growing skill.
            // The stockpile covers the four cells (0,0)-(1,1).
            Map map = Host.LoadMap("size 12 8", "terrain Soil", "stockpile 0 0 1 1", "tractor Tractor1 10 6", "colonist Bob 8 6 plants=0");
            VehiclePawn tractor = map.PawnAt<VehiclePawn>(10, 6);
            tractor.inventory.innerContainer.TryAdd(Make("RawPotatoes", 30));
            tractor.inventory.innerContainer.TryAdd(Make("RawBerries", 12));
            StandInHost.Tick(150);

            Assert.Empty(tractor.inventory.innerContainer.Cast<Thing>());
            List<Thing> stored = Host.Cells(0, 0, 1, 1).SelectMany(c => c.GetThingList(map)).ToList();
            // Sorting by stack size makes the check independent of which cell each stack landed
            // in. Both stacks arrive whole, as 30 and 12.
            Assert.Equal(new[] { ("RawPotatoes", 30), ("RawBerries", 12) }, stored.Select(t => (t.def.defName, t.stackCount)).OrderByDescending(p => p.stackCount));

            // This second map has no stockpile at all.
            Map noStorage = Host.LoadMap("size 6 4", "terrain Soil", "tractor Tractor1 4 1", "colonist Bob 1 1");
            VehiclePawn loaded = noStorage.PawnAt<VehiclePawn>(4, 1);
            loaded.inventory.innerContainer.TryAdd(Make("RawPotatoes", 5));
            WorkGiver_Scanner unload = (WorkGiver_Scanner)DefDatabase<WorkGiverDef>.GetNamed("ATA_UnloadTractor").Worker;
            // With nowhere to store the cargo, the work giver returns no job and sets the fail
            // reason to the ATA_NoStorage string.
            Assert.Null(unload.JobOnThing(noStorage.PawnAt<Pawn>(1, 1), loaded));
            Assert.Equal("ATA_NoStorage".Translate(), JobFailReason.LastReason);
        }

        [Fact]
        public void HungryDriverEatsFromTheTractor()
        {
            Map map = Host.LoadMap("size 6 4", "terrain Soil", "tractor Tractor1 4 1", "colonist Alice 3 1 food=0.1");
            VehiclePawn tractor = map.PawnAt<VehiclePawn>(4, 1);
            Pawn alice = map.PawnAt<Pawn>(3, 1);
            tractor.Board(alice);
            tractor.inventory.innerContainer.TryAdd(Make("MealSimple", 2));
            // After three ticks the boarded driver, starting at food 0.1, must have eaten one of
            // the two meals in the cargo.
            StandInHost.Tick(3);

            Assert.True(alice.needs.food.CurLevel > 0.9f);
            Assert.Equal(1, tractor.inventory.innerContainer.Cast<Thing>().Single().stackCount);
        }

        [Fact]
        public void CleanFilthNullReferencesAreSwallowedAndOtherErrorsPassThrough()
        {
            Assert.NotNull(Host.Mod);
            // Calling the toil's init action directly, with no job around it, must not throw.
            CommonSense.Utility.CleanFilthToil(TargetIndex.A).initAction();

            Map map = Host.LoadMap("size 4 4", "terrain Soil", "colonist Alice 1 1");
            Pawn alice = map.PawnAt<Pawn>(1, 1);
            JobDef throwing = new JobDef { defName = "Throw", driverClass = typeof(ThrowingDriver) };
            // Ends any current job first so that StartJob begins a fresh ThrowingDriver each run.
            // One DriverTick then runs the toil's init action, which throws Error.
            Action runJob = () =>
            {
                alice.jobs.EndCurrentJob(JobCondition.Incompletable);
                Assert.True(alice.jobs.StartJob(JobMaker.MakeJob(throwing, alice)));
                alice.jobs.curDriver.DriverTick();
            };
            // This message names CommonSense.Utility.CleanFilthToil, so the exception is expected
            // to be swallowed and runJob returns normally.
            ThrowingDriver.Error = new NullReferenceException("in CommonSense.Utility.CleanFilthToil");
            runJob();

            ThrowingDriver.Error = new NullReferenceException("elsewhere");
            // A NullReferenceException with any other message must come back out as the same
            // instance.
            Assert.Same(ThrowingDriver.Error, Assert.Throws<NullReferenceException>(runJob));
        }

        private sealed class ThrowingDriver : JobDriver
        {
            /// <summary>
            /// Static so the toil's lambda throws whatever the test set last. The tests run one at
            /// a time.
            /// </summary>
            public static Exception Error;

            protected override IEnumerable<Toil> MakeNewToils()
            {
                Toil toil = ToilMaker.MakeToil();
                toil.initAction = () => throw Error;
                yield return toil;
            }
        }
    }
}
