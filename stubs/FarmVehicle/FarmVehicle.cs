// Stand-in for the farm-vehicle add-on: the comp that harvests, sows and replaces terrain under
// a vehicle while its switches are on.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Vehicles;
using Verse;

namespace FarmVehicle
{
    public class TerrainInfoSet
    {
        public List<TerrainDef> targetTerrainDefs = new List<TerrainDef>();
        public TerrainDef replaceWith;
    }

    public class CompProperties_FarmVehicle : CompProperties
    {
        public bool canHarvest;
        public bool canPlow;
        public bool canSow;
        public float plantYield = 1f;
        public List<TerrainInfoSet> terrainSet = new List<TerrainInfoSet>();
        public List<TerrainDef> allowedTerrainToPlant = new List<TerrainDef>();

        public CompProperties_FarmVehicle()
        {
            compClass = typeof(CompFarmVehicle);
        }
    }

    public class CompFarmVehicle : ThingComp
    {
        public bool isHarvestingPlant;
        public bool isSowingPlant;
        public bool isReplacingTerrain;
        public ThingDef curPlantSelected;

        public CompProperties_FarmVehicle Props => (CompProperties_FarmVehicle)props;

        public VehiclePawn vehicles => parent as VehiclePawn;

        public override void CompTick()
        {
            if (isHarvestingPlant || isSowingPlant)
            {
                CheckPlant();
            }
            if (isReplacingTerrain)
            {
                CheckTerrain();
            }
        }

        /// <summary>Harvests a grown plant under the vehicle into its inventory, then sows the selected plant on a bare allowed cell.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckPlant()
        {
            Map map = parent.Map;
            foreach (IntVec3 cell in parent.OccupiedRect())
            {
                Plant plant = cell.GetPlant(map);
                if (isHarvestingPlant && plant != null && plant.HarvestableNow)
                {
                    Thing crop = ThingMaker.MakeThing(plant.def.plant.harvestedThingDef);
                    crop.stackCount = Mathf.RoundToInt(plant.YieldNow() * Props.plantYield);
                    if (crop.stackCount > 0)
                    {
                        vehicles.inventory.TryAddAndUnforbid(crop);
                    }
                    if (plant.def.plant.HarvestDestroys)
                    {
                        plant.Destroy();
                        plant = null;
                    }
                    else
                    {
                        plant.Growth = 0f;
                    }
                }
                if (isSowingPlant && plant == null && curPlantSelected != null
                    && (Props.allowedTerrainToPlant.Count == 0 || Props.allowedTerrainToPlant.Contains(cell.GetTerrain(map))))
                {
                    GenSpawn.Spawn(ThingMaker.MakeThing(curPlantSelected), cell, map);
                }
            }
        }

        /// <summary>Replaces each terrain under the vehicle that a terrain set targets.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckTerrain()
        {
            Map map = parent.Map;
            foreach (IntVec3 cell in parent.OccupiedRect())
            {
                TerrainInfoSet set = Props.terrainSet.Find(s => s.targetTerrainDefs.Contains(cell.GetTerrain(map)));
                if (set != null)
                {
                    map.terrainGrid.SetTerrain(cell, set.replaceWith);
                }
            }
        }
    }
}
