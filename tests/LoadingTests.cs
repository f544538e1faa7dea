/*
 * Checks that Game.Load patches the game with exactly one Harmony postfix on each of
 * Pawn.GetGizmos and Pawn.GetFloatMenuOptions and one prefix on CaravanEnterMapUtility.Enter,
 * binds the mod's defs to its classes, gives maps the unloading component and loads the
 * translations and the gizmo texture.
 */
using System.Linq;
using HarmonyLib;
using RimWorld.Planet;
using Verse;
using Xunit;

namespace QuariRo.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void LoadingTheModFolderPatchesTheGameFillsTheDefsAndGivesMapsTheComponent()
        {
            Game.Load();

            Patches gizmos = Harmony.GetPatchInfo(AccessTools.Method(typeof(Pawn), nameof(Pawn.GetGizmos)));
            Patches menu = Harmony.GetPatchInfo(AccessTools.Method(typeof(Pawn), nameof(Pawn.GetFloatMenuOptions)));
            Patches enter = Harmony.GetPatchInfo(AccessTools.Method(typeof(CaravanEnterMapUtility), nameof(CaravanEnterMapUtility.Enter)));
            // Assert.Single fails if any other postfix sits on the method, so the mod must add
            // exactly one.
            Assert.Equal(typeof(Pawn_GetGizmos_Patch), Assert.Single(gizmos.Postfixes).PatchMethod.DeclaringType);
            Assert.Equal(typeof(Pawn_GetFloatMenuOptions_Patch), Assert.Single(menu.Postfixes).PatchMethod.DeclaringType);
            Assert.Equal(typeof(CaravanEnterMapUtility_Enter_Patch), Assert.Single(enter.Prefixes).PatchMethod.DeclaringType);

            Assert.Equal(typeof(Building_CaravanUnloadingSpot), FullDefsOf.EvsaLin_UH_CaravanUnloadingSpot.thingClass);
            Assert.Equal("CaravanUnloadingSpot", DefsOf.CaravanUnloadingSpot.building.storageGroupTag);
            Assert.Equal(typeof(JobDriver_UnloadSelfAtSpot), FullDefsOf.EvsaLin_UH_UnloadSelfAtSpot.driverClass);
            Assert.Equal(typeof(JobDriver_UnloadRopeesAtSpot), FullDefsOf.EvsaLin_UH_UnloadRopeesAtSpot.driverClass);
            Assert.Equal(typeof(JobDriver_RopeToPen_Extended), FullDefsOf.EvsaLin_UH_RopeToPen_Extended.driverClass);
            Assert.Equal(typeof(JobDriver_RopeRoamerToHitchingPost_Extended), FullDefsOf.EvsaLin_UH_RopeRoamerToHitchingPost_Extended.driverClass);
            Assert.Equal(typeof(JobDriver_FindAnimalsToUnloadTogetherWith), FullDefsOf.EvsaLin_UH_FindAnimalsToUnloadTogetherWith.driverClass);
            // UnloadingJobDefs holds exactly these four defs in this order, and
            // FindAnimalsToUnloadTogetherWith is not among them.
            Assert.Equal(new[] { DefsOf.UnloadSelfAtSpot, DefsOf.UnloadRopeesAtSpot, DefsOf.RopeToPen_Extended, DefsOf.RopeRoamerToHitchingPost_Extended },
                DefsOf.UnloadingJobDefs);
            Assert.All(DefsOf.UnloadingJobDefs, Assert.NotNull);

            // Even a map built directly, not through the Game helpers, gets the component.
            Assert.NotNull(new Map(5, 5).GetComponent<UnloadingMapComponent>());
            Assert.Equal("Unload self", "EvsaLin_UH.UnloadSelf".Translate());
            Assert.Equal("no path", "NoPath".Translate());
            Assert.NotNull(ContentFinder<UnityEngine.Texture2D>.Get("EvsaLin.UnloadHere/UnloadGizmo"));
        }
    }
}
