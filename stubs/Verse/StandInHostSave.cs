// Stand-in for the game's save files: the whole current map written through Scribe and read back.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
    public static partial class StandInHost
    {
        /// <summary>
        /// Only the current map, the tick count and the parts below are written here, whereas
        /// RimWorld's own save holds the whole game, including the world and every map.
        /// </summary>
        public static void SaveGame(string file) => Scribe.SaveToFile(new SavedGame { map = Find.CurrentMap }, file, "savegame");

        /// <summary>Reads the map back, resolves references by load id, runs PostLoadInit, and makes it current.</summary>
        public static Map LoadGame(string file)
        {
            SavedGame game = new SavedGame();
            Scribe.LoadFromFile(game, file);
            Find.CurrentMap = game.map;
            return game.map;
        }

        private sealed class SavedGame : IExposable
        {
            public Map map;
            private List<string> designationDefs;

            public void ExposeData()
            {
                int ticks = Find.TickManager.TicksGame;
                Scribe_Values.Look(ref ticks, "ticksGame");
                IntVec3 size = map?.Size ?? IntVec3.Invalid;
                Scribe_Values.Look(ref size, "size");
                if (Scribe.mode == LoadSaveMode.LoadingVars)
                {
                    Find.TickManager.TicksGame = ticks;
                    map = new Map(size.x, size.z);
                }
                List<string> terrain = map.AllCells.Select(c => c.GetTerrain(map)?.defName ?? "").ToList();
                Scribe_Collections.Look(ref terrain, "terrain", LookMode.Value);
                List<IntVec3> walls = map.AllCells.Where(c => !map.Passable(c)).ToList();
                Scribe_Collections.Look(ref walls, "walls", LookMode.Value);
                List<Thing> things = map.listerThings.AllThings.ToList();
                Scribe_Collections.Look(ref things, "things", LookMode.Deep);
                List<string> conditions = map.gameConditionManager.ActiveConditions.Select(d => d.defName).ToList();
                Scribe_Collections.Look(ref conditions, "conditions", LookMode.Value);
                List<Thing> designated = map.designationManager.AllDesignations.Select(d => d.target.Thing).ToList();
                Scribe_Collections.Look(ref designated, "designationTargets", LookMode.Reference);
                if (Scribe.mode == LoadSaveMode.Saving)
                {
                    designationDefs = map.designationManager.AllDesignations.Select(d => d.def.defName).ToList();
                }
                Scribe_Collections.Look(ref designationDefs, "designationDefs", LookMode.Value);
                if (Scribe.mode == LoadSaveMode.LoadingVars)
                {
                    int i = 0;
                    foreach (IntVec3 c in map.AllCells)
                    {
                        map.terrainGrid.SetTerrain(c, DefDatabase<TerrainDef>.GetNamedSilentFail(terrain[i++]));
                    }
                    walls.ForEach(c => map.walls[map.CellIndex(c)] = true);
                    things.ForEach(t => GenSpawn.Spawn(t, t.Position, map));
                    conditions.ForEach(d => map.gameConditionManager.ActiveConditions.Add(DefDatabase<GameConditionDef>.GetNamed(d)));
                    map.components.AddRange(InstancesOfEach<MapComponent>(map));
                }
                if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
                {
                    for (int i = 0; i < designated.Count; i++)
                    {
                        map.designationManager.AddDesignation(new Designation(designated[i], DefDatabase<DesignationDef>.GetNamed(designationDefs[i])));
                    }
                }
                Scribe.Nested(map.areaManager, "areaManager");
                Scribe.Nested(map.zoneManager, "zoneManager");
                foreach (MapComponent component in map.components)
                {
                    Scribe.Nested(component, component.GetType().Name);
                }
            }
        }
    }
}
