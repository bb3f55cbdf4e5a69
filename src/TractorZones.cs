/*
 * Zones the player draws for tractors. A parking zone marks cells where a tractor stops when its
 * work is done. A work-area zone makes every one of its cells a work cell for its assigned
 * tractor, or for any tractor when none is assigned; the assignee is saved as a reference.
 */
using UnityEngine;
using Vehicles;
using Verse;

namespace AutoTractorAI
{
    public sealed class Zone_TractorParking : Zone
    {
        /// <summary>
        /// Parameterless constructor used when the zone is recreated from a save.
        /// </summary>
        public Zone_TractorParking()
        {
        }

        public Zone_TractorParking(ZoneManager zoneManager) : base("ATA_TractorParkingZone".Translate(), zoneManager)
        {
        }

        protected override Color NextZoneColor
        {
            get
            {
                return new Color(0.85f, 0.65f, 0.2f, 0.09f);
            }
        }
    }

    public sealed class Zone_TractorWorkArea : Zone
    {
        /// <summary>
        /// Null means any tractor may work the zone.
        /// </summary>
        private VehiclePawn assignedTractor;
        public VehiclePawn AssignedTractor
        {
            get
            {
                return assignedTractor;
            }

            set
            {
                assignedTractor = value;
            }
        }

        public Zone_TractorWorkArea()
        {
        }

        public Zone_TractorWorkArea(ZoneManager zoneManager) : base("ATA_TractorWorkAreaAny".Translate(), zoneManager)
        {
        }

        protected override Color NextZoneColor
        {
            get
            {
                return new Color(0.15f, 0.8f, 0.35f, 0.09f);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref assignedTractor, "assignedTractor");
        }
    }
}
