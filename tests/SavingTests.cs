/*
 * Builds an arrival that is only partly unloaded, saves its map to a temporary XML file, can edit
 * that XML, and loads it back as the only map. The tests then check that the unload finishes the
 * same way, that missing sections load empty, and that spots, storage groups, rope groups and task
 * lists point at the loaded things.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;
using static QuariRo.Tests.Game;

namespace QuariRo.Tests
{
    public class SavingTests
    {
        /// <summary>
        /// A colonist, a yak and a mule enter a home map with two linked spots (meals only, Critical),
        /// a spot for everything and a pen, and unload for 12 ticks.
        /// </summary>
        private static Map Arrival()
        {
            Map map = HomeMap();
            var group = new StorageGroup { map = map };
            // Only the two spots of HomeMap exist at this point, so the spot added next stays
            // outside the group; after loading it is spots[2], whose group is null.
            foreach (Building_CaravanUnloadingSpot spot in map.GetComponent<UnloadingMapComponent>().spots.ToList()) group.AddMember(spot);
            Spot(map, new IntVec3(14, 12));
            Caravan caravan = Caravan(Pawn(map, "Human", default, Goods("Meal", 3), Goods("Steel", 6)),
                                      Pawn(map, "Yak", default, Goods("Steel", 9), Goods("Meal", 2)), Pawn(map, "Mule", default, Goods("Medicine", 2)));
            // The entry row is twice the length of the def name: Human gives (1, 10), Yak gives
            // (1, 6) and Mule gives (1, 8).
            CaravanEnterMapUtility.Enter(caravan, map, p => new IntVec3(1, 2 * p.def.defName.Length), CaravanDropInventoryMode.UnloadIndividually, false);
            // Twelve ticks leave the unload only partly done, so the save catches it midway.
            for (int i = 0; i < 12; i++) Find.DoSingleTick();
            return map;
        }

        private static Map SaveAndLoad(Map map, System.Action<XElement> edit = null)
        {
            string path = Path.Combine(Path.GetTempPath(), "quariro-test-map.xml");
            map.SaveToFile(path);
            if (edit != null)
            {
                XElement save = XElement.Load(path);
                edit(save);
                save.Save(path);
            }
            Map loaded = Map.LoadFromFile(path);
            File.Delete(path);
            // The loaded map replaces every other map in Find.Maps, so it is the only one that
            // ticks.
            Find.Maps.Clear();
            Find.Maps.Add(loaded);
            return loaded;
        }

        /// <summary>Where every pawn and good stands once the pawns are idle.</summary>
        private static string[] Result(Map map)
        {
            TickUntilIdle(map.things.OfType<Pawn>().ToArray());
            // Buildings are left out, and each pawn and good is described by its label and cell,
            // so two runs with different ids can still be compared.
            return map.things.Where(t => !(t is Building)).Select(t => $"{t.Label} at {t.Position}").OrderBy(s => s).ToArray();
        }

        [Fact]
        public void AnUnloadSavedAndLoadedMidwayGoesOnToTheSameResult()
        {
            string[] unsaved = Result(Arrival());
            // The colonist's 3 meals and the yak's 2 end up as one stack of 5 on the meal spot.
            Assert.Contains("meal x5 at (10, 3)", unsaved);

            // Arrival runs a second time with new ids, which matters nothing here since Result
            // compares only labels and cells.
            Assert.Equal(unsaved, Result(SaveAndLoad(Arrival())));
        }

        [Fact]
        public void ASaveWithoutTheGroupsAndTaskListsLoadsThemEmpty()
        {
            // Removes every element whose name starts with "groups" and every element named
            // exactly "taskLists".
            Map loaded = SaveAndLoad(Arrival(), save => save.Descendants().Where(e => e.Name.LocalName.StartsWith("groups") || e.Name == "taskLists").Remove());

            Assert.Empty(loaded.GetComponent<UnloadingMapComponent>().groups);
            Assert.Empty(loaded.GetComponent<UnloadingMapComponent>().taskLists);
        }

        [Fact]
        public void LoadingRestoresTheSpotsGroupsAndTaskListsWithTheirReferencesLinkedToTheLoadedThings()
        {
            Map map = Arrival();
            UnloadingMapComponent before = map.GetComponent<UnloadingMapComponent>();
            // After the arrival exactly one pawn has a rope group; Single fails otherwise.
            Pawn colonist = before.groups.Keys.Single();
            // Loaded things are new objects, so they are compared by id, which ExposeData saves
            // and restores.
            int[] Ids(System.Collections.Generic.IEnumerable<Thing> things) => things.Select(t => t.thingIDNumber).ToArray();

            Map loaded = SaveAndLoad(map);

            UnloadingMapComponent after = loaded.GetComponent<UnloadingMapComponent>();
            var spots = after.spots;
            Assert.Equal(3, spots.Count);
            Assert.Same(spots[0].storageGroup, spots[1].storageGroup);
            Assert.Equal(2, spots[0].storageGroup.members.Count);
            Assert.Null(spots[2].storageGroup);
            Assert.Equal(StoragePriority.Critical, spots[1].GetStoreSettings().Priority);
            // The second spot kept its Critical priority and still rejects steel, while the
            // ungrouped third spot accepts it.
            Assert.False(spots[1].Accepts(Goods("Steel")));
            Assert.True(spots[2].Accepts(Goods("Steel")));
            Pawn roper = after.groups.Keys.Single();
            Assert.Same(loaded, roper.Map);
            Assert.Equal(Ids(before.groups[colonist]), Ids(after.groups[roper]));
            Assert.All(after.groups[roper], a => Assert.Same(loaded, a.Map));
            Assert.Equal(Ids(colonist.roping.Ropees), Ids(roper.roping.Ropees));
            Assert.Equal(Ids(before.taskLists.Keys), Ids(after.taskLists.Keys));
            TaskList saved = before.taskLists[colonist], list = after.taskLists[roper];
            Assert.Equal(saved.curTaskIndex, list.curTaskIndex);
            // Task types, states and target building ids must match in the same order.
            Assert.Equal(saved.list.Select(t => (t.GetType(), t.state, t.building.thingIDNumber)), list.list.Select(t => (t.GetType(), t.state, t.building.thingIDNumber)));
            Assert.All(list.list, t => Assert.Same(loaded, t.building.Map));
            // Each saved drop list must point at items in the loaded pawn's own inventory.
            Assert.All(list.list.OfType<Task_UnloadSelfAtSpot>(), t => Assert.All(t.dropList, item => Assert.True(roper.inventory.Contains(item))));
            // The pen task's comp must be the loaded pen marker's CompAnimalPenMarker.
            Assert.Same(list.list.OfType<Task_TakeToPen>().Single().building.GetComp<CompAnimalPenMarker>(), list.list.OfType<Task_TakeToPen>().Single().comp);
            Assert.Equal(colonist.jobs.curJob.def, roper.jobs.curJob.def);
        }
    }
}
