/*
 * At startup, creates a Harmony instance with the mod's id and applies every patch class in the
 * assembly.
 */
using Verse;
using HarmonyLib;

namespace QuariRo
{
    [StaticConstructorOnStartup]
    public static class HarmonyPatches
    {
        static HarmonyPatches()
        {
            var harmony = new Harmony("rimworld.mod.evsalin.unloadhere");
            harmony.PatchAll();
        }
    }
}
