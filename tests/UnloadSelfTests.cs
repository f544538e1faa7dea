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
        private static string Carried(Pawn pawn) => string.Join(", ", pawn.inventory.innerContainer.Select(t => t.Label));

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
            Assert.NotSame(DefsOf.CaravanUnloadingSpot.building.defaultStorageSettings, all.settings);
            Assert.True(all.Accepts(Goods("Steel")));
            Assert.False(meals.Accepts(Goods("Steel")));
            Assert.Equal(new[] { meals, all }, unloading.spots);

            SpotGizmo(meals, "CommandCopyZoneSettingsLabel").ProcessInput();
            SpotGizmo(all, "CommandPasteZoneSettingsLabel").ProcessInput();
            Assert.False(all.Accepts(Goods("Steel")));
            Assert.Equal(StoragePriority.Critical, all.settings.Priority);

            var other = Spot(map, new IntVec3(9, 9), StoragePriority.Normal, "Steel");
            Find.Selector.SelectedObjects.AddRange(new object[] { meals, other });
            SpotGizmo(meals, "LinkStorageSettings").ProcessInput();
            Find.Selector.SelectedObjects.Clear();
            Assert.Same(meals.storageGroup, other.storageGroup);
            Assert.True(other.Accepts(Goods("Meal")));
            Assert.False(other.Accepts(Goods("Steel")));
            Assert.Equal(meals.storageGroup.RenamableLabel, other.GetInspectString());

            SpotGizmo(other, "UnlinkStorageSettings").ProcessInput();
            Assert.Null(other.storageGroup);
            Assert.Equal("", other.GetInspectString());
            other.Destroy();
            meals.Destroy();
            Assert.Equal(new[] { all }, unloading.spots);
        }

        [Fact]
        public void UnloadSelfFromASpotsMenuDropsThereWhatItAcceptsAndKeepsTheRest()
        {
            Map map = NewMap();
            var meals = Spot(map, new IntVec3(9, 1), StoragePriority.Normal, "Meal");
            var walledOff = Spot(map, new IntVec3(11, 11));
            foreach (IntVec3 c in new[] { new IntVec3(10, 11), new IntVec3(10, 10), new IntVec3(11, 10) }) map.SetWall(c);
            Pawn pawn = Pawn(map, "Human", new IntVec3(1, 1), Goods("Meal", 5), Goods("Steel", 7));

            FloatMenuOption noPath = Assert.Single(walledOff.GetFloatMenuOptions(pawn));
            Assert.Equal("EvsaLin_UH.UnloadSelf_Cannot".Translate("NoPath".Translate()), noPath.Label);
            Assert.True(noPath.Disabled);
            FloatMenuOption option = Assert.Single(meals.GetFloatMenuOptions(pawn));
            Assert.Equal("EvsaLin_UH.UnloadSelf".Translate(), option.Label);
            option.Chosen();
            TickUntilIdle(pawn);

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
            gizmo.ProcessInput();
            TickUntilIdle(pawn);

            Assert.Equal("", Carried(pawn));
            Assert.Equal(new[] { "meal x5" }, GoodsNear(map, meals.Position));
            Assert.Equal(new[] { "medicine x2", "steel x7" }, GoodsNear(map, all.Position));
        }
    }
}
