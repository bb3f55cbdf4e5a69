/*
 * Two scanners that hand colonists tractor work, both listing every spawned tractor on the
 * colonist's map. The farming scanner offers a board-and-farm job only for a parked, driverless,
 * unreserved tractor that is not under manual control or on cooldown and has both a work cell and
 * a parking cell to go to. The unloading scanner offers a job for a parked tractor carrying cargo
 * that has a storage cell, caching storage searches per tractor for 90 ticks.
 */
using System.Collections.Generic;
using RimWorld;
using Vehicles;
using Verse;
using Verse.AI;

namespace AutoTractorAI
{
    public sealed class WorkGiver_TractorFarming : WorkGiver_Scanner
    {
        public override IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn)
        {
            // Null-checked through the chain, so a colonist with no map yields no candidates.
            if (pawn?.Map?.mapPawns?.AllPawnsSpawned == null)
            {
                yield break;
            }

            IReadOnlyList<Pawn> pawns = pawn.Map.mapPawns.AllPawnsSpawned;
            for (int i = 0; i < pawns.Count; i++)
            {
                if (pawns[i].IsTractor())
                {
                    yield return pawns[i];
                }
            }
        }

        public override bool ShouldSkip(Pawn pawn, bool forced = false)
        {
            if (!AutoTractorAIMod.Settings.enableAutoAssignment
                || !pawn.CanPawnOperateTractor())
            {
                return true;
            }

            // The map-wide pending-work check lets the game skip scanning tractors when no field
            // needs work.
            return !pawn.Map.HasAnyPendingWork();
        }

        public override bool HasJobOnThing(Pawn pawn, Thing thing, bool forced = false)
        {
            VehiclePawn tractor = thing as VehiclePawn;
            if (tractor == null
                || !tractor.IsTractor()
                || !pawn.CanPawnOperateTractor())
            {
                return false;
            }

            CompAutoSowTractor autoSow = tractor.GetComp<CompAutoSowTractor>();
            // A tractor under manual control is left to the player.
            if (autoSow != null && autoSow.ManualControl)
            {
                return false;
            }

            if (!tractor.IsParked()
                || tractor.TractorHasDriver())
            {
                return false;
            }

            if (!pawn.CanReserve(tractor, 1, -1, null, forced))
            {
                return false;
            }

            AutoTractorMapComponent mapComponent = pawn.Map.GetComponent<AutoTractorMapComponent>();
            // Besides the game's reservation, the map component keeps its own vehicle reservations
            // and cooldowns, and these also block assignment.
            if (mapComponent.IsVehicleReserved(tractor) || mapComponent.IsVehicleOnCooldown(tractor))
            {
                return false;
            }

            FarmVehicle.CompFarmVehicle farmComp = tractor.GetComp<FarmVehicle.CompFarmVehicle>();
            // Both must hold: a work cell to farm and a parking cell to return to. The found cells
            // are discarded here.
            return tractor.TryFindNextAssignableWorkCell(farmComp, out _)
                && tractor.TryFindParkingCell(out _);
        }

        public override Job JobOnThing(Pawn pawn, Thing thing, bool forced = false)
        {
            return JobMaker.MakeJob(ATA_JobDefOf.ATA_BoardTractorAndFarm, thing);
        }
    }

    public sealed class WorkGiver_UnloadTractor : WorkGiver_Scanner
    {
        /// <summary>
        /// Store-cell results, found or not, are reused for this many game ticks.
        /// </summary>
        private const int StoreCellCacheTicks = 90;

        private static readonly Dictionary<VehiclePawn, CachedStoreCell> storeCellCache =
            new Dictionary<VehiclePawn, CachedStoreCell>();

        public override IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn)
        {
            IReadOnlyList<Pawn> pawns = pawn?.Map?.mapPawns?.AllPawnsSpawned;
            if (pawns == null)
            {
                yield break;
            }

            for (int i = 0; i < pawns.Count; i++)
            {
                if (pawns[i].IsTractor())
                {
                    yield return pawns[i];
                }
            }
        }

        public override bool HasJobOnThing(Pawn pawn, Thing thing, bool forced = false)
        {
            VehiclePawn tractor = thing as VehiclePawn;
            if (tractor == null || !tractor.IsTractor() || !tractor.IsParked())
            {
                return false;
            }

            if (!pawn.CanReserveAndReach(tractor, PathEndMode.Touch, Danger.Deadly))
            {
                return false;
            }

            Thing cargo = TractorInventoryUtility.FirstUnloadableThing(tractor);
            // The storage search runs only when the tractor holds something unloadable.
            return cargo != null && TryFindStoreCellCached(tractor, pawn, cargo, out _);
        }

        public override Job JobOnThing(Pawn pawn, Thing thing, bool forced = false)
        {
            VehiclePawn tractor = (VehiclePawn)thing;
            Thing cargo = TractorInventoryUtility.FirstUnloadableThing(tractor);
            if (cargo == null)
            {
                return null;
            }

            // Repeats the lookups HasJobOnThing just did; within the cache window, the store cell
            // comes from the cache.
            if (!TryFindStoreCellCached(tractor, pawn, cargo, out IntVec3 storeCell))
            {
                JobFailReason.Is("ATA_NoStorage".Translate());
                return null;
            }

            return JobMaker.MakeJob(
                ATA_JobDefOf.ATA_UnloadTractor,
                tractor,
                storeCell);
        }

        private static bool TryFindStoreCellCached(
            VehiclePawn vehicle,
            Pawn pawn,
            Thing cargo,
            out IntVec3 storeCell)
        {
            storeCell = IntVec3.Invalid;
            int now = Find.TickManager.TicksGame;
            // A cached entry is reused only for the same tractor and pawn, the very same cargo
            // object and an age under 90 ticks. An entry stored at tick 1000 serves ticks 1000 to
            // 1089 and is replaced at 1090. Failed searches are cached too, so a tractor with no
            // storage is not searched again inside that window.
            if (storeCellCache.TryGetValue(vehicle, out CachedStoreCell cached)
                && ReferenceEquals(cached.cargo, cargo)
                && ReferenceEquals(cached.pawn, pawn)
                && now - cached.tick < StoreCellCacheTicks)
            {
                storeCell = cached.cell;
                return cached.found && storeCell.IsValid;
            }

            // Passing Unstored as the current priority means any storage with a priority above
            // unstored qualifies.
            bool found = StoreUtility.TryFindBestBetterStoreCellFor(
                cargo,
                pawn,
                pawn.Map,
                StoragePriority.Unstored,
                pawn.Faction,
                out storeCell);
            storeCellCache[vehicle] = new CachedStoreCell
            {
                tick = now,
                cargo = cargo,
                pawn = pawn,
                found = found,
                cell = storeCell
            };

            return found;
        }

        private sealed class CachedStoreCell
        {
            public int tick;
            public Thing cargo;
            public Pawn pawn;
            public bool found;
            public IntVec3 cell;
        }
    }
}
