/*
 * Marks map cells where tractor work may happen, and can tie them to one tractor. The assigned
 * tractor is saved as a reference along with the area. The label names that tractor, or uses a
 * generic text when none is set.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace AutoTractorAI
{
    public sealed class Area_TractorWork : Area
    {
        /// <summary>
        /// Null means the area is not bound to a specific tractor, and the label then uses the
        /// generic text.
        /// </summary>
        private Vehicles.VehiclePawn assignedTractor;
        public Vehicles.VehiclePawn AssignedTractor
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

        public override string Label
        {
            get
            {
                return assignedTractor == null ? "ATA_TractorWorkAreaAny".Translate() : "ATA_TractorWorkAreaFor".Translate(assignedTractor.LabelShort);
            }
        }

        public override Color Color
        {
            get
            {
                return new Color(0.15f, 0.8f, 0.35f);
            }
        }

        public override int ListPriority
        {
            get
            {
                return 8500;
            }
        }

        public override bool Mutable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Parameterless constructor used when the area is recreated from a save, before ExposeData
        /// fills it.
        /// </summary>
        public Area_TractorWork()
        {
        }

        public Area_TractorWork(AreaManager areaManager) : base(areaManager)
        {
        }

        public Area_TractorWork(AreaManager areaManager, Vehicles.VehiclePawn assignedTractor) : base(areaManager)
        {
            this.assignedTractor = assignedTractor;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref assignedTractor, "assignedTractor");
        }

        public void SetCell(IntVec3 cell, bool value)
        {
            this[cell] = value;
        }

        /// <summary>
        /// Built from the area's numeric ID plus a fixed suffix, so the same ID gives the same load
        /// ID on save and on load.
        /// </summary>
        public override string GetUniqueLoadID()
        {
            return "Area_" + ID + "_AutoTractorWork";
        }
    }
}
