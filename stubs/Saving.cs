// Stand-in for the game: a plain replacement of the host game's saving and loading (Scribe),
// only what the mod calls. It is not the game. Save writes an object and all it holds deeply to
// an XML file; Load reads it back in the game's three passes: LoadingVars makes the objects and
// reads their values, ResolvingCrossRefs links references by load id, PostLoadInit lets each
// object finish. While no save or load runs (mode Inactive) every Look leaves its value as it is.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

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
        /// <summary>The element the object being exposed writes to or reads from.</summary>
        internal static XElement node;
        /// <summary>Every object made while loading, with its element, for the later passes.</summary>
        private static readonly List<(IExposable obj, XElement el)> loaded = new List<(IExposable, XElement)>();
        private static readonly Dictionary<string, ILoadReferenceable> byLoadID = new Dictionary<string, ILoadReferenceable>();

        public static void Save<T>(T root, string path, string label) where T : IExposable
        {
            try
            {
                mode = LoadSaveMode.Saving;
                node = new XElement("savegame");
                Scribe_Deep.Look(ref root, label);
                node.Save(path);
            }
            finally { mode = LoadSaveMode.Inactive; node = null; }
        }

        public static T Load<T>(string path, string label) where T : IExposable
        {
            T root = default;
            try
            {
                mode = LoadSaveMode.LoadingVars;
                node = XElement.Load(path);
                Scribe_Deep.Look(ref root, label);
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    foreach ((IExposable obj, XElement el) in loaded.ToList())
                        Expose(el, obj);
                }
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
                node = null;
                loaded.Clear();
                byLoadID.Clear();
            }
            return root;
        }

        internal static void Expose(XElement el, IExposable obj)
        {
            XElement parent = node;
            node = el;
            try { obj.ExposeData(); }
            finally { node = parent; }
        }

        internal static bool IsNull(XElement el) => el == null || (string)el.Attribute("IsNull") == "True";

        internal static string Format(object value) => value switch
        {
            IntVec3 c => c.x + "," + c.z,
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object Parse(Type type, string text)
        {
            if (type == typeof(IntVec3))
            {
                string[] xz = text.Split(',');
                return new IntVec3(int.Parse(xz[0], CultureInfo.InvariantCulture), int.Parse(xz[1], CultureInfo.InvariantCulture));
            }
            if (type.IsEnum) return Enum.Parse(type, text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static string LoadID(object refee) => (refee as ILoadReferenceable)?.GetUniqueLoadID() ?? "null";

        internal static ILoadReferenceable Resolve(string loadID)
            => loadID != null && byLoadID.TryGetValue(loadID, out ILoadReferenceable refee) ? refee : null;

        /// <summary>Fills el with obj's data, naming obj's class when it is not the declared type.</summary>
        internal static XElement WriteDeep(XElement el, object obj, Type declared)
        {
            if (obj == null) el.SetAttributeValue("IsNull", "True");
            else
            {
                if (obj.GetType() != declared) el.SetAttributeValue("Class", obj.GetType().FullName);
                Expose(el, (IExposable)obj);
            }
            return el;
        }

        /// <summary>Makes the object el describes, reads its data and makes it referenceable.</summary>
        internal static object ReadDeep(XElement el, Type declared, object[] ctorArgs)
        {
            if (IsNull(el)) return null;
            string cls = (string)el.Attribute("Class");
            Type type = cls != null ? ModLoader.ResolveType(cls) : declared;
            var obj = (IExposable)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, ctorArgs != null && ctorArgs.Length > 0 ? ctorArgs : null, null);
            loaded.Add((obj, el));
            Expose(el, obj);
            if (obj is ILoadReferenceable refee) byLoadID[refee.GetUniqueLoadID()] = refee;
            return obj;
        }

        /// <summary>
        /// One collection entry: a value, a deep object or a reference. As in the game, only a
        /// referenceable object has a load id, so anything else saved by reference (a list, say)
        /// is saved as null and lost.
        /// </summary>
        internal static XElement WriteItem(object item, LookMode mode, Type declared)
        {
            var li = new XElement("li");
            if (mode == LookMode.Deep) return WriteDeep(li, item, declared);
            li.Value = mode == LookMode.Value ? Format(item) : LoadID(item);
            return li;
        }

        /// <summary>Reads an entry that WriteItem wrote: values and deep objects while loading, references after.</summary>
        internal static object ReadItem(XElement li, LookMode mode, Type declared, object[] ctorArgs = null)
        {
            if (mode == LookMode.Deep) return ReadDeep(li, declared, ctorArgs);
            if (mode == LookMode.Value) return Parse(declared, li.Value);
            return Resolve(li.Value);
        }

        /// <summary>Whether entries of this mode are read in the current pass.</summary>
        internal static bool ReadsNow(LookMode lookMode)
            => lookMode == LookMode.Reference ? mode == LoadSaveMode.ResolvingCrossRefs : mode == LoadSaveMode.LoadingVars;
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label)
        {
            if (Scribe.mode == LoadSaveMode.Saving && value != null)
                Scribe.node.Add(new XElement(label, Scribe.Format(value)));
            else if (Scribe.mode == LoadSaveMode.LoadingVars && Scribe.node.Element(label) is XElement el)
                value = (T)Scribe.Parse(typeof(T), el.Value);
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label) where T : ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
                Scribe.node.Add(new XElement(label, Scribe.LoadID(refee)));
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
                refee = (T)Scribe.Resolve(Scribe.node.Element(label)?.Value);
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
                Scribe.node.Add(Scribe.WriteDeep(new XElement(label), target, typeof(T)));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                target = (T)Scribe.ReadDeep(Scribe.node.Element(label), typeof(T), ctorArgs);
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                var el = new XElement(label);
                if (list == null) el.SetAttributeValue("IsNull", "True");
                else foreach (T item in list) el.Add(Scribe.WriteItem(item, lookMode, typeof(T)));
                Scribe.node.Add(el);
            }
            else if (Scribe.ReadsNow(lookMode))
            {
                XElement el = Scribe.node.Element(label);
                list = Scribe.IsNull(el) ? null : el.Elements("li").Select(li => (T)Scribe.ReadItem(li, lookMode, typeof(T), ctorArgs)).ToList();
            }
        }

        /// <summary>
        /// Keys and values are saved as two lists. While loading they are read into the working
        /// lists, each in the pass its mode belongs to, and the dictionary is built from them once
        /// the references are resolved; a missing entry loads as null, as a missing list does.
        /// </summary>
        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode, ref List<K> keysWorkingList, ref List<V> valuesWorkingList)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                var el = new XElement(label);
                if (dict == null) el.SetAttributeValue("IsNull", "True");
                else
                {
                    el.Add(new XElement("keys", dict.Keys.Select(k => Scribe.WriteItem(k, keyLookMode, typeof(K)))));
                    el.Add(new XElement("values", dict.Values.Select(v => Scribe.WriteItem(v, valueLookMode, typeof(V)))));
                }
                Scribe.node.Add(el);
                return;
            }
            XElement saved = Scribe.node?.Element(label);
            if (Scribe.mode == LoadSaveMode.Inactive || Scribe.mode == LoadSaveMode.PostLoadInit) return;
            if (Scribe.IsNull(saved)) { dict = null; return; }
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                keysWorkingList = new List<K>();
                valuesWorkingList = new List<V>();
                dict = new Dictionary<K, V>();
            }
            if (Scribe.ReadsNow(keyLookMode))
                keysWorkingList = saved.Element("keys").Elements("li").Select(li => (K)Scribe.ReadItem(li, keyLookMode, typeof(K))).ToList();
            if (Scribe.ReadsNow(valueLookMode))
                valuesWorkingList = saved.Element("values").Elements("li").Select(li => (V)Scribe.ReadItem(li, valueLookMode, typeof(V))).ToList();
            if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                dict = new Dictionary<K, V>();
                for (int i = 0; i < keysWorkingList.Count; i++)
                    if (keysWorkingList[i] != null) dict[keysWorkingList[i]] = valuesWorkingList[i];
            }
        }
    }
}
