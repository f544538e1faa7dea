// The start: does the game's part (loads the mod folder at the repo root through the stand-in,
// makes a map) and prints what the mod brought into the game.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using HarmonyLib;
using QuariRo;
using RimWorld;
using RimWorld.Planet;
using Verse;

string modFolder = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(modFolder, "QuariRo.sln"))) modFolder = Path.GetDirectoryName(modFolder);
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
    var patches = info.Prefixes.Select(p => "prefix " + p.PatchMethod.DeclaringType.Name + " (" + p.owner + ")")
        .Concat(info.Postfixes.Select(p => "postfix " + p.PatchMethod.DeclaringType.Name + " (" + p.owner + ")"));
    Console.WriteLine($"  {m.DeclaringType.Name}.{m.Name}: {string.Join(", ", patches)}");
}

// The spot and "Unload self": a colonist with meals, steel and medicine; a Critical spot that takes
// only meals, a Normal spot that takes everything, and a spot walled off in a corner.
Console.WriteLine();
Console.WriteLine("Unloading spots and \"Unload self\":");
ThingDef Def(string name) => DefDatabase<ThingDef>.GetNamed(name);
Thing Goods(string def, int count)
{
    Thing t = ThingMaker.MakeThing(Def(def));
    t.stackCount = count;
    return t;
}
Pawn Traveller(string def, string name, params Thing[] carried)
{
    Pawn p = (Pawn)ThingMaker.MakeThing(Def(def));
    p.Name = name;
    p.SetFaction(Faction.OfPlayer);
    foreach (Thing t in carried) p.inventory.innerContainer.TryAdd(t);
    return p;
}
Pawn MakePawn(string def, string name, IntVec3 at, params Thing[] carried) => (Pawn)GenSpawn.Spawn(Traveller(def, name, carried), at, map, default);
Building_CaravanUnloadingSpot MakeSpot(IntVec3 at) => (Building_CaravanUnloadingSpot)GenSpawn.Spawn(DefsOf.CaravanUnloadingSpot, at, map);
string Carries(Pawn p) => string.Join(", ", p.inventory.innerContainer.Select(t => t.Label).DefaultIfEmpty("nothing"));
void TickUntilIdle(params Pawn[] pawns)
{
    int ticks = 0;
    while (ticks < 1000 && pawns.Any(p => p.jobs.curJob != null || p.jobs.jobQueue.Count > 0)) { Find.DoSingleTick(); ticks++; }
    Console.WriteLine($"  ... {ticks} ticks later");
}
void PrintGoods()
{
    foreach (Thing t in map.things.Where(t => !(t is Pawn) && !(t is Building)))
        Console.WriteLine($"  {t.Label} lies at {t.Position}");
}
void PrintGizmo(Pawn p)
{
    Command gizmo = p.GetGizmos().OfType<Command>().FirstOrDefault();
    Console.WriteLine(gizmo == null ? $"  {p.Label}: no gizmo"
        : $"  {p.Label}: gizmo \"{gizmo.defaultLabel}\" {(gizmo.disabled ? "disabled: " + gizmo.disabledReason : "enabled")}, icon {gizmo.icon?.path}");
}
void PrintMenu(Building_CaravanUnloadingSpot spot, Pawn p)
{
    foreach (FloatMenuOption o in spot.GetFloatMenuOptions(p))
        Console.WriteLine($"  right-click {spot.settings.Priority} spot at {spot.Position}: \"{o.Label}\"{(o.Disabled ? " (disabled)" : "")}");
}
UnloadingMapComponent unloading = map.GetComponent<UnloadingMapComponent>();
Building_CaravanUnloadingSpot critical = MakeSpot(new IntVec3(8, 1));
critical.settings.Priority = StoragePriority.Critical;
critical.settings.allowAll = false;
critical.settings.allowed.Add(Def("Meal"));
Building_CaravanUnloadingSpot normal = MakeSpot(new IntVec3(2, 7));
Building_CaravanUnloadingSpot walledOff = MakeSpot(new IntVec3(9, 9));
foreach (IntVec3 c in new[] { new IntVec3(8, 9), new IntVec3(8, 8), new IntVec3(9, 8) }) map.SetWall(c);
Console.WriteLine($"  spots registered on the map: {unloading.spots.Count}");
Pawn ann = MakePawn("Human", "Ann", new IntVec3(1, 1), Goods("Meal", 10), Goods("Steel", 50), Goods("Medicine", 5));
Console.WriteLine($"  Ann at {ann.Position} carries {Carries(ann)}");
PrintMenu(critical, ann);
PrintMenu(walledOff, ann);
Console.WriteLine("  Ann picks \"Unload self\" at the Critical spot:");
critical.GetFloatMenuOptions(ann).First().Chosen();
Console.WriteLine($"  Ann's job: {ann.jobs.curJob}");
TickUntilIdle(ann);
PrintGoods();
Console.WriteLine($"  Ann stands at {ann.Position} and still carries {Carries(ann)}");
PrintMenu(critical, ann);
Console.WriteLine("  Ann holds the queue key and picks \"Unload self\" at the Normal spot:");
KeyBindingDefOf.QueueOrder.IsDown = true;
normal.GetFloatMenuOptions(ann).First().Chosen();
KeyBindingDefOf.QueueOrder.IsDown = false;
Console.WriteLine($"  Ann's job: {ann.jobs.curJob?.ToString() ?? "none"}, queued: {string.Join(", ", ann.jobs.jobQueue.Select(q => q.job))}");
TickUntilIdle(ann);
PrintGoods();
Console.WriteLine($"  Ann stands at {ann.Position} and still carries {Carries(ann)}");

// The pawn gizmo: Bob's goods go to spots by priority (Critical first, then the nearest reachable
// spot of the next priority); the trip then visits them nearest first.
Console.WriteLine();
Console.WriteLine("The pawn gizmo \"Unload self\":");
Pawn bob = MakePawn("Human", "Bob", new IntVec3(1, 4), Goods("Steel", 20), Goods("Meal", 4));
Console.WriteLine($"  Bob at {bob.Position} carries {Carries(bob)}");
PrintGizmo(bob);
bob.GetGizmos().OfType<Command>().First().ProcessInput();
Console.Write("  Bob's task list:\n    " + unloading.taskLists[bob].ToString().TrimEnd().Replace("\n", "\n    ") + "\n");
TickUntilIdle(bob);
PrintGoods();
Console.WriteLine($"  Bob stands at {bob.Position} and still carries {Carries(bob)}");
PrintGizmo(bob);
Pawn cid = MakePawn("Human", "Cid", new IntVec3(4, 4), Goods("Steel", 1));
cid.Downed = true;
PrintGizmo(cid);
Pawn mule = MakePawn("Mule", "Mule", new IntVec3(5, 4), Goods("Steel", 1));
mule.MentalState = new Verse.AI.MentalState { def = DefDatabase<MentalStateDef>.GetNamed("Berserk") };
PrintGizmo(mule);
foreach (IntVec3 c in new[] { new IntVec3(0, 8), new IntVec3(1, 8), new IntVec3(1, 9) }) map.SetWall(c);
Pawn mech = MakePawn("Hauler", "Hauler", new IntVec3(0, 9), Goods("Steel", 1));
PrintGizmo(mech);
PrintGizmo(MakePawn("Yak", "Yak (rope-managed)", new IntVec3(6, 4), Goods("Steel", 1)));

// The spot's own gizmos: copy and paste settings, link spots into a storage group, unlink.
Console.WriteLine();
Console.WriteLine("The spot's gizmos:");
string Accepted(Building_CaravanUnloadingSpot spot) => string.Join(", ", new[] { "Meal", "Steel", "Medicine" }.Where(d => spot.Accepts(Goods(d, 1))));
Command SpotGizmo(Building_CaravanUnloadingSpot spot, string label) => spot.GetGizmos().OfType<Command>().First(g => g.defaultLabel == label);
Building_CaravanUnloadingSpot extra = MakeSpot(new IntVec3(5, 7));
Console.WriteLine($"  a new spot at {extra.Position}: {extra.settings.Priority}, accepts {Accepted(extra)}; spots on the map: {unloading.spots.Count}");
Console.WriteLine($"  gizmos: {string.Join(", ", extra.GetGizmos().OfType<Command>().Select(g => g.defaultLabel))}");
SpotGizmo(critical, "Copy settings").ProcessInput();
SpotGizmo(extra, "Paste settings").ProcessInput();
Console.WriteLine($"  after copying the Critical spot's settings and pasting them: {extra.settings.Priority}, accepts {Accepted(extra)}");
Find.Selector.SelectedObjects.AddRange(new object[] { normal, extra });
SpotGizmo(normal, "Link").ProcessInput();
Find.Selector.SelectedObjects.Clear();
Console.WriteLine($"  linked with the Normal spot: accepts {Accepted(extra)}; inspect string \"{extra.GetInspectString()}\"");
SpotGizmo(extra, "Unlink").ProcessInput();
Console.WriteLine($"  unlinked: accepts {Accepted(extra)}; inspect string \"{extra.GetInspectString()}\"");
extra.Destroy();
Console.WriteLine($"  destroyed; spots on the map: {unloading.spots.Count}");

// "Unload animal": Dan right-clicks a yak. He ropes it and the yak close by whose cargo a spot
// accepts, leads both to the meal spot and the steel spot, then to the pen. A yak that carries
// only medicine, which no spot accepts, stays; its menu says why.
Console.WriteLine();
Console.WriteLine("\"Unload animal\" on a rope-managed pack animal:");
map = NewMap(14, 10);
// A new map in place of the one before, the only one the game ticks.
Map NewMap(int sizeX, int sizeZ)
{
    Map m = new Map(sizeX, sizeZ);
    Find.Maps.Clear();
    Find.Maps.Add(m);
    return m;
}
void PrintAnimals(params Pawn[] animals)
{
    foreach (Pawn a in animals)
        Console.WriteLine($"  {a.Label} stands at {a.Position}, {(a.roping.IsRoped ? "roped by " + a.roping.RopedByPawn.Label : "not roped")}, carries {Carries(a)}");
}
void PrintAnimalMenu(Pawn animal, Pawn p)
{
    foreach (FloatMenuOption o in animal.GetFloatMenuOptions(p))
        Console.WriteLine($"  {p.Label} right-clicks {animal.Label}: \"{o.Label}\"{(o.Disabled ? " (disabled)" : "")}");
}
Building_CaravanUnloadingSpot mealSpot = MakeSpot(new IntVec3(7, 8));
mealSpot.settings.allowAll = false;
mealSpot.settings.allowed.Add(Def("Meal"));
Building_CaravanUnloadingSpot steelSpot = MakeSpot(new IntVec3(10, 2));
steelSpot.settings.allowAll = false;
steelSpot.settings.allowed.Add(Def("Steel"));
Thing pen = GenSpawn.Spawn(Def("PenMarker"), new IntVec3(13, 8), map);
Console.WriteLine($"  a spot for meals at {mealSpot.Position}, one for steel at {steelSpot.Position}, a {pen.Label} at {pen.Position}");
Pawn dan = MakePawn("Human", "Dan", new IntVec3(1, 1));
Pawn yakA = MakePawn("Yak", "Yak A", new IntVec3(3, 4), Goods("Meal", 6), Goods("Steel", 30));
Pawn yakB = MakePawn("Yak", "Yak B", new IntVec3(5, 1), Goods("Steel", 10), Goods("Medicine", 4));
Pawn yakC = MakePawn("Yak", "Yak C", new IntVec3(2, 6), Goods("Medicine", 3));
Pawn mule2 = MakePawn("Mule", "Mule", new IntVec3(4, 6), Goods("Steel", 5));
PrintAnimals(yakA, yakB, yakC);
PrintAnimalMenu(yakA, dan);
PrintAnimalMenu(yakC, dan);
Console.WriteLine($"  right-click on the mule (not rope-managed): {mule2.GetFloatMenuOptions(dan).Count()} options");
Console.WriteLine("  Dan picks \"Unload Yak A\":");
yakA.GetFloatMenuOptions(dan).First().Chosen();
Console.WriteLine($"  Dan's job: {dan.jobs.curJob}");
// Ticks until the roper has roped his group and planned its tasks, prints the plan, then ticks on.
void PlanThenTickUntilIdle(Pawn roper)
{
    UnloadingMapComponent mc = map.GetComponent<UnloadingMapComponent>();
    for (int i = 0; i < 1000 && !mc.taskLists.ContainsKey(roper); i++) Find.DoSingleTick();
    Console.WriteLine($"  {roper.Label} has roped {string.Join(", ", roper.roping.Ropees.Select(r => r.Label))}; his task list:");
    Console.Write("    " + mc.taskLists[roper].ToString().TrimEnd().Replace("\n", "\n    ") + "\n");
    TickUntilIdle(roper);
}
Pawn eve = MakePawn("Human", "Eve", new IntVec3(0, 9));
PrintAnimalMenu(yakA, eve);
PlanThenTickUntilIdle(dan);
PrintGoods();
PrintAnimals(yakA, yakB, yakC);
Console.WriteLine($"  Dan stands at {dan.Position}");

// With no pen on the map, the yak is led to a hitching post instead.
Console.WriteLine();
Console.WriteLine("\"Unload animal\" with no pen but a hitching post:");
map = NewMap(14, 10);
steelSpot = MakeSpot(new IntVec3(10, 2));
Thing post = GenSpawn.Spawn(Def("HitchingPost"), new IntVec3(2, 8), map);
Console.WriteLine($"  a spot at {steelSpot.Position}, a {post.Label} at {post.Position}");
dan = MakePawn("Human", "Dan", new IntVec3(1, 1));
Pawn yakD = MakePawn("Yak", "Yak D", new IntVec3(4, 3), Goods("Steel", 12));
PrintAnimalMenu(yakD, dan);
yakD.GetFloatMenuOptions(dan).First().Chosen();
PlanThenTickUntilIdle(dan);
PrintGoods();
PrintAnimals(yakD);
Console.WriteLine($"  Dan stands at {dan.Position}");

// A caravan enters a home map with "unload individually": the colonists rope the yaks nearest to
// them, the yaks drop at the spots and go to the pen, the mule unloads itself, the prisoner waits.
Console.WriteLine();
Console.WriteLine("A caravan enters the home map with \"unload individually\":");
map = NewMap(20, 14);
map.IsPlayerHome = true;
Building_CaravanUnloadingSpot MakeSpotFor(IntVec3 at, StoragePriority priority, params string[] accepts)
{
    Building_CaravanUnloadingSpot spot = MakeSpot(at);
    spot.settings.Priority = priority;
    spot.settings.allowAll = accepts.Length == 0;
    foreach (string d in accepts) spot.settings.allowed.Add(Def(d));
    return spot;
}
mealSpot = MakeSpotFor(new IntVec3(10, 3), StoragePriority.Critical, "Meal");
Building_CaravanUnloadingSpot anySpot = MakeSpotFor(new IntVec3(10, 10), StoragePriority.Normal);
pen = GenSpawn.Spawn(Def("PenMarker"), new IntVec3(17, 7), map);
Console.WriteLine($"  a Critical spot for meals at {mealSpot.Position}, a Normal spot for everything at {anySpot.Position}, a {pen.Label} at {pen.Position}");
Caravan caravan = new Caravan();
Pawn[] members =
{
    Traveller("Human", "Ann", Goods("Steel", 20)),
    Traveller("Human", "Bob", Goods("Meal", 5)),
    Traveller("Mule", "Mule", Goods("Steel", 10), Goods("Medicine", 3)),
    Traveller("Yak", "Yak A", Goods("Meal", 4), Goods("Steel", 7)),
    Traveller("Yak", "Yak B", Goods("Steel", 8)),
    Traveller("Human", "Pat (prisoner)"),
};
members[5].SetFaction(null);
members[5].guest.IsPrisoner = true;
foreach (Pawn p in members) caravan.AddPawn(p);
void PrintMembers()
{
    foreach (Pawn p in members)
        Console.WriteLine($"  {p.Label} stands at {p.Position}, carries {Carries(p)}");
}
IntVec3 EdgeCell(Pawn p) => new IntVec3(1, 2 + 2 * Array.IndexOf(members, p));
CaravanEnterMapUtility.Enter(caravan, map, EdgeCell, CaravanDropInventoryMode.UnloadIndividually, false);
Console.WriteLine("  on arrival:");
PrintMembers();
unloading = map.GetComponent<UnloadingMapComponent>();
foreach (Pawn roper in unloading.groups.Keys)
    Console.WriteLine($"  {roper.Label} ropes {string.Join(", ", unloading.groups[roper].Select(a => a.Label).DefaultIfEmpty("no animal"))}; task list:\n    "
        + unloading.taskLists[roper].ToString().TrimEnd().Replace("\n", "\n    "));
TickUntilIdle(members);
PrintGoods();
PrintMembers();
Console.WriteLine($"  {members[5].Label} waits instead of escaping for {members[5].guest.waitInsteadOfEscapingTicks} ticks");
Console.WriteLine($"  the caravan is {(caravan.Destroyed ? "destroyed" : "not destroyed")} and holds {caravan.PawnsListForReading.Count} pawns");
Console.WriteLine($"  task lists kept after the work: {unloading.taskLists.Count}, groups: {unloading.groups.Count}");
int waited = 0;
while (waited < 300 && unloading.taskLists.Count > 0) { Find.DoSingleTick(); waited++; }
Console.WriteLine($"  {waited} ticks later, at the component's garbage collection (every 300 ticks, offset by the map id {map.uniqueID}): task lists {unloading.taskLists.Count}, groups {unloading.groups.Count}");

// The game's own "drop instantly": every inventory falls where the pawn arrives, no spot is used.
Console.WriteLine();
Console.WriteLine("A caravan enters the home map with \"drop instantly\":");
map = NewMap(20, 14);
map.IsPlayerHome = true;
MakeSpotFor(new IntVec3(10, 10), StoragePriority.Normal);
pen = GenSpawn.Spawn(Def("PenMarker"), new IntVec3(17, 7), map);
caravan = new Caravan();
members = new[] { Traveller("Human", "Cay", Goods("Steel", 15)), Traveller("Yak", "Yak E", Goods("Meal", 6)) };
foreach (Pawn p in members) caravan.AddPawn(p);
CaravanEnterMapUtility.Enter(caravan, map, EdgeCell, CaravanDropInventoryMode.DropInstantly, false);
PrintGoods();
PrintMembers();
Console.WriteLine($"  jobs: {string.Join(", ", members.Select(p => p.Label + ": " + (p.jobs.curJob?.ToString() ?? "none")))}; the caravan is {(caravan.Destroyed ? "destroyed" : "not destroyed")}");

// Saving and loading in the middle of an unload: the map goes to an XML file through the
// stand-in's Scribe, is loaded as a new map, and the unload goes on from where it was.
Console.WriteLine();
Console.WriteLine("Saving and loading in the middle of an unload:");
map = NewMap(20, 14);
map.IsPlayerHome = true;
mealSpot = MakeSpotFor(new IntVec3(10, 3), StoragePriority.Critical, "Meal");
anySpot = MakeSpotFor(new IntVec3(10, 10), StoragePriority.Normal);
Find.Selector.SelectedObjects.AddRange(new object[] { mealSpot, anySpot });
SpotGizmo(mealSpot, "Link").ProcessInput();
Find.Selector.SelectedObjects.Clear();
anySpot = MakeSpotFor(new IntVec3(14, 12), StoragePriority.Normal);
GenSpawn.Spawn(Def("PenMarker"), new IntVec3(17, 7), map);
Console.WriteLine($"  a Critical spot for meals at {mealSpot.Position} linked with a spot at (10, 10) ({mealSpot.GetInspectString()}), a Normal spot at {anySpot.Position}, a pen marker at (17, 7)");
caravan = new Caravan();
members = new[] { Traveller("Human", "Dan", Goods("Meal", 3), Goods("Steel", 6)), Traveller("Yak", "Yak F", Goods("Steel", 9), Goods("Meal", 2)), Traveller("Mule", "Mule", Goods("Medicine", 2)) };
foreach (Pawn p in members) caravan.AddPawn(p);
CaravanEnterMapUtility.Enter(caravan, map, EdgeCell, CaravanDropInventoryMode.UnloadIndividually, false);
for (int i = 0; i < 12; i++) Find.DoSingleTick();
string DanState(Map m)
{
    UnloadingMapComponent mc = m.GetComponent<UnloadingMapComponent>();
    Pawn d = mc.taskLists.Keys.First(p => p.Name == "Dan");
    return $"Dan at {d.Position}, job {d.jobs.curJob}, {d.jobs.jobQueue.Count} queued, ropes {string.Join(", ", d.roping.Ropees.Select(r => r.Label))}, "
        + $"task {mc.taskLists[d].curTaskIndex + 1} of {mc.taskLists[d].Count}, group {string.Join(", ", mc.groups[d].Select(a => a.Label))}";
}
Console.WriteLine("  after 12 ticks: " + DanState(map));
PrintMembers();
string savePath = Path.Combine(Path.GetTempPath(), "quariro-example-map.xml");
map.SaveToFile(savePath);
var saved = XElement.Load(savePath);
Console.WriteLine($"  saved to {savePath}: {saved.Descendants("li").Count(li => li.Attribute("Class")?.Value == typeof(Building_CaravanUnloadingSpot).FullName)} spots, "
    + $"{saved.Descendants("storageGroups").Elements().Count()} storage group, groups of {saved.Descendants("groups").Elements("keys").Elements().Count()} roper(s), "
    + $"task lists of {saved.Descendants("taskLists").Elements("keys").Elements().Count()} pawn(s)");
map = Map.LoadFromFile(savePath);
Find.Maps.Clear();
Find.Maps.Add(map);
unloading = map.GetComponent<UnloadingMapComponent>();
Console.WriteLine("  loaded: " + DanState(map));
Console.WriteLine($"  loaded spots: {string.Join("; ", unloading.spots.Select(s => $"{s.Position} {s.settings.Priority} {s.GetInspectString()}".TrimEnd()))}");
members = members.Select(m => map.things.OfType<Pawn>().First(p => p.Name == m.Name)).ToArray();
TickUntilIdle(members);
PrintGoods();
PrintMembers();
File.Delete(savePath);
