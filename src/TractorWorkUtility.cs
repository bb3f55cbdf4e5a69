/*
 * Decides per cell what a farm vehicle should do there and whether it may sow. CellNeedsWork
 * checks in this order: designated harvest, fully grown harvest, replaceable terrain, then sowing.
 * Each check is gated on the vehicle's canHarvest, canPlow or canSow props, and the first that
 * holds wins. The plant to sow comes from the cell's growing zone when auto-sow is on, and
 * otherwise from the vehicle's selected plant. Designation and condition defs are looked up by
 * name once and cached, each with its own flag, so a def that is not loaded is cached as null.
 */
using FarmVehicle;
using RimWorld;
using System.Collections.Generic;
using Vehicles;
using Verse;

namespace AutoTractorAI
{
    internal static class TractorWorkUtility
    {
        private static DesignationDef harvestPlantDesignationDef;
        private static bool harvestPlantDesignationDefCached;
        private static DesignationDef cutPlantDesignationDef;
        private static bool cutPlantDesignationDefCached;
        private static GameConditionDef coldSnapDef;
        private static bool coldSnapDefCached;

        public static bool CellNeedsWork(IntVec3 cell, Map map, CompFarmVehicle farmComp)
        {
            if (map == null || farmComp == null)
            {
                return false;
            }

            Plant plant = cell.GetPlant(map);
            // Designated plants are checked before the growth test, so a marked plant counts even
            // before it is fully grown.
            if (farmComp.Props.canHarvest && IsDesignatedHarvestable(plant, map))
            {
                return true;
            }

            if (farmComp.Props.canHarvest && IsFullyGrownHarvestable(plant))
            {
                return true;
            }

            // Ploughing comes before sowing, so a cell whose terrain is still replaceable reports
            // work even if it cannot be sown yet.
            if (farmComp.Props.canPlow && TerrainCanBeReplaced(cell, map, farmComp))
            {
                return true;
            }

            if (farmComp.Props.canSow)
            {
                ThingDef plantDef = ResolvePlantToSow(cell, map, farmComp);
                // Sowing is the last check, so its result is the answer; a null plant def makes it
                // false.
                return CanSowAt(cell, map, farmComp, plantDef);
            }
            return false;
        }

        public static ThingDef ResolvePlantToSow(IntVec3 cell, Map map, CompFarmVehicle farmComp)
        {
            return ResolvePlantToSow(cell, map, farmComp, logDetails: false);
        }

        public static ThingDef ResolvePlantToSow(IntVec3 cell, Map map, CompFarmVehicle farmComp, bool logDetails)
        {
            CompAutoSowTractor autoComp = farmComp.parent.GetComp<CompAutoSowTractor>();
            if (AutoTractorAIMod.Settings.enableAutoSow && autoComp != null && autoComp.AutoSowEnabled)
            {
                Zone zone = cell.GetZone(map);
                // Any zone that implements IPlantToGrowSettable supplies the plant. With no such
                // zone, or no plant set, the vehicle's selected plant is used.
                ThingDef growingZonePlant = (zone as IPlantToGrowSettable)?.GetPlantDefToGrow();
                if (growingZonePlant != null)
                {
                    if (logDetails)
                    {
                        AutoTractorLog.Diagnostic("ResolvePlantToSow: cell=" + cell + ", source=growingZone, zone=" + zone.GetType().Name + ", plantDef=" + growingZonePlant.defName);
                    }
                    return growingZonePlant;
                }

                if (logDetails)
                {
                    AutoTractorLog.Diagnostic("ResolvePlantToSow: cell=" + cell + ", source=growingZoneMissing, zone=" + (zone?.GetType().Name ?? "null") + ", fallback=" + (farmComp.curPlantSelected?.defName ?? "null"));
                }
            }
            else if (logDetails)
            {
                AutoTractorLog.Diagnostic("ResolvePlantToSow: cell=" + cell + ", source=autoSowDisabledOrMissingComp, settings=" + AutoTractorAIMod.Settings.enableAutoSow + ", comp=" + (autoComp != null) + ", compEnabled=" + (autoComp != null && autoComp.AutoSowEnabled) + ", fallback=" + (farmComp.curPlantSelected?.defName ?? "null"));
            }

            // Fallback for all other cases; it may be null, which CanSowAt rejects.
            return farmComp.curPlantSelected;
        }

        public static bool CanSowAt(IntVec3 cell, Map map, CompFarmVehicle farmComp, ThingDef plantDef)
        {
            // Skips building reason strings, for frequent per-cell checks; the overload with an
            // out parameter always builds them.
            return CanSowAt(cell, map, farmComp, plantDef, logDetails: false, out _);
        }

        public static bool CanSowAt(IntVec3 cell, Map map, CompFarmVehicle farmComp, ThingDef plantDef, out string reason)
        {
            return CanSowAt(cell, map, farmComp, plantDef, logDetails: true, out reason);
        }

        /// <summary>
        /// Checks run cheapest first: plant def, map bounds, cold snap, terrain, then the existing
        /// plant. The first failure sets the reason and returns.
        /// </summary>
        private static bool CanSowAt(IntVec3 cell, Map map, CompFarmVehicle farmComp, ThingDef plantDef, bool logDetails, out string reason)
        {
            reason = null;
            if (plantDef == null)
            {
                if (logDetails)
                {
                    reason = "plantDef is null";
                }
                return false;
            }
            if (plantDef.plant == null)
            {
                if (logDetails)
                {
                    reason = "thingDef is not a plant";
                }
                return false;
            }
            if (map == null || !cell.InBounds(map))
            {
                if (logDetails)
                {
                    reason = "cell is out of bounds";
                }
                return false;
            }
            // An active cold snap blocks sowing on every cell of the map.
            if (IsColdSnapActive(map))
            {
                if (logDetails)
                {
                    reason = "cold snap is active";
                }
                return false;
            }

            TerrainDef terrain = cell.GetTerrain(map);
            if (!TerrainAllowsPlanting(cell, map, farmComp, plantDef, terrain, logDetails, out reason))
            {
                return false;
            }

            Plant existingPlant = cell.GetPlant(map);
            // No live plant on the cell means it can be sown.
            if (existingPlant == null || existingPlant.Destroyed || !existingPlant.Spawned)
            {
                if (logDetails)
                {
                    reason = "empty plant cell";
                }
                return true;
            }

            // A different plant counts as sowable, so sowing here replaces the current crop with
            // the wanted one.
            if (existingPlant.def != plantDef)
            {
                if (logDetails)
                {
                    reason = "different existing plant " + existingPlant.def.defName;
                }
                return true;
            }

            if (logDetails)
            {
                reason = "existing plant is already " + existingPlant.def.defName +
                    ", harvestable=" + existingPlant.HarvestableNow +
                    ", growth=" + existingPlant.Growth.ToStringPercent();
            }
            // The cell already holds the wanted plant, so there is nothing to sow.
            return false;
        }

        public static bool IsFullyGrownHarvestable(Plant plant)
        {
            // The 0.999 threshold lets growth such as 0.9995 count as full, while 0.99 does not.
            return plant != null && plant.HarvestableNow && plant.Growth >= 0.999f;
        }

        public static bool IsDesignatedHarvestable(Plant plant, Map map)
        {
            if (plant == null || plant.Destroyed || !plant.Spawned || map == null)
            {
                return false;
            }

            if (!IsDesignatedForHarvest(plant, map) && !IsDesignatedForCut(plant, map))
            {
                return false;
            }

            // A marked plant still needs to be harvestable now, to have a harvested product and to
            // yield more than zero. A marked sapling that is not yet harvestable returns false.
            return plant.HarvestableNow && plant.def?.plant?.harvestedThingDef != null && plant.YieldNow() > 0f;
        }

        public static bool ShouldHarvestPlant(Plant plant, Map map)
        {
            return IsFullyGrownHarvestable(plant) || IsDesignatedHarvestable(plant, map);
        }

        public static bool IsDesignatedForCut(Plant plant, Map map)
        {
            return HasDesignation(plant, map, CutPlantDesignationDef);
        }

        public static void RemovePlantHarvestDesignations(Plant plant, Map map)
        {
            RemoveDesignation(plant, map, HarvestPlantDesignationDef);
            // Both kinds are removed; a kind that is missing or not loaded is skipped.
            RemoveDesignation(plant, map, CutPlantDesignationDef);
        }

        public static bool IsColdSnapActive(Map map)
        {
            return map?.gameConditionManager != null &&
                   ColdSnapDef != null &&
                   map.gameConditionManager.ConditionIsActive(ColdSnapDef);
        }

        private static bool IsDesignatedForHarvest(Plant plant, Map map)
        {
            return HasDesignation(plant, map, HarvestPlantDesignationDef);
        }

        private static bool HasDesignation(Plant plant, Map map, DesignationDef designationDef)
        {
            return plant != null && map?.designationManager != null && designationDef != null &&
                   map.designationManager.DesignationOn(plant, designationDef) != null;
        }

        private static void RemoveDesignation(Plant plant, Map map, DesignationDef designationDef)
        {
            if (plant == null || map?.designationManager == null || designationDef == null)
            {
                return;
            }

            Designation designation = map.designationManager.DesignationOn(plant, designationDef);
            // No designation of that kind on the plant means nothing is deleted.
            designation?.Delete();
        }

        private static DesignationDef HarvestPlantDesignationDef
        {
            get
            {
                if (!harvestPlantDesignationDefCached)
                {
                    harvestPlantDesignationDef = DefDatabase<DesignationDef>.GetNamedSilentFail("HarvestPlant");
                    harvestPlantDesignationDefCached = true;
                }

                return harvestPlantDesignationDef;
            }
        }

        private static DesignationDef CutPlantDesignationDef
        {
            get
            {
                if (!cutPlantDesignationDefCached)
                {
                    cutPlantDesignationDef = DefDatabase<DesignationDef>.GetNamedSilentFail("CutPlant");
                    cutPlantDesignationDefCached = true;
                }

                return cutPlantDesignationDef;
            }
        }

        private static GameConditionDef ColdSnapDef
        {
            get
            {
                if (!coldSnapDefCached)
                {
                    coldSnapDef = DefDatabase<GameConditionDef>.GetNamedSilentFail("ColdSnap");
                    coldSnapDefCached = true;
                }

                return coldSnapDef;
            }
        }

        private static bool TerrainAllowsPlanting(IntVec3 cell, Map map, CompFarmVehicle farmComp, ThingDef plantDef, TerrainDef terrain, bool logDetails, out string reason)
        {
            reason = null;
            // A null allow-list accepts every terrain, and listed terrain is accepted outright.
            if (farmComp.Props.allowedTerrainToPlant == null || farmComp.Props.allowedTerrainToPlant.Contains(terrain))
            {
                return true;
            }

            float terrainFertility = terrain.fertility;
            float requiredFertility = plantDef.plant.fertilityMin;
            // Fertility fallback: with terrain fertility 0.7 and a plant minimum of 0.5, the cell
            // is accepted; at 0.4 it is rejected unless the plant ignores fertility.
            if (plantDef.plant.completelyIgnoreFertility || terrainFertility >= requiredFertility)
            {
                if (logDetails)
                {
                    reason = "terrain " + terrain.defName + " accepted by fertility fallback at " + cell +
                        ", fertility=" + terrainFertility.ToStringPercent() +
                        ", fertilityMin=" + requiredFertility.ToStringPercent();
                    // The fallback is logged as a diagnostic only on the detailed path, because
                    // reason is built only there.
                    AutoTractorLog.Diagnostic("CanSowAt: " + reason);
                }
                return true;
            }

            if (logDetails)
            {
                reason = "terrain " + terrain.defName + " is not in allowedTerrainToPlant and fertility " +
                    terrainFertility.ToStringPercent() + " < required " + requiredFertility.ToStringPercent();
            }
            return false;
        }

        public static bool TerrainCanBeReplaced(IntVec3 cell, Map map, CompFarmVehicle farmComp)
        {
            List<TerrainInfoSet> terrainSet = farmComp.Props.terrainSet;
            if (terrainSet == null)
            {
                return false;
            }

            TerrainDef terrain = cell.GetTerrain(map);
            // Same match rule as the terrain-check prefix: an entry counts only if its target list
            // contains the terrain and it has a replacement.
            for (int i = 0; i < terrainSet.Count; i++)
            {
                TerrainInfoSet item = terrainSet[i];
                if (item?.targetTerrainDefs != null &&
                    item.targetTerrainDefs.Contains(terrain) &&
                    item.replaceWith != null)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
