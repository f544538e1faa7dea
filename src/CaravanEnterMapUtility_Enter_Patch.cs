/*
 * A Harmony prefix that replaces CaravanEnterMapUtility.Enter for the overload with these five
 * parameters; returning false skips the original method. It spawns every caravan pawn, places a
 * carried passenger shuttle and loads the caravan's items into it, and then handles inventory by
 * mode. In UnloadIndividually mode it passes the pawns to UnloadingMapComponent.Unload. It reuses
 * the original class's private static tmpPawns list through ___tmpPawns injection, and calls the
 * private DraftColonists method through Traverse reflection.
 */
using System.Collections.Generic;
using System;
using Verse;
using RimWorld.Planet;
using HarmonyLib;
using RimWorld;

namespace QuariRo
{
    [HarmonyPatch(typeof(CaravanEnterMapUtility))]
    [HarmonyPatch("Enter")]
    [HarmonyPatch(new Type[] { typeof(Caravan), typeof(Map), typeof(Func<Pawn, IntVec3>), typeof(CaravanDropInventoryMode), typeof(bool) })]
    public class CaravanEnterMapUtility_Enter_Patch
    {
        public static bool Prefix(Caravan caravan, Map map, Func<Pawn, IntVec3> spawnCellGetter, ref List<Pawn> ___tmpPawns, CaravanDropInventoryMode dropInventoryMode = CaravanDropInventoryMode.DoNotDrop, bool draftColonists = false)
        {
            // init
            var caravanEnterMapUtility = Traverse.Create(typeof(CaravanEnterMapUtility));
            // The list is shared with the original class, so it is cleared here before use and
            // again at the end.
            ___tmpPawns.Clear();
            ___tmpPawns.AddRange(caravan.PawnsListForReading);
            Building_PassengerShuttle passengerShuttle = caravan.Shuttle;
            // The shuttle is taken out of its owner's inventory before anyone spawns, so it is not
            // carried onto the map as an inventory item.
            if (passengerShuttle != null)
                CaravanInventoryUtility.GetOwnerOf(caravan, passengerShuttle).inventory.innerContainer.Remove(passengerShuttle);

            for (int i = 0; i < ___tmpPawns.Count; i++)
                GenSpawn.Spawn(___tmpPawns[i], spawnCellGetter(___tmpPawns[i]), map, Rot4.Random);

            if (passengerShuttle != null)
            {
                // Looks for a cell within 10 cells of a random arrived pawn where a shuttle can
                // land. If none is found, it falls back to another random pawn's position, and
                // TryPlaceThing then places the shuttle near that cell.
                if (!CellFinder.TryFindRandomCellNear(___tmpPawns.RandomElement<Pawn>().Position, map, 10, (IntVec3 c) => RoyalTitlePermitWorker_CallShuttle.ShuttleCanLandHere(c, map), out IntVec3 loc))
                    loc = ___tmpPawns.RandomElement<Pawn>().Position;
                GenPlace.TryPlaceThing(passengerShuttle, loc, map, ThingPlaceMode.Near);
                CaravanShuttleUtility.LoadCaravanItemsIntoContainer(___tmpPawns, passengerShuttle.TransporterComp.innerContainer);
            }

            switch (dropInventoryMode)
            {
                case CaravanDropInventoryMode.DropInstantly:
                    CaravanEnterMapUtility.DropAllInventory(___tmpPawns);
                    break;
                case CaravanDropInventoryMode.UnloadIndividually:
                    // This is the mode the patch changes: instead of the vanilla handling, pawns
                    // go to the unloading component, which also receives the draft flag.
                    map.GetComponent<UnloadingMapComponent>().Unload(___tmpPawns, draftColonists, false);
                    break;
            }

            if (draftColonists)
            {
                caravanEnterMapUtility.Method("DraftColonists", new object[] { ___tmpPawns }).GetValue();
            }

            // Leading animals to pens is skipped for UnloadIndividually, which leaves the pack
            // animals where they spawned.
            if (!draftColonists && map.IsPlayerHome && dropInventoryMode != CaravanDropInventoryMode.UnloadIndividually)
            {
                CaravanFormingUtility.LeadAnimalsToPen(___tmpPawns);
            }
            if (map.IsPlayerHome)
            {
                for (int j = 0; j < ___tmpPawns.Count; j++)
                {
                    if (___tmpPawns[j].IsPrisoner)
                    {
                        ___tmpPawns[j].guest.WaitInsteadOfEscapingForDefaultTicks();
                    }
                }
            }
            // The pawns, now on the map, are detached first; only after that is the caravan object
            // destroyed, if it still exists.
            caravan.RemoveAllPawns();
            if (!caravan.Destroyed)
            {
                caravan.Destroy();
            }
            ___tmpPawns.Clear();
            return false;
        }
    }
}
