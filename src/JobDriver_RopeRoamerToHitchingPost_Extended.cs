/*
 * Extends the base hitching-post roping job so it works from the unloading map component's
 * per-roper animal group and task list. Before reservation it picks a still-grouped animal it can
 * reserve, discarding stale entries. The first toil ropes the whole group and advances the task
 * list. Each arrival then counts only for animals named in the current task, which completes when
 * none remain.
 */
using RimWorld;
using System.Collections.Generic;
using Verse;
using Verse.AI;

namespace QuariRo
{
    public class JobDriver_RopeRoamerToHitchingPost_Extended : JobDriver_RopeRoamerToHitchingPost
    {
        private UnloadingMapComponent unloadingMC;
        public UnloadingMapComponent UnloadingMC
        {
            get
            {
                if (unloadingMC == null)
                    unloadingMC = Map.GetComponent<UnloadingMapComponent>();
                return unloadingMC;
            }
        }

        public TaskList TaskList
        {
            get
            {
                if (UnloadingMC != null && UnloadingMC.taskLists.ContainsKey(pawn))
                    return UnloadingMC.taskLists[pawn];
                return null;
            }
        }

        public Task_RopeToHitchingPost Task => TaskList?.CurTask as Task_RopeToHitchingPost;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            List<Pawn> group = UnloadingMC.groups[pawn];
            if (pawn.CanReserve(TargetA) && group.Contains(TargetPawnA))
                return pawn.Reserve(TargetA, job, 1, -1, null, errorOnFailed);
            else
            {
                // The group is scanned from the end so RemoveAt(i) never shifts an index still to
                // be visited. Every pawn that cannot be reserved is removed, so a false return
                // leaves the group empty.
                group.Remove(TargetPawnA);
                Pawn p;
                for (int i = group.Count - 1; i >= 0; i--)
                {
                    p = group[i];
                    if (pawn.CanReserve(p) && group.Contains(p))
                    {
                        // The job is retargeted to the substitute, so later toils rope this pawn
                        // instead of the original target A.
                        job.SetTarget(TargetIndex.A, p);
                        return pawn.Reserve(p, job, 1, -1, null, errorOnFailed);
                    }
                    group.RemoveAt(i);
                }
                return false;
            }

        }

        protected override void ProcessArrivedRopee(Pawn ropee)
        {
            // Arrivals are ignored unless the current task is InProgress and lists this animal, so
            // base handling never runs for animals outside the plan.
            if (Task?.state == TaskState.InProgress && Task.ropees.Contains(ropee))
            {
                base.ProcessArrivedRopee(ropee);
                UnloadingMC.groups[pawn].Remove(ropee);
                Task.ropees.Remove(ropee);
                // Completion is set only when the last listed ropee has arrived. For a task roping
                // three animals, the third arrival sets it.
                if (!Task.ropees.Any())
                    Task.state = TaskState.Completed;
            }
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return new Toil()
            {
                initAction = () =>
                {
                    // StartNextTask marks the task InProgress, which ProcessArrivedRopee requires
                    // before it counts any arrival.
                    UnloadingMC.RopeGroup(pawn, true, job);
                    TaskList?.StartNextTask();
                }
            };

            foreach (Toil toil in base.MakeNewToils())
                yield return toil;
        }
    }
}
