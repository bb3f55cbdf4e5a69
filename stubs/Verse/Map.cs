// Stand-in for the game's map: cells, terrain, things, areas, zones, designations, conditions
// and map components, plus the breadth-first path search the pathers use.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x; this.y = y; this.z = z;
        }

        public static readonly IntVec3 Invalid = new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public int LengthHorizontalSquared => x * x + z * z;

        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public bool Equals(IntVec3 other) => this == other;
        public override bool Equals(object obj) => obj is IntVec3 other && this == other;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";

        public static IntVec3 FromString(string s)
        {
            string[] parts = s.Trim('(', ')', ' ').Split(',');
            return new IntVec3(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
        }

        public bool AdjacentToOrOn(IntVec3 other) => Math.Abs(x - other.x) <= 1 && Math.Abs(z - other.z) <= 1;
    }

    public struct LocalTargetInfo
    {
        private readonly Thing thing;
        private readonly IntVec3 cell;

        public LocalTargetInfo(Thing thing)
        {
            this.thing = thing;
            cell = IntVec3.Invalid;
        }

        public LocalTargetInfo(IntVec3 cell)
        {
            thing = null;
            this.cell = cell;
        }

        public Thing Thing => thing;
        public bool HasThing => thing != null;
        public IntVec3 Cell => thing != null ? thing.Position : cell;
        public bool IsValid => thing != null || cell.IsValid;

        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo(c);

        public bool SameAs(LocalTargetInfo other) => thing != null ? thing == other.thing : other.thing == null && cell == other.cell;
    }

    public sealed class Map : IThingHolder
    {
        public IntVec3 Size;
        public TerrainGrid terrainGrid;
        public readonly bool[] walls;
        public readonly ListerThings listerThings = new ListerThings();
        public readonly MapPawns mapPawns = new MapPawns();
        public readonly AreaManager areaManager;
        public readonly ZoneManager zoneManager;
        public readonly DesignationManager designationManager;
        public readonly GameConditionManager gameConditionManager = new GameConditionManager();
        public readonly ReservationManager reservationManager = new ReservationManager();
        public readonly List<MapComponent> components = new List<MapComponent>();

        public Map(int width, int height)
        {
            Size = new IntVec3(width, 1, height);
            terrainGrid = new TerrainGrid(this);
            walls = new bool[width * height];
            areaManager = new AreaManager(this);
            zoneManager = new ZoneManager(this);
            designationManager = new DesignationManager(this);
        }

        public int CellIndex(IntVec3 c) => c.z * Size.x + c.x;

        public IEnumerable<IntVec3> AllCells
        {
            get
            {
                for (int z = 0; z < Size.z; z++)
                {
                    for (int x = 0; x < Size.x; x++)
                    {
                        yield return new IntVec3(x, 0, z);
                    }
                }
            }
        }

        public bool Passable(IntVec3 c) => c.InBounds(this) && !walls[CellIndex(c)];

        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Breadth-first search over passable cells, four ways. The returned cells run from the
        /// first step to the end cell (empty when already there); null when unreachable.
        /// </summary>
        public List<IntVec3> FindPath(IntVec3 start, IntVec3 dest, PathEndMode peMode)
        {
            Func<IntVec3, bool> isEnd = peMode == PathEndMode.Touch ? c => c.AdjacentToOrOn(dest) && (c == dest || Passable(c)) : c => c == dest;
            if (!dest.InBounds(this) || (peMode != PathEndMode.Touch && !Passable(dest)))
            {
                return null;
            }
            var from = new Dictionary<IntVec3, IntVec3> { [start] = start };
            var queue = new Queue<IntVec3>();
            queue.Enqueue(start);
            // Only four directions at uniform cost, so paths never go diagonally, unlike the
            // game's pathfinder, which also steps diagonally and weighs each cell's path cost.
            IntVec3[] steps = { new IntVec3(1, 0, 0), new IntVec3(-1, 0, 0), new IntVec3(0, 0, 1), new IntVec3(0, 0, -1) };
            while (queue.Count > 0)
            {
                IntVec3 c = queue.Dequeue();
                if (isEnd(c))
                {
                    var path = new List<IntVec3>();
                    for (IntVec3 p = c; p != start; p = from[p])
                    {
                        path.Insert(0, p);
                    }
                    return path;
                }
                foreach (IntVec3 step in steps)
                {
                    IntVec3 next = c + step;
                    if (Passable(next) && !from.ContainsKey(next))
                    {
                        from[next] = c;
                        queue.Enqueue(next);
                    }
                }
            }
            return null;
        }
    }

    public sealed class TerrainGrid
    {
        private readonly Map map;
        public TerrainDef[] grid;

        public TerrainGrid(Map map)
        {
            this.map = map;
            grid = new TerrainDef[map.Size.x * map.Size.z];
        }

        public TerrainDef TerrainAt(IntVec3 c) => grid[map.CellIndex(c)];

        public void SetTerrain(IntVec3 c, TerrainDef newTerr) => grid[map.CellIndex(c)] = newTerr;
    }

    public sealed class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();

        public void Add(Thing t) => AllThings.Add(t);
        public void Remove(Thing t) => AllThings.Remove(t);
    }

    public sealed class MapPawns
    {
        private readonly List<Pawn> pawns = new List<Pawn>();

        public IReadOnlyList<Pawn> AllPawnsSpawned => pawns;

        public void Add(Pawn p) => pawns.Add(p);
        public void Remove(Pawn p) => pawns.Remove(p);
    }

    public static class GridsUtility
    {
        /// <summary>
        /// Also demands y == 0, unlike the game's check, which looks only at x and z; a cell with
        /// any other y counts as out of bounds here, so Passable and FindPath reject it.
        /// </summary>
        public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z && c.y == 0;

        public static IEnumerable<Thing> GetThingList(this IntVec3 c, Map map) => map.listerThings.AllThings.Where(t => t.Position == c).ToList();

        public static Plant GetPlant(this IntVec3 c, Map map) => c.GetThingList(map).OfType<Plant>().FirstOrDefault();

        public static TerrainDef GetTerrain(this IntVec3 c, Map map) => map.terrainGrid.TerrainAt(c);

        public static Zone GetZone(this IntVec3 c, Map map) => map.zoneManager.ZoneAt(c);

        public static Pawn GetFirstPawn(this IntVec3 c, Map map) => c.GetThingList(map).OfType<Pawn>().FirstOrDefault();
    }

    public sealed class AreaManager : IExposable
    {
        public Map map;
        public List<Area> AllAreas = new List<Area>();
        private int nextId = 1;

        public AreaManager(Map map)
        {
            this.map = map;
        }

        public int NextId() => nextId++;

        public void ExposeData()
        {
            Scribe_Values.Look(ref nextId, "nextId", 1);
            Scribe_Collections.Look(ref AllAreas, "areas", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                AllAreas ??= new List<Area>();
                foreach (Area area in AllAreas)
                {
                    area.areaManager = this;
                }
            }
        }
    }

    public abstract class Area : IExposable, ILoadReferenceable
    {
        public AreaManager areaManager;
        public int ID = -1;
        private HashSet<IntVec3> cells = new HashSet<IntVec3>();
        public int drawRequests;

        protected Area() { }

        protected Area(AreaManager areaManager)
        {
            this.areaManager = areaManager;
            ID = areaManager.NextId();
        }

        public bool this[IntVec3 c]
        {
            get => cells.Contains(c);
            set
            {
                if (value)
                {
                    cells.Add(c);
                }
                else
                {
                    cells.Remove(c);
                }
            }
        }

        public IEnumerable<IntVec3> ActiveCells => cells.OrderBy(c => c.z).ThenBy(c => c.x).ToList();

        /// <summary>No renderer here: the request is only counted.</summary>
        public void MarkForDraw() => drawRequests++;

        public abstract string Label { get; }
        public abstract Color Color { get; }
        public abstract int ListPriority { get; }
        public virtual bool Mutable => true;

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref ID, "ID", -1);
            List<IntVec3> list = cells.ToList();
            Scribe_Collections.Look(ref list, "cells", LookMode.Value);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                cells = new HashSet<IntVec3>(list ?? new List<IntVec3>());
            }
        }

        public virtual string GetUniqueLoadID() => "Area_" + ID;
    }

    public interface IPlantToGrowSettable
    {
        ThingDef GetPlantDefToGrow();
    }

    public sealed class ZoneManager : IExposable
    {
        public Map map;
        public List<Zone> AllZones = new List<Zone>();
        private int nextId = 1;

        public ZoneManager(Map map)
        {
            this.map = map;
        }

        public int NextId() => nextId++;

        public Zone ZoneAt(IntVec3 c) => AllZones.FirstOrDefault(z => z.Cells.Contains(c));

        public void RegisterZone(Zone zone)
        {
            zone.zoneManager = this;
            AllZones.Add(zone);
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref nextId, "nextId", 1);
            Scribe_Collections.Look(ref AllZones, "zones", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                AllZones ??= new List<Zone>();
                foreach (Zone zone in AllZones)
                {
                    zone.zoneManager = this;
                }
            }
        }
    }

    public abstract class Zone : IExposable, ILoadReferenceable
    {
        public string label;
        public int ID = -1;
        public ZoneManager zoneManager;
        public Color color;
        private List<IntVec3> cells = new List<IntVec3>();

        protected Zone() { }

        protected Zone(string baseLabel, ZoneManager zoneManager)
        {
            this.zoneManager = zoneManager;
            ID = zoneManager.NextId();
            label = baseLabel + " " + ID;
            color = NextZoneColor;
        }

        public List<IntVec3> Cells => cells;
        public Map Map => zoneManager.map;

        protected abstract Color NextZoneColor { get; }

        public void AddCell(IntVec3 c)
        {
            // A cell already in the zone is skipped silently; the game's AddCell logs an error for
            // it.
            if (!cells.Contains(c))
            {
                cells.Add(c);
            }
        }

        public void RemoveCell(IntVec3 c) => cells.Remove(c);

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref label, "label");
            Scribe_Values.Look(ref ID, "ID", -1);
            Scribe_Collections.Look(ref cells, "cells", LookMode.Value);
            if (Scribe.mode == LoadSaveMode.LoadingVars && cells == null)
            {
                cells = new List<IntVec3>();
            }
        }

        public string GetUniqueLoadID() => "Zone_" + ID;
    }

    public sealed class Designation
    {
        public LocalTargetInfo target;
        public DesignationDef def;
        public DesignationManager designationManager;

        public Designation(LocalTargetInfo target, DesignationDef def)
        {
            this.target = target;
            this.def = def;
        }

        public void Delete() => designationManager.RemoveDesignation(this);
    }

    public sealed class DesignationManager
    {
        public Map map;
        public readonly List<Designation> AllDesignations = new List<Designation>();

        public DesignationManager(Map map)
        {
            this.map = map;
        }

        public void AddDesignation(Designation designation)
        {
            designation.designationManager = this;
            AllDesignations.Add(designation);
        }

        public void RemoveDesignation(Designation designation) => AllDesignations.Remove(designation);

        public Designation DesignationOn(Thing t, DesignationDef def) => AllDesignations.FirstOrDefault(d => d.target.Thing == t && d.def == def);
    }

    public sealed class GameConditionManager
    {
        public readonly List<GameConditionDef> ActiveConditions = new List<GameConditionDef>();

        public bool ConditionIsActive(GameConditionDef def) => ActiveConditions.Contains(def);
    }

    public abstract class MapComponent : IExposable
    {
        public Map map;

        protected MapComponent(Map map)
        {
            this.map = map;
        }

        public virtual void ExposeData() { }
        public virtual void MapComponentTick() { }
    }

    public sealed class TickManager
    {
        public int TicksGame;
    }

    public static class Find
    {
        public static Map CurrentMap;
        public static TickManager TickManager = new TickManager();
        public static WindowStack WindowStack = new WindowStack();
        public static DesignatorManager DesignatorManager = new DesignatorManager();
    }
}
