// The start: does the game's part (loads the mod folder at the repo root through the stand-in,
// makes a map) and prints what the mod brought into the game.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using QuariRo;
using RimWorld.Planet;
using Verse;

// Starts at the build output folder and climbs one parent per pass until a folder holding
// QuariRo.sln is found; that folder is handed to LoadMod as the mod's root.
string modFolder = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(modFolder, "QuariRo.sln"))) modFolder = Path.GetDirectoryName(modFolder);
// LoadMod reads the mod's Defs and keyed XML from this folder, fills DefOf fields, registers its
// MapComponent types, and runs its startup static constructors last.
ModLoader.LoadMod(modFolder, typeof(HarmonyPatches).Assembly);

Console.WriteLine("Defs:");
foreach (ThingDef d in DefDatabase<ThingDef>.AllDefsListForReading.Where(d => d.thingClass.Assembly == typeof(HarmonyPatches).Assembly))
    Console.WriteLine($"  ThingDef {d.defName} -> {d.thingClass.FullName}");
foreach (JobDef d in DefDatabase<JobDef>.AllDefsListForReading)
    Console.WriteLine($"  JobDef {d.defName} -> {d.driverClass.FullName}");

Map map = new Map(10, 10);
Find.Maps.Add(map);
Console.WriteLine("Map components: " + string.Join(", ", map.components.Select(c => c.GetType().FullName)));

Console.WriteLine("Patched methods:");
MethodBase[] targets =
{
    AccessTools.Method(typeof(Pawn), nameof(Pawn.GetGizmos)),
    AccessTools.Method(typeof(Pawn), nameof(Pawn.GetFloatMenuOptions)),
    AccessTools.Method(typeof(CaravanEnterMapUtility), nameof(CaravanEnterMapUtility.Enter)),
};
foreach (MethodBase m in targets)
{
    Patches info = Harmony.GetPatchInfo(m);
    // Only prefixes and postfixes are listed, each with the owner id it was registered under.
    var patches = info.Prefixes.Select(p => "prefix " + p.PatchMethod.DeclaringType.Name + " (" + p.owner + ")")
        .Concat(info.Postfixes.Select(p => "postfix " + p.PatchMethod.DeclaringType.Name + " (" + p.owner + ")"));
    Console.WriteLine($"  {m.DeclaringType.Name}.{m.Name}: {string.Join(", ", patches)}");
}
