/*
 * Holds job defs that RimWorld's DefOf system fills by field name once defs are loaded.
 */
using RimWorld;

namespace AutoTractorAI
{
    [DefOf]
    public static class ATA_JobDefOf
    {
        public static JobDef ATA_BoardTractorAndFarm;
        public static JobDef ATA_UnloadTractor;

        static ATA_JobDefOf()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(ATA_JobDefOf));
        }
    }
}
