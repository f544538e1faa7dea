// Stand-in for the game: a plain replacement of the host game's caravans, their arrival on a
// map, shuttles and pens, only what the mod calls. It is not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace RimWorld
{
    public class CompAnimalPenMarker : ThingComp
    {
        public string label;
        public string RenamableLabel => label ?? parent.Label;
    }

    public class CompTransporter : ThingComp
    {
        public ThingOwner innerContainer;
    }

    public class Building_PassengerShuttle : Building
    {
        public Building_PassengerShuttle()
        {
            comps.Add(new CompTransporter { parent = this, innerContainer = new ThingOwner(this) });
        }
        public CompTransporter TransporterComp => GetComp<CompTransporter>();
    }

    public static class RoyalTitlePermitWorker_CallShuttle
    {
        /// <summary>
        /// Only the one cell is checked here; the game checks every cell the shuttle would cover.
        /// </summary>
        public static bool ShuttleCanLandHere(IntVec3 cell, Map map)
            => map.Walkable(cell) && !map.ThingsAt(cell).OfType<Building>().Any();
    }

    public static class CaravanFormingUtility
    {
        /// <summary>Rope-managed animals that arrive on a home map are put in the nearest pen.</summary>
        public static void LeadAnimalsToPen(List<Pawn> pawns)
        {
            foreach (Pawn animal in pawns.Where(p => p.IsAnimal && p.def.IsRopeManagedAnimalDef() && p.Spawned))
            {
                CompAnimalPenMarker pen = animal.Map.things.OfType<Building>().Select(b => b.GetComp<CompAnimalPenMarker>())
                    .Where(c => c != null).OrderBy(c => c.parent.Position.DistanceToSquared(animal.Position)).FirstOrDefault();
                if (pen != null) animal.Position = pen.parent.Position;
            }
        }
    }
}

namespace RimWorld.Planet
{
    public enum CaravanDropInventoryMode { DoNotDrop, DropInstantly, UnloadIndividually }

    public class Caravan
    {
        private readonly List<Pawn> pawns = new List<Pawn>();
        public List<Pawn> PawnsListForReading => pawns;
        public bool Destroyed { get; private set; }
        public Building_PassengerShuttle Shuttle
            => pawns.SelectMany(p => p.inventory.innerContainer).OfType<Building_PassengerShuttle>().FirstOrDefault();
        public void AddPawn(Pawn p) => pawns.Add(p);
        public void RemoveAllPawns() => pawns.Clear();
        public void Destroy() => Destroyed = true;
    }

    public static class CaravanInventoryUtility
    {
        public static Pawn GetOwnerOf(Caravan caravan, Thing item)
            => caravan.PawnsListForReading.FirstOrDefault(p => p.inventory.Contains(item));
    }

    public static class CaravanShuttleUtility
    {
        /// <summary>Moves every item the pawns carry into the container.</summary>
        public static void LoadCaravanItemsIntoContainer(List<Pawn> pawns, ThingOwner container)
        {
            foreach (Pawn p in pawns)
                foreach (Thing item in p.inventory.innerContainer.ToList())
                    container.TryAdd(item);
        }
    }

    public static class CaravanEnterMapUtility
    {
        private static List<Pawn> tmpPawns = new List<Pawn>();

        public static void Enter(Caravan caravan, Map map, Func<Pawn, IntVec3> spawnCellGetter, CaravanDropInventoryMode dropInventoryMode = CaravanDropInventoryMode.DoNotDrop, bool draftColonists = false)
        {
            tmpPawns.Clear();
            tmpPawns.AddRange(caravan.PawnsListForReading);
            foreach (Pawn p in tmpPawns)
                GenSpawn.Spawn(p, spawnCellGetter(p), map, Rot4.Random);
            // Both drop modes drop everything at once here; in the game UnloadIndividually instead
            // marks the pawns to unload their inventory over time.
            if (dropInventoryMode != CaravanDropInventoryMode.DoNotDrop)
                DropAllInventory(tmpPawns);
            if (draftColonists)
                DraftColonists(tmpPawns);
            if (!draftColonists && map.IsPlayerHome)
                CaravanFormingUtility.LeadAnimalsToPen(tmpPawns);
            caravan.RemoveAllPawns();
            if (!caravan.Destroyed)
                caravan.Destroy();
            tmpPawns.Clear();
        }

        public static void DropAllInventory(List<Pawn> pawns)
        {
            foreach (Pawn p in pawns)
                foreach (Thing item in p.inventory.innerContainer.ToList())
                    p.inventory.innerContainer.TryDrop(item, p.Position, p.Map, ThingPlaceMode.Near, item.stackCount, out _);
        }

        private static void DraftColonists(List<Pawn> pawns)
        {
            foreach (Pawn p in pawns)
                if (p.IsColonist) p.Drafted = true;
        }
    }
}
