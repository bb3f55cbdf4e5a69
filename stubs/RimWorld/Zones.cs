// Stand-in for the game's growing and stockpile zones and the zone-drawing designator.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace RimWorld
{
    public class Zone_Growing : Zone, IPlantToGrowSettable
    {
        /// <summary>
        /// A new growing zone here has no plant set until this field is assigned, unlike the game,
        /// whose new growing zones start out set to potatoes.
        /// </summary>
        public ThingDef plantDefToGrow;

        public Zone_Growing() { }

        public Zone_Growing(ZoneManager zoneManager) : base("Growing zone", zoneManager) { }

        protected override Color NextZoneColor => new Color(0.3f, 0.8f, 0.3f, 0.1f);

        public ThingDef GetPlantDefToGrow() => plantDefToGrow;

        public override void ExposeData()
        {
            base.ExposeData();
            string plant = plantDefToGrow?.defName;
            Scribe_Values.Look(ref plant, "plantDefToGrow");
            plantDefToGrow = DefDatabase<ThingDef>.GetNamedSilentFail(plant);
        }
    }

    public class Zone_Stockpile : Zone
    {
        public Zone_Stockpile() { }

        public Zone_Stockpile(ZoneManager zoneManager) : base("Stockpile", zoneManager) { }

        protected override Color NextZoneColor => new Color(0.8f, 0.8f, 0.3f, 0.1f);
    }

    public abstract class Designator_ZoneAdd : Designator_Cells
    {
        protected Type zoneTypeToPlace;

        protected abstract string NewZoneLabel { get; }

        protected abstract Zone MakeNewZone();

        public override AcceptanceReport CanDesignateCell(IntVec3 c) => c.InBounds(Map) && Map.Passable(c) && Map.zoneManager.ZoneAt(c) == null;

        /// <summary>Adds the cells to a zone of this type touching them, or to a new one.</summary>
        public override void DesignateMultiCell(IEnumerable<IntVec3> cells)
        {
            List<IntVec3> accepted = cells.Where(c => CanDesignateCell(c).Accepted).ToList();
            if (accepted.Count == 0)
            {
                return;
            }
            Zone zone = Map.zoneManager.AllZones.FirstOrDefault(z => z.GetType() == zoneTypeToPlace
                && z.Cells.Any(zc => accepted.Any(c => c.AdjacentToOrOn(zc))));
            if (zone == null)
            {
                zone = MakeNewZone();
                Map.zoneManager.RegisterZone(zone);
            }
            foreach (IntVec3 c in accepted)
            {
                zone.AddCell(c);
            }
        }
    }
}
