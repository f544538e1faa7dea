/*
 * Adds an unload option to the right-click menu when an undrafted pawn targets a spawned,
 * rope-managed colony pack animal. The original options pass through first. The checks then run in
 * order: the pawn can reach the animal, the animal is not downed, it has no mental state, some
 * spot is reachable, and some inventory item is accepted by a spot. The first check that fails
 * produces a disabled option naming the reason. Choosing the enabled option orders the
 * FindAnimalsToUnloadTogetherWith job, with the animal as both job targets.
 */
using System.Collections.Generic;
using Verse;
using Verse.AI;
using RimWorld;
using HarmonyLib;
using System.Linq;

namespace QuariRo
{
    [HarmonyPatch(typeof(Pawn))]
    [HarmonyPatch("GetFloatMenuOptions")]
    public class Pawn_GetFloatMenuOptions_Patch
    {
        /// <summary>
        /// Harmony passes the original results in as options, and the sequence returned here
        /// replaces them, so every original option has to be yielded again.
        /// </summary>
        public static IEnumerable<FloatMenuOption> Postfix(IEnumerable<FloatMenuOption> options, Pawn __instance, Pawn selPawn)
        {

            foreach (var option in options)
            {
                yield return option;
            }
            if (__instance.Spawned && !selPawn.Drafted && UnloadingMapComponent.IsColonyAnimal(__instance) && __instance.RaceProps.packAnimal && __instance.def.IsRopeManagedAnimalDef())
            {
                if (selPawn.CanReach(__instance, PathEndMode.ClosestTouch, Danger.Deadly))
                {
                    if (!__instance.Downed)
                    {
                        if (__instance.MentalState == null)
                        {
                            var unloadingMC = __instance.Map.GetComponent<UnloadingMapComponent>();
                            // Only reaching a spot by touch is checked here; the animal's route to
                            // the spot is not.
                            if (unloadingMC.spots.Any((Building spot) => selPawn.CanReach(spot, PathEndMode.Touch, Danger.Deadly)))
                            {
                                if (__instance.inventory.innerContainer.Any((Thing thing) => unloadingMC.AnySpotAccepts(thing)))
                                {
                                    
                                    var opt = new FloatMenuOption(
                                        "EvsaLin_UH.UnloadAnimal".Translate(__instance),
                                        delegate
                                        {
                                            // The animal fills both target slots; the job driver
                                            // treats target B as the place it ropes toward.
                                            selPawn.jobs.TryTakeOrderedJob(JobMaker.MakeJob(DefsOf.FindAnimalsToUnloadTogetherWith, __instance, __instance));
                                        }, MenuOptionPriority.Default);

                                    // If another pawn holds a reservation on the animal, the label
                                    // names that pawn, but the option is still offered.
                                    if (__instance.Map.reservationManager.TryGetReserver(__instance, __instance.Faction, out Pawn reserver) && reserver != selPawn)
                                    {
                                        opt.Label += ": " + "ReservedBy".Translate("", reserver);
                                    }
                                    yield return opt;
                                }
                                else
                                    yield return new FloatMenuOption("EvsaLin_UH.UnloadAnimal_Cannot".Translate(__instance, "EvsaLin_UH.NoAccepedThings".Translate()), null);
                            }
                            else
                                yield return new FloatMenuOption("EvsaLin_UH.UnloadAnimal_Cannot".Translate(__instance, "EvsaLin_UH.NoReachableSpots".Translate()), null);
                        }
                        else
                            yield return new FloatMenuOption("EvsaLin_UH.UnloadAnimal_Cannot".Translate(__instance, "CantRopeAnimalMentalState".Translate(__instance, __instance.MentalStateDef)), null);
                    }
                    else
                        yield return new FloatMenuOption("EvsaLin_UH.UnloadAnimal_Cannot".Translate(__instance, "CantInteractAnimalDowned".Translate()), null);
                }
                else
                    yield return new FloatMenuOption("EvsaLin_UH.UnloadAnimal_Cannot".Translate(__instance, "NoPath".Translate()), null);
            }
        }
    }
}
