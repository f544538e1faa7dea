/*
 * Per-map state and planning for caravan unloading. Unload sorts arriving pawns: pack animals that
 * are not led and player mechs unload themselves, colonists get a task list and a group of nearby
 * led animals. Each colonist's list has the animals unload at spots, then takes them to pens or
 * hitching posts, then unloads the colonist. Spots are visited highest priority first, always
 * picking the closest reachable one next. The taskLists and groups dictionaries are shared by
 * these steps and are pruned on a fixed tick interval and whenever the component is scribed.
 */
using RimWorld;
using System.Collections.Generic;
using System.Linq;
using Verse;
using Verse.AI;

namespace QuariRo
{
    public class UnloadingMapComponent : MapComponent
    {
        /// <summary>
        /// Period in ticks between pruning passes; MapComponentTick offsets it by the map id.
        /// </summary>
        private const int garbageCollectionInterval = 300;

        /// <summary>
        /// Unloading spots on this map, searched by AnySpotAccepts and the planning methods.
        /// </summary>
        public List<Building_CaravanUnloadingSpot> spots = new List<Building_CaravanUnloadingSpot>();
        /// <summary>
        /// Maps each roper to the led animals assigned to it.
        /// </summary>
        public Dictionary<Pawn, List<Pawn>> groups = new Dictionary<Pawn, List<Pawn>>();
        /// <summary>
        /// Maps each pawn to its pending tasks, saved in full with the game.
        /// </summary>
        public Dictionary<Pawn, TaskList> taskLists = new Dictionary<Pawn, TaskList>();

        private List<Pawn> groupsKeys = null;
        private List<List<Pawn>> groupsValues = null;
        private List<Pawn> taskListsKeys = null;
        private List<TaskList> taskListsValues = null;
        private List<Pawn> tmpPawnsToDelete = new List<Pawn>();

        public UnloadingMapComponent(Map map) : base(map)
        {
            Log.Message($"[UnloadHere] UnloadingMapComponent initialized for map with id {map.uniqueID}");
        }

        public override void ExposeData()
        {
            // Runs on every Scribe pass, so a save writes the dictionaries already pruned. A save
            // that lacks them loads them as null, so it waits for the fix below.
            if (groups != null && taskLists != null)
                CollectGarbage();
            base.ExposeData();
            LookListDictionary(ref groups, "groups", ref groupsKeys, ref groupsValues);
            Scribe_Collections.Look(ref taskLists, "taskLists", LookMode.Reference, LookMode.Deep, ref taskListsKeys, ref taskListsValues);

            // A save that lacks these entries loads them as null, so they are replaced with empty
            // dictionaries.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (groups == null) groups = new Dictionary<Pawn, List<Pawn>>();
                if (taskLists == null) taskLists = new Dictionary<Pawn, TaskList>();
            }
        }

        /// <summary>
        /// Deletion happens in a second loop because taskLists cannot be changed while it is being
        /// enumerated.
        /// </summary>
        public void CollectGarbage()
        {
            tmpPawnsToDelete.Clear();
            foreach ((Pawn roper, TaskList taskList) in taskLists)
            {
                // A pawn loses its tasks and group once it can no longer act or no longer has an
                // unloading job current or queued. Other pawns only prune their task lists.
                if (!IsCapableOfUnloading(roper) || !IsUnloadingOrdered(roper))
                    tmpPawnsToDelete.Add(roper);
                else
                    taskList.CollectGarbage();
            }
            foreach (Pawn roper in tmpPawnsToDelete)
            {
                taskLists.Remove(roper);
                if (groups.ContainsKey(roper)) groups.Remove(roper);
            }
            // Group members that are dead, downed or null are removed, walking backwards so
            // removals do not skip entries.
            foreach (List<Pawn> ropees in groups.Values)
            {
                for (int i = ropees.Count - 1; i >= 0; i--)
                {
                    if (!IsCapableOfUnloading(ropees[i]))
                    {
                        ropees.RemoveAt(i);
                    }
                }
            }
            tmpPawnsToDelete.Clear();
        }

        public static bool IsUnloadingOrdered(Pawn pawn)
        {
            // True if the current job or any queued job is one of DefsOf.UnloadingJobDefs.
            return DefsOf.UnloadingJobDefs.Contains(pawn.jobs.curJob?.def) ||
                   pawn.jobs.jobQueue.Any((queuedJob) => DefsOf.UnloadingJobDefs.Contains(queuedJob.job.def));
        }

        public static bool IsCapableOfUnloading(Pawn pawn)
            => pawn != null && !pawn.Dead && !pawn.Downed;

        public bool AnySpotAccepts(Thing thing)
        {
            foreach (Building_CaravanUnloadingSpot spot in spots)
            {
                if (spot.Accepts(thing))
                    return true;
            }
            return false;
        }

        public static bool IsColonyAnimal(Pawn pawn)
            => pawn.IsAnimal && pawn.Faction == Faction.OfPlayer;

        /// <summary>
        /// Saves and loads a dictionary whose values are lists of references. A list is not
        /// referenceable, so the keys are saved as one list of references and each value as a list
        /// of its own, with their count; the dictionary is rebuilt once the references resolve.
        /// </summary>
        public static void LookListDictionary<T>(ref Dictionary<Pawn, List<T>> dict, string label, ref List<Pawn> keys, ref List<List<T>> values)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                keys = dict.Keys.ToList();
                values = dict.Values.ToList();
            }
            int count = values?.Count ?? 0;
            Scribe_Values.Look(ref count, label + "Count");
            Scribe_Collections.Look(ref keys, label + "Keys", LookMode.Reference);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                values = new List<List<T>>(new List<T>[count]);
            for (int i = 0; i < count; i++)
            {
                List<T> list = values[i];
                Scribe_Collections.Look(ref list, label + i, LookMode.Reference);
                values[i] = list;
            }
            if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                dict = new Dictionary<Pawn, List<T>>();
                for (int i = 0; i < count; i++)
                    if (keys?[i] != null) dict[keys[i]] = values[i];
            }
        }

        public override void MapComponentTick()
        {
            base.MapComponentTick();
            // if statement spreads something like a hash map to the current tick
            if ((Find.TickManager.TicksGame + map.uniqueID) % garbageCollectionInterval == 0)
                CollectGarbage();
        }

        public void Unload(List<Pawn> pawns, bool draftColonists = false, bool urgently = false)
        {
            if (pawns.Any())
            {
                foreach (Pawn pawn in pawns)
                {
                    // Returns before any pawn is changed if any pawn is on another map.
                    if (pawn.Map != map)
                    {
                        Log.Error("[UnloadHere] Unloaded pawns must be on the map of this MapComponent");
                        return;
                    }
                }

                Log.Message($"[UnloadHere] UNLOADING STARTS. Spots: {spots.Count}. Pawns: {pawns.Count}");

                List<Pawn> colonists = new List<Pawn>();
                List<Pawn> animalsRopees = new List<Pawn>();
                List<Pawn> animalsSingles = new List<Pawn>();

                // classify pawns to process differently
                foreach (Pawn pawn in pawns)
                {
                    // Drafted pawns and pawns that cannot act get no tasks, but every pawn still
                    // has UnloadEverything set below.
                    if (IsCapableOfUnloading(pawn) && !pawn.Drafted)
                    {
                        if (IsColonyAnimal(pawn))
                        {
                            if (pawn.RaceProps.packAnimal)
                            {
                                // Pack animals handled by rope are unloaded by a colonist. Other
                                // pack animals unload themselves, and their task list is saved
                                // under their own key.
                                if (AnimalPenUtility.IsRopeManagedAnimalDef(pawn.def))
                                {
                                    animalsRopees.Add(pawn);
                                    animalsSingles.Add(pawn);
                                }
                                else
                                {
                                    GetTaskListForSelfUnloading(pawn).Execute(pawn, urgently);
                                }
                            }
                            else
                            {
                                if (AnimalPenUtility.IsRopeManagedAnimalDef(pawn.def))
                                    animalsRopees.Add(pawn);
                            }

                        }
                        else if (pawn.IsColonist)
                        {
                            // Replaces any earlier task list and group of this colonist.
                            taskLists[pawn] = new TaskList();
                            groups[pawn] = new List<Pawn>();
                            colonists.Add(pawn);
                        }
                        else if (pawn.IsColonyMechPlayerControlled)
                        {
                            GetTaskListForSelfUnloading(pawn).Execute(pawn, urgently);
                        }
                    }
                    pawn.inventory.UnloadEverything = true;
                }

                // create ropee groups and assign ropees to them
                if (!draftColonists && // only when the colonists are not possibly in danger
                    pawns[0].Map.IsPlayerHome && 
                    animalsRopees.Any() && 
                    colonists.Any())
                {
                    foreach (Pawn ropee in animalsRopees)
                    {
                        // Each animal not yet roped goes to the colonist closest by squared
                        // distance.
                        if (!ropee.roping.IsRoped)
                            groups[colonists.MinBy(p => p.Position.DistanceToSquared(ropee.Position))].Add(ropee);
                    }
                }

                // assign jobs
                foreach (Pawn roper in colonists)
                {
                    if (groups.ContainsKey(roper))
                    {
                        // Order of work: make the group's animals unload, lead them to pens or
                        // posts, then unload the colonist itself.
                        taskLists[roper].AddRange(GetTaskListForUnloadingRopees(roper, groups[roper]));
                        taskLists[roper].AddRange(GetTaskListForLeadingRopeesToPen(roper, groups[roper]));
                    }

                    // save is false so this call does not overwrite the combined list in
                    // taskLists.
                    taskLists[roper].AddRange(GetTaskListForSelfUnloading(roper, true, false));

                    taskLists[roper].Execute(roper, urgently);
                }
            }
        }

        /// <summary>
        /// Buckets spots by StoragePriority value, Unstored 0 to Critical 5, and walks from
        /// Critical down to 1, so Unstored spots are never used. Within a priority the closest
        /// reachable spot from the current position takes every remaining thing it accepts, and
        /// later searches start from that spot. For example, with food and steel, a Critical spot
        /// taking food and a Normal spot taking both: food goes to the Critical spot, then steel to
        /// the Normal spot.
        /// </summary>
        public TaskList GetTaskListForSelfUnloading(Pawn pawn, bool pawnIsExecutor = true, bool save = true, bool optimize = true)
        {
            TaskList list = new TaskList();
            if (pawn.inventory.innerContainer.Any() && spots.Any())
            {
                List<Building_CaravanUnloadingSpot>[] s = new List<Building_CaravanUnloadingSpot>[6];
                for (byte i = 0; i < 6; i++)
                    s[i] = new List<Building_CaravanUnloadingSpot>();

                foreach (Building_CaravanUnloadingSpot spot in spots)
                    s[(int)spot.settings.Priority].Add(spot);

                IntVec3 pos = pawn.Position;
                // Works on a copy so the inventory itself is untouched while planning.
                List<Thing> container = new List<Thing>(pawn.inventory.innerContainer);

                for (byte priority = (byte)StoragePriority.Critical; priority > 0; priority--)
                {
                    while (s[priority].Any() && container.Any())
                    {
                        // If no spot of this priority is reachable, the loop moves on to the next
                        // lower priority.
                        if (GenClosest.ClosestThing_Global_Reachable(pos, pawn.Map, s[priority], PathEndMode.Touch, TraverseParms.For(pawn), 9999) is Building_CaravanUnloadingSpot closest)
                        {
                            List<Thing> temporal = new List<Thing>();
                            bool temporalHasSomething = false;
                            // remove what can be into temporal
                            for (int i = container.Count - 1; i >= 0; i--)
                            {
                                if (closest.Accepts(container[i]))
                                {
                                    temporalHasSomething = true;
                                    temporal.Add(container[i]);
                                    container.RemoveAt(i);
                                }
                            }
                            if (temporalHasSomething)
                            {
                                // A pawn that does not unload itself gets a led-animal task, which
                                // its roper carries out.
                                if (pawnIsExecutor)
                                    list.Add(new Task_UnloadSelfAtSpot(closest, pawn, temporal));
                                else
                                    list.Add(new Task_UnloadRopeesAtSpot(closest, new Dictionary<Pawn, List<Thing>> { [pawn] = temporal }));
                                pos = closest.Position;
                            }

                            // Each spot is used at most once per plan, even if it took nothing.
                            s[priority].Remove(closest);
                        }
                        else break;
                    }
                    if (!container.Any()) break;
                }
                // Non-short-circuit &: optimization happens only when both flags are set.
                if (optimize & pawnIsExecutor) list.Optimize(pawn);
            }
            // Saves even an empty list, replacing any earlier one for this pawn.
            if (save)
                taskLists[pawn] = list;
            return list;
        }

        public TaskList GetTaskListForUnloadingRopees(Pawn roper, List<Pawn> ropees, bool optimize = true)
        {
            TaskList list = new TaskList();
            if (ropees.Any() && spots.Any()) 
            {
                foreach (Pawn ropee in ropees)
                {
                    if (ropee.RaceProps.packAnimal)
                        list.AddRange(GetTaskListForSelfUnloading(ropee, false, false).list);
                }
                if (optimize) list.Optimize(roper);
            }

            return list;
        }

        public TaskList GetTaskListForLeadingRopeesToPen(Pawn roper, List<Pawn> ropees, bool optimize = true)
        {
            TaskList list = new TaskList();
            if (ropees.Any())
            {
                foreach (Pawn ropee in ropees)
                {
                    // A pen is tried first, then a hitching post, with the first call's reason
                    // passed on by ref; animals with neither get no task.
                    if (AnimalPenUtility.GetPenAnimalShouldBeTakenTo(roper, ropee, out string reason, false)
                        is CompAnimalPenMarker compAnimalPen)
                        list.Add(new Task_TakeToPen(compAnimalPen.parent as Building, compAnimalPen, new List<Pawn>() { ropee }));
                    else if (AnimalPenUtility.GetHitchingPostAnimalShouldBeTakenTo(roper, ropee, ref reason, false)
                        is Building hitchingPost)
                        list.Add(new Task_RopeToHitchingPost(hitchingPost, new List<Pawn> { ropee }));
                }
                if (optimize) list.Optimize(roper);
            }
            return list;
        }

        /// <summary>
        /// Ropes every member of the roper's group that can act and is not already roped. Members
        /// the roper cannot reserve are dropped from the group when removeRopeeIfReserved is true.
        /// The backwards walk keeps removals from skipping entries.
        /// </summary>
        public void RopeGroup(Pawn roper, bool removeRopeeIfReserved = true, Job jobToReserveFor = null)
        {
            if (groups.ContainsKey(roper))
            {
                Pawn ropee;
                for (int i = groups[roper].Count - 1; i >= 0; i--)
                {
                    ropee = groups[roper][i];
                    if (IsCapableOfUnloading(ropee) && !ropee.roping.IsRoped)
                    {
                        if (roper.CanReserve(ropee))
                        {
                            roper.roping.RopePawn(ropee);
                            // Reserving for the given job makes other pawns' CanReserve fail for
                            // this animal while that job holds it.
                            if (jobToReserveFor != null)
                                roper.Reserve(ropee, jobToReserveFor);
                        }
                        // remove ropee from group if reaching and roping is not guaranteed
                        else if (removeRopeeIfReserved)
                            groups[roper].Remove(ropee);
                    }
                }
            }
        }
    }
}
