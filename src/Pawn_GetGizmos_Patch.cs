/*
 * Harmony postfix that passes through a pawn's existing gizmos and then adds one unload command.
 * The command is offered to spawned player-controlled colonists and mechs, and to colony pack
 * animals that are not rope-managed. Clicking it stops all of the pawn's jobs, builds a
 * self-unloading task list from the map component and queues it. The command is shown disabled,
 * with a reason, when the pawn is downed, in a mental state, cannot reach any spot, or carries
 * nothing any spot accepts.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;

namespace QuariRo
{
    [HarmonyLib.HarmonyPatch(typeof(Pawn), nameof(Pawn.GetGizmos))]
    public class Pawn_GetGizmos_Patch
    {
        public static IEnumerable<Gizmo> Postfix(IEnumerable<Gizmo> gizmos, Pawn __instance)
        {
            // Original gizmos are yielded first, so the unload command always comes after them.
            foreach (Gizmo gizmo in gizmos)
                yield return gizmo;

            if (__instance.Spawned && 
                (__instance.IsColonistPlayerControlled || 
                (UnloadingMapComponent.IsColonyAnimal(__instance) && __instance.RaceProps.packAnimal && !AnimalPenUtility.IsRopeManagedAnimalDef(__instance.def)) || 
                __instance.IsColonyMechPlayerControlled))
            {
                UnloadingMapComponent unloadingMC = __instance.Map.GetComponent<UnloadingMapComponent>();
                Command_Action command_UnloadSelf = new Command_Action
                {
                    defaultLabel = "EvsaLin_UH.UnloadSelf".Translate(),
                    defaultDesc = "EvsaLin_UH.UnloadSelf_Description".Translate(),
                    icon = ContentFinder<Texture2D>.Get("EvsaLin.UnloadHere/UnloadGizmo"),
                    action = delegate
                    {
                        // Every job is stopped before the new list is queued, so the queue holds
                        // only the unloading jobs.
                        __instance.jobs.StopAll();
                        unloadingMC.GetTaskListForSelfUnloading(__instance, true, true, true).Execute(__instance);
                    }
                };
                // Checks run in order and only the first failing one gives the disabled reason. A
                // downed pawn reports being downed even if no spot is reachable.
                if (__instance.Downed)
                    command_UnloadSelf.Disable("DownedLower".Translate());
                else if (__instance.MentalStateDef != null)
                    command_UnloadSelf.Disable("CantRopeAnimalMentalState".Translate(__instance, __instance.MentalStateDef));
                else
                {
                    // A spot counts as reachable if the pawn could touch it under Danger.Deadly,
                    // the most permissive danger limit.
                    bool anySpotReachable() => unloadingMC.spots.Any(spot => ReachabilityUtility.CanReach(__instance, spot, PathEndMode.Touch, Danger.Deadly));
                    if (!anySpotReachable())
                        command_UnloadSelf.Disable("EvsaLin_UH.NoReachableSpots".Translate());
                    else
                    {
                        // Looks only at the pawn's inventory container; a single accepted thing is
                        // enough to enable the command.
                        bool anyThingAccepted() => __instance.inventory.innerContainer.Any(thing => unloadingMC.AnySpotAccepts(thing));
                        if (!anyThingAccepted())
                            command_UnloadSelf.Disable("EvsaLin_UH.NoAccepedThings".Translate());
                    }
                }
                yield return command_UnloadSelf;
            }
        }
    }
}
