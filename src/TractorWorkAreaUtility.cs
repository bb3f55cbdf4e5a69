/*
 * Helpers over the map's tractor work areas: enumerate them, test whether a cell is work for a
 * given vehicle, unpaint or redraw cells, and let the player pick or create an area from a float
 * menu. Each area carries an assigned tractor, where null means any tractor, and
 * TractorZoneAssignmentUtility decides whether it matches a vehicle. GetOrCreateArea reuses the
 * first area found for an assignee and otherwise adds a new one to the area manager.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Vehicles;

namespace AutoTractorAI
{
    internal static class TractorWorkAreaUtility
    {
        /// <summary>
        /// Lazy iterator; a null map or area manager yields nothing.
        /// </summary>
        public static IEnumerable<Area_TractorWork> WorkAreas(Map map)
        {
            List<Area> areas = map?.areaManager?.AllAreas;
            if (areas == null)
            {
                yield break;
            }

            for (int i = 0; i < areas.Count; i++)
            {
                if (areas[i] is Area_TractorWork area)
                {
                    yield return area;
                }
            }
        }

        /// <summary>
        /// True when the cell is a work cell for the vehicle: either painted in an
        /// Area_TractorWork assigned to the vehicle/any, or any cell of a
        /// Zone_TractorWorkArea assigned to it.
        /// </summary>
        public static bool IsWorkCellFor(IntVec3 cell, Map map, VehiclePawn vehicle)
        {
            if (map == null || !cell.InBounds(map))
            {
                return false;
            }

            List<Area> areas = map.areaManager?.AllAreas;
            if (areas != null)
            {
                for (int i = 0; i < areas.Count; i++)
                {
                    // A cell painted only in an area assigned to another tractor does not count,
                    // but one in the any-tractor area does.
                    if (areas[i] is Area_TractorWork area &&
                        area[cell] &&
                        TractorZoneAssignmentUtility.IsAssignedTo(area.AssignedTractor, vehicle))
                    {
                        return true;
                    }
                }
            }

            // If no painted area matches, the cell's zone is checked, and an assigned work zone
            // counts for all its cells.
            return cell.GetZone(map) is Zone_TractorWorkArea zone &&
                   TractorZoneAssignmentUtility.IsAssignedTo(zone.AssignedTractor, vehicle);
        }

        /// <summary>True when an Area_TractorWork is painted at the cell.</summary>
        public static bool AnyAreaAt(IntVec3 cell, Map map)
        {
            List<Area> areas = map?.areaManager?.AllAreas;
            if (areas == null)
            {
                return false;
            }

            for (int i = 0; i < areas.Count; i++)
            {
                // Assignment is ignored here: a cell painted in any tractor's area counts.
                if (areas[i] is Area_TractorWork area && area[cell])
                {
                    return true;
                }
            }

            return false;
        }

        public static void ClearCellFromAll(IntVec3 cell, Map map)
        {
            List<Area> areas = map?.areaManager?.AllAreas;
            if (areas == null)
            {
                return;
            }

            for (int i = 0; i < areas.Count; i++)
            {
                if (areas[i] is Area_TractorWork area && area[cell])
                {
                    // The cell is unpainted from every tractor area, whichever tractor it is
                    // assigned to.
                    area.SetCell(cell, false);
                }
            }
        }

        public static void MarkAllForDraw(Map map)
        {
            List<Area> areas = map?.areaManager?.AllAreas;
            if (areas == null)
            {
                return;
            }

            for (int i = 0; i < areas.Count; i++)
            {
                if (areas[i] is Area_TractorWork area)
                {
                    area.MarkForDraw();
                }
            }
        }

        public static void OpenAreaSelectionMenu(Map map, System.Action<Area_TractorWork> selectAction, bool includeClearAll)
        {
            List<FloatMenuOption> options = new List<FloatMenuOption>();

            // The first option is the shared any-tractor area, created on demand with a null
            // assignee.
            options.Add(new FloatMenuOption("ATA_AnyTractor".Translate(), () => selectAction(GetOrCreateArea(map, null))));
            IReadOnlyList<Pawn> pawns = map?.mapPawns?.AllPawnsSpawned;
            if (pawns != null)
            {
                for (int i = 0; i < pawns.Count; i++)
                {
                    if (pawns[i] is VehiclePawn vehiclePawn &&
                        TractorZoneUtility.IsTractor(vehiclePawn))
                    {
                        // Each option's lambda holds its own tractor, so picking it reuses or
                        // creates that vehicle's area.
                        VehiclePawn captured = vehiclePawn;
                        options.Add(new FloatMenuOption(captured.LabelShort,
                            () => selectAction(GetOrCreateArea(map, captured))));
                    }
                }
            }

            Find.WindowStack.Add(new FloatMenu(options));
        }

        public static Area_TractorWork GetOrCreateArea(Map map, VehiclePawn assignedTractor)
        {
            List<Area> areas = map?.areaManager?.AllAreas;
            if (areas != null)
            {
                for (int i = 0; i < areas.Count; i++)
                {
                    // Reference comparison: a null argument finds the any-tractor area, and a
                    // vehicle finds only its own.
                    if (areas[i] is Area_TractorWork area && area.AssignedTractor == assignedTractor)
                    {
                        return area;
                    }
                }
            }

            Area_TractorWork created = new Area_TractorWork(map.areaManager, assignedTractor);
            // Adding the new area to AllAreas makes later calls for the same assignee reuse it.
            map.areaManager.AllAreas.Add(created);
            return created;
        }
    }
}
