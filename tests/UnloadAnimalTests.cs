/*
 * Checks the float-menu order that makes a colonist rope a pack animal, plus nearby ones that
 * qualify. The colonist leads them to unloading spots, drops what each spot accepts, then takes
 * them to a pen or hitching post. Options come from the animal's GetFloatMenuOptions for the given
 * colonist, and choosing one starts a job. The tests then tick until the colonist is idle or until
 * the map component holds a task list for the roper, and inspect where goods and animals ended up.
 * The order of disabled reasons and the choice of companion animals are pinned down case by case.
 */
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;
using static QuariRo.Tests.Game;

namespace QuariRo.Tests
{
    public class UnloadAnimalTests
    {
        /// <summary>
        /// Returns null when the animal offers no option for this colonist and throws if it offers
        /// more than one.
        /// </summary>
        private static FloatMenuOption UnloadOption(Pawn animal, Pawn colonist) => animal.GetFloatMenuOptions(colonist).SingleOrDefault();

        /// <summary>Ticks until the roper has planned his group's tasks, at most 1000 ticks.</summary>
        private static UnloadingMapComponent TickUntilPlanned(Map map, Pawn roper)
        {
            UnloadingMapComponent unloading = map.GetComponent<UnloadingMapComponent>();
            // The component is returned even when the limit runs out, so a missing plan shows up
            // in the caller's assertions rather than here.
            for (int i = 0; i < 1000 && !unloading.taskLists.ContainsKey(roper); i++) Find.DoSingleTick();
            return unloading;
        }

        [Fact]
        public void UnloadAnimalRopesItAndANearbyYakDropsAtEachSpotWhatItAcceptsAndPensThem()
        {
            Map map = NewMap(14, 10);
            var meals = Spot(map, new IntVec3(7, 8), StoragePriority.Normal, "Meal");
            var steel = Spot(map, new IntVec3(10, 2), StoragePriority.Normal, "Steel");
            Thing pen = GenSpawn.Spawn(DefDatabase<ThingDef>.GetNamed("PenMarker"), new IntVec3(13, 8), map);
            Pawn colonist = Pawn(map, "Human", new IntVec3(1, 1));
            Pawn clicked = Pawn(map, "Yak", new IntVec3(3, 4), Goods("Meal", 6), Goods("Steel", 30));
            Pawn nearby = Pawn(map, "Yak", new IntVec3(5, 1), Goods("Steel", 10), Goods("Medicine", 4));

            FloatMenuOption option = UnloadOption(clicked, colonist);
            Assert.Equal("EvsaLin_UH.UnloadAnimal".Translate(clicked), option.Label);
            option.Chosen();
            // Choosing the option first starts the job that gathers companion animals, before any
            // unloading happens.
            Assert.Equal(DefsOf.FindAnimalsToUnloadTogetherWith, colonist.jobs.curJob.def);
            TickUntilIdle(colonist);

            Assert.Equal(new[] { "meal x6" }, GoodsNear(map, meals.Position));
            // Steel from both yaks merges at the one steel spot: 30 from the clicked yak plus 10
            // from the nearby one gives 40.
            Assert.Equal(new[] { "steel x40" }, GoodsNear(map, steel.Position));
            Assert.Equal("", Carried(clicked));
            // No spot accepts medicine, so the nearby yak keeps it while still giving up its
            // steel.
            Assert.Equal("medicine x4", Carried(nearby));
            foreach (Pawn yak in new[] { clicked, nearby })
            {
                // Both animals end within 2.9 cells of the pen marker and are released from the
                // rope.
                Assert.True(yak.Position.InHorDistOf(pen.Position, 2.9f));
                Assert.False(yak.roping.IsRoped);
            }
            Assert.Null(colonist.jobs.curJob);
        }

        [Fact]
        public void TheOptionIsForUndraftedColonistsOnColonyRopeManagedPackAnimalsAndStatesTheFirstFailingReason()
        {
            Map map = NewMap();
            Spot(map, new IntVec3(10, 10), StoragePriority.Normal, "Steel");
            Pawn colonist = Pawn(map, "Human", new IntVec3(5, 5));
            // A Mule carrying steel gets no option, nor does a yak without a faction, nor any
            // animal for a drafted colonist.
            Assert.Null(UnloadOption(Pawn(map, "Mule", new IntVec3(6, 5), Goods("Steel")), colonist));
            Pawn wild = Pawn(map, "Yak", new IntVec3(6, 6), Goods("Steel"));
            wild.SetFaction(null);
            Assert.Null(UnloadOption(wild, colonist));
            Pawn yak = Pawn(map, "Yak", new IntVec3(0, 0), Goods("Meal"));
            colonist.Drafted = true;
            Assert.Null(UnloadOption(yak, colonist));
            colonist.Drafted = false;

            string Cannot(string reason) => "EvsaLin_UH.UnloadAnimal_Cannot".Translate(yak, reason);
            // The walls around (0,0) cut the yak off from the colonist. All failing conditions are
            // then stacked on one yak and removed one at a time, so each label shows the first
            // reason in check order: no path, downed, mental state, no reachable spot, nothing
            // accepted.
            foreach (IntVec3 c in new[] { new IntVec3(0, 1), new IntVec3(1, 1), new IntVec3(1, 0) }) map.SetWall(c);
            yak.Downed = true;
            yak.MentalState = new MentalState { def = DefDatabase<MentalStateDef>.GetNamed("Berserk") };
            Assert.Equal(Cannot("NoPath".Translate()), UnloadOption(yak, colonist).Label);
            yak.Position = new IntVec3(3, 3);
            Assert.Equal(Cannot("CantInteractAnimalDowned".Translate()), UnloadOption(yak, colonist).Label);
            yak.Downed = false;
            Assert.Equal(Cannot("CantRopeAnimalMentalState".Translate(yak, yak.MentalStateDef)), UnloadOption(yak, colonist).Label);
            yak.MentalState = null;
            // With both pawns inside the walled cell, a path between them exists, but the spot at
            // (10,10) cannot be reached.
            colonist.Position = new IntVec3(0, 0);
            yak.Position = new IntVec3(0, 0);
            Assert.Equal(Cannot("EvsaLin_UH.NoReachableSpots".Translate()), UnloadOption(yak, colonist).Label);
            colonist.Position = yak.Position = new IntVec3(3, 3);
            // At (3,3) the spot is reachable, but the yak carries only meal and the spot accepts
            // only steel.
            Assert.Equal(Cannot("EvsaLin_UH.NoAccepedThings".Translate()), UnloadOption(yak, colonist).Label);
            Assert.True(UnloadOption(yak, colonist).Disabled);
            yak.inventory.innerContainer.TryAdd(Goods("Steel"));
            Assert.False(UnloadOption(yak, colonist).Disabled);

            Pawn other = Pawn(map, "Human", new IntVec3(8, 8));
            // Another colonist choosing the option reserves the yak. The first colonist then sees
            // the reserver appended to the label, while the reserver sees the plain label.
            UnloadOption(yak, other).Chosen();
            Assert.Equal("EvsaLin_UH.UnloadAnimal".Translate(yak) + ": " + "ReservedBy".Translate("", other), UnloadOption(yak, colonist).Label);
            Assert.Equal("EvsaLin_UH.UnloadAnimal".Translate(yak), UnloadOption(yak, other).Label);
        }

        [Fact]
        public void OnlyNearbyCalmUnropedColonyYaksWhoseCargoASpotAcceptsAreRopedAlong()
        {
            Map map = NewMap();
            Spot(map, new IntVec3(10, 10), StoragePriority.Normal, "Steel");
            Pawn colonist = Pawn(map, "Human", new IntVec3(1, 1));
            Pawn clicked = Pawn(map, "Yak", new IntVec3(3, 3), Goods("Steel"));
            // along is taken even though its meal is not accepted, because its steel is.
            Pawn along = Pawn(map, "Yak", new IntVec3(4, 4), Goods("Steel"), Goods("Meal"));
            Pawn nothingAccepted = Pawn(map, "Yak", new IntVec3(2, 4), Goods("Meal"));
            Pawn mule = Pawn(map, "Mule", new IntVec3(4, 2), Goods("Steel"));
            Pawn wild = Pawn(map, "Yak", new IntVec3(5, 3), Goods("Steel"));
            wild.SetFaction(null);
            Pawn downed = Pawn(map, "Yak", new IntVec3(5, 5), Goods("Steel"));
            downed.Downed = true;
            Pawn berserk = Pawn(map, "Yak", new IntVec3(3, 5), Goods("Steel"));
            berserk.MentalState = new MentalState { def = DefDatabase<MentalStateDef>.GetNamed("Berserk") };
            Pawn other = Pawn(map, "Human", new IntVec3(6, 6));
            Pawn ropedByOther = Pawn(map, "Yak", new IntVec3(6, 5), Goods("Steel"));
            other.roping.RopePawn(ropedByOther);
            // Each of these yaks and the mule is excluded for a different reason: nothing
            // accepted, not a yak, wild, downed, berserk, roped by another pawn, or reserved by
            // another pawn.
            Pawn reserved = Pawn(map, "Yak", new IntVec3(2, 5), Goods("Steel"));
            other.Reserve(reserved, new Job());

            UnloadOption(clicked, colonist).Chosen();
            UnloadingMapComponent unloading = TickUntilPlanned(map, colonist);

            // The group and the colonist's ropes hold the clicked yak first, then its one
            // qualifying companion.
            Assert.Equal(new[] { clicked, along }, unloading.groups[colonist]);
            Assert.Equal(new[] { clicked, along }, colonist.roping.Ropees);
            // The yak roped by another pawn keeps that roper.
            Assert.Same(other, ropedByOther.roping.RopedByPawn);
        }

        [Fact]
        public void AnimalsAreLedToAReachablePenBeforeAHitchingPostAndToAPostWhenThereIsNoPen()
        {
            Map map = NewMap();
            var spot = Spot(map, new IntVec3(10, 1));
            Thing post = GenSpawn.Spawn(DefDatabase<ThingDef>.GetNamed("HitchingPost"), new IntVec3(2, 10), map);
            Pawn colonist = Pawn(map, "Human", new IntVec3(1, 1));
            Pawn yak = Pawn(map, "Yak", new IntVec3(3, 3), Goods("Steel", 12));
            UnloadingMapComponent unloading = map.GetComponent<UnloadingMapComponent>();

            UnloadOption(yak, colonist).Chosen();
            // With no pen on the map, the yak is left at the hitching post after unloading.
            TickUntilIdle(colonist);
            Assert.Equal(new[] { "steel x12" }, GoodsNear(map, spot.Position));
            Assert.True(yak.Position.InHorDistOf(post.Position, 2.9f));
            Assert.False(yak.roping.IsRoped);

            Thing pen = GenSpawn.Spawn(DefDatabase<ThingDef>.GetNamed("PenMarker"), new IntVec3(11, 11), map);
            // GetTaskListForLeadingRopeesToPen is called directly to inspect the choice without
            // running a job. A reachable pen wins over the post.
            var toPen = Assert.IsType<Task_TakeToPen>(unloading.GetTaskListForLeadingRopeesToPen(colonist, new() { yak }).list.Single());
            Assert.Same(pen, toPen.building);
            // Walling in the pen makes it unreachable, so the post is chosen instead.
            foreach (IntVec3 c in new[] { new IntVec3(10, 11), new IntVec3(10, 10), new IntVec3(11, 10) }) map.SetWall(c);
            Assert.Same(post, Assert.IsType<Task_RopeToHitchingPost>(unloading.GetTaskListForLeadingRopeesToPen(colonist, new() { yak }).list.Single()).building);
            post.Destroy();
            // With no reachable pen and no post, the list is empty rather than null.
            Assert.Empty(unloading.GetTaskListForLeadingRopeesToPen(colonist, new() { yak }).list);
        }
    }
}
