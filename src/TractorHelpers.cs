/*
 * Shared helpers for the tractor code: log output gated on the mod settings, a cached lookup of
 * the tilled-soil terrain def, and a search for the first unloadable item in a vehicle's
 * inventory. Plain messages need only debugLogging, while diagnostics need both debugLogging and
 * extendedDiagnostics.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using Vehicles;
using FarmVehicle;

namespace AutoTractorAI
{
    internal static class AutoTractorLog
    {
        public static bool DiagnosticsEnabled =>
            AutoTractorAIMod.Settings != null &&
            AutoTractorAIMod.Settings.debugLogging &&
            AutoTractorAIMod.Settings.extendedDiagnostics;

        public static void Message(string text)
        {
            if (AutoTractorAIMod.Settings != null && AutoTractorAIMod.Settings.debugLogging)
            {
                Log.Message("[AutoTractor AI] " + text);
            }
        }

        public static void Diagnostic(string text)
        {
            if (DiagnosticsEnabled)
            {
                Log.Message("[AutoTractor AI][diag] " + text);
            }
        }

        public static string Label(Thing thing)
        {
            // LabelShort is used first, then ThingID, and "<null>" when the thing itself is null.
            return thing?.LabelShort ?? thing?.ThingID ?? "<null>";
        }
    }

    internal static class TilledSoilUtility
    {
        public const string TilledSoilDefName = "GT_SoilTilled";

        private static TerrainDef cachedTilledSoil;
        /// <summary>
        /// Set after the first lookup, so a def that is not loaded stays cached as null and is not
        /// looked up again.
        /// </summary>
        private static bool cacheInitialized;

        public static bool IsAvailable => TilledSoilDef != null;

        public static TerrainDef TilledSoilDef
        {
            get
            {
                if (!cacheInitialized)
                {
                    cachedTilledSoil = DefDatabase<TerrainDef>.GetNamedSilentFail(TilledSoilDefName);
                    cacheInitialized = true;
                }

                return cachedTilledSoil;
            }
        }

        public static bool ShouldUseTilledSoil()
        {
            // Ploughing to tilled soil needs the setting on and the def loaded; without the def,
            // the option has no effect.
            return AutoTractorAIMod.Settings != null &&
                   AutoTractorAIMod.Settings.enableTilledSoilPlowing &&
                   TilledSoilDef != null;
        }
    }

    internal static class TractorInventoryUtility
    {
        public static Thing FirstUnloadableThing(VehiclePawn vehicle)
        {
            ThingOwner<Thing> owner = vehicle?.inventory?.innerContainer;
            if (owner == null)
            {
                return null;
            }

            for (int i = 0; i < owner.Count; i++)
            {
                Thing thing = owner[i];
                // Null, destroyed and Pawn entries are skipped; the first remaining item in
                // container order is returned, or null if none.
                if (thing != null && !thing.Destroyed && thing is not Pawn)
                {
                    return thing;
                }
            }

            return null;
        }
    }
}
