/*
 * Static fields that RimWorld's DefOf mechanism fills with the defs whose defName matches the
 * field name: the unloading spot building and five unloading jobs.
 */
using RimWorld;
using Verse;

namespace QuariRo
{
    [DefOf]
    public static class FullDefsOf
    {
        public static ThingDef EvsaLin_UH_CaravanUnloadingSpot;

        public static JobDef EvsaLin_UH_UnloadSelfAtSpot;
        public static JobDef EvsaLin_UH_UnloadRopeesAtSpot;
        public static JobDef EvsaLin_UH_RopeToPen_Extended;
        public static JobDef EvsaLin_UH_RopeRoamerToHitchingPost_Extended;
        public static JobDef EvsaLin_UH_FindAnimalsToUnloadTogetherWith;
    }
}
