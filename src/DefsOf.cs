/*
 * Gives short aliases for the mod's thing and job defs, and a fixed list of the job defs that
 * count as unloading work.
 */
using RimWorld;
using System.Collections.Generic;
using Verse;

namespace QuariRo
{
    public static class DefsOf
    {
        public static ThingDef CaravanUnloadingSpot => FullDefsOf.EvsaLin_UH_CaravanUnloadingSpot;
        public static JobDef UnloadSelfAtSpot => FullDefsOf.EvsaLin_UH_UnloadSelfAtSpot;
        public static JobDef UnloadRopeesAtSpot => FullDefsOf.EvsaLin_UH_UnloadRopeesAtSpot;
        public static JobDef RopeToPen_Extended => FullDefsOf.EvsaLin_UH_RopeToPen_Extended;
        public static JobDef RopeRoamerToHitchingPost_Extended => FullDefsOf.EvsaLin_UH_RopeRoamerToHitchingPost_Extended;
        public static JobDef FindAnimalsToUnloadTogetherWith => FullDefsOf.EvsaLin_UH_FindAnimalsToUnloadTogetherWith;

        /// <summary>
        /// Built once, when the class is first used, from the property values at that moment. It
        /// holds four defs and leaves out FindAnimalsToUnloadTogetherWith.
        /// </summary>
        static List<JobDef> unloadingJobDefs = new()
        {
            UnloadSelfAtSpot, UnloadRopeesAtSpot, RopeToPen_Extended, RopeRoamerToHitchingPost_Extended
        };
        public static List<JobDef> UnloadingJobDefs => unloadingJobDefs;
    }
}
