/*
 * Exercises TaskList, the ordered plan a pawn follows when unloading at caravan unloading spots,
 * and the map component's periodic cleanup of plans and animal groups. Each test builds a small
 * map through the statically imported Game helpers. It then adds tasks or calls Unload, drives the
 * list by hand or by ticking the game, and checks the resulting order, contents and states.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;
using static QuariRo.Tests.Game;

namespace QuariRo.Tests
{
    public class TaskListTests
    {
        [Fact]
        public void OptimizeMergesTasksForTheSameSpotAndVisitsTheNearestReachableSpotFirst()
        {
            Map map = NewMap();
            var near = Spot(map, new IntVec3(3, 3));
            var far = Spot(map, new IntVec3(9, 9));
            // The three walls around (0,11) leave this spot with no path from the colonist, so
            // Optimize must drop its medicine task entirely.
            var walledOff = Spot(map, new IntVec3(0, 11));
            foreach (IntVec3 c in new[] { new IntVec3(0, 10), new IntVec3(1, 10), new IntVec3(1, 11) }) map.SetWall(c);
            Thing steel = Goods("Steel", 5), meal = Goods("Meal", 2), medicine = Goods("Medicine", 1);
            Pawn colonist = Pawn(map, "Human", new IntVec3(1, 1), steel, meal, medicine);
            Pawn yak1 = Pawn(map, "Yak", new IntVec3(2, 1)), yak2 = Pawn(map, "Yak", new IntVec3(2, 2));
            // Tasks go in out of order and with duplicates: two rope tasks for near and two self
            // tasks for far, interleaved with the unreachable one.
            var list = new TaskList();
            list.Add(new Task_UnloadSelfAtSpot(far, colonist, new List<Thing> { steel }));
            list.Add(new Task_UnloadRopeesAtSpot(near, new Dictionary<Pawn, List<Thing>> { [yak1] = new List<Thing>() }));
            list.Add(new Task_UnloadSelfAtSpot(walledOff, colonist, new List<Thing> { medicine }));
            list.Add(new Task_UnloadRopeesAtSpot(near, new Dictionary<Pawn, List<Thing>> { [yak2] = new List<Thing>() }));
            list.Add(new Task_UnloadSelfAtSpot(far, colonist, new List<Thing> { meal }));

            list.Optimize(colonist);

            // From the colonist at (1,1), near at (3,3) is about 2.8 cells away and far at (9,9)
            // about 11.3, so near comes first. The walled-off task is gone, and one task per spot
            // remains.
            Assert.Equal(new[] { near, far }, list.list.Select(t => t.building));
            var ropees = (Task_UnloadRopeesAtSpot)list.list[0];
            // Merging keeps ropees and drop items in the order their tasks were added.
            Assert.Equal(new[] { yak1, yak2 }, ropees.unprocessedRopees);
            Assert.Equal(new[] { steel, meal }, ((Task_UnloadSelfAtSpot)list.list[1]).dropList);
        }

        [Fact]
        public void StartNextTaskMovesTheCursorStartsAndPrunesTheTaskAndTheListCompletesAtTheEnd()
        {
            Map map = NewMap();
            var spot = Spot(map, new IntVec3(3, 3));
            Thing steel = Goods("Steel", 5), gone = Goods("Meal", 2);
            Pawn colonist = Pawn(map, "Human", new IntVec3(1, 1), steel);
            // gone is never put in the colonist's inventory, so starting this task must prune it
            // from the drop list.
            var first = new Task_UnloadSelfAtSpot(spot, colonist, new List<Thing> { steel, gone });
            var second = new Task_UnloadSelfAtSpot(spot, colonist, true);
            var list = new TaskList();
            list.AddRange(new Task[] { first, second });
            // Before the first StartNextTask there is no current task and the list is unstarted.
            Assert.Equal(TaskState.Unstarted, list.State);
            Assert.Null(list.CurTask);

            list.StartNextTask();
            Assert.Same(first, list.CurTask);
            Assert.Equal(TaskState.InProgress, first.state);
            Assert.Equal(new[] { steel }, first.dropList);
            first.Drop();
            Assert.Equal(TaskState.Completed, first.state);
            // Completing one task does not complete the list while a later task is still pending.
            Assert.Equal(TaskState.InProgress, list.State);

            list.StartNextTask();
            Assert.Equal(TaskState.InProgress, list.State);
            second.Drop();
            Assert.Equal(TaskState.Completed, list.State);
            // Stepping past the last task leaves no current task and keeps the list Completed
            // rather than resetting it.
            list.StartNextTask();
            Assert.Null(list.CurTask);
            Assert.Equal(TaskState.Completed, list.State);
        }

        [Fact]
        public void GarbageIsCollectedEvery300TicksOffsetByTheMapIdForPawnsDownedOrWithoutAnUnloadingJob()
        {
            Map map = NewMap();
            map.IsPlayerHome = true;
            Spot(map, new IntVec3(11, 11));
            Pawn worker = Pawn(map, "Human", new IntVec3(0, 0), Goods("Steel", 5));
            Pawn idle = Pawn(map, "Human", new IntVec3(0, 11));
            Pawn downed = Pawn(map, "Human", new IntVec3(11, 0), Goods("Steel", 5));
            Pawn yak = Pawn(map, "Yak", new IntVec3(1, 1), Goods("Steel", 5));
            Pawn deadYak = Pawn(map, "Yak", new IntVec3(0, 2), Goods("Steel", 5));
            UnloadingMapComponent unloading = map.GetComponent<UnloadingMapComponent>();
            unloading.Unload(new List<Pawn> { worker, idle, downed, yak, deadYak });
            Assert.Equal(new[] { yak, deadYak }, unloading.groups[worker]);
            downed.Downed = true;
            deadYak.Dead = true;
            // Collection runs when TicksGame offset by the map's uniqueID reaches a multiple of
            // 300. The start is set so the first tick falls just short of that point and the
            // second lands on it.
            Find.TickManager.TicksGame = 300 * 1000 - map.uniqueID - 2;

            Find.DoSingleTick();
            // Nothing is pruned yet: three task lists exist and the group still holds both yaks.
            Assert.Equal(3, unloading.taskLists.Count);
            Assert.Equal(2, unloading.groups[worker].Count);

            Find.DoSingleTick();
            // At the collection tick, lists are dropped for the downed pawn and the one with no
            // unloading job, and the dead yak leaves worker's group.
            Assert.Equal(new[] { worker }, unloading.taskLists.Keys);
            Assert.Equal(new[] { worker }, unloading.groups.Keys);
            Assert.Equal(new[] { yak }, unloading.groups[worker]);
        }
    }
}
