/*
 * Removes cells from tractor work areas by dragging, with no choice of area. Each dragged cell is
 * cleared from every tractor work area on the map at once. Meanwhile all of those areas are drawn,
 * so the player sees what will be erased.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace AutoTractorAI
{
    public sealed class Designator_TractorWorkAreaClear : Designator_Cells
    {
        public Designator_TractorWorkAreaClear()
        {
            defaultLabel = "ATA_ClearTractorWorkArea".Translate();
            defaultDesc = "ATA_ClearTractorWorkAreaDesc".Translate();
            icon = ContentFinder<Texture2D>.Get("UI/Designators/ZoneDelete");
            soundDragSustain = SoundDefOf.Designate_DragAreaDelete;
            soundDragChanged = null;
            soundSucceeded = SoundDefOf.Designate_ZoneDelete;
            useMouseIcon = true;
        }

        public override bool DragDrawMeasurements => true;

        public override DrawStyleCategoryDef DrawStyleCategory => DrawStyleCategoryDefOf.Areas;

        /// <summary>
        /// Rejects cells outside the map or covered by no tractor work area, so the drag counts and
        /// sounds only cells that some area covers.
        /// </summary>
        public override AcceptanceReport CanDesignateCell(IntVec3 cell)
        {
            return cell.InBounds(Map) && TractorWorkAreaUtility.AnyAreaAt(cell, Map);
        }

        public override void DesignateSingleCell(IntVec3 cell)
        {
            TractorWorkAreaUtility.ClearCellFromAll(cell, Map);
        }

        public override void SelectedUpdate()
        {
            GenUI.RenderMouseoverBracket();
            TractorWorkAreaUtility.MarkAllForDraw(Map);
        }
    }
}
