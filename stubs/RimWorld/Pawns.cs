// Stand-in for the game's pawn needs, skills, factions and food kinds.
using System;
using System.Collections.Generic;
using Verse;

namespace RimWorld
{
    public enum FoodPreferability
    {
        Undefined, NeverForNutrition, DesperateOnly, DesperateOnlyForHumanlikes, RawBad, RawTasty,
        MealAwful, MealSimple, MealFine, MealLavish
    }

    public enum HungerCategory { Fed, Hungry, UrgentlyHungry, Starving }

    public class Faction
    {
        public static readonly Faction OfPlayer = new Faction { isPlayer = true };
        private bool isPlayer;

        public bool IsPlayer => isPlayer;
    }

    public class Need
    {
        public float MaxLevel = 1f;
        public float fallPerTick;
        private float curLevel = 1f;

        public float CurLevel
        {
            get => curLevel;
            set => curLevel = Math.Clamp(value, 0f, MaxLevel);
        }

        public float CurLevelPercentage
        {
            get => CurLevel / MaxLevel;
            set => CurLevel = value * MaxLevel;
        }

        public void NeedTick() => CurLevel -= fallPerTick;
    }

    public class Need_Food : Need
    {
        public HungerCategory CurCategory =>
            CurLevelPercentage <= 0f ? HungerCategory.Starving
            : CurLevelPercentage < 0.15f ? HungerCategory.UrgentlyHungry
            : CurLevelPercentage < 0.3f ? HungerCategory.Hungry
            : HungerCategory.Fed;
    }

    public class Need_Rest : Need { }

    public class Need_Joy : Need { }

    public class Pawn_NeedsTracker
    {
        public Pawn pawn;
        /// <summary>
        /// Every pawn here has all three needs from the start, each falling at a fixed rate. The
        /// game gives a pawn only the needs its race and state call for.
        /// </summary>
        public Need_Food food = new Need_Food { fallPerTick = 0.0002f };
        public Need_Rest rest = new Need_Rest { fallPerTick = 0.0001f };
        public Need_Joy joy = new Need_Joy { fallPerTick = 0.0001f };

        public Pawn_NeedsTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public void NeedsTrackerTick()
        {
            food.NeedTick();
            rest.NeedTick();
            joy.NeedTick();
        }

        public void ExposeData()
        {
            float f = food.CurLevel, r = rest.CurLevel, j = joy.CurLevel;
            Scribe_Values.Look(ref f, "food", 1f);
            Scribe_Values.Look(ref r, "rest", 1f);
            Scribe_Values.Look(ref j, "joy", 1f);
            food.CurLevel = f;
            rest.CurLevel = r;
            joy.CurLevel = j;
        }
    }

    public class SkillRecord
    {
        public SkillDef def;
        public int levelInt;

        public int Level
        {
            get => levelInt;
            set => levelInt = Math.Clamp(value, 0, 20);
        }
    }

    public class Pawn_SkillTracker
    {
        public Pawn pawn;
        public List<SkillRecord> skills = new List<SkillRecord>();

        public Pawn_SkillTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        /// <summary>A skill the pawn has never had is made at level 0.</summary>
        public SkillRecord GetSkill(SkillDef skillDef)
        {
            // The game's tracker holds a record for every skill, and when asked for one it lacks
            // it logs an error and returns its first skill. This stub adds a new level-0 record
            // instead.
            SkillRecord record = skills.Find(s => s.def == skillDef);
            if (record == null)
            {
                record = new SkillRecord { def = skillDef };
                skills.Add(record);
            }
            return record;
        }

        public void ExposeData()
        {
            foreach (SkillDef skillDef in DefDatabase<SkillDef>.AllDefs)
            {
                int level = GetSkill(skillDef).Level;
                Scribe_Values.Look(ref level, "skill_" + skillDef.defName);
                GetSkill(skillDef).Level = level;
            }
        }
    }
}
