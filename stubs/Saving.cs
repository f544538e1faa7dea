// Stand-in for the game: a plain replacement of the host game's saving and loading (Scribe),
// only what the mod calls. It is not the game. Saving to a file comes with the saving issue;
// while no save or load runs (mode Inactive) every Look leaves its value as it is.
using System.Collections.Generic;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }
    public enum LookMode { Undefined, Value, Deep, Reference }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label) { }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label) where T : ILoadReferenceable { }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs) { }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode) { }

        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode, ref List<K> keysWorkingList, ref List<V> valuesWorkingList) { }
    }
}
