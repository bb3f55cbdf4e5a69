// Does the host's part for the mod: loads it and a map, uses its designators and gizmos, ticks
// the game, draws the settings page, and saves and loads the game.
using System;
using System.IO;
using System.Linq;
using AutoTractorAI;
using HarmonyLib;
using RimWorld;
using Vehicles;
using Verse;

// Walks up from the folder the program runs in, one parent at a time, until it finds the folder
// that holds About/About.xml, and uses that folder as the mod folder.
string modFolder = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(modFolder, "About", "About.xml")))
{
    modFolder = Path.GetDirectoryName(modFolder.TrimEnd(Path.DirectorySeparatorChar));
}
// A map file given as the first argument replaces the bundled example farm.
string mapFile = args.Length > 0 ? args[0] : Path.Combine(modFolder, "example", "farm.txt");
// The config folder is emptied at start, so nothing written by an earlier run is read back. The
// save at the end goes into this folder as well.
StandInHost.ConfigFolder = Path.Combine(Path.GetTempPath(), "autotractor-example");
if (Directory.Exists(StandInHost.ConfigFolder))
{
    Directory.Delete(StandInHost.ConfigFolder, true);
}

Console.WriteLine("== Loading the mod");
// Single throws unless loading yields exactly one mod of this type.
AutoTractorAIMod mod = StandInHost.LoadMod(modFolder).OfType<AutoTractorAIMod>().Single();
// Lists every method Harmony has patched so far, with how many prefixes, postfixes and finalizers
// each one carries.
foreach (var method in Harmony.GetAllPatchedMethods())
{
    Patches info = Harmony.GetPatchInfo(method);
    Console.WriteLine($"patched {method.DeclaringType.FullName}.{method.Name}: {info.Prefixes.Count} prefix, {info.Postfixes.Count} postfix, {info.Finalizers.Count} finalizer");
}

Map map;
try
{
    map = StandInHost.LoadMap(mapFile);
}
catch (Exception e) when (e is IOException || e is InvalidDataException)
{
    Console.WriteLine(e.Message);
    return 1;
}
// The first spawned vehicle is used as the tractor for the whole run.
VehiclePawn tractor = map.mapPawns.AllPawnsSpawned.OfType<VehiclePawn>().FirstOrDefault();
if (tractor == null)
{
    Console.WriteLine($"{mapFile}: the map file has no tractor");
    return 1;
}
Console.WriteLine($"== Map {Path.GetFileName(mapFile)}: {map.Size.x}x{map.Size.z}, {map.mapPawns.AllPawnsSpawned.Count} pawns");
IntVec3[] growCells = map.zoneManager.AllZones.OfType<Zone_Growing>().SelectMany(z => z.Cells).ToArray();

// Opening the work-area designator shows a menu of choices. Picking the any-tractor option before
// painting makes all growing cells a work area for any tractor.
new Designator_TractorWorkZone().ProcessInput(null);
FloatMenu menu = Find.WindowStack.Last<FloatMenu>();
Console.WriteLine("area menu: " + string.Join(", ", menu.Options.Select(o => o.Label)));
menu.Choose("ATA_AnyTractor".Translate());
new Designator_TractorWorkZone().DesignateMultiCell(growCells);
// The expand designator's menu is answered with this tractor's label. Then only the first two
// growing cells are painted, and the second of those two is cleared again.
new Designator_TractorWorkZone_Expand().ProcessInput(null);
Find.WindowStack.Last<FloatMenu>().Choose(tractor.LabelShort);
new Designator_TractorWorkZone().DesignateMultiCell(growCells.Take(2));
new Designator_TractorWorkAreaClear().DesignateMultiCell(growCells.Skip(1).Take(1));
foreach (Area area in map.areaManager.AllAreas)
{
    Console.WriteLine($"area '{area.Label}': {area.ActiveCells.Count()} cells");
}
// Parking goes two cells south of the tractor, and the expand designator adds the cell just east
// of that one.
IntVec3 park = tractor.Position + new IntVec3(0, 0, -2);
new Designator_TractorParkingZone().DesignateMultiCell(new[] { park });
new Designator_TractorParkingZone_Expand().DesignateMultiCell(new[] { park + new IntVec3(1, 0, 0) });
foreach (Zone zone in map.zoneManager.AllZones)
{
    Console.WriteLine($"zone '{zone.label}': {zone.Cells.Count} cells");
}
foreach (Command_Toggle toggle in tractor.GetGizmos().OfType<Command_Toggle>())
{
    Console.WriteLine($"gizmo '{toggle.defaultLabel}': active={toggle.isActive()}");
}
// The last toggle gizmo is clicked twice, so its toggle action runs twice.
Command_Toggle autoUse = tractor.GetGizmos().OfType<Command_Toggle>().Last();
autoUse.ProcessInput(null);
autoUse.ProcessInput(null);

Console.WriteLine("== Ticking");
AutoTractorAIMod.Settings.debugLogging = true;
string last = "";
// Runs at most 200 steps of 60 ticks each, which is 12000 ticks in all.
for (int step = 0; step < 200; step++)
{
    StandInHost.Tick(60);
    string cargo = string.Join(", ", tractor.inventory.innerContainer.Cast<Thing>().Select(t => t.stackCount + " " + t.LabelShort));
    int gravel = map.AllCells.Count(c => c.GetTerrain(map).defName == "Gravel");
    int seedlings = map.listerThings.AllThings.OfType<Plant>().Count(p => p.Growth < 0.05f);
    string state = $"tractor at {tractor.Position}, aboard [{string.Join(", ", tractor.AllPawnsAboard)}], drafted {tractor.Drafted}, "
        + $"cargo [{cargo}], gravel cells {gravel}, seedlings {seedlings}, stored {StoredCount(map)}";
    // A state is printed only when it differs from the one before, so steps where nothing changes
    // print nothing.
    if (state != last)
    {
        Console.WriteLine($"-- tick {Find.TickManager.TicksGame}: {state}");
        last = state;
    }
    // Ends the loop early once the stockpiles hold something and the tractor carries nothing.
    if (StoredCount(map) > 0 && cargo.Length == 0)
    {
        break;
    }
}
Console.WriteLine($"{tractor.LabelShort} parked at {tractor.Position}, on cooldown: {map.GetComponent<AutoTractorMapComponent>().IsVehicleOnCooldown(tractor)}");

Console.WriteLine("== Settings page");
// Queues 5 as the value the next slider input reads. The page is drawn with a default rect, each
// row it recorded is printed, and then the growing-skill setting shows what the slider wrote.
Listing_Standard.SliderInput.Enqueue(5);
mod.DoSettingsWindowContents(default);
Listing_Standard.Last.Rows.ForEach(row => Console.WriteLine("  " + row));
Console.WriteLine("minimum growing skill written: " + AutoTractorAIMod.Settings.minimumGrowingSkill);

Console.WriteLine("== Save and load");
// The game is saved into the config folder and loaded back. The loaded map's things, areas, zones
// and vehicles are then printed so they can be compared with the run.
string save = Path.Combine(StandInHost.ConfigFolder, "example-save.xml");
StandInHost.SaveGame(save);
Map loaded = StandInHost.LoadGame(save);
Console.WriteLine($"loaded: {loaded.listerThings.AllThings.Count} things, areas [{string.Join(", ", loaded.areaManager.AllAreas.Select(a => a.Label))}], zones [{string.Join(", ", loaded.zoneManager.AllZones.Select(z => z.label))}]");
foreach (VehiclePawn v in loaded.mapPawns.AllPawnsSpawned.OfType<VehiclePawn>())
{
    Console.WriteLine($"{v.LabelShort} at {v.Position}: cargo {v.inventory.innerContainer.Count} stacks, auto-sow {v.GetComp<CompAutoSowTractor>().AutoSowEnabled}");
}
return 0;

// Sums the stack counts of every non-pawn thing on stockpile cells, so a pawn standing there does
// not count.
static int StoredCount(Map map) => map.zoneManager.AllZones.OfType<Zone_Stockpile>().SelectMany(z => z.Cells)
    .SelectMany(c => c.GetThingList(map)).Where(t => !(t is Pawn)).Sum(t => t.stackCount);
