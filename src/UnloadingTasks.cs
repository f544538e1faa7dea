/*
 * Defines the three kinds of caravan unloading work a pawn can carry out: dropping its own
 * inventory at an unloading spot, having led animals drop their goods at a spot, and leading
 * animals to a pen. Each task saves its references through ExposeData, drops entries that are no
 * longer valid in CollectGarbage, and can absorb another task of the same kind and target through
 * TryConcat. The Drop methods act only while the state is InProgress and then mark the task
 * Completed. For led animals, Completed is reached only after every animal has been handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RimWorld;
using Verse;
using Verse.AI;

namespace QuariRo
{
    /// <summary>
    /// Stored as a byte and meant to move forward in declaration order; the Drop methods only check
    /// for InProgress and set Completed.
    /// </summary>
    public enum TaskState : byte
    {
        Unstarted,
        InProgress,
        Completed
    }

    /// <summary>
    /// A pawn unloading its own inventory at one spot, either everything the spot accepts or only
    /// the things in dropList.
    /// </summary>
    public class Task_UnloadSelfAtSpot : Task
    {
        public override JobDef JobDef => DefsOf.UnloadSelfAtSpot;

        public override LocalTargetInfo TargetA => building;

        public Building_CaravanUnloadingSpot building;
        public Pawn pawn;
        /// <summary>
        /// Stays null when the task was built to drop everything; set only by the list constructor.
        /// </summary>
        public List<Thing> dropList = null;
        public bool dropEverything = false;

        /// <summary>
        /// Parameterless so Scribe can create the object on load before ExposeData fills the
        /// fields.
        /// </summary>
        public Task_UnloadSelfAtSpot()
        {

        }

        public Task_UnloadSelfAtSpot(Building_CaravanUnloadingSpot spot, Pawn pawn, bool dropEverything = true) : base(spot)
        {
            this.building = spot;
            this.pawn = pawn;
            this.dropEverything = dropEverything;
        }

        /// <summary>
        /// Chains to the other constructor with dropEverything false, so only the listed things are
        /// dropped, whether or not the spot accepts them.
        /// </summary>
        public Task_UnloadSelfAtSpot(Building_CaravanUnloadingSpot spot, Pawn pawn, List<Thing> dropList) : this(spot, pawn, false)
        {
            this.dropList = dropList;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref building, "buildingCUS");
            Scribe_References.Look(ref pawn, "pawn");
            // Things are saved by reference, so they must be saved elsewhere; entries that do not
            // resolve come back as null and are pruned by CollectGarbage.
            Scribe_Collections.Look(ref dropList, "dropList", LookMode.Reference);
            Scribe_Values.Look(ref dropEverything, "dropEverything");
        }

        public override void CollectGarbage()
        {
            base.CollectGarbage();
            // remove unavailable things from dropList
            if (dropList != null)
            {
                // Walks backwards so RemoveAt does not shift items that are still to be checked;
                // for example, with [a, b, c] and b gone, c is still visited and the list becomes
                // [a, c].
                for (int i = dropList.Count - 1; i >= 0; i--)
                {
                    if (dropList[i] == null || !pawn.inventory.Contains(dropList[i]))
                    {
                        dropList.RemoveAt(i);
                    }
                }
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(building.storageGroup?.RenamableLabel ?? base.ToString());
            sb.Append(" -- ");
            sb.Append(pawn.Name);
            sb.Append(" drops: ");
            // A task that drops everything has no list.
            foreach (Thing thing in dropList ?? new List<Thing>())
            {
                sb.Append(thing.Label);
                sb.Append(", ");
            }
            // Removes the trailing ", " left after the last label, if there is one.
            if (dropList?.Count > 0)
                sb.Remove(sb.Length - 2, 2);
            return sb.ToString();
        }

        /// <summary>
        /// Both branches place things near the spot's position on the spot's map, and the task
        /// becomes Completed after one pass even if some drops fail.
        /// </summary>
        public void Drop()
        {
            if (state == TaskState.InProgress)
            {
                Thing t;
                if (dropEverything)
                {
                    // Iterates backwards because TryDrop takes things out of innerContainer; only
                    // things this spot accepts leave the pawn.
                    for (int i = pawn.inventory.innerContainer.Count - 1; i >= 0; i--)
                    {
                        t = pawn.inventory.innerContainer[i];
                        if (t != null && building.Accepts(t))
                            pawn.inventory.innerContainer.TryDrop(t, building.Position, building.Map, ThingPlaceMode.Near, t.stackCount, out _);
                    }
                }
                else
                {
                    foreach (Thing thing in dropList)
                    {
                        // The inventory check skips things that have already left the pawn since
                        // the list was built.
                        if (thing != null && pawn.inventory.Contains(thing))
                            pawn.inventory.innerContainer.TryDrop(thing, building.Position, building.Map, ThingPlaceMode.Near, thing.stackCount, out _);
                    }
                }

                state = TaskState.Completed;
            }
        }

        /// <summary>
        /// Returns true when the other task has been folded into this one, which requires the same
        /// spot and the same pawn.
        /// </summary>
        public override bool TryConcat(Task task)
        {
            if (task is Task_UnloadSelfAtSpot t)
            {
                if (t.building != building) return false;
                if (t.pawn != pawn) return false;

                // Lists are joined only when both exist; a dropEverything flag on either task
                // carries over, so the merged task drops everything the spot accepts.
                if (t.dropList != null && this.dropList != null) dropList.AddRange(t.dropList);
                if (t.dropEverything) dropEverything = true;

                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// A roper making several led animals drop their goods at one spot, one animal at a time.
    /// </summary>
    public class Task_UnloadRopeesAtSpot : Task
    {
        public override JobDef JobDef => DefsOf.UnloadRopeesAtSpot;

        /// <summary>
        /// Points at the first animal still to be handled, so unprocessedRopees must not be empty
        /// while this is read.
        /// </summary>
        public override LocalTargetInfo TargetA => unprocessedRopees[0];

        public override LocalTargetInfo TargetB => building;

        public Building_CaravanUnloadingSpot building;
        public Dictionary<Pawn, List<Thing>> dropLists;
        /// <summary>
        /// Scratch key and value lists that Scribe needs to save and load the dictionary.
        /// </summary>
        private List<Pawn> dropListsKeys = null;
        private List<List<Thing>> dropListsValues = null;
        public List<Pawn> unprocessedRopees = new List<Pawn>();
        /// <summary>
        /// Holds the animals to delete, because dropLists cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private List<Pawn> tmpRopeesToDelete = new List<Pawn>();

        public Task_UnloadRopeesAtSpot()
        {

        }

        public Task_UnloadRopeesAtSpot(Building_CaravanUnloadingSpot spot, Dictionary<Pawn, List<Thing>> dropLists) : base(spot)
        {
            building = spot;
            this.dropLists = dropLists;
            // Every animal in the map starts out unprocessed.
            foreach ((Pawn p, _) in dropLists)
            {
                unprocessedRopees.Add(p);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref building, "buildingCUS");
            UnloadingMapComponent.LookListDictionary(ref dropLists, "dropLists", ref dropListsKeys, ref dropListsValues);
            Scribe_Collections.Look(ref unprocessedRopees, "unprocessedRopees", LookMode.Reference);
        }

        /// <summary>
        /// Removes animals that are dead, downed or null, or whose list is already empty, from both
        /// collections; the other animals have their vanished things pruned. An animal whose list
        /// becomes empty here is removed on a later pass.
        /// </summary>
        public override void CollectGarbage()
        {
            base.CollectGarbage();
            tmpRopeesToDelete.Clear();
            // remove invalid stuff from dropLists and add ropees to tmpRopeesToDelete
            foreach ((Pawn p, List<Thing> l) in dropLists)
            {
                if (!UnloadingMapComponent.IsCapableOfUnloading(p) || !l.Any())
                    tmpRopeesToDelete.Add(p);
                else
                {
                    for (int i = l.Count - 1; i >= 0; i--)
                    {
                        if (l[i] == null || !p.inventory.Contains(l[i]))
                        {
                            l.RemoveAt(i);
                        }
                    }
                }
            }
            // actually delete ropees
            foreach (Pawn p in tmpRopeesToDelete)
            {
                dropLists.Remove(p);
                if (unprocessedRopees.Contains(p)) unprocessedRopees.Remove(p);
            }
            tmpRopeesToDelete.Clear();
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(building.storageGroup?.RenamableLabel ?? base.ToString());
            sb.Append(':');
            foreach ((Pawn roper, List<Thing> drops) in dropLists)
            {
                sb.Append("\n- ");
                sb.Append(roper.Name);
                sb.Append(" drops: ");
                foreach (Thing thing in drops)
                {
                    sb.Append(thing.Label);
                    sb.Append(", ");
                }
                if (drops.Count > 0)
                    sb.Remove(sb.Length - 2, 2);
            }
            return sb.ToString();
        }

        public void Drop()
        {
            if (state == TaskState.InProgress)
            {
                // Hands each animal to Drop(Pawn); the last call sets Completed.
                foreach ((Pawn roper, List<Thing> drops) in dropLists)
                    Drop(roper);
            }
        }

        /// <summary>
        /// An animal that can no longer unload is still marked as processed, so the task can
        /// complete without it. For example, with two animals the state stays InProgress after the
        /// first call and becomes Completed after the second.
        /// </summary>
        public void Drop(Pawn ropee)
        {
            if (state == TaskState.InProgress && dropLists.ContainsKey(ropee))
            {
                if (UnloadingMapComponent.IsCapableOfUnloading(ropee))
                {
                    foreach (Thing thing in dropLists[ropee])
                    {
                        if (thing != null && ropee.inventory.Contains(thing))
                            ropee.inventory.innerContainer.TryDrop(thing, building.Position, building.Map, ThingPlaceMode.Near, thing.stackCount, out _);
                    }
                }

                // remove ropee from unprocessed
                unprocessedRopees.Remove(ropee);
                if (!unprocessedRopees.Any()) state = TaskState.Completed;
            }
        }

        /// <summary>
        /// Joins tasks that target the same spot. An animal present in both tasks gets the other
        /// task's things appended; a new animal takes over the other task's list instance.
        /// </summary>
        public override bool TryConcat(Task task)
        {
            if (task is Task_UnloadRopeesAtSpot t)
            {
                if (t.building != building) return false;

                foreach ((Pawn p, List<Thing> l) in t.dropLists)
                {
                    if (dropLists.ContainsKey(p))
                        dropLists[p].AddRange(l);
                    else
                        dropLists[p] = l;
                }

                // Adds each animal only once, so TargetA does not repeat the same animal.
                unprocessedRopees.AddRangeUnique(t.unprocessedRopees);

                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// A roper leading animals to the pen whose marker is the task's building.
    /// </summary>
    public class Task_TakeToPen : Task
    {
        public List<Pawn> ropees;
        public CompAnimalPenMarker comp;

        public override JobDef JobDef => DefsOf.RopeToPen_Extended;

        public override LocalTargetInfo TargetA => ropees[0];

        public override LocalTargetInfo TargetB => building;

        public override LocalTargetInfo TargetC => building;

        public Task_TakeToPen() { }

        public Task_TakeToPen(Building penMarker, CompAnimalPenMarker comp, List<Pawn> ropees) : base(penMarker)
        {
            this.ropees = ropees;
            this.comp = comp;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref ropees, "ropees", LookMode.Reference);
            // comp is not saved; after references resolve it is rebuilt from the pen marker
            // building.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
                comp = building.GetComp<CompAnimalPenMarker>();
        }

        public override void CollectGarbage()
        {
            base.CollectGarbage();
            // remove invalid ropees
            for (int i = ropees.Count - 1; i >= 0; i--)
            {
                // Backwards walk so removals do not skip entries; only dead, downed or null
                // animals are dropped.
                if (!UnloadingMapComponent.IsCapableOfUnloading(ropees[i]))
                {
                    ropees.RemoveAt(i);
                }
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(comp.RenamableLabel);
            sb.Append(" -- take there: ");
            foreach (var pawn in ropees)
            {
                sb.Append(pawn.Name);
                sb.Append(", ");
            }
            if (ropees.Count > 0)
                sb.Remove(sb.Length - 2, 2);
            return sb.ToString();
        }

        /// <summary>
        /// Merges only tasks with the same marker building and pen component, keeping each animal
        /// once.
        /// </summary>
        public override bool TryConcat(Task task)
        {
            if (task is Task_TakeToPen t)
            {
                if (t.building != building) return false;
                if (t.comp != comp) return false;

                ropees.AddRangeUnique(t.ropees);

                return true;
            }
            return false;
        }
    }
}
