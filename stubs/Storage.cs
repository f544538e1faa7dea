// Stand-in for the game: a plain replacement of the host game's storage settings, storage
// groups and their gizmos, only what the mod calls. It is not the game.
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace RimWorld
{
    public enum StoragePriority { Unstored, Low, Normal, Preferred, Important, Critical }

    public interface IStoreSettingsParent
    {
        bool StorageTabVisible { get; }
        StorageSettings GetStoreSettings();
        StorageSettings GetParentStoreSettings();
        void Notify_SettingsChanged();
    }

    public interface IStorageGroupMember
    {
        StorageGroup Group { get; set; }
        bool DrawConnectionOverlay { get; }
        Map Map { get; }
        StorageSettings StoreSettings { get; }
        StorageSettings ParentStoreSettings { get; }
        StorageSettings ThingStoreSettings { get; }
        string StorageGroupTag { get; }
        bool DrawStorageTab { get; }
        bool ShowRenameButton { get; }
    }

    /// <summary>A priority and a filter of allowed thing defs (all defs when allowAll).</summary>
    public class StorageSettings : IExposable
    {
        public IStoreSettingsParent owner;
        public bool allowAll;
        /// <summary>
        /// The game keeps this filter as a ThingFilter, which can also allow by category and by hit
        /// points, while here only whole defs are allowed.
        /// </summary>
        public HashSet<ThingDef> allowed = new HashSet<ThingDef>();
        public StoragePriority Priority { get; set; } = StoragePriority.Normal;

        public StorageSettings() { }
        public StorageSettings(IStoreSettingsParent owner) { this.owner = owner; }

        public void CopyFrom(StorageSettings other)
        {
            Priority = other.Priority;
            allowAll = other.allowAll;
            allowed = new HashSet<ThingDef>(other.allowed);
            owner?.Notify_SettingsChanged();
        }

        public bool Allows(ThingDef def) => allowAll || allowed.Contains(def);

        public bool AllowedToAccept(Thing t)
        {
            if (!Allows(t.def)) return false;
            StorageSettings parent = owner?.GetParentStoreSettings();
            return parent == null || parent.Allows(t.def);
        }

        public static StorageSettings EverStorableFixedSettings() => new StorageSettings { allowAll = true };

        public void ExposeData()
        {
            StoragePriority priority = Priority;
            Scribe_Values.Look(ref priority, "priority");
            Priority = priority;
            Scribe_Values.Look(ref allowAll, "allowAll");
            List<string> names = allowed.Select(d => d.defName).ToList();
            Scribe_Collections.Look(ref names, "allowed", LookMode.Value);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                allowed = new HashSet<ThingDef>(names.Select(DefDatabase<ThingDef>.GetNamed));
        }
    }

    /// <summary>Storage buildings linked so they share one settings object.</summary>
    public class StorageGroup : IExposable, ILoadReferenceable, IStoreSettingsParent
    {
        private static int nextID = 1;
        public int loadID = nextID++;
        public Map map;
        public List<IStorageGroupMember> members = new List<IStorageGroupMember>();
        public StorageSettings settings;
        public StorageGroup() { settings = new StorageSettings(this); }
        public Map Map => map;
        public string RenamableLabel => "Storage group " + loadID;
        public bool StorageTabVisible => true;
        public StorageSettings GetStoreSettings() => settings;
        public StorageSettings GetParentStoreSettings() => members.FirstOrDefault()?.ParentStoreSettings;
        public void Notify_SettingsChanged() { }
        public string GetUniqueLoadID() => "StorageGroup_" + loadID;

        public void AddMember(IStorageGroupMember member)
        {
            if (members.Count == 0) settings.CopyFrom(member.ThingStoreSettings);
            member.Group?.RemoveMember(member);
            members.Add(member);
            member.Group = this;
        }

        public void RemoveMember(IStorageGroupMember member)
        {
            members.Remove(member);
            if (member.Group == this) member.Group = null;
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref loadID, "loadID");
            nextID = System.Math.Max(nextID, loadID + 1);
            Scribe_Deep.Look(ref settings, "settings", this);
        }
    }

    public static class StorageGroupUtility
    {
        /// <summary>Link the selected members of the same tag into this member's group; unlink it.</summary>
        public static IEnumerable<Gizmo> StorageGroupMemberGizmos(IStorageGroupMember member)
        {
            yield return new Command_Action
            {
                defaultLabel = "LinkStorageSettings".Translate(),
                action = () =>
                {
                    StorageGroup group = member.Group ?? new StorageGroup { map = member.Map };
                    if (member.Group == null) group.AddMember(member);
                    foreach (IStorageGroupMember other in Find.Selector.SelectedObjects.OfType<IStorageGroupMember>())
                        if (other != member && other.Map == member.Map && other.StorageGroupTag == member.StorageGroupTag)
                            group.AddMember(other);
                }
            };
            if (member.Group != null)
                yield return new Command_Action
                {
                    defaultLabel = "UnlinkStorageSettings".Translate(),
                    action = () =>
                    {
                        member.ThingStoreSettings.CopyFrom(member.Group.GetStoreSettings());
                        member.Group.RemoveMember(member);
                    }
                };
        }

        /// <summary>
        /// This draws nothing in this stub, while the game draws overlays that link the members of
        /// the group.
        /// </summary>
        public static void DrawSelectionOverlaysFor(IStorageGroupMember member) { }
    }

    public static class StorageSettingsClipboard
    {
        private static StorageSettings clipboard;
        public static bool HasCopiedSettings => clipboard != null;

        public static IEnumerable<Gizmo> CopyPasteGizmosFor(StorageSettings s)
        {
            yield return new Command_Action
            {
                defaultLabel = "CommandCopyZoneSettingsLabel".Translate(),
                action = () => { clipboard = new StorageSettings(); clipboard.CopyFrom(s); }
            };
            Command_Action paste = new Command_Action
            {
                defaultLabel = "CommandPasteZoneSettingsLabel".Translate(),
                action = () => s.CopyFrom(clipboard)
            };
            if (clipboard == null) paste.Disable("ClipboardEmpty".Translate());
            yield return paste;
        }
    }
}
