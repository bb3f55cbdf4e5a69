/*
 * Questions the job drivers, the work giver and the work session ask about tractors: is this a
 * farm tractor, does it have a driver, is it parked, may a colonist drive it, where is the nearest
 * cell that still needs work, and where can it park. Work cells come from the tractor work areas
 * and work-area zones that match the vehicle; parking cells from the tractor parking zones.
 */
using System.Collections.Generic;
using FarmVehicle;
using RimWorld;
using Vehicles;
using Verse;

namespace AutoTractorAI
{
    internal static class TractorZoneUtility
    {
        /// <summary>
        /// A tractor is a vehicle that carries the farm-vehicle component.
        /// </summary>
        public static bool IsTractor(this Pawn pawn)
        {
            return pawn is VehiclePawn vehicle && vehicle.GetComp<CompFarmVehicle>() != null;
        }

        /// <summary>
        /// Null-safe: a null vehicle has no driver.
        /// </summary>
        public static bool TractorHasDriver(this VehiclePawn vehicle)
        {
            List<VehicleHandler> handlers = vehicle?.handlers;
            if (handlers == null)
            {
                return false;
            }

            for (int i = 0; i < handlers.Count; i++)
            {
                if (handlers[i].role.HandlingTypes.HasFlag(HandlingType.Movement) && handlers[i].thingOwner.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsParked(this VehiclePawn vehicle)
        {
            return vehicle != null && vehicle.Spawned && !vehicle.vehiclePather.Moving && !vehicle.Drafted;
        }

        public static bool CanPawnOperateTractor(this Pawn pawn)
        {
            return pawn != null
                && pawn.IsColonist
                && !pawn.Downed
                && pawn.skills != null
                && pawn.skills.GetSkill(SkillDefOf.Plants).Level >= AutoTractorAIMod.Settings.minimumGrowingSkill;
        }

        /// <summary>
        /// True when some tractor on the map has a work cell that still needs work.
        /// </summary>
        public static bool HasAnyPendingWork(this Map map)
        {
            IReadOnlyList<Pawn> pawns = map?.mapPawns?.AllPawnsSpawned;
            if (pawns == null)
            {
                return false;
            }

            for (int i = 0; i < pawns.Count; i++)
            {
                if (pawns[i] is VehiclePawn vehicle && vehicle.IsTractor()
                    && vehicle.TryFindNextAssignableWorkCell(vehicle.GetComp<CompFarmVehicle>(), out _))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool TryFindNextAssignableWorkCell(this VehiclePawn vehicle, CompFarmVehicle farmComp, out IntVec3 cell)
        {
            return TryFindNextWorkCell(vehicle, farmComp, null, out cell);
        }

        /// <summary>
        /// The nearest work cell of this vehicle that needs work, skipping the given failed cells.
        /// </summary>
        public static bool TryFindNextWorkCell(VehiclePawn vehicle, CompFarmVehicle farmComp, List<IntVec3> failedWorkCells, out IntVec3 cell)
        {
            cell = IntVec3.Invalid;
            Map map = vehicle?.Map;
            if (map == null || farmComp == null)
            {
                return false;
            }

            int bestDistance = int.MaxValue;
            List<IntVec3> candidates = WorkCellCandidates(map);
            for (int i = 0; i < candidates.Count; i++)
            {
                IntVec3 candidate = candidates[i];
                if (failedWorkCells != null && failedWorkCells.Contains(candidate))
                {
                    continue;
                }

                int distance = (candidate - vehicle.Position).LengthHorizontalSquared;
                if (distance < bestDistance
                    && TractorWorkAreaUtility.IsWorkCellFor(candidate, map, vehicle)
                    && TractorWorkUtility.CellNeedsWork(candidate, map, farmComp))
                {
                    cell = candidate;
                    bestDistance = distance;
                }
            }

            AutoTractorLog.Diagnostic("TryFindNextWorkCell: vehicle=" + AutoTractorLog.Label(vehicle) + ", found=" + cell.IsValid + ", cell=" + cell);
            return cell.IsValid;
        }

        /// <summary>
        /// The nearest cell of a tractor parking zone that no other pawn stands on; the vehicle's
        /// own cell counts as free.
        /// </summary>
        public static bool TryFindParkingCell(this VehiclePawn vehicle, out IntVec3 cell)
        {
            cell = IntVec3.Invalid;
            Map map = vehicle?.Map;
            if (map?.zoneManager == null)
            {
                return false;
            }

            int bestDistance = int.MaxValue;
            List<Zone> zones = map.zoneManager.AllZones;
            for (int i = 0; i < zones.Count; i++)
            {
                if (zones[i] is not Zone_TractorParking parking)
                {
                    continue;
                }

                for (int j = 0; j < parking.Cells.Count; j++)
                {
                    IntVec3 candidate = parking.Cells[j];
                    Pawn occupant = candidate.GetFirstPawn(map);
                    int distance = (candidate - vehicle.Position).LengthHorizontalSquared;
                    if ((occupant == null || occupant == vehicle) && distance < bestDistance)
                    {
                        cell = candidate;
                        bestDistance = distance;
                    }
                }
            }
            return cell.IsValid;
        }

        /// <summary>
        /// Parking zones are not tied to one tractor, so any parking cell counts for any vehicle.
        /// </summary>
        public static bool IsParkingCell(IntVec3 cell, Map map, VehiclePawn vehicle)
        {
            return map != null && cell.InBounds(map) && cell.GetZone(map) is Zone_TractorParking;
        }

        /// <summary>
        /// True when the driver's food, rest or joy is below the settings' threshold. A need the
        /// pawn does not have is ignored.
        /// </summary>
        public static bool HasNeedBelowParkingThreshold(Pawn pawn)
        {
            if (pawn?.needs == null)
            {
                return false;
            }

            float threshold = AutoTractorAIMod.Settings.needThreshold;
            return (pawn.needs.food != null && pawn.needs.food.CurLevelPercentage < threshold)
                || (pawn.needs.rest != null && pawn.needs.rest.CurLevelPercentage < threshold)
                || (pawn.needs.joy != null && pawn.needs.joy.CurLevelPercentage < threshold);
        }

        /// <summary>
        /// Every painted tractor work-area cell and every cell of a tractor work-area zone.
        /// </summary>
        private static List<IntVec3> WorkCellCandidates(Map map)
        {
            List<IntVec3> cells = new List<IntVec3>();
            foreach (Area_TractorWork area in TractorWorkAreaUtility.WorkAreas(map))
            {
                cells.AddRange(area.ActiveCells);
            }

            List<Zone> zones = map.zoneManager?.AllZones;
            if (zones != null)
            {
                for (int i = 0; i < zones.Count; i++)
                {
                    if (zones[i] is Zone_TractorWorkArea zone)
                    {
                        cells.AddRange(zone.Cells);
                    }
                }
            }
            return cells;
        }
    }
}
