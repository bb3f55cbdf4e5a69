/*
 * Harmony prefix that takes over the farm vehicle's terrain check when auto-sow or tilled-soil
 * ploughing is on, and otherwise lets the original method run. When it takes over, it walks each
 * cell under the vehicle. If auto-sow is on, it skips cells that are not work cells for that
 * vehicle. It swaps any terrain listed in the vehicle's terrain set for that entry's replacement,
 * or for tilled soil when that option is active.
 */
using System.Collections.Generic;
using FarmVehicle;
using HarmonyLib;
using Verse;

namespace AutoTractorAI
{
    [HarmonyPatch(typeof(CompFarmVehicle), "CheckTerrain")]
    internal static class FarmVehicleWorkZoneTerrainPatch
    {
        private static bool Prefix(CompFarmVehicle __instance)
        {
            // Both the mod-wide setting and the vehicle's own toggle must be on; a vehicle without
            // CompAutoSowTractor counts as off.
            bool autoSowEnabled = AutoTractorAIMod.Settings.enableAutoSow &&
                                   __instance.parent.GetComp<CompAutoSowTractor>() is { AutoSowEnabled: true };
            bool useTilledSoil = TilledSoilUtility.ShouldUseTilledSoil();
            if (!autoSowEnabled && !useTilledSoil)
            {
                // Returning true lets the original CheckTerrain run unchanged.
                return true;
            }

            Map map = __instance.parent.Map;
            List<TerrainInfoSet> terrainSet = __instance.Props.terrainSet;
            if (map == null || terrainSet == null)
            {
                // From here on, returning false suppresses the original, so a missing map or
                // terrain set means no terrain changes at all.
                return false;
            }

            if (!__instance.isReplacingTerrain)
            {
                // Terrain is only replaced while the vehicle's replacing flag is set.
                return false;
            }

            foreach (IntVec3 cell in __instance.vehicles.OccupiedRect())
            {
                // The work-area filter applies only with auto-sow; tilled-soil ploughing alone
                // replaces terrain under the whole footprint.
                if (autoSowEnabled && !TractorWorkAreaUtility.IsWorkCellFor(cell, map, __instance.vehicles))
                {
                    continue;
                }

                TerrainDef terrainDef = cell.GetTerrain(map);
                // terrainDef is read once per cell, so every entry is tested against the cell's
                // original terrain, not against a replacement made earlier in this loop.
                for (int i = 0; i < terrainSet.Count; i++)
                {
                    TerrainInfoSet item = terrainSet[i];
                    if (item?.targetTerrainDefs == null ||
                        !item.targetTerrainDefs.Contains(terrainDef) ||
                        item.replaceWith == null)
                    {
                        continue;
                    }

                    TerrainDef replacement = useTilledSoil
                        ? TilledSoilUtility.TilledSoilDef
                        : item.replaceWith;
                    map.terrainGrid.SetTerrain(cell, replacement);

                    if (AutoTractorLog.DiagnosticsEnabled)
                    {
                        AutoTractorLog.Diagnostic("CheckTerrain replaced: vehicle=" + AutoTractorLog.Label(__instance.parent) + ", cell=" + cell +
                            ", from=" + terrainDef.defName + ", to=" + replacement.defName + ", tilledSoil=" + useTilledSoil);
                    }
                }
            }

            return false;
        }
    }
}
