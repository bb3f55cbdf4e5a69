// Stand-in for the game's map loading: builds a map from the plain-text map file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RimWorld;

namespace Verse
{
    public static partial class StandInHost
    {
        /// <summary>
        /// Builds the map the file describes, makes it the current map and gives it one of each
        /// map component. A bad file throws, naming the file, the line and what is wrong.
        /// </summary>
        public static Map LoadMap(string mapFile)
        {
            if (!File.Exists(mapFile))
            {
                throw new FileNotFoundException(mapFile + ": no such map file");
            }
            Map map = null;
            string[] lines = File.ReadAllLines(mapFile);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] words = lines[i].Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                try
                {
                    if (words[0] == "size")
                    {
                        map = new Map(Int(words, 1), Int(words, 2));
                        Find.CurrentMap = map;
                    }
                    else if (map == null)
                    {
                        throw new InvalidDataException("the map's size must come first");
                    }
                    else
                    {
                        MapCommand(map, words);
                    }
                }
                catch (Exception e) when (e is InvalidDataException || e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
                {
                    throw new InvalidDataException(mapFile + ":" + (i + 1) + ": " + e.Message, e);
                }
            }
            if (map == null)
            {
                throw new InvalidDataException(mapFile + ": no size line");
            }
            map.components.AddRange(InstancesOfEach<MapComponent>(map));
            return map;
        }

        /// <summary>
        /// The game loop on the current map: time advances, colonists' needs fall, pathers move,
        /// comps tick, jobs think and run, then the map components tick.
        /// </summary>
        public static void Tick(int count = 1)
        {
            Map map = Find.CurrentMap;
            for (int n = 0; n < count; n++)
            {
                Find.TickManager.TicksGame++;
                // In the game, Pawn.Tick drives the pather, job tracker and needs itself, and
                // every thing on the map ticks. Here they are called one by one, needs only for
                // colonists, and only spawned pawns tick, so plants never grow.
                foreach (Pawn pawn in map.mapPawns.AllPawnsSpawned.ToList())
                {
                    if (!pawn.Spawned)
                    {
                        continue;
                    }
                    if (pawn.IsColonist)
                    {
                        pawn.needs?.NeedsTrackerTick();
                    }
                    pawn.pather.PatherTick();
                    pawn.Tick();
                    pawn.jobs.JobTrackerTick();
                }
                foreach (MapComponent component in map.components.ToList())
                {
                    component.MapComponentTick();
                }
            }
        }

        private static void MapCommand(Map map, string[] w)
        {
            switch (w[0])
            {
                case "terrain":
                    TerrainDef terrain = Named<TerrainDef>(w[1]);
                    foreach (IntVec3 c in w.Length > 2 ? Rect(map, w, 2) : map.AllCells)
                    {
                        map.terrainGrid.SetTerrain(c, terrain);
                    }
                    break;
                case "plant":
                    ThingDef plantDef = Named<ThingDef>(w[1]);
                    float growth = float.Parse(w[2], CultureInfo.InvariantCulture);
                    foreach (IntVec3 c in Rect(map, w, 3))
                    {
                        Plant plant = (Plant)ThingMaker.MakeThing(plantDef);
                        plant.Growth = growth;
                        GenSpawn.Spawn(plant, c, map);
                    }
                    break;
                case "growzone":
                    Zone_Growing growing = new Zone_Growing(map.zoneManager) { plantDefToGrow = Named<ThingDef>(w[1]) };
                    AddZone(map, growing, Rect(map, w, 2));
                    break;
                case "stockpile":
                    AddZone(map, new Zone_Stockpile(map.zoneManager), Rect(map, w, 1));
                    break;
                case "parking":
                    AddZone(map, (Zone)Activator.CreateInstance(ModType("AutoTractorAI.Zone_TractorParking"), map.zoneManager), Rect(map, w, 1));
                    break;
                case "workarea":
                    Area area = (Area)Activator.CreateInstance(ModType("AutoTractorAI.Area_TractorWork"), map.areaManager);
                    foreach (IntVec3 c in Rect(map, w, 1))
                    {
                        area[c] = true;
                    }
                    map.areaManager.AllAreas.Add(area);
                    break;
                case "wall":
                    foreach (IntVec3 c in Rect(map, w, 1))
                    {
                        map.walls[map.CellIndex(c)] = true;
                    }
                    break;
                case "thing":
                    Thing thing = ThingMaker.MakeThing(Named<ThingDef>(w[1]));
                    thing.stackCount = Int(w, 2);
                    GenSpawn.Spawn(thing, Cell(map, w, 3), map);
                    break;
                case "designate":
                    IntVec3 at = Cell(map, w, 2);
                    Thing target = at.GetThingList(map).FirstOrDefault() ?? throw new InvalidDataException("nothing to designate at " + at);
                    map.designationManager.AddDesignation(new Designation(target, Named<DesignationDef>(w[1])));
                    break;
                case "condition":
                    map.gameConditionManager.ActiveConditions.Add(Named<GameConditionDef>(w[1]));
                    break;
                case "tractor":
                    SpawnPawn(map, "Tractor", w[1], Cell(map, w, 2));
                    break;
                case "colonist":
                    Pawn colonist = SpawnPawn(map, "Human", w[1], Cell(map, w, 2));
                    foreach (string option in w.Skip(4))
                    {
                        string[] kv = option.Split('=');
                        float value = float.Parse(kv[1], CultureInfo.InvariantCulture);
                        switch (kv[0])
                        {
                            case "plants": colonist.skills.GetSkill(SkillDefOf.Plants).Level = (int)value; break;
                            case "food": colonist.needs.food.CurLevel = value; break;
                            case "rest": colonist.needs.rest.CurLevel = value; break;
                            case "joy": colonist.needs.joy.CurLevel = value; break;
                            default: throw new InvalidDataException("unknown colonist option " + kv[0]);
                        }
                    }
                    break;
                default:
                    throw new InvalidDataException("unknown command " + w[0]);
            }
        }

        private static Pawn SpawnPawn(Map map, string defName, string label, IntVec3 cell)
        {
            Pawn pawn = (Pawn)ThingMaker.MakeThing(Named<ThingDef>(defName));
            pawn.label = label;
            pawn.faction = Faction.OfPlayer;
            GenSpawn.Spawn(pawn, cell, map);
            return pawn;
        }

        private static void AddZone(Map map, Zone zone, IEnumerable<IntVec3> cells)
        {
            map.zoneManager.RegisterZone(zone);
            foreach (IntVec3 c in cells)
            {
                zone.AddCell(c);
            }
        }

        private static Type ModType(string name) => GenTypes.GetTypeInAnyAssembly(name) ?? throw new InvalidDataException("the mod is not loaded: no " + name);

        private static T Named<T>(string defName) where T : Def =>
            DefDatabase<T>.GetNamedSilentFail(defName) ?? throw new InvalidDataException("unknown " + typeof(T).Name + " " + defName);

        private static int Int(string[] w, int i) =>
            int.TryParse(w[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : throw new InvalidDataException("not a number: " + w[i]);

        private static IntVec3 Cell(Map map, string[] w, int i)
        {
            IntVec3 c = new IntVec3(Int(w, i), 0, Int(w, i + 1));
            return c.InBounds(map) ? c : throw new InvalidDataException("cell " + c + " is out of bounds");
        }

        private static List<IntVec3> Rect(Map map, string[] w, int i)
        {
            IntVec3 a = Cell(map, w, i), b = Cell(map, w, i + 2);
            return map.AllCells.Where(c => c.x >= Math.Min(a.x, b.x) && c.x <= Math.Max(a.x, b.x) && c.z >= Math.Min(a.z, b.z) && c.z <= Math.Max(a.z, b.z)).ToList();
        }
    }
}
