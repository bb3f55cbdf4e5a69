/*
 * Postfix on the game's food job giver that acts only when that giver produced no job, for a
 * hungry pawn held, on a map, by a vehicle recognised as a tractor. It first asks FoodUtility for
 * the best food the pawn can reach through its inventory, then scans the tractor's container
 * itself. The chosen item becomes an ingest job sized to the pawn's hunger.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Vehicles;
using Verse;
using Verse.AI;

namespace AutoTractorAI
{
    /// <summary>
    /// When the normal food job giver finds nothing, lets a hungry pawn riding a
    /// tractor eat from the tractor's inventory.
    /// </summary>
    [HarmonyPatch(typeof(JobGiver_GetFood), "TryGiveJob")]
    public static class TractorEatPatch
    {
        public static void Postfix(Pawn pawn, ref Job __result)
        {
            // An existing job is never replaced. CurCategory below Hungry means Fed, so Hungry,
            // UrgentlyHungry and Starving pawns pass.
            if (__result != null ||
                pawn?.needs?.food == null ||
                pawn.needs.food.CurCategory < HungerCategory.Hungry ||
                pawn.MapHeld == null ||
                pawn.ParentHolder is not VehiclePawn tractor ||
                !TractorZoneUtility.IsTractor(tractor))
            {
                return;
            }

            Thing food = FindBestFoodInTractor(pawn, tractor);
            if (food == null)
            {
                return;
            }

            __result = MakeEatJob(pawn, food);
        }

        /// <summary>
        /// Prefer the best food from the pawn's own inventory, then fall back to
        /// scanning the tractor's items directly.
        /// </summary>
        private static Thing FindBestFoodInTractor(Pawn pawn, VehiclePawn tractor)
        {
            // The pawn is both eater and getter, and any preferability from RawBad up to
            // MealLavish is accepted.
            Thing viaConsolidatedInventory = FoodUtility.BestFoodInInventory(
                pawn, pawn,
                FoodPreferability.RawBad,
                FoodPreferability.MealLavish);

            if (IsValidFood(pawn, viaConsolidatedInventory))
            {
                return viaConsolidatedInventory;
            }

            if (tractor.inventory?.innerContainer == null)
            {
                return null;
            }

            // Every score is nutrition plus a small non-negative bonus, so the first valid
            // candidate always beats the starting -1.
            Thing best = null;
            float bestScore = -1f;
            foreach (Thing candidate in tractor.inventory.innerContainer)
            {
                if (!IsValidFood(pawn, candidate))
                {
                    continue;
                }

                // Raw plant items at or below RawTasty are never picked from the tractor scan.
                if (IsRawPlant(candidate))
                {
                    continue;
                }

                // Nutrition dominates, and each preferability step adds only 0.001. Two items of
                // 0.9 nutrition are ranked by preferability, but 0.9 beats 0.85 whatever the
                // preferability. On an exact tie the strict comparison keeps the earlier item.
                float score = candidate.GetStatValue(StatDefOf.Nutrition) + (int)candidate.def.ingestible.preferability * 0.001f;
                if (score > bestScore)
                {
                    best = candidate;
                    bestScore = score;
                }
            }

            return best;
        }

        private static bool IsValidFood(Pawn pawn, Thing food)
        {
            return food != null &&
                   !food.Destroyed &&
                   food.def?.ingestible != null &&
                   pawn.RaceProps.CanEverEat(food);
        }

        private static bool IsRawPlant(Thing food)
        {
            return food.def?.plant != null && food.def.ingestible.preferability <= FoodPreferability.RawTasty;
        }

        private static Job MakeEatJob(Pawn pawn, Thing food)
        {
            Job job = JobMaker.MakeJob(JobDefOf.Ingest, food);
            // WillIngestStackCountOf gives the unit count for the pawn's hunger. The clamp keeps
            // it between 1 and the stack size, so 0 becomes 1, and 5 on a stack of 3 becomes 3.
            job.count = FoodUtility.WillIngestStackCountOf(pawn, food.def, food.GetStatValue(StatDefOf.Nutrition));
            job.count = Mathf.Clamp(job.count, 1, food.stackCount);
            return job;
        }
    }
}
