/*
 * Checks how a pawn unloads its own inventory at caravan unloading spots. The tests cover the
 * spot's storage settings with their copy, paste and link gizmos, the spot's float-menu order, the
 * pawn's unload gizmo, and how the map component plans and reorders spots. They also cover how the
 * queue key decides between appending and replacing orders. Each test builds a map through the
 * Game helpers, triggers orders as the player would and ticks until the pawn is idle. It then
 * compares the goods on the ground near each spot with what the pawn still carries.
 */
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;
using static QuariRo.Tests.Game;

namespace QuariRo.Tests
{
    public class UnloadSelfTests
    {
        private static Command UnloadGizmo(Pawn pawn)
            => pawn.GetGizmos().OfType<Command>().SingleOrDefault(g => g.defaultLabel == "EvsaLin_UH.UnloadSelf".Translate());

        private static Command SpotGizmo(Building_CaravanUnloadingSpot spot, string key)
            => spot.GetGizmos().OfType<Command>().Single(g => g.defaultLabel == key.Translate());

        [Fact]
        public void ASpotRegistersItselfFollowsItsOwnOrItsGroupsFilterAndCopiesPastesLinksAndUnlinks()
        {
            Map map = NewMap();
            UnloadingMapComponent unloading = map.GetComponent<UnloadingMapComponent>();
            var meals = Spot(map, new IntVec3(1, 1), StoragePriority.Critical, "Meal");
            var all = Spot(map, new IntVec3(5, 5));
            // Each spot gets its own settings object rather than the def's default, so editing one
            // spot cannot change another.
            Assert.NotSame(DefsOf.CaravanUnloadingSpot.building.defaultStorageSettings, all.settings);
            Assert.True(all.Accepts(Goods("Steel")));
            Assert.False(meals.Accepts(Goods("Steel")));
            // The component lists spots in the order they were spawned.
            Assert.Equal(new[] { meals, all }, unloading.spots);

            SpotGizmo(meals, "CommandCopyZoneSettingsLabel").ProcessInput();
            // Pasting copies both the meal-only filter and the Critical priority from the copied
            // spot.
            SpotGizmo(all, "CommandPasteZoneSettingsLabel").ProcessInput();
            Assert.False(all.Accepts(Goods("Steel")));
            Assert.Equal(StoragePriority.Critical, all.settings.Priority);

            var other = Spot(map, new IntVec3(9, 9), StoragePriority.Normal, "Steel");
            Find.Selector.SelectedObjects.AddRange(new object[] { meals, other });
            // Linking works on the selected spots, so both must be selected when the gizmo runs.
            SpotGizmo(meals, "LinkStorageSettings").ProcessInput();
            Find.Selector.SelectedObjects.Clear();
            Assert.Same(meals.storageGroup, other.storageGroup);
            // A linked spot follows the group's filter instead of its own steel-only one.
            Assert.True(other.Accepts(Goods("Meal")));
            Assert.False(other.Accepts(Goods("Steel")));
            // While linked, the inspect string is the group's label; once unlinked, it is empty.
            Assert.Equal(meals.storageGroup.RenamableLabel, other.GetInspectString());

            SpotGizmo(other, "UnlinkStorageSettings").ProcessInput();
            Assert.Null(other.storageGroup);
            Assert.Equal("", other.GetInspectString());
            other.Destroy();
            meals.Destroy();
            // Destroying a spot removes it from the component's list.
            Assert.Equal(new[] { all }, unloading.spots);
        }

        [Fact]
        public void UnloadSelfFromASpotsMenuDropsThereWhatItAcceptsAndKeepsTheRest()
        {
            Map map = NewMap();
            var meals = Spot(map, new IntVec3(9, 1), StoragePriority.Normal, "Meal");
            var walledOff = Spot(map, new IntVec3(11, 11));
            // The walls around (11,11) leave the walledOff spot with no path from the pawn at
            // (1,1).
            foreach (IntVec3 c in new[] { new IntVec3(10, 11), new IntVec3(10, 10), new IntVec3(11, 10) }) map.SetWall(c);
            Pawn pawn = Pawn(map, "Human", new IntVec3(1, 1), Goods("Meal", 5), Goods("Steel", 7));

            // An unreachable spot still offers exactly one option, disabled with the no-path
            // reason.
            FloatMenuOption noPath = Assert.Single(walledOff.GetFloatMenuOptions(pawn));
            Assert.Equal("EvsaLin_UH.UnloadSelf_Cannot".Translate("NoPath".Translate()), noPath.Label);
            Assert.True(noPath.Disabled);
            FloatMenuOption option = Assert.Single(meals.GetFloatMenuOptions(pawn));
            Assert.Equal("EvsaLin_UH.UnloadSelf".Translate(), option.Label);
            option.Chosen();
            // Choosing the option stores a task list for the pawn at once, before any tick.
            Assert.Contains("-- Human drops", map.GetComponent<UnloadingMapComponent>().taskLists[pawn].ToString());
            TickUntilIdle(pawn);

            // The pawn drops at the spot's own cell and keeps the steel the spot refuses.
            // Afterwards the same spot offers only a disabled option.
            Assert.Equal(meals.Position, pawn.Position);
            Assert.Equal(new[] { "meal x5" }, GoodsNear(map, meals.Position));
            Assert.Equal("steel x7", Carried(pawn));
            FloatMenuOption nothing = Assert.Single(meals.GetFloatMenuOptions(pawn));
            Assert.Equal("EvsaLin_UH.UnloadSelf_Cannot".Translate("EvsaLin_UH.NoAccepedThings".Translate()), nothing.Label);
            Assert.True(nothing.Disabled);
        }

        [Fact]
        public void TheUnloadSelfGizmoSendsThePawnToTheSpotsThatTakeItsGoods()
        {
            Map map = NewMap();
            var meals = Spot(map, new IntVec3(10, 1), StoragePriority.Critical, "Meal");
            var all = Spot(map, new IntVec3(1, 10));
            Pawn pawn = Pawn(map, "Human", new IntVec3(1, 1), Goods("Meal", 5), Goods("Steel", 7), Goods("Medicine", 2));

            Command gizmo = UnloadGizmo(pawn);
            Assert.False(gizmo.disabled);
            Assert.NotNull(gizmo.icon);
            // The gizmo plans across all spots: the meal-only Critical spot takes the meal and the
            // accept-all spot takes the rest.
            gizmo.ProcessInput();
            TickUntilIdle(pawn);

            Assert.Equal("", Carried(pawn));
            Assert.Equal(new[] { "meal x5" }, GoodsNear(map, meals.Position));
            Assert.Equal(new[] { "medicine x2", "steel x7" }, GoodsNear(map, all.Position));
        }
    

        [Fact]
        public void SpotsArePlannedByPriorityEachNextNearestToTheLastAndOptimizeOrdersTheTripNearestFirst()
        {
            Map map = NewMap();
            UnloadingMapComponent unloading = map.GetComponent<UnloadingMapComponent>();
            var meals = Spot(map, new IntVec3(10, 10), StoragePriority.Critical, "Meal");
            // This spot is Critical but unreachable, so planning must skip it despite its
            // priority.
            var walledOff = Spot(map, new IntVec3(0, 11), StoragePriority.Critical);
            foreach (IntVec3 c in new[] { new IntVec3(0, 10), new IntVec3(1, 10), new IntVec3(1, 11) }) map.SetWall(c);
            var nearPawn = Spot(map, new IntVec3(3, 1));
            var nearMeals = Spot(map, new IntVec3(10, 3));
            Pawn pawn = Pawn(map, "Human", new IntVec3(1, 1), Goods("Meal", 5), Goods("Steel", 7));

            // Without reordering, meal goes first to the Critical meal spot. Steel then goes to
            // the spot nearest meals at (10,10), which is nearMeals at (10,3), 7 cells away. It
            // does not go to nearPawn at (3,1), about 11.4 away, even though nearPawn is closest
            // to the pawn.
            TaskList planned = unloading.GetTaskListForSelfUnloading(pawn, true, false, false);
            Assert.Equal(new[] { "caravan unloading spot -- Human drops: meal x5", "caravan unloading spot -- Human drops: steel x7" },
                planned.list.Select(t => t.ToString()));
            Assert.Equal(new Building[] { meals, nearMeals }, planned.list.Select(t => t.building));

            // With default arguments the list is optimized: from (1,1), nearMeals is about 9.2
            // cells away and meals about 12.7, so the trip order flips. The result is stored as
            // the pawn's task list.
            TaskList optimized = unloading.GetTaskListForSelfUnloading(pawn);
            Assert.Equal(new Building[] { nearMeals, meals }, optimized.list.Select(t => t.building));
            Assert.Same(optimized, unloading.taskLists[pawn]);
        }

        [Fact]
        public void TheGizmoIsForColonistsMechsAndPackAnimalsNotRopedAndStatesTheFirstFailingReason()
        {
            Map map = NewMap();
            Spot(map, new IntVec3(10, 10), StoragePriority.Normal, "Steel");
            // Humans and Hauler mechs get the gizmo even with empty inventories; a Yak and a
            // factionless Mule get none.
            Assert.NotNull(UnloadGizmo(Pawn(map, "Human", new IntVec3(5, 5))));
            Assert.NotNull(UnloadGizmo(Pawn(map, "Hauler", new IntVec3(5, 6))));
            Assert.Null(UnloadGizmo(Pawn(map, "Yak", new IntVec3(5, 7))));
            Pawn wild = Pawn(map, "Mule", new IntVec3(5, 8));
            wild.SetFaction(null);
            Assert.Null(UnloadGizmo(wild));

            // The mule is walled in at (0,0) with every failing condition at once, and conditions
            // are removed one by one to show the check order: downed, mental state, no reachable
            // spot, nothing accepted. Unlike the animal option, there is no separate no-path
            // reason.
            foreach (IntVec3 c in new[] { new IntVec3(0, 1), new IntVec3(1, 1), new IntVec3(1, 0) }) map.SetWall(c);
            Pawn mule = Pawn(map, "Mule", new IntVec3(0, 0), Goods("Meal"));
            mule.Downed = true;
            mule.MentalState = new MentalState { def = DefDatabase<MentalStateDef>.GetNamed("Berserk") };
            Assert.Equal("DownedLower".Translate(), UnloadGizmo(mule).disabledReason);
            mule.Downed = false;
            Assert.Equal("CantRopeAnimalMentalState".Translate(mule, mule.MentalStateDef), UnloadGizmo(mule).disabledReason);
            mule.MentalState = null;
            Assert.Equal("EvsaLin_UH.NoReachableSpots".Translate(), UnloadGizmo(mule).disabledReason);
            mule.Position = new IntVec3(3, 3);
            // At (3,3) the spot is reachable, but the mule carries meal and the only spot accepts
            // steel.
            Assert.Equal("EvsaLin_UH.NoAccepedThings".Translate(), UnloadGizmo(mule).disabledReason);
            mule.inventory.innerContainer.TryAdd(Goods("Steel"));
            Assert.False(UnloadGizmo(mule).disabled);
        }

        [Fact]
        public void WithTheQueueKeyUnloadSelfRunsAfterTheCurrentJobWithoutItReplacesIt()
        {
            Map map = NewMap();
            var meals = Spot(map, new IntVec3(10, 1), StoragePriority.Normal, "Meal");
            var all = Spot(map, new IntVec3(1, 10));
            Pawn pawn = Pawn(map, "Human", new IntVec3(1, 1), Goods("Meal", 5), Goods("Steel", 7));
            UnloadingMapComponent unloading = map.GetComponent<UnloadingMapComponent>();

            meals.GetFloatMenuOptions(pawn).Single().Chosen();
            Job first = pawn.jobs.curJob;
            // With the queue key down, the second order waits behind the current job and its task
            // is appended, giving two tasks.
            KeyBindingDefOf.QueueOrder.IsDown = true;
            all.GetFloatMenuOptions(pawn).Single().Chosen();
            Assert.Same(first, pawn.jobs.curJob);
            Assert.Same(all, pawn.jobs.jobQueue.Single().job.targetA.Thing);
            Assert.Equal(2, unloading.taskLists[pawn].Count);
            TickUntilIdle(pawn);
            Assert.Equal(new[] { "meal x5" }, GoodsNear(map, meals.Position));
            Assert.Equal(new[] { "steel x7" }, GoodsNear(map, all.Position));

            pawn.Position = new IntVec3(1, 1);
            pawn.inventory.innerContainer.TryAdd(Goods("Meal", 2));
            meals.GetFloatMenuOptions(pawn).Single().Chosen();
            KeyBindingDefOf.QueueOrder.IsDown = false;
            // With the key up, the new order replaces the current job and empties the queue,
            // leaving one task.
            all.GetFloatMenuOptions(pawn).Single().Chosen();
            Assert.Same(all, pawn.jobs.curJob.targetA.Thing);
            Assert.Empty(pawn.jobs.jobQueue);
            Assert.Equal(1, unloading.taskLists[pawn].Count);
            TickUntilIdle(pawn);
            // The meals trip was replaced, so the accept-all spot gets the two meals next to the
            // steel from the first round.
            Assert.Equal(new[] { "meal x2", "steel x7" }, GoodsNear(map, all.Position));
        }
    }
}
