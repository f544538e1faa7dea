/*
 * Defines a storage building whose filter decides which goods it accepts, using the filter of a
 * shared storage group when the spot belongs to one and its own settings otherwise. When it spawns
 * it adds itself to the map's UnloadingMapComponent spot list, and when destroyed it removes
 * itself, so that list matches the spots on the map. Its right-click menu lets a colonist who can
 * reach it unload the inventory items the filter accepts. Picking that option builds a
 * Task_UnloadSelfAtSpot, stores it in the component's per-pawn task list and issues its job,
 * either after the pawn's current orders or in place of them. ExposeData saves the settings and
 * the group membership.
 */
using RimWorld;
using System.Linq;
using System.Text;
using Verse;
using Verse.AI;
using System.Collections.Generic;
using UnityEngine;

namespace QuariRo
{
    [StaticConstructorOnStartup]
    public class Building_CaravanUnloadingSpot : Building, IStoreSettingsParent, ILoadReferenceable, IStorageGroupMember
    {
        /// <summary>
        /// When this is non-null, the group's settings take the place of the spot's own settings in
        /// GetStoreSettings, so every member of the group shares a single filter.
        /// </summary>
        public StorageGroup storageGroup;
        /// <summary>
        /// The spot's own filter, created in PostMake and deep-saved. It is used whenever the spot
        /// has no group, and it is also what the group interface exposes as ThingStoreSettings.
        /// </summary>
        public StorageSettings settings;
        public bool StorageTabVisible => true;

        StorageGroup IStorageGroupMember.Group
        {
  get =>storageGroup;
  set => storageGroup = value;
}

        bool IStorageGroupMember.DrawConnectionOverlay => Spawned;
        Map IStorageGroupMember.Map => MapHeld;
        StorageSettings IStorageGroupMember.StoreSettings => GetStoreSettings();
        StorageSettings IStorageGroupMember.ParentStoreSettings => GetParentStoreSettings();
        StorageSettings IStorageGroupMember.ThingStoreSettings => settings;
        string IStorageGroupMember.StorageGroupTag => def.building.storageGroupTag;
        bool IStorageGroupMember.DrawStorageTab => true;
        bool IStorageGroupMember.ShowRenameButton => Faction == Faction.OfPlayer;

        UnloadingMapComponent unloadingMC;
        /// <summary>
        /// Looks up the component from Map on first access and caches it. The first read therefore
        /// has to happen while the spot is on a map; SpawnSetup does this right after
        /// base.SpawnSetup.
        /// </summary>
        public UnloadingMapComponent UnloadingMC
        {
            get
            {
                if (unloadingMC == null)
                    unloadingMC = Map.GetComponent<UnloadingMapComponent>();
                return unloadingMC;
            }
        }

        /// <summary>
        /// Yields the base gizmos first, then copy/paste for the effective settings (the group's
        /// when grouped), then the group gizmos, which appear only while the spot is held on a map.
        /// </summary>
        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (Gizmo gizmo in base.GetGizmos())
            {
                yield return gizmo;
            }
            foreach (Gizmo gizmo in StorageSettingsClipboard.CopyPasteGizmosFor(GetStoreSettings()))
            {
                yield return gizmo;
            }
            if (!(StorageTabVisible && MapHeld != null))
            {
                yield break;
            }
            foreach (Gizmo gizmo in StorageGroupUtility.StorageGroupMemberGizmos(this))
            {
                yield return gizmo;
            }
            
            yield break;
        }

        public override IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn)
        {
            if (selPawn.CanReach(this, Verse.AI.PathEndMode.Touch, Danger.Deadly))
            {
                // Only items the effective filter accepts count. If the pawn carries none, or
                // cannot reach the spot, the player gets a disabled option that states the reason.
                if (selPawn.inventory.innerContainer.Any((Thing thing) => Accepts(thing)))
                {
                    yield return new FloatMenuOption("EvsaLin_UH.UnloadSelf".Translate(), () =>
                    {
                        var t = new Task_UnloadSelfAtSpot(this, selPawn, true);
                        // When the queue key is held, the task list is created only if it is
                        // missing and the task is appended, so earlier queued tasks and jobs stay
                        // in place and this job runs after them.
                        if (KeyBindingDefOf.QueueOrder.IsDown)
                        {
                            if (!UnloadingMC.taskLists.ContainsKey(selPawn))
                                UnloadingMC.taskLists[selPawn] = new TaskList();
                            UnloadingMC.taskLists[selPawn].Add(t);
                            selPawn.jobs.jobQueue.EnqueueLast(t.MakeJob());
                        }
                        else
                        {
                            // Without the queue key, all current jobs stop and the pawn's task
                            // list is replaced, so any older queued unload tasks are dropped
                            // before the new job is ordered.
                            selPawn.jobs.StopAll();
                            UnloadingMC.taskLists[selPawn] = new TaskList();
                            UnloadingMC.taskLists[selPawn].Add(t);
                            selPawn.jobs.TryTakeOrderedJob(t.MakeJob());
                        }
                    });
                }
                else
                    yield return new FloatMenuOption("EvsaLin_UH.UnloadSelf_Cannot".Translate("EvsaLin_UH.NoAccepedThings".Translate()), null);
            }
            else
                yield return new FloatMenuOption("EvsaLin_UH.UnloadSelf_Cannot".Translate("NoPath".Translate()), null);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // The spot is passed as owner, so the loaded settings refer back to this building.
            Scribe_Deep.Look(ref settings, "settings", this);
            // Only a reference is saved here; the group is saved elsewhere and linked back to this
            // spot on load.
            Scribe_References.Look(ref storageGroup, "storageGroup");
        }

        public StorageSettings GetStoreSettings()
        {
            if (storageGroup != null)
            {
                return storageGroup.GetStoreSettings();
            }
            return settings;
        }

        /// <summary>
        /// Sets the outer limits of what the player filter can allow: the def's fixed settings if
        /// it has any, otherwise everything that can ever be stored.
        /// </summary>
        public StorageSettings GetParentStoreSettings()
        {
            StorageSettings fixedStorageSettings = def.building.fixedStorageSettings;
            if (fixedStorageSettings != null)
            {
                return fixedStorageSettings;
            }
            return StorageSettings.EverStorableFixedSettings();
        }

        public void Notify_SettingsChanged()
        {
        }

        /// <summary>
        /// Checks the effective filter, so a grouped spot judges items by the group's settings
        /// rather than its own.
        /// </summary>
        public bool Accepts(Thing t) => GetStoreSettings().AllowedToAccept(t);

        public override void PostMake()
        {
            base.PostMake();
            // Every new spot starts with its own settings object, copied from the def's defaults
            // when the def has them.
            settings = new StorageSettings(this);
            if (def.building.defaultStorageSettings != null)
                settings.CopyFrom(def.building.defaultStorageSettings);
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            // If a loaded group belongs to a different map than the one the spot spawns on, the
            // spot leaves that group. It first copies the group's filter into its own settings so
            // the filter is kept.
            if (storageGroup != null && map != storageGroup.Map)
            {
                StorageSettings duplicateStore = storageGroup.GetStoreSettings();
                storageGroup.RemoveMember(this);
                storageGroup = null;
                settings.CopyFrom(duplicateStore);
            }
            // Registers the spot so the float menus and the unloading component can find it.
            UnloadingMC.spots.Add(this);
        }

        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            base.Destroy(mode);
            if (storageGroup != null)
            {
                storageGroup?.RemoveMember(this);
                storageGroup = null;
            }
            // This uses the component cached during SpawnSetup, because after base.Destroy the
            // spot no longer has a map to look it up from.
            UnloadingMC.spots.Remove(this);
        }



        public override void DrawExtraSelectionOverlays()
        {
            base.DrawExtraSelectionOverlays();
            // Draws the overlay that links the spot to the other members of its storage group.
            StorageGroupUtility.DrawSelectionOverlaysFor(this);
        }

        public override string GetInspectString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(base.GetInspectString());
            // The group's label is added on its own line, and only while the spot is spawned and
            // grouped.
            if (Spawned && storageGroup != null)
            {
                stringBuilder.AppendLineIfNotEmpty();
                stringBuilder.Append(storageGroup.RenamableLabel);
            }
            return stringBuilder.ToString();
        }
    }
}
