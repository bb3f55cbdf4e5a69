// Stand-in for the game's things: items, plants, pawns with their trackers, comps and containers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public interface IThingHolder { }

    public enum ThingPlaceMode { Direct }

    public class Thing : ILoadReferenceable, IExposable
    {
        public ThingDef def;
        public int thingIDNumber;
        public int stackCount = 1;
        public string label;
        public ThingOwner holdingOwner;
        private IntVec3 position = IntVec3.Invalid;
        private Map map;
        private bool destroyed;

        public string ThingID => def.defName + thingIDNumber;
        public virtual string LabelShort => label ?? def.label ?? def.defName;
        public bool Spawned => map != null;
        public bool Destroyed => destroyed;
        public Map Map => map;
        public Map MapHeld => map ?? (holdingOwner?.Owner as Thing)?.MapHeld;

        /// <summary>A thing held by another thing, such as a pawn aboard a vehicle, stands where its holder stands.</summary>
        public virtual IntVec3 Position
        {
            // In RimWorld, Position returns only the thing's own stored cell, and PositionHeld is
            // the property that follows a holder; in this stub, Position follows the holder
            // itself.
            get => holdingOwner?.Owner is Thing holder ? holder.Position : position;
            set => position = value;
        }

        public virtual IThingHolder ParentHolder => holdingOwner?.Owner;

        public virtual void SpawnSetup(Map map)
        {
            this.map = map;
            map.listerThings.Add(this);
        }

        public virtual void DeSpawn()
        {
            map.listerThings.Remove(this);
            map = null;
        }

        /// <summary>
        /// Destroying a thing a second time returns silently here, whereas RimWorld logs an error;
        /// this stub also takes no DestroyMode argument.
        /// </summary>
        public virtual void Destroy()
        {
            if (destroyed)
            {
                return;
            }
            if (Spawned)
            {
                DeSpawn();
            }
            holdingOwner?.Remove(this);
            destroyed = true;
        }

        public Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                holdingOwner?.Remove(this);
                if (Spawned)
                {
                    DeSpawn();
                }
                return this;
            }
            Thing piece = ThingMaker.MakeThing(def);
            piece.stackCount = count;
            stackCount -= count;
            return piece;
        }

        public virtual void Tick() { }

        public virtual void ExposeData()
        {
            string defName = def?.defName;
            Scribe_Values.Look(ref defName, "def");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                def = DefDatabase<ThingDef>.GetNamed(defName);
            }
            Scribe_Values.Look(ref thingIDNumber, "id");
            ThingMaker.NoteLoadedId(thingIDNumber);
            Scribe_Values.Look(ref stackCount, "stackCount", 1);
            Scribe_Values.Look(ref position, "pos", IntVec3.Invalid);
            Scribe_Values.Look(ref label, "label");
        }

        public virtual string GetUniqueLoadID() => "Thing_" + ThingID;

        public override string ToString() => LabelShort;
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();

        public void InitializeComps()
        {
            comps.Clear();
            foreach (CompProperties props in def.comps)
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        public T GetComp<T>() where T : ThingComp
        {
            for (int i = 0; i < comps.Count; i++)
            {
                if (comps[i] is T comp)
                {
                    return comp;
                }
            }
            return null;
        }

        public virtual IEnumerable<Gizmo> GetGizmos()
        {
            return comps.SelectMany(c => c.CompGetGizmosExtra());
        }

        public override void Tick()
        {
            for (int i = 0; i < comps.Count; i++)
            {
                comps[i].CompTick();
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                InitializeComps();
            }
            for (int i = 0; i < comps.Count; i++)
            {
                comps[i].PostExposeData();
            }
        }
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void CompTick() { }
        public virtual void PostExposeData() { }
        public virtual IEnumerable<Gizmo> CompGetGizmosExtra() { yield break; }
    }

    public class Plant : Thing
    {
        private float growth;

        public float Growth
        {
            get => growth;
            set => growth = Math.Clamp(value, 0f, 1f);
        }

        public bool HarvestableNow => def.plant.harvestedThingDef != null && growth >= def.plant.harvestMinGrowth;

        /// <summary>
        /// Yield here is harvestYield times growth as a float, while RimWorld's YieldNow returns a
        /// whole number and applies further factors such as the plant's health.
        /// </summary>
        public float YieldNow() => HarvestableNow ? def.plant.harvestYield * growth : 0f;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref growth, "growth");
        }
    }

    public class Pawn : ThingWithComps, IThingHolder
    {
        public Pawn_NeedsTracker needs;
        public Pawn_SkillTracker skills;
        public Pawn_CarryTracker carryTracker;
        public Pawn_InventoryTracker inventory;
        public Pawn_JobTracker jobs;
        public Pawn_PathFollower pather;
        public Faction faction;
        public bool downed;

        public Faction Faction => faction;
        public bool Downed => downed;
        public RaceProperties RaceProps => def.race ?? new RaceProperties();
        public bool IsColonist => faction != null && faction.IsPlayer && RaceProps.Humanlike;

        public virtual void InitializeTrackers()
        {
            carryTracker = new Pawn_CarryTracker(this);
            inventory = new Pawn_InventoryTracker(this);
            jobs = new Pawn_JobTracker(this);
            pather = new Pawn_PathFollower(this);
            if (RaceProps.Humanlike)
            {
                needs = new Pawn_NeedsTracker(this);
                skills = new Pawn_SkillTracker(this);
            }
        }

        public override void SpawnSetup(Map map)
        {
            base.SpawnSetup(map);
            map.mapPawns.Add(this);
        }

        public override void DeSpawn()
        {
            Map.mapPawns.Remove(this);
            base.DeSpawn();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                InitializeTrackers();
            }
            Scribe_Values.Look(ref downed, "downed");
            bool player = faction != null;
            Scribe_Values.Look(ref player, "playerFaction");
            faction = player ? Faction.OfPlayer : null;
            needs?.ExposeData();
            skills?.ExposeData();
            Scribe_Deep.Look(ref inventory.innerContainer, "inventory", inventory);
        }
    }

    public class Pawn_CarryTracker : IThingHolder
    {
        public Pawn pawn;
        public ThingOwner<Thing> innerContainer;

        public Pawn_CarryTracker(Pawn pawn)
        {
            this.pawn = pawn;
            innerContainer = new ThingOwner<Thing>(this);
        }

        public Thing CarriedThing => innerContainer.Count > 0 ? innerContainer[0] : null;

        /// <summary>
        /// The mode argument is ignored, so the thing lands exactly on dropLoc or the drop fails,
        /// whereas RimWorld's Near mode can search nearby cells.
        /// </summary>
        public bool TryDropCarriedThing(IntVec3 dropLoc, ThingPlaceMode mode, out Thing resultingThing)
        {
            resultingThing = CarriedThing;
            Map map = pawn.Map;
            if (resultingThing == null || map == null || !dropLoc.InBounds(map) || !map.Passable(dropLoc))
            {
                return false;
            }
            innerContainer.Remove(resultingThing);
            resultingThing = GenPlace.PlaceOrMerge(resultingThing, dropLoc, map);
            return true;
        }
    }

    public class Pawn_InventoryTracker : IThingHolder
    {
        public Pawn pawn;
        public ThingOwner<Thing> innerContainer;

        public Pawn_InventoryTracker(Pawn pawn)
        {
            this.pawn = pawn;
            innerContainer = new ThingOwner<Thing>(this);
        }

        /// <summary>
        /// This only adds the item, while RimWorld's version also marks it unforbidden.
        /// </summary>
        public bool TryAddAndUnforbid(Thing item) => innerContainer.TryAdd(item);
    }

    public abstract class ThingOwner : IEnumerable, IExposable
    {
        public IThingHolder Owner;

        public abstract int Count { get; }
        protected abstract IList<Thing> Items { get; }

        /// <summary>
        /// Merging here pours the whole stack into the first item of the same def with no stack
        /// limit, whereas RimWorld merges only up to the def's stack limit and keeps any remainder.
        /// </summary>
        public bool TryAdd(Thing item, bool canMergeWithExistingStacks = true)
        {
            if (item == null || item.Destroyed)
            {
                return false;
            }
            if (canMergeWithExistingStacks && !(item is Pawn))
            {
                foreach (Thing existing in Items)
                {
                    if (existing.def == item.def && !existing.Destroyed)
                    {
                        existing.stackCount += item.stackCount;
                        item.Destroy();
                        return true;
                    }
                }
            }
            item.holdingOwner?.Remove(item);
            item.holdingOwner = this;
            Items.Add(item);
            return true;
        }

        public bool Remove(Thing item)
        {
            if (!Items.Remove(item))
            {
                return false;
            }
            item.holdingOwner = null;
            return true;
        }

        public bool Contains(Thing item) => Items.Contains(item);

        /// <summary>Moves up to count of the stack into the other container; returns how many went.</summary>
        public int TryTransferToContainer(Thing item, ThingOwner otherContainer, int count, bool canMergeWithExistingStacks = true)
        {
            if (item == null || !Contains(item) || count <= 0)
            {
                return 0;
            }
            int moved = Math.Min(count, item.stackCount);
            Thing piece = item.SplitOff(moved);
            return otherContainer.TryAdd(piece, canMergeWithExistingStacks) ? moved : 0;
        }

        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();

        public void ExposeData()
        {
            List<Thing> list = Items.ToList();
            Scribe_Collections.Look(ref list, "items", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                Items.Clear();
                foreach (Thing t in list ?? new List<Thing>())
                {
                    t.holdingOwner = this;
                    Items.Add(t);
                }
            }
        }
    }

    public class ThingOwner<T> : ThingOwner where T : Thing
    {
        private readonly List<Thing> items = new List<Thing>();

        public ThingOwner(IThingHolder owner)
        {
            Owner = owner;
        }

        public override int Count => items.Count;
        protected override IList<Thing> Items => items;
        public T this[int index] => (T)items[index];
    }

    public static class ThingMaker
    {
        private static int nextId = 1;

        /// <summary>
        /// The stuff argument is ignored, whereas RimWorld's MakeThing gives the new thing that
        /// stuff.
        /// </summary>
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.thingIDNumber = nextId++;
            if (thing is ThingWithComps withComps)
            {
                withComps.InitializeComps();
            }
            if (thing is Pawn pawn)
            {
                pawn.InitializeTrackers();
            }
            return thing;
        }

        internal static void NoteLoadedId(int id) => nextId = Math.Max(nextId, id + 1);
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map)
        {
            newThing.Position = loc;
            newThing.SpawnSetup(map);
            return newThing;
        }
    }

    public static class GenPlace
    {
        /// <summary>Puts an item on the cell, merging with a stack of the same def lying there.</summary>
        public static Thing PlaceOrMerge(Thing item, IntVec3 cell, Map map)
        {
            Thing same = cell.GetThingList(map).FirstOrDefault(t => t.def == item.def && !(t is Pawn) && t != item);
            if (same != null)
            {
                same.stackCount += item.stackCount;
                item.Destroy();
                return same;
            }
            return GenSpawn.Spawn(item, cell, map);
        }
    }

    public static class GenAdj
    {
        /// <summary>Every thing here covers the one cell it stands on.</summary>
        public static IEnumerable<IntVec3> OccupiedRect(this Thing t)
        {
            // RimWorld's OccupiedRect returns a CellRect sized by the def and the thing's rotation
            // rather than a single cell.
            yield return t.Position;
        }
    }
}
