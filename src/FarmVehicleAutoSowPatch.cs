/*
 * Replaces the farm vehicle's own per-cell planting step for tractors that have auto-sow turned
 * on. For each cell under the vehicle that lies in its work area, it first harvests a qualifying
 * plant into the vehicle's inventory. It then sows a crop there, falling back to the species just
 * harvested when no zone or tractor selection gives one. Diagnostics are written only when logging
 * is on.
 */
using FarmVehicle;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace AutoTractorAI
{
    [HarmonyPatch(typeof(CompFarmVehicle), "CheckPlant")]
    internal static class FarmVehicleAutoSowPatch
    {
        /// <summary>
        /// Returning true lets the original method run unchanged; returning false skips it.
        /// Tractors without the component, or with the global or per-tractor switch off, keep the
        /// original behavior.
        /// </summary>
        private static bool Prefix(CompFarmVehicle __instance)
        {
            CompAutoSowTractor autoSow = __instance.parent.GetComp<CompAutoSowTractor>();
            if (!AutoTractorAIMod.Settings.enableAutoSow
                || autoSow == null
                || !autoSow.AutoSowEnabled)
            {
                return true;
            }

            Map map = __instance.parent.Map;
            // With no map, the original is still skipped and nothing is done.
            if (map == null)
            {
                return false;
            }

            // Walks every cell of the vehicle's footprint, so a multi-cell vehicle can work
            // several cells per call. Cells outside its work area are left alone.
            foreach (IntVec3 cell in GenAdj.OccupiedRect(__instance.vehicles))
            {
                if (!TractorWorkAreaUtility.IsWorkCellFor(cell, map, __instance.vehicles))
                {
                    continue;
                }

                // Stays null when harvesting is off or nothing was harvested, so sowing then has
                // no fallback species.
                ThingDef harvestedPlantDef = null;
                if (__instance.isHarvestingPlant)
                {
                    harvestedPlantDef = TryHarvest(__instance, cell, map);
                }

                if (__instance.isSowingPlant)
                {
                    TrySow(__instance, cell, map, harvestedPlantDef);
                }
            }

            return false;
        }

        private static ThingDef TryHarvest(CompFarmVehicle farmComp, IntVec3 cell, Map map)
        {
            Plant plant = cell.GetPlant(map);
            // Both flags are read before the designations are removed further down, so the cut
            // flag still steers the destroy-or-regrow choice after removal.
            bool designatedHarvest = TractorWorkUtility.IsDesignatedHarvestable(plant, map);
            bool cutDesignated = TractorWorkUtility.IsDesignatedForCut(plant, map);
            if (!TractorWorkUtility.ShouldHarvestPlant(plant, map))
            {
                if (AutoTractorLog.DiagnosticsEnabled && plant != null && plant.HarvestableNow)
                {
                    AutoTractorLog.Diagnostic("TryHarvest skipped: plant is harvestable but not 100%, vehicle="
                        + AutoTractorLog.Label(farmComp.parent)
                        + ", cell=" + cell
                        + ", plant=" + plant.def.defName
                        + ", growth=" + plant.Growth.ToStringPercent()
                        + ", designatedHarvest=" + designatedHarvest
                        + ", cutDesignated=" + cutDesignated);
                }

                return null;
            }

            // Kept before the plant may be destroyed below, and returned so the caller can resow
            // the same species.
            ThingDef harvestedPlantDef = plant.def;
            ThingDef harvestedThingDef = plant.def.plant.harvestedThingDef;
            if (harvestedThingDef == null)
            {
                if (AutoTractorLog.DiagnosticsEnabled)
                {
                    AutoTractorLog.Diagnostic("TryHarvest skipped: plant has no harvestedThingDef, cell="
                        + cell + ", plant=" + plant.def.defName);
                }

                return null;
            }

            Thing thing = ThingMaker.MakeThing(harvestedThingDef);
            // Yield is scaled by the vehicle's plantYield and rounded. A plant yielding 10 now
            // with plantYield 1.5 gives a stack of 15, while 0.3 with plantYield 1 rounds to 0.
            thing.stackCount = Mathf.RoundToInt(plant.YieldNow() * farmComp.Props.plantYield);
            if (thing.stackCount > 0)
            {
                farmComp.vehicles.inventory.TryAddAndUnforbid(thing);
            }
            else
            {
                // A stack of zero or less is destroyed instead of being stored.
                thing.Destroy();
            }

            if (AutoTractorLog.DiagnosticsEnabled)
            {
                AutoTractorLog.Diagnostic("TryHarvest succeeded: vehicle="
                    + AutoTractorLog.Label(farmComp.parent)
                    + ", cell=" + cell
                    + ", plant=" + plant.def.defName
                    + ", growth=" + plant.Growth.ToStringPercent()
                    + ", designatedHarvest=" + designatedHarvest
                    + ", cutDesignated=" + cutDesignated
                    + ", yield=" + thing.def.defName
                    + ", count=" + thing.stackCount
                    + ", destroys=" + plant.def.plant.HarvestDestroys);
            }

            TractorWorkUtility.RemovePlantHarvestDesignations(plant, map);
            // Plants that die on harvest, or that were marked for cutting, are removed. Other
            // plants stay, and their growth is set to the species' growth after harvest.
            if (plant.def.plant.HarvestDestroys || cutDesignated)
            {
                plant.Destroy();
            }
            else
            {
                plant.Growth = plant.def.plant.harvestAfterGrowth;
            }

            return harvestedPlantDef;
        }

        private static void TrySow(
            CompFarmVehicle farmComp,
            IntVec3 cell,
            Map map,
            ThingDef harvestedPlantDef)
        {
            // Sowing is skipped entirely during a cold snap, even when a plant was just harvested
            // here.
            if (TractorWorkUtility.IsColdSnapActive(map))
            {
                if (AutoTractorLog.DiagnosticsEnabled)
                {
                    AutoTractorLog.Diagnostic("TrySow skipped: cold snap is active, vehicle="
                        + AutoTractorLog.Label(farmComp.parent)
                        + ", cell=" + cell
                        + ", harvestedPlant=" + (harvestedPlantDef?.defName ?? "null"));
                }

                return;
            }

            ThingDef plantDef = TractorWorkUtility.ResolvePlantToSow(cell, map, farmComp, AutoTractorLog.DiagnosticsEnabled);
            string plantSource = plantDef != null ? "zoneOrTractorSelection" : "none";
            // A zone or tractor selection wins; the harvested species is used only when neither
            // gives one.
            if (plantDef == null && harvestedPlantDef != null)
            {
                plantDef = harvestedPlantDef;
                plantSource = "harvestedPlantFallback";
            }

            if (AutoTractorLog.DiagnosticsEnabled)
            {
                AutoTractorLog.Diagnostic("TrySow: cell=" + cell
                    + ", plantDef=" + (plantDef?.defName ?? "null")
                    + ", source=" + plantSource
                    + ", harvestedPlant=" + (harvestedPlantDef?.defName ?? "null"));
            }

            string reason = null;
            // Only the diagnostic path asks for a reason string; otherwise reason stays null.
            bool canSow = AutoTractorLog.DiagnosticsEnabled
                ? TractorWorkUtility.CanSowAt(cell, map, farmComp, plantDef, out reason)
                : TractorWorkUtility.CanSowAt(cell, map, farmComp, plantDef);
            if (!canSow)
            {
                if (AutoTractorLog.DiagnosticsEnabled)
                {
                    AutoTractorLog.Diagnostic("TrySow failed: cell=" + cell + ", plantDef=" + (plantDef?.defName ?? "null")
                        + ", reason=" + reason
                        + ", source=" + plantSource
                        + ", harvestedPlant=" + (harvestedPlantDef?.defName ?? "null"));
                }

                return;
            }

            // Any plant still on the cell, such as a regrowing one left by the harvest above, is
            // destroyed before the new plant is spawned.
            Plant existingPlant = cell.GetPlant(map);
            if (existingPlant != null && !existingPlant.Destroyed)
            {
                existingPlant.Destroy();
            }

            Plant newPlant = ThingMaker.MakeThing(plantDef) as Plant;
            if (newPlant == null)
            {
                if (AutoTractorLog.DiagnosticsEnabled)
                {
                    AutoTractorLog.Diagnostic("TrySow failed: cannot make plant from " + (plantDef?.defName ?? "null"));
                }

                return;
            }

            GenSpawn.Spawn(newPlant, cell, map);
            // Growth is set after spawning, so the new plant starts at 1% whatever spawning
            // assigned.
            newPlant.Growth = 0.01f;
            if (AutoTractorLog.DiagnosticsEnabled)
            {
                AutoTractorLog.Diagnostic("TrySow succeeded: planted " + plantDef.defName + " at " + cell);
            }
        }
    }
}
