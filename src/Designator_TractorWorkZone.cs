/*
 * Adds dragged cells to one tractor work area, which the player first picks from a menu. Clicking
 * the button opens the menu. Choosing an area stores it in a static field and only then starts the
 * normal drag, whose cell checks and placement read that field.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace AutoTractorAI
{
    public class Designator_TractorWorkZone : Designator_Cells
    {
        /// <summary>
        /// Static, so this designator and its expand variant share it, and it keeps its value
        /// between uses until the next click resets it.
        /// </summary>
        private static Area_TractorWork selectedArea;

        public Designator_TractorWorkZone()
        {
            defaultLabel = "ATA_TractorWorkZone".Translate();
            defaultDesc = "ATA_TractorWorkZoneDesc".Translate();
            icon = ContentFinder<Texture2D>.Get("UI/Designators/ZoneCreate_Growing");
            hotKey = KeyBindingDefOf.Misc5;
            soundDragSustain = SoundDefOf.Designate_DragAreaAdd;
            soundDragChanged = SoundDefOf.Designate_DragZone_Changed;
            soundSucceeded = SoundDefOf.Designate_ZoneAdd_AllowedArea;
            useMouseIcon = true;
            tutorTag = "AreaAllowedExpand";
        }

        public override bool DragDrawMeasurements => true;

        public override DrawStyleCategoryDef DrawStyleCategory => DrawStyleCategoryDefOf.Areas;

        public override void ProcessInput(Event ev)
        {
            if (!CheckCanInteract())
            {
                return;
            }

            // Cleared before the menu opens, so a dismissed menu leaves no area from an earlier
            // use.
            selectedArea = null;
            TractorWorkAreaUtility.OpenAreaSelectionMenu(Map, area =>
            {
                selectedArea = area;
                base.ProcessInput(ev);
            }, false);
        }

        public override AcceptanceReport CanDesignateCell(IntVec3 cell)
        {
            if (!cell.InBounds(Map))
            {
                return false;
            }

            // Cells already in the chosen area are rejected, so the drag measures only new cells.
            // With no area chosen, every in-bounds cell passes, but designating it then does
            // nothing.
            return selectedArea == null || !selectedArea[cell];
        }

        public override void DesignateSingleCell(IntVec3 cell)
        {
            if (selectedArea != null)
            {
                selectedArea.SetCell(cell, true);
            }
        }

        public override void SelectedUpdate()
        {
            GenUI.RenderMouseoverBracket();
            TractorWorkAreaUtility.MarkAllForDraw(Map);
        }
    }

    public sealed class Designator_TractorWorkZone_Expand : Designator_TractorWorkZone
    {
        public Designator_TractorWorkZone_Expand()
        {
            defaultLabel = "DesignatorZoneExpand".Translate();
        }
    }
}
