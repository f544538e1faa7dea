/*
 * Extends the base rope-to-pen job in the same way as the hitching-post variant, using the
 * unloading map component's per-roper group and task list. Reservation falls back from the given
 * target to any reservable pawn still in the group, pruning the rest. The opening toil ropes the
 * group and starts the next task. Only arrivals listed in the current pen task are handed to the
 * base logic, and the last one completes the task.
 */
using RimWorld;
using System.Collections.Generic;
using Verse;
using Verse.AI;

namespace QuariRo
{
    public class JobDriver_RopeToPen_Extended : JobDriver_RopeToPen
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

        public Task_TakeToPen Task => TaskList?.CurTask as Task_TakeToPen;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            List<Pawn> group = UnloadingMC.groups[pawn];
            if (pawn.CanReserve(TargetA) && group.Contains(TargetPawnA))
                return pawn.Reserve(TargetA, job, 1, -1, null, errorOnFailed);
            else
            {
                // Drops the original target before the fallback search. Walking backwards lets
                // RemoveAt(i) run safely, and a false result means the group was emptied.
                group.Remove(TargetPawnA);
                Pawn p;
                for (int i = group.Count - 1; i >= 0; i--)
                {
                    p = group[i];
                    if (pawn.CanReserve(p) && group.Contains(p))
                    {
                        // Target A is replaced so the base toils lead this pawn instead.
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
            // An arrival of an animal outside the current pen task, or while that task is not
            // InProgress, is ignored and leaves the group unchanged.
            if (Task?.state == TaskState.InProgress && Task.ropees.Contains(ropee))
            {
                base.ProcessArrivedRopee(ropee);
                UnloadingMC.groups[pawn].Remove(ropee);
                Task.ropees.Remove(ropee);
                // Once every listed ropee has been penned, the task is marked Completed.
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
                    // Roping the group comes first; advancing the task list then marks the pen
                    // task InProgress so arrivals are counted.
                    UnloadingMC.RopeGroup(pawn, true, job);
                    TaskList?.StartNextTask();
                }
            };

            foreach (Toil toil in base.MakeNewToils())
                yield return toil;
        }
    }
}
