/*
 * Sends a pawn to an unloading spot, held in target A, to drop its own carried goods there. The
 * pawn reserves only itself. The toils run in a fixed order: advance the task list, walk onto the
 * spot's cell, then ask the current task to drop.
 */
using RimWorld;
using System.Collections.Generic;
using Verse;
using Verse.AI;

namespace QuariRo
{
    public class JobDriver_UnloadSelfAtSpot : JobDriver
    {
        private UnloadingMapComponent unloadingMC;

        public Building_CaravanUnloadingSpot Spot => TargetThingA as Building_CaravanUnloadingSpot;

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

        public Task_UnloadSelfAtSpot Task => TaskList?.CurTask as Task_UnloadSelfAtSpot;

        /// <summary>
        /// The spot itself is not reserved, so several pawns can unload at the same spot.
        /// </summary>
        public override bool TryMakePreToilReservations(bool errorOnFailed)
            => pawn.Reserve(pawn, job, 1, -1, null, errorOnFailed);

        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return new Toil()
            {
                initAction = () =>
                {
                    TaskList?.StartNextTask();
                }
            };

            // The walk fails if the spot is destroyed, null or forbidden, and the drop toil then
            // never runs.
            yield return Toils_Goto.Goto(TargetIndex.A, PathEndMode.OnCell).FailOnDestroyedNullOrForbidden(TargetIndex.A);

            yield return new Toil()
            {
                initAction = () =>
                {
                    // If the current task is not a self-unload task, nothing is dropped.
                    Task?.Drop();
                }
            };
        }
    }
}
