// Stand-in for the game: a plain replacement of the host game's map, cells, placing,
// reachability and reservations, only what the mod calls. It is not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        /// <summary>
        /// Only x and z are kept; the game's IntVec3 also has a y field, which this stub leaves
        /// out.
        /// </summary>
        public int x, z;
        public IntVec3(int x, int z) { this.x = x; this.z = z; }
        public static IntVec3 Invalid => new IntVec3(-1000, -1000);
        public bool InHorDistOf(IntVec3 other, float maxDist) => DistanceToSquared(other) <= maxDist * maxDist;
        public int DistanceToSquared(IntVec3 b) => (x - b.x) * (x - b.x) + (z - b.z) * (z - b.z);
        public bool AdjacentTo8WayOrInside(IntVec3 o) => Math.Abs(x - o.x) <= 1 && Math.Abs(z - o.z) <= 1;
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.z + b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public bool Equals(IntVec3 o) => this == o;
        public override bool Equals(object o) => o is IntVec3 v && this == v;
        public override int GetHashCode() => x * 7919 + z;
        public override string ToString() => "(" + x + ", " + z + ")";
        public static readonly IntVec3[] Around8 =
        {
            new IntVec3(1, 0), new IntVec3(-1, 0), new IntVec3(0, 1), new IntVec3(0, -1),
            new IntVec3(1, 1), new IntVec3(1, -1), new IntVec3(-1, 1), new IntVec3(-1, -1)
        };
    }

    public struct Rot4
    {
        public int rotInt;
        public static Rot4 Random => new Rot4 { rotInt = Rand.Range(0, 4) };
    }

    public static class Rand
    {
        public static System.Random random = new System.Random(1);
        public static int Range(int min, int max) => random.Next(min, max);
    }

    public enum ThingPlaceMode { Direct, Near }

    public class Map : IExposable
    {
        private static int nextID;
        public int uniqueID = nextID++;
        public IntVec3 Size;
        public bool[] walls;
        public List<Thing> things = new List<Thing>();
        public List<MapComponent> components = new List<MapComponent>();
        public ReservationManager reservationManager = new ReservationManager();
        public bool IsPlayerHome;
        private List<Thing> loadedThings;

        public Map(int sizeX, int sizeZ)
        {
            Size = new IntVec3(sizeX, sizeZ);
            walls = new bool[sizeX * sizeZ];
            // The game fills a new map with every non-abstract MapComponent subclass it finds,
            // while this stub makes only the types someone has added to MapComponent.Types.
            foreach (Type t in MapComponent.Types)
                components.Add((MapComponent)Activator.CreateInstance(t, this));
        }
        private Map() { }

        /// <summary>
        /// The map's cells, the game's tick, the storage groups its buildings belong to, its
        /// components and every spawned thing, each with what it holds.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref uniqueID, "uniqueID");
            Scribe_Values.Look(ref Size, "size");
            Scribe_Values.Look(ref IsPlayerHome, "isPlayerHome");
            int ticks = Find.TickManager.TicksGame;
            Scribe_Values.Look(ref ticks, "ticksGame");
            List<int> wallIndices = Enumerable.Range(0, walls?.Length ?? 0).Where(i => walls[i]).ToList();
            Scribe_Collections.Look(ref wallIndices, "walls", LookMode.Value);
            List<StorageGroup> groups = things.OfType<IStorageGroupMember>().Select(m => m.Group).Where(g => g != null).Distinct().ToList();
            Scribe_Collections.Look(ref groups, "storageGroups", LookMode.Deep);
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
            List<Thing> spawned = things.ToList();
            Scribe_Collections.Look(ref spawned, "things", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                nextID = Math.Max(nextID, uniqueID + 1);
                Find.TickManager.TicksGame = ticks;
                walls = new bool[Size.x * Size.z];
                foreach (int i in wallIndices) walls[i] = true;
                foreach (StorageGroup g in groups) g.map = this;
                foreach (Type t in MapComponent.Types.Where(t => !components.Any(c => c.GetType() == t)))
                    components.Add((MapComponent)Activator.CreateInstance(t, this));
                loadedThings = spawned;
            }
        }

        public void SaveToFile(string path) => Scribe.Save(this, path, "map");

        /// <summary>Loads a saved map, spawns its things again, links storage groups and resumes jobs.</summary>
        public static Map LoadFromFile(string path)
        {
            Map map = Scribe.Load<Map>(path, "map");
            foreach (Thing t in map.loadedThings) t.SpawnSetup(map, true);
            foreach (IStorageGroupMember m in map.things.OfType<IStorageGroupMember>())
                m.Group?.members.Add(m);
            foreach (Pawn p in map.things.OfType<Pawn>()) p.jobs.ResumeAfterLoad();
            return map;
        }

        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();
        public bool InBounds(IntVec3 c) => c.x >= 0 && c.z >= 0 && c.x < Size.x && c.z < Size.z;
        public bool Walkable(IntVec3 c) => InBounds(c) && !walls[c.x * Size.z + c.z];
        public void SetWall(IntVec3 c) => walls[c.x * Size.z + c.z] = true;
        public IEnumerable<Thing> ThingsAt(IntVec3 c) => things.Where(t => t.Position == c);
        /// <summary>One game tick: every spawned thing, then every component.</summary>
        public void MapTick()
        {
            foreach (Thing t in things.ToList()) if (t.Spawned) t.Tick();
            foreach (MapComponent c in components) c.MapComponentTick();
        }
    }

    public abstract class MapComponent : IExposable
    {
        /// <summary>Component classes every new map gets, as the game finds them in loaded mods.</summary>
        public static List<Type> Types = new List<Type>();
        public Map map;
        public MapComponent(Map map) { this.map = map; }
        public virtual void ExposeData() { }
        public virtual void MapComponentTick() { }
    }

    public class TickManager
    {
        public int TicksGame { get; set; }
    }

    public static class Find
    {
        public static TickManager TickManager { get; set; } = new TickManager();
        public static List<Map> Maps = new List<Map>();
        public static Selector Selector { get; } = new Selector();
        /// <summary>Advances the game by one tick on every map.</summary>
        public static void DoSingleTick()
        {
            TickManager.TicksGame++;
            foreach (Map m in Maps) m.MapTick();
        }
    }

    /// <summary>What the player has selected.</summary>
    public class Selector
    {
        public List<object> SelectedObjects = new List<object>();
    }

    public static class GenSpawn
    {
        /// <summary>
        /// The rot argument is ignored here, while the game gives the spawned thing that rotation.
        /// </summary>
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, Rot4 rot)
        {
            newThing.Position = loc;
            newThing.SpawnSetup(map, false);
            return newThing;
        }
        public static Thing Spawn(ThingDef def, IntVec3 loc, Map map) => Spawn(ThingMaker.MakeThing(def), loc, map, default);
    }

    public static class GenPlace
    {
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            IntVec3 cell = center;
            if (mode == ThingPlaceMode.Near && !CellFinder.TryFindRandomCellNear(center, map, 3,
                    c => map.ThingsAt(c).All(t => t is Pawn || t is Building || t.def == thing.def && t.def.stackable), out cell))
                return false;
            Thing same = map.ThingsAt(cell).FirstOrDefault(t => t.def == thing.def && t.def.stackable);
            // Stacks merge here with no upper bound, while the game stops a stack at its def's
            // stack limit and places the rest elsewhere.
            if (same != null && !(thing is Pawn)) { same.stackCount += thing.stackCount; return true; }
            GenSpawn.Spawn(thing, cell, map, default);
            return true;
        }
    }

    public static class CellFinder
    {
        /// <summary>The nearest walkable cell around root that passes the validator.</summary>
        public static bool TryFindRandomCellNear(IntVec3 root, Map map, int squareRadius, Predicate<IntVec3> validator, out IntVec3 result)
        {
            result = root;
            // The game tries random cells within the radius, while this stub scans rings outward
            // from root in a fixed order, so on the same map it always returns the same cell.
            for (int r = 0; r <= squareRadius; r++)
                for (int dx = -r; dx <= r; dx++)
                    for (int dz = -r; dz <= r; dz++)
                    {
                        IntVec3 c = new IntVec3(root.x + dx, root.z + dz);
                        if (Math.Max(Math.Abs(dx), Math.Abs(dz)) == r && map.Walkable(c) && (validator == null || validator(c)))
                        {
                            result = c;
                            return true;
                        }
                    }
            return false;
        }
    }

    public enum Danger { None, Some, Deadly }
    public enum TraverseMode { ByPawn, PassDoors }

    public struct TraverseParms
    {
        public Pawn pawn;
        public Danger maxDanger;
        public TraverseMode mode;
        public static TraverseParms For(Pawn pawn, Danger maxDanger = Danger.Deadly, TraverseMode mode = TraverseMode.ByPawn)
            => new TraverseParms { pawn = pawn, maxDanger = maxDanger, mode = mode };
    }

    public static class GenClosest
    {
        /// <summary>
        /// traverseParams is ignored here, so danger and traverse mode play no part, while the game
        /// uses them to decide what is reachable.
        /// </summary>
        public static Thing ClosestThing_Global_Reachable(IntVec3 center, Map map, IEnumerable<Thing> searchSet, PathEndMode peMode, TraverseParms traverseParams, float maxDistance)
            => searchSet.Where(t => t.Spawned && t.Map == map && t.Position.InHorDistOf(center, maxDistance))
                        .OrderBy(t => t.Position.DistanceToSquared(center))
                        .FirstOrDefault(t => Reachability.CanReach(map, center, t, peMode));
    }

    public struct LocalTargetInfo
    {
        public Thing Thing;
        public IntVec3 Cell;
        private bool hasCell;
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo { Thing = t };
        public static LocalTargetInfo FromCell(IntVec3 c) => new LocalTargetInfo { Cell = c, hasCell = true };
        public bool IsValid => Thing != null || hasCell;
        public IntVec3 CellNow => Thing?.Position ?? Cell;
        public Pawn Pawn => Thing as Pawn;
    }
}

namespace Verse.AI
{
    public enum PathEndMode { OnCell, Touch, ClosestTouch }

    /// <summary>Walking over the map's cells: a breadth-first search around walls, 8 ways.</summary>
    public static class Reachability
    {
        public static bool Arrived(IntVec3 at, LocalTargetInfo dest, PathEndMode peMode)
            => peMode == PathEndMode.OnCell ? at == dest.CellNow : at.AdjacentTo8WayOrInside(dest.CellNow);

        /// <summary>The cells from start to the first cell that arrives at dest, or null.</summary>
        public static List<IntVec3> FindPath(Map map, IntVec3 start, LocalTargetInfo dest, PathEndMode peMode)
        {
            var from = new Dictionary<IntVec3, IntVec3> { [start] = start };
            var open = new Queue<IntVec3>();
            open.Enqueue(start);
            while (open.Count > 0)
            {
                IntVec3 c = open.Dequeue();
                if (Arrived(c, dest, peMode))
                {
                    var path = new List<IntVec3>();
                    for (IntVec3 p = c; p != start; p = from[p]) path.Insert(0, p);
                    return path;
                }
                foreach (IntVec3 d in IntVec3.Around8)
                {
                    IntVec3 n = c + d;
                    if (map.Walkable(n) && !from.ContainsKey(n)
                        && map.Walkable(new IntVec3(n.x, c.z)) && map.Walkable(new IntVec3(c.x, n.z)))
                    {
                        from[n] = c;
                        open.Enqueue(n);
                    }
                }
            }
            return null;
        }

        public static bool CanReach(Map map, IntVec3 start, LocalTargetInfo dest, PathEndMode peMode)
            => dest.IsValid && (dest.Thing == null || dest.Thing.Spawned && dest.Thing.Map == map)
               && FindPath(map, start, dest, peMode) != null;
    }

    public static class ReachabilityUtility
    {
        /// <summary>
        /// maxDanger is ignored here, while the game's check also refuses paths through cells above
        /// that danger.
        /// </summary>
        public static bool CanReach(this Pawn pawn, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger)
            => pawn.Spawned && Reachability.CanReach(pawn.Map, pawn.Position, dest, peMode);
    }

    public class ReservationManager
    {
        public class Reservation
        {
            public Pawn claimant;
            public LocalTargetInfo target;
            public Job job;
        }
        public List<Reservation> reservations = new List<Reservation>();

        public bool TryGetReserver(LocalTargetInfo target, Faction faction, out Pawn reserver)
        {
            reserver = reservations.FirstOrDefault(r => Same(r.target, target) && r.claimant.Faction == faction)?.claimant;
            return reserver != null;
        }
        public bool CanReserve(Pawn claimant, LocalTargetInfo target)
            => !reservations.Any(r => Same(r.target, target) && r.claimant != claimant);
        public bool Reserve(Pawn claimant, Job job, LocalTargetInfo target)
        {
            if (!CanReserve(claimant, target)) return false;
            reservations.Add(new Reservation { claimant = claimant, target = target, job = job });
            return true;
        }
        public void ReleaseAllForJob(Job job) => reservations.RemoveAll(r => r.job == job);
        private static bool Same(LocalTargetInfo a, LocalTargetInfo b)
            => a.Thing != null ? a.Thing == b.Thing : b.Thing == null && a.Cell == b.Cell;
    }

    public static class ReservationUtility
    {
        public static bool CanReserve(this Pawn p, LocalTargetInfo target)
            => p.Map != null && p.Map.reservationManager.CanReserve(p, target);
        /// <summary>
        /// maxPawns, stackCount and layer are ignored here, so a target takes one claimant at a
        /// time, while the game lets up to maxPawns pawns share a reservation.
        /// </summary>
        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, object layer = null, bool errorOnFailed = true)
        {
            bool ok = p.Map != null && p.Map.reservationManager.Reserve(p, job, target);
            if (!ok && errorOnFailed) Log.Error(p + " could not reserve " + target.Thing);
            return ok;
        }
    }
}
