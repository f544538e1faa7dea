/*
 * Defines the task unit held by a task list: a building, a progress state and the job it turns
 * into. MakeJob builds the job from the subclass's JobDef and up to three targets. The
 * hitching-post task ropes a list of animals to its building, prunes animals that can no longer
 * unload, and merges with other tasks for the same building.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;
using Verse.AI;

namespace QuariRo
{
    public abstract class Task : IExposable
    {
        public Building building;

        public TaskState state = TaskState.Unstarted;

        public Task()
        { }

        public Task(Building building)
        {
            this.building = building;
        }

        /// <summary>
        /// Each subclass names the job its driver runs. The default targets are null.
        /// </summary>
        public abstract JobDef JobDef { get; }

        public virtual LocalTargetInfo TargetA { get => null; }
        public virtual LocalTargetInfo TargetB { get => null; }
        public virtual LocalTargetInfo TargetC { get => null; }

        /// <returns><see langword="true"/> if the task contents have been concated </returns>
        public abstract bool TryConcat(Task task);
                

        public virtual void ExposeData()
        {
            Scribe_References.Look(ref building, "building");
            Scribe_Values.Look(ref state, "state");
        }

        public virtual void CollectGarbage()
        {}

        /// <summary>
        /// Uses the building's label; other ToString overrides add their details after it.
        /// </summary>
        public override string ToString() => building.Label;

        public virtual Job MakeJob() => JobMaker.MakeJob(JobDef, TargetA, TargetB, TargetC);
    }

    public class Task_RopeToHitchingPost : Task
    {
        public List<Pawn> ropees;

        public override JobDef JobDef => DefsOf.RopeRoamerToHitchingPost_Extended;

        /// <summary>
        /// The job's target A is the first ropee, so ropees must not be empty when MakeJob is
        /// called.
        /// </summary>
        public override LocalTargetInfo TargetA => ropees[0];

        public override LocalTargetInfo TargetB => building;

        public Task_RopeToHitchingPost()
        { }

        public Task_RopeToHitchingPost(Building hitchingPost, List<Pawn> ropees) : base(hitchingPost)
        {
            this.ropees = ropees;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref ropees, "ropees", LookMode.Reference);
        }

        public override void CollectGarbage()
        {
            base.CollectGarbage();
            // The list is walked backwards so removals do not skip entries. Only animals passing
            // IsCapableOfUnloading are kept.
            for (int i = ropees.Count - 1; i >= 0; i--)
            {
                if (!UnloadingMapComponent.IsCapableOfUnloading(ropees[i]))
                {
                    ropees.RemoveAt(i);
                }
            }

        }

        public override string ToString()
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.Append(base.ToString());
            s.Append(" -- rope there: ");
            foreach (Pawn ropee in ropees)
            {
                s.Append(ropee.Name);
                s.Append(", ");
            }
            // Removes the final ", " separator after the last name, if there is one.
            if (ropees.Count > 0)
                s.Remove(s.Length - 2, 2);
            return s.ToString();
        }

        public override bool TryConcat(Task task)
        {
            if (task is Task_RopeToHitchingPost other)
            {
                // Only tasks for the same hitching post merge. AddRangeUnique adds the other
                // task's ropees without adding any animal twice.
                if (other.building != building)
                    return false;
                ropees.AddRangeUnique(other.ropees);
                return true;
            }
            return false;
        }
    }
}
