// Stand-in for the game's work givers, food job giver and ingest driver, food, storage and stat
// helpers, and the message feed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Verse;
using Verse.AI;

namespace RimWorld
{
    public enum StoragePriority { Unstored, Low, Normal, Preferred, Important, Critical }

    public abstract class WorkGiver
    {
        public WorkGiverDef def;

        public virtual bool ShouldSkip(Pawn pawn, bool forced = false) => false;
    }

    public abstract class WorkGiver_Scanner : WorkGiver
    {
        public virtual IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn) => Enumerable.Empty<Thing>();

        public virtual bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) => JobOnThing(pawn, t, forced) != null;

        public virtual Job JobOnThing(Pawn pawn, Thing t, bool forced = false) => null;
    }

    public static class JobFailReason
    {
        public static string LastReason;

        public static void Is(string reason, string jobString = null) => LastReason = reason;
    }

    public abstract class ThinkNode_JobGiver
    {
        public Job TryIssueJobPackage(Pawn pawn) => TryGiveJob(pawn);

        protected abstract Job TryGiveJob(Pawn pawn);
    }

    public class JobGiver_GetFood : ThinkNode_JobGiver
    {
        /// <summary>
        /// The best food in the pawn's inventory, else, for a pawn on its own feet, the nearest
        /// reachable food lying on the map; raw plants are not food.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Job TryGiveJob(Pawn pawn)
        {
            Thing food = FoodUtility.BestFoodInInventory(pawn, pawn, FoodPreferability.RawBad);
            if (food == null && !(pawn.ParentHolder is Thing) && pawn.Map != null)
            {
                food = pawn.Map.listerThings.AllThings
                    .Where(t => !(t is Plant) && !(t is Pawn) && t.def.ingestible != null
                        && t.def.ingestible.preferability >= FoodPreferability.RawBad && pawn.RaceProps.CanEverEat(t)
                        && pawn.CanReserveAndReach(t, PathEndMode.Touch, Danger.Deadly))
                    .OrderBy(t => (t.Position - pawn.Position).LengthHorizontalSquared)
                    .FirstOrDefault();
            }
            if (food == null)
            {
                return null;
            }
            Job job = JobMaker.MakeJob(JobDefOf.Ingest, food);
            job.count = Math.Clamp(FoodUtility.WillIngestStackCountOf(pawn, food.def, food.GetStatValue(StatDefOf.Nutrition)), 1, food.stackCount);
            return job;
        }
    }

    /// <summary>Eats the job's count of the food where it lies, on the map or in a container.</summary>
    public class JobDriver_Ingest : JobDriver
    {
        private Thing Food => job.GetTarget(TargetIndex.A).Thing;

        public override bool TryMakePreToilReservations(bool errorOnFailed) => pawn.Reserve(Food, job, 1, -1, null, errorOnFailed);

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDestroyedOrNull(TargetIndex.A);
            if (Food.Spawned)
            {
                yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.Touch);
            }
            Toil eat = ToilMaker.MakeToil("Ingest");
            eat.initAction = () =>
            {
                Thing food = Food;
                int count = Math.Clamp(job.count, 1, food.stackCount);
                pawn.needs.food.CurLevel += food.GetStatValue(StatDefOf.Nutrition) * count;
                StandInHost.Report(pawn.LabelShort + " eats " + count + " " + food.LabelShort);
                food.SplitOff(count).Destroy();
            };
            yield return eat;
        }
    }

    public static class FoodUtility
    {
        /// <summary>The first item in the holder's inventory that the eater can eat within the preferability range.</summary>
        public static Thing BestFoodInInventory(Pawn holder, Pawn eater = null, FoodPreferability minFoodPref = FoodPreferability.NeverForNutrition,
            FoodPreferability maxFoodPref = FoodPreferability.MealLavish, float minStackNutrition = 0f, bool allowDrug = false)
        {
            eater ??= holder;
            foreach (Thing t in holder.inventory.innerContainer)
            {
                if (t.def.ingestible != null && t.def.ingestible.preferability >= minFoodPref && t.def.ingestible.preferability <= maxFoodPref
                    && eater.RaceProps.CanEverEat(t) && t.GetStatValue(StatDefOf.Nutrition) * t.stackCount >= minStackNutrition)
                {
                    return t;
                }
            }
            return null;
        }

        /// <summary>How many units fill the eater's food need, rounded; may be 0.</summary>
        public static int WillIngestStackCountOf(Pawn ingester, ThingDef def, float singleFoodNutrition)
        {
            Need_Food food = ingester.needs?.food;
            if (food == null || singleFoodNutrition <= 0f)
            {
                return 0;
            }
            return (int)Math.Round((food.MaxLevel - food.CurLevel) / singleFoodNutrition);
        }
    }

    public static class StoreUtility
    {
        /// <summary>The nearest empty stockpile cell the carrier can reserve and reach.</summary>
        public static bool TryFindBestBetterStoreCellFor(Thing t, Pawn carrier, Map map, StoragePriority currentPriority, Faction faction,
            out IntVec3 foundCell, bool needAccurateResult = true)
        {
            // The game also requires storage with a higher priority than currentPriority whose
            // settings accept the thing. This stub ignores currentPriority, the faction and any
            // stockpile filter.
            IntVec3 from = carrier?.Position ?? t.Position;
            foundCell = map.zoneManager.AllZones.OfType<Zone_Stockpile>().SelectMany(z => z.Cells)
                .Where(c => !c.GetThingList(map).Any(x => !(x is Pawn)) && map.Passable(c)
                    && (carrier == null || carrier.CanReserveAndReach(c, PathEndMode.Touch, Danger.Deadly)))
                .OrderBy(c => (c - from).LengthHorizontalSquared)
                .DefaultIfEmpty(IntVec3.Invalid)
                .First();
            return foundCell.IsValid;
        }
    }

    public static class StatExtension
    {
        /// <summary>
        /// The game computes a stat through its worker, applying stat parts and modifiers. This
        /// stub returns only the def's base value, or the stat's default, and ignores the other
        /// arguments.
        /// </summary>
        public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true, int cacheStaleAfterTicks = -1)
        {
            StatModifier modifier = thing.def.statBases.Find(m => m.stat == stat);
            return modifier?.value ?? stat.defaultBaseValue;
        }
    }

    public static class Messages
    {
        public static readonly List<string> Lines = new List<string>();

        /// <summary>
        /// The game shows the text as an on-screen message; this stub records it in Lines and
        /// prints it to the console.
        /// </summary>
        public static void Message(string text, Thing lookTarget, MessageTypeDef def, bool historical = true)
        {
            Lines.Add(text);
            Console.WriteLine("Message: " + text);
        }
    }
}
