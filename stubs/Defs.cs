// Stand-in for the game: a plain replacement of the host game's defs, translations, content,
// logging and collection helpers, only what the mod calls. It is not the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public override string ToString() => label ?? defName;
    }

    public class BuildingProperties
    {
        public string storageGroupTag;
        public StorageSettings fixedStorageSettings;
        public StorageSettings defaultStorageSettings;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public bool stackable = true;
        public bool ropeManaged;
        public bool isHitchingPost;
        /// <summary>The component classes each thing of this def gets when it is made.</summary>
        public List<Type> comps;
        public BuildingProperties building;
        public RaceProperties race;
    }

    public class JobDef : Def
    {
        public Type driverClass;
        public string reportString;
    }

    public class MentalStateDef : Def { }

    public class KeyBindingDef : Def
    {
        /// <summary>Whether the player holds the key down right now.</summary>
        public bool IsDown { get; set; }
    }

    public static class DefDatabase<T> where T : Def
    {
        public static List<T> AllDefsListForReading = new List<T>();
        public static void Add(T def) => AllDefsListForReading.Add(def);
        /// <summary>
        /// A name that is not found gives null silently here; the game's GetNamed also logs an
        /// error by default.
        /// </summary>
        public static T GetNamed(string defName) => AllDefsListForReading.FirstOrDefault(d => d.defName == defName);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public static class LanguageDatabase
    {
        /// <summary>The active language's keyed strings.</summary>
        public static Dictionary<string, string> keyed = new Dictionary<string, string>();
    }

    public static class Translator
    {
        public static string Translate(this string key) => LanguageDatabase.keyed.TryGetValue(key, out string s) ? s : key;
        public static string Translate(this string key, object arg1) => string.Format(key.Translate(), arg1);
        public static string Translate(this string key, object arg1, object arg2) => string.Format(key.Translate(), arg1, arg2);
    }

    public static class ContentFinder<T> where T : class
    {
        /// <summary>Folders searched for content, as the game searches each mod's folders.</summary>
        public static List<string> roots = new List<string>();
        public static T Get(string itemPath, bool reportFailure = true)
        {
            foreach (string root in roots)
            {
                string file = Path.Combine(root, "Textures", itemPath + ".png");
                if (typeof(T) == typeof(Texture2D) && File.Exists(file))
                    return new Texture2D { path = itemPath, data = File.ReadAllBytes(file) } as T;
            }
            if (reportFailure) Log.Error("Could not load " + typeof(T).Name + " at " + itemPath);
            return null;
        }
    }

    public static class Log
    {
        /// <summary>
        /// Messages are only kept in this list; the game writes them to its log.
        /// </summary>
        public static List<string> messages = new List<string>();
        public static void Message(string text) => messages.Add(text);
        public static void Error(string text) => messages.Add("ERROR: " + text);
    }

    public static class GenText
    {
        public static void AppendLineIfNotEmpty(this StringBuilder sb)
        {
            if (sb.Length > 0) sb.AppendLine();
        }
    }

    public static class GenCollection
    {
        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            List<T> list = source.ToList();
            return list.Count == 0 ? default : list[Rand.Range(0, list.Count)];
        }
        public static void AddRangeUnique<T>(this List<T> list, IEnumerable<T> items)
        {
            foreach (T item in items)
                if (!list.Contains(item)) list.Add(item);
        }
        public static bool Any<T>(this List<T> list) => list.Count > 0;
    }

    public static class AnimalPenUtility
    {
        public static bool IsRopeManagedAnimalDef(this ThingDef def) => def.race != null && def.ropeManaged;

        /// <summary>The nearest pen marker the roper can reach.</summary>
        public static CompAnimalPenMarker GetPenAnimalShouldBeTakenTo(Pawn roper, Pawn animal, out string failReason, bool forced)
        {
            failReason = null;
            CompAnimalPenMarker pen = Nearest(roper, animal, roper.Map.things.OfType<Building>().Select(b => b.GetComp<CompAnimalPenMarker>()).Where(c => c != null), c => c.parent);
            if (pen == null) failReason = "NoPen";
            return pen;
        }

        /// <summary>The nearest hitching post the roper can reach.</summary>
        public static Building GetHitchingPostAnimalShouldBeTakenTo(Pawn roper, Pawn animal, ref string failReason, bool forced)
        {
            Building post = Nearest(roper, animal, roper.Map.things.OfType<Building>().Where(b => b.def.isHitchingPost), b => b);
            if (post == null) failReason = "NoHitchingPost";
            return post;
        }

        private static T Nearest<T>(Pawn roper, Pawn animal, IEnumerable<T> candidates, Func<T, Thing> thing)
            => candidates.OrderBy(c => thing(c).Position.DistanceToSquared(animal.Position))
                         .FirstOrDefault(c => roper.CanReach(thing(c), Verse.AI.PathEndMode.Touch, Danger.Deadly));
    }
}

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOfAttribute : Attribute { }

    public static class KeyBindingDefOf
    {
        public static KeyBindingDef QueueOrder = new KeyBindingDef { defName = "QueueOrder" };
    }

    public class Faction
    {
        public string name;
        /// <summary>
        /// A fixed faction here; in the game OfPlayer is looked up among the world's factions.
        /// </summary>
        public static Faction OfPlayer { get; } = new Faction { name = "Player" };
        public override string ToString() => name;
    }

    public class Pawn_GuestTracker
    {
        public bool IsPrisoner;
        public int waitInsteadOfEscapingTicks;
        public void WaitInsteadOfEscapingForDefaultTicks() => waitInsteadOfEscapingTicks = 25000;
    }
}
