/*
 * Adds two saved per-vehicle switches, automatic sowing and automatic use, with toggle buttons.
 * The buttons are shown only on vehicles that also carry a CompFarmVehicle. TractorWorkSession
 * reads ManualControl each tick and ends its session as soon as it is set.
 */
using System.Collections.Generic;
using FarmVehicle;
using RimWorld;
using UnityEngine;
using Verse;

namespace AutoTractorAI
{
    /// <summary>
    /// Points the comp class at CompAutoSowTractor, so a def can attach the comp through XML
    /// properties alone.
    /// </summary>
    public sealed class CompProperties_AutoSowTractor : CompProperties
    {
        public CompProperties_AutoSowTractor()
        {
            compClass = typeof(CompAutoSowTractor);
        }
    }

    public sealed class CompAutoSowTractor : ThingComp
    {
        public bool AutoSowEnabled = true;
        /// <summary>
        /// True means automatic use is off, so the auto-use button shows as active when this is
        /// false.
        /// </summary>
        public bool ManualControl;

        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_Values.Look(ref AutoSowEnabled, "autoSowEnabled", true);
            Scribe_Values.Look(ref ManualControl, "manualControl", false);
        }

        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            // Vehicles without the farm component get no buttons at all.
            if (parent.GetComp<CompFarmVehicle>() == null)
            {
                yield break;
            }

            Command_Toggle toggle = new Command_Toggle();
            toggle.defaultLabel = "ATA_AutoSowMode".Translate();
            toggle.defaultDesc = "ATA_AutoSowModeDesc".Translate();
            toggle.icon = ContentFinder<Texture2D>.Get("UI/Designators/ZoneCreate_Growing", true);
            toggle.isActive = () => AutoSowEnabled;
            toggle.toggleAction = () =>
            {
                AutoSowEnabled = !AutoSowEnabled;
                Messages.Message((AutoSowEnabled ? "ATA_AutoSowEnabled" : "ATA_AutoSowDisabled").Translate(), parent, MessageTypeDefOf.TaskCompletion, false);
            };
            // With the global sowing setting off, the button is disabled and shows that setting's
            // label as the reason. The stored per-tractor value is left unchanged.
            if (!AutoTractorAIMod.Settings.enableAutoSow)
            {
                toggle.Disable("ATA_SettingsEnableAutoSow".Translate());
            }
            yield return toggle;

            Command_Toggle autoUseToggle = new Command_Toggle();
            autoUseToggle.defaultLabel = "ATA_AutoUseTractor".Translate();
            autoUseToggle.defaultDesc = "ATA_AutoUseTractorDesc".Translate();
            autoUseToggle.icon = ContentFinder<Texture2D>.Get("UI/Designators/ZoneCreate_Growing", true);
            autoUseToggle.isActive = () => !ManualControl;
            autoUseToggle.toggleAction = () =>
            {
                ManualControl = !ManualControl;
                Messages.Message((ManualControl ? "ATA_AutoUseTractorDisabled" : "ATA_AutoUseTractorEnabled").Translate(), parent, MessageTypeDefOf.TaskCompletion, false);
            };
            yield return autoUseToggle;
        }
    }
}
