// Stand-in for the game: a plain replacement of the host game's jobs, job drivers, toils and
// walking, only what the mod calls. It is not the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Verse.AI;
using RimWorld;
using Verse;

namespace Verse.AI
{
    public enum TargetIndex { None, A, B, C }
    public enum JobCondition { Succeeded, Incompletable, InterruptForced }
    public enum ToilCompleteMode { Instant, Delay, Never, PatherArrival }

    public class MentalState
    {
        public MentalStateDef def;
    }

    public class Job : IExposable
    {
        public JobDef def;
        public LocalTargetInfo targetA, targetB, targetC;
        /// <summary>
        /// Only the def and the three targets are saved; the game's Job saves many more fields,
        /// such as its count and flags.
        /// </summary>
        public void ExposeData()
        {
            string defName = def?.defName;
            Scribe_Values.Look(ref defName, "def");
            if (Scribe.mode == LoadSaveMode.LoadingVars) def = DefDatabase<JobDef>.GetNamed(defName);
            LookTarget(ref targetA, "targetA");
            LookTarget(ref targetB, "targetB");
            LookTarget(ref targetC, "targetC");
        }
        /// <summary>A target is a thing, saved as a reference, or a cell.</summary>
        private static void LookTarget(ref LocalTargetInfo target, string label)
        {
            Thing thing = target.Thing;
            IntVec3 cell = thing == null && target.IsValid ? target.Cell : IntVec3.Invalid;
            Scribe_References.Look(ref thing, label);
            Scribe_Values.Look(ref cell, label + "Cell");
            if (Scribe.mode == LoadSaveMode.LoadingVars && cell != IntVec3.Invalid) target = LocalTargetInfo.FromCell(cell);
            if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && thing != null) target = thing;
        }
        public void SetTarget(TargetIndex ind, LocalTargetInfo pack)
        {
            if (ind == TargetIndex.A) targetA = pack;
            else if (ind == TargetIndex.B) targetB = pack;
            else targetC = pack;
        }
        public LocalTargetInfo GetTarget(TargetIndex ind)
            => ind == TargetIndex.A ? targetA : ind == TargetIndex.B ? targetB : targetC;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB, LocalTargetInfo targetC = default)
            => new Job { def = def, targetA = targetA, targetB = targetB, targetC = targetC };
    }

    public class QueuedJob
    {
        public Job job;
    }

    public class JobQueue : IEnumerable<QueuedJob>
    {
        private readonly List<QueuedJob> jobs = new List<QueuedJob>();
        public int Count => jobs.Count;
        public void EnqueueFirst(Job j) => jobs.Insert(0, new QueuedJob { job = j });
        public void EnqueueLast(Job j) => jobs.Add(new QueuedJob { job = j });
        public Job Dequeue()
        {
            Job j = jobs[0].job;
            jobs.RemoveAt(0);
            return j;
        }
        public void Clear() => jobs.Clear();
        public IEnumerator<QueuedJob> GetEnumerator() => jobs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Runs a pawn's current job driver each tick, then the next queued job.</summary>
    public class Pawn_JobTracker
    {
        public Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        public JobQueue jobQueue = new JobQueue();
        private int loadedToilIndex;
        private List<Thing> loadedReservations;
        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>The current job, the toil it is at, what it reserved, and the queue.</summary>
        public void ExposeData()
        {
            Scribe_Deep.Look(ref curJob, "curJob");
            int toil = curDriver?.CurToilIndex ?? -1;
            Scribe_Values.Look(ref toil, "curToilIndex");
            // Reservations are saved here with the job tracker; in the game the map's reservation
            // manager saves them itself.
            List<Thing> reserved = pawn.Map?.reservationManager.reservations
                .Where(r => r.claimant == pawn && r.job == curJob && r.target.Thing != null).Select(r => r.target.Thing).ToList();
            Scribe_Collections.Look(ref reserved, "reserved", LookMode.Reference);
            List<Job> queued = jobQueue.Select(q => q.job).ToList();
            Scribe_Collections.Look(ref queued, "jobQueue", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                loadedToilIndex = toil;
                foreach (Job j in queued) jobQueue.EnqueueLast(j);
            }
            if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs) loadedReservations = reserved;
        }

        /// <summary>Once the loaded map is spawned: reserves again and goes on at the saved toil.</summary>
        public void ResumeAfterLoad()
        {
            if (curJob == null) return;
            foreach (Thing t in loadedReservations ?? new List<Thing>()) pawn.Map.reservationManager.Reserve(pawn, curJob, t);
            curDriver = MakeDriver(curJob);
            curDriver.Resume(loadedToilIndex);
        }

        private JobDriver MakeDriver(Job job)
        {
            var driver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
            driver.pawn = pawn;
            driver.job = job;
            return driver;
        }

        public void StopAll()
        {
            jobQueue.Clear();
            EndCurrentJob(JobCondition.InterruptForced, false);
        }

        /// <summary>
        /// The game's version also takes a job tag and can queue the job instead of interrupting;
        /// here the current job always ends first.
        /// </summary>
        public bool TryTakeOrderedJob(Job job)
        {
            EndCurrentJob(JobCondition.InterruptForced, false);
            StartJob(job);
            return curJob == job;
        }

        public void StartJob(Job job)
        {
            curJob = job;
            curDriver = MakeDriver(job);
            if (!curDriver.TryMakePreToilReservations(false))
            {
                EndCurrentJob(JobCondition.Incompletable, false);
                return;
            }
            curDriver.Setup();
        }

        /// <summary>
        /// No finish actions or driver cleanup run here, unlike the game, which runs the toils'
        /// finish actions when a job ends.
        /// </summary>
        public void EndCurrentJob(JobCondition condition, bool startNewJob = true)
        {
            if (curJob == null) return;
            pawn.Map?.reservationManager.ReleaseAllForJob(curJob);
            pawn.pather.StopDead();
            curDriver.ended = true;
            curJob = null;
            curDriver = null;
            if (startNewJob && jobQueue.Count > 0) StartJob(jobQueue.Dequeue());
        }

        public void JobTrackerTick()
        {
            if (curDriver == null)
            {
                if (jobQueue.Count > 0) StartJob(jobQueue.Dequeue());
                return;
            }
            curDriver.DriverTick();
        }
    }

    public class Toil
    {
        public Pawn actor;
        public Action initAction;
        public Action tickAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public int defaultDuration;
        public List<Func<bool>> failConditions = new List<Func<bool>>();
    }

    public abstract class JobDriver
    {
        public Pawn pawn;
        public Job job;
        public bool ended;
        protected List<Toil> toils;
        private int curToilIndex = -1;
        /// <summary>
        /// ticksLeft is not saved, so after loading a Delay toil waits its full duration again; the
        /// game saves the ticks left in the current toil.
        /// </summary>
        private int ticksLeft;
        protected JobDriver() { }
        public Map Map => pawn.Map;
        public LocalTargetInfo TargetA => job.targetA;
        public LocalTargetInfo TargetB => job.targetB;
        public Pawn TargetPawnA => job.targetA.Thing as Pawn;
        public Thing TargetThingA => job.targetA.Thing;
        public Thing TargetThingB => job.targetB.Thing;
        public Toil CurToil => toils != null && curToilIndex >= 0 && curToilIndex < toils.Count ? toils[curToilIndex] : null;

        public abstract bool TryMakePreToilReservations(bool errorOnFailed);
        protected abstract IEnumerable<Toil> MakeNewToils();

        public void Setup()
        {
            toils = MakeNewToils().ToList();
            ReadyForNextToil();
        }

        public int CurToilIndex => curToilIndex;

        /// <summary>After loading: the toils are made again and the saved one starts over.</summary>
        public void Resume(int toilIndex)
        {
            toils = MakeNewToils().ToList();
            curToilIndex = toilIndex - 1;
            ReadyForNextToil();
        }

        public void JumpToToil(Toil toil)
        {
            curToilIndex = toils.IndexOf(toil) - 1;
            ReadyForNextToil();
        }

        public void ReadyForNextToil()
        {
            if (ended) return;
            curToilIndex++;
            Toil toil = CurToil;
            if (toil == null)
            {
                pawn.jobs.EndCurrentJob(JobCondition.Succeeded);
                return;
            }
            toil.actor = pawn;
            ticksLeft = toil.defaultDuration;
            toil.initAction?.Invoke();
            if (!ended && CurToil == toil && toil.defaultCompleteMode == ToilCompleteMode.Instant)
                ReadyForNextToil();
        }

        public void EndJobWith(JobCondition condition) => pawn.jobs.EndCurrentJob(condition);

        public void DriverTick()
        {
            Toil toil = CurToil;
            if (toil == null) return;
            if (toil.failConditions.Any(f => f()))
            {
                EndJobWith(JobCondition.Incompletable);
                return;
            }
            toil.tickAction?.Invoke();
            if (ended || CurToil != toil) return;
            if (toil.defaultCompleteMode == ToilCompleteMode.Delay && --ticksLeft <= 0)
                ReadyForNextToil();
            else if (toil.defaultCompleteMode == ToilCompleteMode.PatherArrival)
            {
                if (!pawn.pather.Moving) EndJobWith(JobCondition.Incompletable);
                else if (pawn.pather.PatherTick()) ReadyForNextToil();
            }
        }
    }

    /// <summary>Walks a pawn one cell a tick along its path; pawns it ropes follow behind.</summary>
    public class Pawn_PathFollower
    {
        public Pawn pawn;
        public LocalTargetInfo destination;
        public PathEndMode peMode;
        private List<IntVec3> path;
        public bool Moving => path != null;
        public Pawn_PathFollower(Pawn pawn) { this.pawn = pawn; }

        public void StartPath(LocalTargetInfo dest, PathEndMode mode)
        {
            destination = dest;
            peMode = mode;
            path = dest.IsValid ? Reachability.FindPath(pawn.Map, pawn.Position, dest, mode) : null;
        }

        public void StopDead() => path = null;

        /// <returns>true once the pawn has arrived</returns>
        public bool PatherTick()
        {
            if (path.Count > 0)
            {
                IntVec3 vacated = pawn.Position;
                pawn.Position = path[0];
                path.RemoveAt(0);
                // Ropees are placed straight onto the vacated cell; in the game they walk after
                // the roper on their own jobs.
                foreach (Pawn ropee in pawn.roping.Ropees)
                    if (!ropee.Position.AdjacentTo8WayOrInside(pawn.Position))
                        ropee.Position = vacated;
            }
            if (path.Count > 0 || !Reachability.Arrived(pawn.Position, destination, peMode)) return false;
            path = null;
            return true;
        }
    }

    public static class Toils_Goto
    {
        public static Toil Goto(TargetIndex ind, PathEndMode peMode)
        {
            Toil toil = new Toil { defaultCompleteMode = ToilCompleteMode.PatherArrival };
            toil.initAction = () =>
            {
                LocalTargetInfo dest = toil.actor.jobs.curJob.GetTarget(ind);
                if (Reachability.Arrived(toil.actor.Position, dest, peMode))
                    toil.actor.jobs.curDriver.ReadyForNextToil();
                else
                    toil.actor.pather.StartPath(dest, peMode);
            };
            return toil;
        }
    }

    public static class ToilFailConditions
    {
        public static Toil FailOnDestroyedNullOrForbidden(this Toil f, TargetIndex ind)
        {
            // Only null and destroyed targets fail here; the game also fails on a forbidden target
            // when the actor belongs to the player's faction.
            f.failConditions.Add(() =>
            {
                Thing t = f.actor.jobs.curJob.GetTarget(ind).Thing;
                return t == null || t.Destroyed;
            });
            return f;
        }
    }
}

namespace RimWorld
{
    /// <summary>
    /// A roper leads animals to target B: toils 0-7 go to target A and rope it, rope animals
    /// close by that ShouldOpportunisticallyRopeAnimal accepts, walk to the destination, wait
    /// until every ropee HasRopeeArrived and ProcessArrivedRopee each; toil 8 unropes the rest.
    /// </summary>
    public abstract class JobDriver_RopeToDestination : JobDriver
    {
        public const float OpportunisticRadius = 8f;
        private Pawn nextAnimal;
        private readonly List<Pawn> processed = new List<Pawn>();
        protected JobDriver_RopeToDestination() { }

        public override bool TryMakePreToilReservations(bool errorOnFailed)
            => pawn.Reserve(TargetA, job, 1, -1, null, errorOnFailed);
        protected virtual bool HasRopeeArrived(Pawn ropee, bool roperWaitingAtDest)
            => roperWaitingAtDest && ropee.Position.InHorDistOf(TargetB.CellNow, 2.9f);
        protected virtual void ProcessArrivedRopee(Pawn ropee) => ropee.roping.UnropeFromRoper();
        protected virtual bool ShouldOpportunisticallyRopeAnimal(Pawn animal) => false;
        protected virtual bool UpdateDestination() => TargetB.IsValid;

        protected override IEnumerable<Toil> MakeNewToils()
        {
            Toil checkDestination = new Toil { initAction = () => { if (!UpdateDestination()) EndJobWith(JobCondition.Incompletable); } };
            Toil gotoTarget = Toils_Goto.Goto(TargetIndex.A, PathEndMode.Touch);
            Toil ropeTarget = new Toil { initAction = () => pawn.roping.RopePawn(TargetPawnA) };
            Toil gotoDestination = Toils_Goto.Goto(TargetIndex.B, PathEndMode.Touch);
            Toil findAnimal = new Toil();
            findAnimal.initAction = () =>
            {
                nextAnimal = Map.things.OfType<Pawn>()
                    .Where(a => a != pawn && !pawn.roping.Ropees.Contains(a) && a.Position.InHorDistOf(pawn.Position, OpportunisticRadius)
                                && ShouldOpportunisticallyRopeAnimal(a) && pawn.CanReach(a, PathEndMode.Touch, Danger.Deadly))
                    .OrderBy(a => a.Position.DistanceToSquared(pawn.Position)).FirstOrDefault();
                if (nextAnimal == null) JumpToToil(gotoDestination);
            };
            Toil gotoAnimal = new Toil { defaultCompleteMode = ToilCompleteMode.PatherArrival };
            gotoAnimal.initAction = () => pawn.pather.StartPath(nextAnimal, PathEndMode.Touch);
            Toil ropeAnimal = new Toil();
            ropeAnimal.initAction = () =>
            {
                if (pawn.Reserve(nextAnimal, job, 1, -1, null, false)) pawn.roping.RopePawn(nextAnimal);
                JumpToToil(findAnimal);
            };
            Toil waitForArrivals = new Toil { defaultCompleteMode = ToilCompleteMode.Never };
            waitForArrivals.tickAction = () =>
            {
                foreach (Pawn ropee in pawn.roping.Ropees.ToList())
                    if (!processed.Contains(ropee) && HasRopeeArrived(ropee, true))
                    {
                        processed.Add(ropee);
                        ProcessArrivedRopee(ropee);
                    }
                if (ended || CurToil != waitForArrivals) return;
                if (pawn.roping.Ropees.All(processed.Contains)) ReadyForNextToil();
            };
            yield return checkDestination;
            yield return gotoTarget;
            yield return ropeTarget;
            yield return findAnimal;
            yield return gotoAnimal;
            yield return ropeAnimal;
            yield return gotoDestination;
            yield return waitForArrivals;
            yield return new Toil { initAction = () => { foreach (Pawn p in pawn.roping.Ropees.ToList()) p.roping.UnropeFromRoper(); } };
        }
    }

    /// <summary>
    /// No overrides here, so the base defaults apply: a ropee has arrived within 2.9 cells of
    /// target B and no animal is roped on the way; the game's JobDriver_RopeToPen supplies its own
    /// pen checks.
    /// </summary>
    public class JobDriver_RopeToPen : JobDriver_RopeToDestination
    {
        public JobDriver_RopeToPen() { }
    }

    public class JobDriver_RopeRoamerToHitchingPost : JobDriver_RopeToDestination
    {
        public JobDriver_RopeRoamerToHitchingPost() { }
    }
}
