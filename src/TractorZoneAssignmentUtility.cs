/*
 * A null assigned tractor matches every vehicle; otherwise only that same vehicle matches.
 */
using Vehicles;
using Verse;

namespace AutoTractorAI
{
    internal static class TractorZoneAssignmentUtility
    {
        public static bool IsAssignedTo(VehiclePawn assignedTractor, VehiclePawn vehicle)
        {
            return assignedTractor == null || assignedTractor == vehicle;
        }
    }
}
