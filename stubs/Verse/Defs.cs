// Stand-in for the game's def classes and def database: plain data filled by StandInHost.LoadMod.
using System;
using System.Collections.Generic;
using RimWorld;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;

        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> byName = new Dictionary<string, T>();
        private static readonly List<T> all = new List<T>();

        public static IEnumerable<T> AllDefs => all;

        public static void Add(T def)
        {
            if (byName.TryGetValue(def.defName, out T old))
            {
                all.Remove(old);
            }
            byName[def.defName] = def;
            all.Add(def);
        }

        public static T GetNamedSilentFail(string defName)
        {
            return defName != null && byName.TryGetValue(defName, out T def) ? def : null;
        }

        public static T GetNamed(string defName)
        {
            // Throws on an unknown or null name, unlike the game's GetNamed, which logs an error
            // and returns null.
            return GetNamedSilentFail(defName) ?? throw new ArgumentException("No " + typeof(T).Name + " named " + defName);
        }
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public List<CompProperties> comps = new List<CompProperties>();
        public PlantProperties plant;
        public IngestibleProperties ingestible;
        public RaceProperties race;
        public List<StatModifier> statBases = new List<StatModifier>();
    }

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    public class RaceProperties
    {
        public bool humanlike;
        public bool Humanlike => humanlike;

        /// <summary>
        /// Here only a humanlike race eats, and then anything with ingestible properties; the game
        /// checks the thing against the race's food types.
        /// </summary>
        public bool CanEverEat(Thing t) => humanlike && t?.def?.ingestible != null;
    }

    public class TerrainDef : Def
    {
        public float fertility;
    }

    public class PlantProperties
    {
        public ThingDef harvestedThingDef;
        public float harvestYield;
        public float harvestMinGrowth = 0.65f;
        public float harvestAfterGrowth;
        public bool harvestDestroys = true;
        public float fertilityMin = 0.7f;
        public bool completelyIgnoreFertility;

        public bool HarvestDestroys => harvestDestroys;
    }

    public class IngestibleProperties
    {
        public FoodPreferability preferability;
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class DesignationDef : Def { }
    public class SoundDef : Def
    {
        public int maxSimultaneous = 1;
        public bool sustain;
    }
    public class StatDef : Def
    {
        public float defaultBaseValue;
    }
    public class SkillDef : Def { }
    public class KeyBindingDef : Def { }
    public class DrawStyleCategoryDef : Def { }
    public class MessageTypeDef : Def { }
    public class GameConditionDef : Def { }
    public class WorkTypeDef : Def { }
    public class DesignationCategoryDef : Def
    {
        public int order;
        public List<Type> specialDesignatorClasses = new List<Type>();
    }
}
