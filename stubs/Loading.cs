// Stand-in for the game: a plain replacement of the game's mod loading (defs from XML, DefOf
// classes, startup static constructors, keyed translations, content folders, map components),
// only what the mod needs. It is not the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public static class ModLoader
    {
        /// <summary>The stand-in's own assembly and every mod assembly loaded so far.</summary>
        public static List<Assembly> assemblies = new List<Assembly> { typeof(ModLoader).Assembly };

        /// <summary>The game's own keyed strings and defs, loaded once before any mod's.</summary>
        static ModLoader()
        {
            foreach (string name in typeof(ModLoader).Assembly.GetManifestResourceNames())
                using (Stream s = typeof(ModLoader).Assembly.GetManifestResourceStream(name))
                {
                    XDocument doc = XDocument.Load(s);
                    if (name.StartsWith("Keyed/")) LoadKeyed(doc);
                    else foreach (XElement el in doc.Root.Elements()) LoadDef(el);
                }
        }

        /// <summary>
        /// Loads a mod the way the game does: its assembly, its Defs, the DefOf classes, its keyed
        /// strings, its Textures folder, its map components, then its startup constructors.
        /// </summary>
        public static void LoadMod(string modFolder, Assembly modAssembly)
        {
            if (!assemblies.Contains(modAssembly)) assemblies.Add(modAssembly);
            ContentFinder<Texture2D>.roots.Add(modFolder);
            foreach (string file in XmlFiles(Path.Combine(modFolder, "Languages", "English", "Keyed")))
                LoadKeyed(XDocument.Load(file));
            foreach (string file in XmlFiles(Path.Combine(modFolder, "Defs")))
                foreach (XElement el in XDocument.Load(file).Root.Elements())
                    LoadDef(el);
            List<Type> types = modAssembly.GetTypes().ToList();
            foreach (Type t in types.Where(t => t.IsDefined(typeof(DefOfAttribute), false)))
                FillDefOf(t);
            foreach (Type t in types.Where(t => t.IsSubclassOf(typeof(MapComponent)) && !t.IsAbstract))
                if (!MapComponent.Types.Contains(t)) MapComponent.Types.Add(t);
            foreach (Type t in types.Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute), false)))
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
        }

        private static IEnumerable<string> XmlFiles(string folder)
            => Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f) : Enumerable.Empty<string>();

        private static void LoadKeyed(XDocument doc)
        {
            foreach (XElement el in doc.Root.Elements())
                LanguageDatabase.keyed[el.Name.LocalName] = el.Value;
        }

        /// <summary>Finds a type by full name, or else by short name, in the loaded assemblies.</summary>
        public static Type ResolveType(string name)
        {
            IEnumerable<Type> all = assemblies.SelectMany(a => a.GetTypes());
            return all.FirstOrDefault(t => t.FullName == name) ?? all.FirstOrDefault(t => t.Name == name);
        }

        private static void LoadDef(XElement el)
        {
            Type defType = ResolveType(el.Name.LocalName);
            if (defType == null || !typeof(Def).IsAssignableFrom(defType))
            {
                Log.Error("Unknown def type " + el.Name.LocalName);
                return;
            }
            object def = Activator.CreateInstance(defType);
            Fill(def, el);
            typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("Add").Invoke(null, new[] { def });
        }

        /// <summary>Sets each field or property named by a child element from its text.</summary>
        private static void Fill(object obj, XElement el)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase;
            foreach (XElement child in el.Elements())
            {
                string name = child.Name.LocalName;
                FieldInfo field = obj.GetType().GetField(name, flags);
                PropertyInfo prop = field == null ? obj.GetType().GetProperty(name, flags) : null;
                Type type = field?.FieldType ?? prop?.PropertyType;
                if (type == null)
                {
                    Log.Error("No field " + name + " in " + obj.GetType().Name);
                    continue;
                }
                object value = Parse(type, child);
                if (field != null) field.SetValue(obj, value);
                else prop.SetValue(obj, value);
            }
        }

        /// <summary>A value of the type from the element's text, its fields, or its li items for a list.</summary>
        private static object Parse(Type type, XElement el)
        {
            if (type == typeof(string)) return el.Value;
            if (type == typeof(Type)) return ResolveType(el.Value);
            if (type.IsEnum) return Enum.Parse(type, el.Value, true);
            if (typeof(IConvertible).IsAssignableFrom(type)) return Convert.ChangeType(el.Value, type, CultureInfo.InvariantCulture);
            object value = Activator.CreateInstance(type);
            if (value is System.Collections.IList list)
                foreach (XElement li in el.Elements("li")) list.Add(Parse(type.GetGenericArguments()[0], li));
            else Fill(value, el);
            return value;
        }

        private static void FillDefOf(Type defOf)
        {
            foreach (FieldInfo field in defOf.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => typeof(Def).IsAssignableFrom(f.FieldType)))
            {
                object def = typeof(DefDatabase<>).MakeGenericType(field.FieldType).GetMethod("GetNamed").Invoke(null, new object[] { field.Name });
                if (def == null) Log.Error("No " + field.FieldType.Name + " named " + field.Name + " for " + defOf.Name);
                field.SetValue(null, def);
            }
        }
    }
}
