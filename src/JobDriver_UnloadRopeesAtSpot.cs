/*
 * Ropes a group of animals to an unloading spot, held in target B, and has the current task drop
 * each animal's goods there instead of tying it up. Reservation uses the same group fallback as
 * the other rope drivers. Arrival is judged by the roper's own distance to the spot, not the
 * animal's. Opportunistic roping is off and the destination never changes, so only the planned
 * group is brought.
 */
using RimWorld;
using System.Collections.Generic;
using Verse;
using Verse.AI;

namespace QuariRo
{
    public class JobDriver_UnloadRopeesAtSpot : JobDriver_RopeToDestination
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

        private Building_CaravanUnloadingSpot Spot => TargetThingB as Building_CaravanUnloadingSpot;

        public TaskList TaskList
        {
            get
            {
                if (UnloadingMC != null && UnloadingMC.taskLists.ContainsKey(pawn))
                    return UnloadingMC.taskLists[pawn];
                return null;
            }
        }

        public Task_UnloadRopeesAtSpot Task => TaskList?.CurTask as Task_UnloadRopeesAtSpot;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            // The target is kept only if it is reservable and still grouped; otherwise the group
            // is searched from the end, and unreservable pawns are removed until one can be
            // reserved.
            List<Pawn> group = UnloadingMC.groups[pawn];
            if (pawn.CanReserve(TargetA) && group.Contains(TargetPawnA))
                return pawn.Reserve(TargetA, job, 1, -1, null, errorOnFailed);
            else
            {
                group.Remove(TargetPawnA);
                Pawn p;
                for (int i = group.Count - 1; i >= 0; i--)
                {
                    p = group[i];
                    if (pawn.CanReserve(p) && group.Contains(p))
                    {
                        job.SetTarget(TargetIndex.A, p);
                        return pawn.Reserve(p, job, 1, -1, null, errorOnFailed);
                    }
                    group.RemoveAt(i);
                }
                return false;
            }

        }

        /// <summary>
        /// Only the roper's position is tested. Within 1.5 cells covers the eight neighbouring
        /// cells, so every ropee counts as arrived once the roper stands next to the spot.
        /// </summary>
        protected override bool HasRopeeArrived(Pawn ropee, bool roperWaitingAtDest)
            => pawn.Position.InHorDistOf(Spot.Position, 1.5f);

        /// <summary>
        /// Unloading is left to the current task. With no current task of this type, nothing is
        /// dropped.
        /// </summary>
        protected override void ProcessArrivedRopee(Pawn ropee)
            => Task?.Drop(ropee);

        protected override bool ShouldOpportunisticallyRopeAnimal(Pawn animal)
            => false;

        /// <summary>
        /// Returning true keeps the destination fixed at the spot.
        /// </summary>
        protected override bool UpdateDestination() => true;

        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return new Toil()
            {
                initAction = () =>
                {
                    // The group is roped before the task list advances, so the unload task is
                    // InProgress when arrivals begin.
                    UnloadingMC.RopeGroup(pawn, true, job);
                    TaskList?.StartNextTask();
                }
            };

            foreach (Toil toil in base.MakeNewToils())
                yield return toil;
        }
    }
}
