/*
 * Holds an ordered list of unloading tasks and a cursor into it, saved with the game. The list is
 * built elsewhere, then reordered by Optimize, then turned into queued jobs by Execute. Each job
 * driver calls StartNextTask as its first toil, so the cursor moves one step per job, matching the
 * order the jobs were queued. The current task and overall state are derived from the cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Verse;
using Verse.AI;

namespace QuariRo
{
    public class TaskList : IExposable
    {
        public Task CurTask
        {
            get
            {
                // Returns null before the first StartNextTask, while the cursor is still -1, and
                // after the cursor passes the end.
                if (curTaskIndex < 0 || curTaskIndex >= list.Count)
                    return null;
                return list[curTaskIndex];
            }
        }

        public TaskState State
        {
            get
            {
                // A cursor of -1 means Unstarted. The list counts as Completed if the cursor is
                // past the end, or on the last task once that task is Completed.
                if (curTaskIndex < 0)
                    return TaskState.Unstarted;
                else if (curTaskIndex >= list.Count || (curTaskIndex == list.Count - 1 && CurTask.state == TaskState.Completed))
                    return TaskState.Completed;
                else
                    return TaskState.InProgress;
            }
        }

        public int Count => list.Count;

        public int curTaskIndex = -1;
                
        public List<Task> list = new List<Task>();
                
        public TaskList()
        { }

        public void ExposeData()
        {
            Scribe_Values.Look(ref curTaskIndex, "curTaskIndex");
            Scribe_Collections.Look(ref list, "list", LookMode.Deep);
            // Loading can leave the list null, so it is replaced with an empty one to keep Count
            // and the indexer usable.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && list == null)
                list = new List<Task>();
        }

        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                s.Append(i);
                s.Append(". ");
                // Nested "- " lines in task text get an extra tab so they indent under the task's
                // number.
                s.Append(list[i].ToString().Replace("\n- ", "\n\t- "));
                s.Append('\n');
            }
            return s.ToString();
        }

        public void Execute(Pawn pawn, bool urgently = false)
        {
            Log.Message($"{pawn.Name} will execute the following taskList{(urgently ? " urgently" : "")}:\n" + this);
            // Jobs are pushed to the front of the queue in reverse. For tasks [A, B, C], C is
            // pushed first, then B, then A, so the queue begins A, B, C before any earlier jobs.
            if (urgently)
            {
                for (int i = list.Count - 1; i >= 0; i--)
                    pawn.jobs.jobQueue.EnqueueFirst(list[i].MakeJob());
            }
            else
            {
                foreach (Task task in list)            
                    pawn.jobs.jobQueue.EnqueueLast(task.MakeJob());
            }
        }

        /// <summary>
        /// Rebuilds the list in four steps. Tasks are split by type and building, adjacent tasks in
        /// each split are merged, the splits are regrouped per building, and then buildings are
        /// ordered by a greedy nearest-reachable walk starting from the pawn.
        /// </summary>
        public void Optimize(Pawn pawn)
        {
            // Split in TaskTypes/Building groups
            Dictionary<Type, Dictionary<Building, List<Task>>> taskTypeGroups = new Dictionary<Type, Dictionary<Building, List<Task>>>();
            Type type;
            foreach (Task task in list)
            {
                type = task.GetType();
                if (!taskTypeGroups.ContainsKey(type))
                    taskTypeGroups.Add(type, new Dictionary<Building, List<Task>>());
                if (!taskTypeGroups[type].ContainsKey(task.building))
                    taskTypeGroups[type].Add(task.building, new List<Task>());
                taskTypeGroups[type][task.building].Add(task);
            }

            // Concat adjacent tasks
            foreach (var taskTypeGroup in taskTypeGroups)
            {
                foreach (var group in taskTypeGroup.Value)
                {
                    List<Task> taskList = group.Value;
                    // Tasks are merged from the end backwards. When task i merges into task i-1 it
                    // is removed, and i-1 may then absorb into i-2 on the next step. Three
                    // mergeable tasks for one building end up as one.
                    for (int i = taskList.Count - 1; i >= 1; i--)
                    {
                        if (taskList[i - 1].TryConcat(taskList[i]))
                            taskList.RemoveAt(i);
                    }
                }
            }

            // Grouping them into a new taskGroup sequence for each building
            Dictionary<Building, List<Task>> buildingGroups = new Dictionary<Building, List<Task>>();
            foreach (var taskTypeGroup in taskTypeGroups)
            {
                foreach (var group in taskTypeGroup.Value)
                {
                    if (!buildingGroups.ContainsKey(group.Key))
                        buildingGroups[group.Key] = new List<Task>();
                    buildingGroups[group.Key].AddRange(group.Value);
                }
            }

            // Optimizing the tasks sequence for each building using order based on Pawn closest buildings
            list.Clear();
            List<Building> buildings = new List<Building>(buildingGroups.Keys);
            IntVec3 pos = pawn.Position;
            while (buildings.Any())
            {
                // Each pick is the closest reachable remaining building measured from the previous
                // building's position, with a 9999 distance limit. This chains the trip rather
                // than sorting every building by distance from the pawn.
                Building closest = GenClosest.ClosestThing_Global_Reachable(pos, pawn.Map, buildings, PathEndMode.Touch, TraverseParms.For(pawn, Danger.Deadly, TraverseMode.PassDoors), 9999f) as Building;
                // When no remaining building is reachable, the loop stops. The tasks for those
                // buildings are left out of the rebuilt list.
                if (closest == null)
                    break;
                list.AddRange(buildingGroups[closest]);
                pos = closest.Position;
                buildings.Remove(closest);
            }
        }

        public void StartNextTask()
        {
            // The cursor advances even past the end. State then reports Completed and nothing else
            // changes.
            curTaskIndex++;
            if (CurTask != null)
            {
                CurTask.state = TaskState.InProgress;
                // Entries that can no longer take part are pruned just as the task begins, not
                // when it was planned.
                CurTask.CollectGarbage();
            }
        }

        public void CollectGarbage()
        {
            foreach (Task task in list)
                task.CollectGarbage();
        }

        public void Add(Task task) => list.Add(task);

        public void AddRange(IEnumerable<Task> tasks) => list.AddRange(tasks);

        public void AddRange(TaskList taskList) => list.AddRange(taskList.list);
    }
}
