// Stand-in for the game's RimWorld def classes and [DefOf] holders, filled by StandInHost.LoadMod.
using System;
using Verse;

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefOfAttribute : Attribute { }

    /// <summary>
    /// The game's helper warns when a [DefOf] class is used before its defs are bound; this stub
    /// never warns.
    /// </summary>
    public static class DefOfHelper
    {
        /// <summary>The host fills every [DefOf] class after loading the defs, so there is nothing to do here.</summary>
        public static void EnsureInitializedInCtor(Type defOf) { }
    }

    public class JobDef : Def
    {
        public Type driverClass;
    }

    public class WorkGiverDef : Def
    {
        public Type giverClass;
        public WorkTypeDef workType;
        public int priorityInType;
        private WorkGiver worker;

        public WorkGiver Worker
        {
            get
            {
                if (worker == null)
                {
                    worker = (WorkGiver)Activator.CreateInstance(giverClass);
                    worker.def = this;
                }
                return worker;
            }
        }
    }

    [DefOf]
    public static class JobDefOf
    {
        public static JobDef Ingest;
    }

    [DefOf]
    public static class StatDefOf
    {
        public static StatDef Nutrition;
    }

    [DefOf]
    public static class SkillDefOf
    {
        public static SkillDef Plants;
    }

    [DefOf]
    public static class SoundDefOf
    {
        public static SoundDef Designate_DragAreaDelete;
        public static SoundDef Designate_ZoneDelete;
        public static SoundDef Designate_DragAreaAdd;
        public static SoundDef Designate_DragZone_Changed;
        public static SoundDef Designate_ZoneAdd_AllowedArea;
    }

    [DefOf]
    public static class KeyBindingDefOf
    {
        public static KeyBindingDef Misc4;
        public static KeyBindingDef Misc5;
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef TaskCompletion;
    }

    [DefOf]
    public static class DrawStyleCategoryDefOf
    {
        public static DrawStyleCategoryDef Areas;
    }
}
