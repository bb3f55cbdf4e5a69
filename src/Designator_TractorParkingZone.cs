/*
 * Places tractor parking zones through the stock zone-drawing designator. It supplies the zone
 * type, label, icon and hotkey, and builds each new zone as a Zone_TractorParking.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace AutoTractorAI
{
    public class Designator_TractorParkingZone : Designator_ZoneAdd
    {
        protected override string NewZoneLabel => "ATA_TractorParkingZone".Translate();

        public Designator_TractorParkingZone()
        {
            zoneTypeToPlace = typeof(Zone_TractorParking);
            defaultLabel = "ATA_TractorParkingZone".Translate();
            defaultDesc = "ATA_TractorParkingZoneDesc".Translate();
            icon = ContentFinder<Texture2D>.Get("UI/Designators/ZoneCreate_Stockpile");
            hotKey = KeyBindingDefOf.Misc4;
            tutorTag = "ZoneAdd_Stockpile";
        }

        /// <summary>
        /// Uses the zone manager of the map currently shown, so the new zone belongs to whichever
        /// map the player is viewing.
        /// </summary>
        protected override Zone MakeNewZone()
        {
            return new Zone_TractorParking(Find.CurrentMap.zoneManager);
        }
    }

    /// <summary>
    /// Differs from its base only in the label shown on the button.
    /// </summary>
    public sealed class Designator_TractorParkingZone_Expand : Designator_TractorParkingZone
    {
        public Designator_TractorParkingZone_Expand()
        {
            defaultLabel = "DesignatorZoneExpand".Translate();
        }
    }
}
