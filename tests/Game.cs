using System;
using System.IO;
using System.Linq;
using QuariRo;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;

// The game's state is static (maps, the held queue key, the clipboard), so tests run one by one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuariRo.Tests
{
    /// <summary>Loads the mod folder at the repo root once, as the game does at startup, and sets up scenes.</summary>
    internal static class Game
    {
        private static readonly Lazy<bool> loaded = new Lazy<bool>(() =>
        {
            string folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "QuariRo.sln"))) folder = Path.GetDirectoryName(folder);
            ModLoader.LoadMod(folder, typeof(HarmonyPatches).Assembly);
            return true;
        });

        public static void Load() => _ = loaded.Value;

        /// <summary>A new map, the only one the game ticks; the queue key is released.</summary>
        public static Map NewMap(int sizeX = 12, int sizeZ = 12)
        {
            Load();
            Find.Maps.Clear();
            Map map = new Map(sizeX, sizeZ);
            Find.Maps.Add(map);
            KeyBindingDefOf.QueueOrder.IsDown = false;
            return map;
        }

        /// <summary>A home map with a meal spot, a spot for everything and a pen.</summary>
        public static Map HomeMap()
        {
            Map map = NewMap(20, 14);
            map.IsPlayerHome = true;
            Spot(map, new IntVec3(10, 3), StoragePriority.Critical, "Meal");
            Spot(map, new IntVec3(10, 10));
            GenSpawn.Spawn(DefDatabase<ThingDef>.GetNamed("PenMarker"), new IntVec3(17, 7), map);
            return map;
        }

        /// <summary>A caravan of the pawns, taken off the map as a travelling caravan's pawns are.</summary>
        public static Caravan Caravan(params Pawn[] pawns)
        {
            var caravan = new Caravan();
            foreach (Pawn pawn in pawns)
            {
                pawn.DeSpawn();
                caravan.AddPawn(pawn);
            }
            return caravan;
        }

        public static Thing Goods(string def, int count = 1)
        {
            Thing thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(def));
            thing.stackCount = count;
            return thing;
        }

        /// <summary>A colony pawn of the def spawned at the cell, carrying the goods.</summary>
        public static Pawn Pawn(Map map, string def, IntVec3 at, params Thing[] carried)
        {
            Pawn pawn = (Pawn)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(def));
            pawn.Name = def;
            pawn.SetFaction(Faction.OfPlayer);
            foreach (Thing thing in carried) pawn.inventory.innerContainer.TryAdd(thing);
            return (Pawn)GenSpawn.Spawn(pawn, at, map, default);
        }

        /// <summary>A spot with the priority that accepts the named defs, or everything when none are named.</summary>
        public static Building_CaravanUnloadingSpot Spot(Map map, IntVec3 at, StoragePriority priority = StoragePriority.Normal, params string[] accepts)
        {
            var spot = (Building_CaravanUnloadingSpot)GenSpawn.Spawn(DefsOf.CaravanUnloadingSpot, at, map);
            spot.settings.Priority = priority;
            if (accepts.Length > 0)
            {
                spot.settings.allowAll = false;
                foreach (string def in accepts) spot.settings.allowed.Add(DefDatabase<ThingDef>.GetNamed(def));
            }
            return spot;
        }

        /// <summary>Ticks the game until the pawns have no job left, at most 2000 ticks.</summary>
        public static void TickUntilIdle(params Pawn[] pawns)
        {
            for (int i = 0; i < 2000 && pawns.Any(p => p.jobs.curJob != null || p.jobs.jobQueue.Count > 0); i++)
                Find.DoSingleTick();
        }

        /// <summary>The labels of what the pawn carries.</summary>
        public static string Carried(Pawn pawn) => string.Join(", ", pawn.inventory.innerContainer.Select(t => t.Label));

        /// <summary>The labels of the goods lying within three cells of the cell, where drops land.</summary>
        public static string[] GoodsNear(Map map, IntVec3 cell)
            => map.things.Where(t => !(t is Pawn) && !(t is Building) && t.Position.InHorDistOf(cell, 3))
                  .Select(t => t.Label).OrderBy(l => l).ToArray();
    }
}
