// Stand-in for the game's job system: jobs, drivers and toils, the job tracker that thinks and
// ticks them, the path follower, and reservations.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;

namespace Verse
{
    public enum Danger { None, Some, Deadly }

    public class ReservationLayerDef : Def { }
}

namespace Verse.AI
{
    public enum PathEndMode { None, OnCell, Touch }

    public enum TargetIndex { None, A, B, C }

    public enum JobCondition { None, Ongoing, Succeeded, Incompletable, Errored }

    public enum ToilCompleteMode { Undefined, Instant, PatherArrival }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
        public LocalTargetInfo targetB;
        public LocalTargetInfo targetC;
        public int count = -1;

        public LocalTargetInfo GetTarget(TargetIndex ind)
        {
            return ind == TargetIndex.A ? targetA : ind == TargetIndex.B ? targetB : ind == TargetIndex.C ? targetC : default;
        }

        public override string ToString() => def.defName;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };

        public static Job MakeJob(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB) =>
            new Job { def = def, targetA = targetA, targetB = targetB };
    }

    public class Toil
    {
        public Pawn actor;
        public Action initAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public string debugName;
    }

    public static class ToilMaker
    {
        public static Toil MakeToil(string debugName = "MakeToil") => new Toil { debugName = debugName };
    }

    public static class Toils_Goto
    {
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode) => Goto(ind, peMode, "GotoThing");

        public static Toil GotoCell(TargetIndex ind, PathEndMode peMode) => Goto(ind, peMode, "GotoCell");

        /// <summary>Starts the walk; a target the pawn cannot reach ends the job as incompletable.</summary>
        private static Toil Goto(TargetIndex ind, PathEndMode peMode, string name)
        {
            Toil toil = ToilMaker.MakeToil(name);
            toil.initAction = () =>
            {
                Pawn actor = toil.actor;
                actor.pather.StartPath(actor.jobs.curJob.GetTarget(ind), peMode);
                if (actor.pather.NoPath)
                {
                    actor.jobs.EndCurrentJob(JobCondition.Incompletable);
                }
            };
            toil.defaultCompleteMode = ToilCompleteMode.PatherArrival;
            return toil;
        }
    }

    public abstract class JobDriver
    {
        public Pawn pawn;
        public Job job;
        internal readonly List<Func<bool>> failConditions = new List<Func<bool>>();
        internal bool ended;
        private List<Toil> toils;
        private int curToilIndex;
        private bool curToilStarted;

        /// <summary>
        /// Always true here, unlike the game, where every driver must supply this method; StartJob
        /// relies on the result to decide whether the job begins.
        /// </summary>
        public virtual bool TryMakePreToilReservations(bool errorOnFailed) => true;

        protected abstract IEnumerable<Toil> MakeNewToils();

        public void EndJobWith(JobCondition condition) => pawn.jobs.EndCurrentJob(condition);

        /// <summary>
        /// One tick of the job: after the last toil it succeeds, a fail condition ends it, else the current toil runs; walking
        /// toils wait for the pather, instant ones go straight on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DriverTick()
        {
            toils ??= MakeNewToils().ToList();
            while (!ended)
            {
                if (curToilIndex >= toils.Count)
                {
                    EndJobWith(JobCondition.Succeeded);
                    return;
                }
                if (failConditions.Any(fail => fail()))
                {
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }
                Toil toil = toils[curToilIndex];
                if (!curToilStarted)
                {
                    curToilStarted = true;
                    toil.actor = pawn;
                    toil.initAction?.Invoke();
                    if (ended)
                    {
                        return;
                    }
                }
                if (toil.defaultCompleteMode == ToilCompleteMode.PatherArrival && pawn.pather.Moving)
                {
                    return;
                }
                curToilIndex++;
                curToilStarted = false;
            }
        }
    }

    public static class JobDriverFailExtensions
    {
        public static T FailOn<T>(this T driver, Func<bool> condition) where T : JobDriver
        {
            driver.failConditions.Add(condition);
            return driver;
        }

        public static T FailOnDestroyedOrNull<T>(this T driver, TargetIndex ind) where T : JobDriver
        {
            return driver.FailOn(() => driver.job.GetTarget(ind).Thing == null || driver.job.GetTarget(ind).Thing.Destroyed);
        }
    }

    public class Pawn_JobTracker
    {
        public Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;

        public Pawn_JobTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        /// <summary>Starts the job only when its driver's reservations hold.</summary>
        public bool StartJob(Job job)
        {
            // Unlike the game's StartJob, which returns nothing and ends any current job first,
            // this one returns whether the reservations held and sets curJob and curDriver without
            // ending a driver already there.
            JobDriver driver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
            driver.pawn = pawn;
            driver.job = job;
            if (!driver.TryMakePreToilReservations(false))
            {
                pawn.Map.reservationManager.ReleaseAllClaimedBy(pawn);
                return false;
            }
            curJob = job;
            curDriver = driver;
            StandInHost.Report(pawn.LabelShort + " starts job " + job.def.defName + " on " + job.targetA.Thing?.LabelShort);
            return true;
        }

        public void EndCurrentJob(JobCondition condition)
        {
            if (curDriver == null)
            {
                return;
            }
            // The game's EndCurrentJob by default looks for a new job at once; here the pawn stays
            // without a job until the next JobTrackerTick thinks.
            curDriver.ended = true;
            StandInHost.Report(pawn.LabelShort + " ends job " + curJob.def.defName + ": " + condition);
            curJob = null;
            curDriver = null;
            pawn.pather.StopDead();
            pawn.MapHeld?.reservationManager.ReleaseAllClaimedBy(pawn);
        }

        /// <summary>A pawn with no job thinks: food when hungry, else growing work when not aboard a vehicle.</summary>
        public void JobTrackerTick()
        {
            if (curDriver != null)
            {
                curDriver.DriverTick();
                return;
            }
            // The game chooses jobs through the pawn's think tree; here only hunger and then the
            // Growing work givers, highest priorityInType first, are ever tried.
            if (pawn.needs?.food != null && pawn.needs.food.CurCategory >= HungerCategory.Hungry)
            {
                Job food = new JobGiver_GetFood().TryIssueJobPackage(pawn);
                if (food != null && StartJob(food))
                {
                    return;
                }
            }
            if (!pawn.IsColonist || pawn.ParentHolder is Vehicles.VehiclePawn)
            {
                return;
            }
            foreach (WorkGiverDef giverDef in DefDatabase<WorkGiverDef>.AllDefs
                .Where(d => d.workType?.defName == "Growing").OrderByDescending(d => d.priorityInType))
            {
                if (!(giverDef.Worker is WorkGiver_Scanner scanner) || scanner.ShouldSkip(pawn))
                {
                    continue;
                }
                foreach (Thing thing in scanner.PotentialWorkThingsGlobal(pawn).ToList())
                {
                    if (scanner.HasJobOnThing(pawn, thing))
                    {
                        Job job = scanner.JobOnThing(pawn, thing);
                        if (job != null && StartJob(job))
                        {
                            return;
                        }
                    }
                }
            }
        }
    }

    public class Pawn_PathFollower
    {
        /// <summary>
        /// Every step takes this fixed number of ticks, unlike the game, where a step's time
        /// depends on the pawn's move speed and the cell's path cost.
        /// </summary>
        public const int TicksPerMove = 3;
        public Pawn pawn;
        private List<IntVec3> path;
        private int nextMoveTick;

        public Pawn_PathFollower(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public bool Moving => path != null && path.Count > 0;

        /// <summary>True when the last StartPath found no way to its target.</summary>
        public bool NoPath { get; private set; }

        public void StartPath(LocalTargetInfo dest, PathEndMode peMode)
        {
            path = pawn.Map?.FindPath(pawn.Position, dest.Cell, peMode);
            NoPath = path == null;
            nextMoveTick = Find.TickManager.TicksGame + TicksPerMove;
        }

        public void StopDead() => path = null;

        /// <summary>One cell every few ticks along the path found at the start.</summary>
        public void PatherTick()
        {
            if (Moving && Find.TickManager.TicksGame >= nextMoveTick)
            {
                pawn.Position = path[0];
                path.RemoveAt(0);
                nextMoveTick = Find.TickManager.TicksGame + TicksPerMove;
            }
        }
    }

    public sealed class ReservationManager
    {
        private readonly List<(Pawn claimant, LocalTargetInfo target)> reservations = new List<(Pawn, LocalTargetInfo)>();

        public bool CanReserve(Pawn claimant, LocalTargetInfo target) =>
            !reservations.Any(r => r.claimant != claimant && r.target.SameAs(target));

        public bool Reserve(Pawn claimant, LocalTargetInfo target)
        {
            if (!CanReserve(claimant, target))
            {
                return false;
            }
            reservations.Add((claimant, target));
            return true;
        }

        public void ReleaseAllClaimedBy(Pawn claimant) => reservations.RemoveAll(r => r.claimant == claimant);
    }

    public static class ReservationUtility
    {
        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1,
            ReservationLayerDef layer = null, bool errorOnFailed = true)
        {
            // maxPawns, stackCount, layer and errorOnFailed are ignored: one claimant holds a
            // target at a time, and a refused reservation logs nothing, unlike the game.
            return p.Map.reservationManager.Reserve(p, target);
        }

        public static bool CanReserve(this Pawn p, LocalTargetInfo target, int maxPawns = 1, int stackCount = -1,
            ReservationLayerDef layer = null, bool ignoreOtherReservations = false)
        {
            return ignoreOtherReservations || p.Map.reservationManager.CanReserve(p, target);
        }

        public static bool CanReserveAndReach(this Pawn p, LocalTargetInfo target, PathEndMode peMode, Danger maxDanger,
            int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool ignoreOtherReservations = false)
        {
            // maxDanger is ignored here; the game's reach check takes it into account.
            return p.CanReserve(target, maxPawns, stackCount, layer, ignoreOtherReservations)
                && p.Map.FindPath(p.Position, target.Cell, peMode) != null;
        }
    }
}
