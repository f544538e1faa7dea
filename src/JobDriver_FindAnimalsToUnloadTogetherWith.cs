/*
 * Extends the vanilla rope-to-destination driver. The roper ropes the clicked pack animal and,
 * along the way, any other colony pack animals whose cargo some spot accepts, then heads for
 * target B. After the first eight base toils, one extra toil records the roped animals as the
 * roper's group and builds tasks to unload them and lead them to pens. These tasks go into the
 * UnloadingMapComponent task list and start right away.
 */
using RimWorld;
using System.Collections.Generic;
using System.Linq;
using Verse;
using Verse.AI;

namespace QuariRo
{
    public class JobDriver_FindAnimalsToUnloadTogetherWith : JobDriver_RopeToDestination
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
        /// <summary>
        /// Arrival depends only on the roper standing within 1.5 cells of target B; the ropee
        /// argument is not checked.
        /// </summary>
        protected override bool HasRopeeArrived(Pawn ropee, bool roperWaitingAtDest) => pawn.Position.InHorDistOf(TargetThingB.Position, 1.5f);

        /// <summary>
        /// Arrived animals get no handling here; they are handled together in the final toil.
        /// </summary>
        protected override void ProcessArrivedRopee(Pawn ropee)
        {
        }

        /// <summary>
        /// Takes only healthy, calm, unroped, spawned colony pack animals that this roper can
        /// reserve and that carry at least one item some spot accepts.
        /// </summary>
        protected override bool ShouldOpportunisticallyRopeAnimal(Pawn animal) 
            => UnloadingMapComponent.IsColonyAnimal(animal) 
            && animal.RaceProps.packAnimal 
            && animal.def.IsRopeManagedAnimalDef() 
            && animal.Spawned
            && !animal.Dead
            && !animal.Downed
            && animal.MentalStateDef == null
            && !animal.roping.HasAnyRope
            && pawn.CanReserve(animal)
            && animal.inventory.innerContainer.Any((Thing item) => UnloadingMC.AnySpotAccepts(item));

        protected override IEnumerable<Toil> MakeNewToils()
        {
            // Keeps just the first eight base toils and drops the rest, so this depends on the
            // order and count of the base driver's toils.
            var baseToils = base.MakeNewToils().ToList();
            for (int i = 0; i < 8; i++)
                yield return baseToils[i];
            yield return new Toil()
            {
                initAction = () =>
                {
                    // The group and task list are keyed by the roper and replace any earlier ones.
                    // The pen-leading tasks come after the unloading tasks, and the combined list
                    // is executed at once.
                    UnloadingMC.groups[pawn] = new List<Pawn>(pawn.roping.Ropees);
                    var tasks = UnloadingMC.GetTaskListForUnloadingRopees(pawn, pawn.roping.Ropees, true);
                    tasks.AddRange(UnloadingMC.GetTaskListForLeadingRopeesToPen(pawn, pawn.roping.Ropees, true).list);
                    UnloadingMC.taskLists[pawn] = tasks;
                    tasks.Execute(pawn, true);
                }
            };
        }

    }
}
