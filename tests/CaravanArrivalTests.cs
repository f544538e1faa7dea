/*
 * Drives a caravan's arrival through CaravanEnterMapUtility.Enter onto the Game helpers' home map,
 * whose meal-only Critical spot is at (10, 3), whose spot for everything is at (10, 10) and whose
 * pen marker is at (17, 7). Each drop mode is checked for where the pawns and their goods end up
 * and which task lists UnloadingMapComponent keeps. TickUntilIdle then lets the jobs run to their
 * end. The last test calls UnloadingMapComponent.Unload directly to check who gets a task list and
 * which yaks are grouped with which colonist.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;
using static QuariRo.Tests.Game;

namespace QuariRo.Tests
{
    public class CaravanArrivalTests
    {
        /// <summary>
        /// Puts each pawn in column 1 at a row chosen by its id, from 1 to 12, inside the 14-row
        /// home map; for example, id 25 gives 25 % 12 = 1 and so the cell (1, 2).
        /// </summary>
        private static IntVec3 EdgeCell(Pawn pawn) => new IntVec3(1, 1 + pawn.thingIDNumber % 12);

        [Fact]
        public void UnloadIndividuallySpawnsThePawnsAndTheirGoodsEndAtTheSpotsTheYaksInThePen()
        {
            Map map = HomeMap();
            Pawn ann = Pawn(map, "Human", default, Goods("Steel", 20));
            Pawn bob = Pawn(map, "Human", default, Goods("Meal", 5));
            Pawn mule = Pawn(map, "Mule", default, Goods("Steel", 10), Goods("Medicine", 3));
            Pawn yakA = Pawn(map, "Yak", default, Goods("Meal", 4), Goods("Steel", 7));
            Pawn yakB = Pawn(map, "Yak", default, Goods("Steel", 8));
            Pawn prisoner = Pawn(map, "Human", default);
            prisoner.guest.IsPrisoner = true;
            Pawn[] pawns = { ann, bob, mule, yakA, yakB, prisoner };
            Caravan caravan = Caravan(pawns);

            CaravanEnterMapUtility.Enter(caravan, map, EdgeCell, CaravanDropInventoryMode.UnloadIndividually, false);

            // Every pawn spawns exactly on the cell the callback gives it, and the caravan is
            // destroyed and left empty.
            Assert.All(pawns, p => Assert.Equal(EdgeCell(p), p.Position));
            Assert.All(pawns, p => Assert.Equal(map, p.Map));
            Assert.True(caravan.Destroyed);
            Assert.Empty(caravan.PawnsListForReading);
            // The prisoner is given a positive count of ticks in which it waits instead of
            // escaping.
            Assert.True(prisoner.guest.waitInsteadOfEscapingTicks > 0);
            TickUntilIdle(pawns);

            // Only meals go to the meal spot: bob's 5 and yakA's 4 make 9; the other spot gets
            // steel 20 + 10 + 7 + 8 = 45 and the mule's 3 medicine.
            Assert.Equal(new[] { "meal x9" }, GoodsNear(map, new IntVec3(10, 3)));
            Assert.Equal(new[] { "medicine x3", "steel x45" }, GoodsNear(map, new IntVec3(10, 10)));
            // The yaks end within 2.9 cells of the pen marker with no rope left on them.
            Assert.All(new[] { yakA, yakB }, y => Assert.True(y.Position.InHorDistOf(new IntVec3(17, 7), 2.9f) && !y.roping.IsRoped));
        }

        [Fact]
        public void DropInstantlyDropsEveryInventoryWhereThePawnsArriveAndGivesNoTasks()
        {
            Map map = HomeMap();
            Pawn colonist = Pawn(map, "Human", default, Goods("Steel", 15));
            Pawn yak = Pawn(map, "Yak", default, Goods("Meal", 6));

            CaravanEnterMapUtility.Enter(Caravan(colonist, yak), map, EdgeCell, CaravanDropInventoryMode.DropInstantly, false);

            // Filtered to steel because the yak's meal may land within three cells of the
            // colonist's cell.
            Assert.Equal(new[] { "steel x15" }, GoodsNear(map, EdgeCell(colonist)).Where(l => l.StartsWith("steel")));
            Assert.Contains("meal x6", GoodsNear(map, EdgeCell(yak)));
            Assert.Equal("", Carried(colonist) + Carried(yak));
            // DropInstantly leaves no task list on the component and no job on the pawns.
            Assert.Empty(map.GetComponent<UnloadingMapComponent>().taskLists);
            Assert.Null(colonist.jobs.curJob);
        }

        [Fact]
        public void ACarriedShuttleIsPlacedNearThePawnsAndGetsTheCaravansItems()
        {
            Map map = HomeMap();
            Thing shuttle = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Shuttle"));
            // The shuttle is carried in the colonist's inventory, and DoNotDrop is passed, yet the
            // goods must still end up in the shuttle.
            Pawn colonist = Pawn(map, "Human", default, Goods("Steel", 15), shuttle);
            Pawn mule = Pawn(map, "Mule", default, Goods("Meal", 6));

            CaravanEnterMapUtility.Enter(Caravan(colonist, mule), map, EdgeCell, CaravanDropInventoryMode.DoNotDrop, false);

            Assert.True(shuttle.Spawned);
            Assert.True(shuttle.Position.InHorDistOf(colonist.Position, 10) || shuttle.Position.InHorDistOf(mule.Position, 10));
            // The shuttle's container gets the mule's 6 meals and the colonist's 15 steel, and
            // both inventories end up empty.
            Assert.Equal(new[] { "meal x6", "steel x15" },
                ((Building_PassengerShuttle)shuttle).TransporterComp.innerContainer.Select(t => t.Label).OrderBy(l => l));
            Assert.Equal("", Carried(colonist) + Carried(mule));
        }

        [Fact]
        public void DraftColonistsDraftsTheColonistsAndMakesNoRopeGroups()
        {
            Map map = HomeMap();
            Pawn colonist = Pawn(map, "Human", default, Goods("Steel", 15));
            Pawn yak = Pawn(map, "Yak", default, Goods("Meal", 6));

            CaravanEnterMapUtility.Enter(Caravan(colonist, yak), map, EdgeCell, CaravanDropInventoryMode.UnloadIndividually, true);

            Assert.True(colonist.Drafted);
            Assert.False(yak.Drafted);
            UnloadingMapComponent unloading = map.GetComponent<UnloadingMapComponent>();
            // With drafting on, the colonist still has a group entry, but it holds no animal, and
            // its task list holds a single Task_UnloadSelfAtSpot.
            Assert.Empty(unloading.groups[colonist]);
            Assert.IsType<Task_UnloadSelfAtSpot>(unloading.taskLists[colonist].list.Single());
        }
        [Fact]
        public void UnloadGivesColonistsListsAndTheNearestYaksPackAnimalsAndMechsUnloadThemselvesOthersNothing()
        {
            Map map = HomeMap();
            Pawn ann = Pawn(map, "Human", new IntVec3(2, 2), Goods("Steel", 1));
            Pawn bob = Pawn(map, "Human", new IntVec3(2, 11), Goods("Meal", 1));
            Pawn drafted = Pawn(map, "Human", new IntVec3(5, 5), Goods("Steel", 1));
            drafted.Drafted = true;
            Pawn downed = Pawn(map, "Human", new IntVec3(5, 6), Goods("Steel", 1));
            downed.Downed = true;
            Pawn mule = Pawn(map, "Mule", new IntVec3(5, 7), Goods("Steel", 1));
            Pawn mech = Pawn(map, "Hauler", new IntVec3(5, 8), Goods("Steel", 1));
            // Each yak is placed one cell off its colonist: (3, 3) is next to ann at (2, 2) and
            // (3, 10) is next to bob at (2, 11).
            Pawn yakNearAnn = Pawn(map, "Yak", new IntVec3(3, 3), Goods("Steel", 1));
            Pawn yakNearBob = Pawn(map, "Yak", new IntVec3(3, 10), Goods("Meal", 1));
            Pawn prisoner = Pawn(map, "Human", new IntVec3(5, 9));
            prisoner.guest.IsPrisoner = true;
            var pawns = new List<Pawn> { ann, bob, drafted, downed, mule, mech, yakNearAnn, yakNearBob, prisoner };
            UnloadingMapComponent unloading = map.GetComponent<UnloadingMapComponent>();

            // NewMap clears Find.Maps, so the home map is added back right after to have both maps
            // known.
            Pawn elsewhere = Pawn(NewMap(), "Human", default);
            Find.Maps.Add(map);
            // A call that mixes in a pawn from another map makes no task list and leaves ann's
            // UnloadEverything unset.
            unloading.Unload(new List<Pawn> { ann, elsewhere });
            Assert.Empty(unloading.taskLists);
            Assert.False(ann.inventory.UnloadEverything);

            unloading.Unload(pawns);

            // Only the free colonists, the mule and the mech get task lists, while drafted,
            // downed, prisoner and the yaks get none.
            Assert.Equal(new[] { ann, bob, mule, mech }.OrderBy(p => p.thingIDNumber), unloading.taskLists.Keys.OrderBy(p => p.thingIDNumber));
            Assert.Equal(new[] { yakNearAnn }, unloading.groups[ann]);
            Assert.Equal(new[] { yakNearBob }, unloading.groups[bob]);
            Assert.All(new[] { ann, bob, mule, mech }, p => Assert.True(UnloadingMapComponent.IsUnloadingOrdered(p)));
            Assert.All(new[] { drafted, downed, prisoner }, p => Assert.False(UnloadingMapComponent.IsUnloadingOrdered(p)));
            // UnloadEverything is set on every pawn passed in, even on those with no task list.
            Assert.All(pawns, p => Assert.True(p.inventory.UnloadEverything));

            // On a map that is not the player's home, no yak is grouped with ann.
            map.IsPlayerHome = false;
            unloading.Unload(pawns);
            Assert.Empty(unloading.groups[ann]);
        }
    }
}
