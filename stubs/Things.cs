// Stand-in for the game: a plain replacement of the host game's things, pawns and gizmos,
// only what the mod calls. It is not the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    public class Thing : ILoadReferenceable, IExposable
    {
        private static int nextID = 1;
        public ThingDef def;
        public int thingIDNumber = nextID++;
        public int stackCount = 1;
        public ThingOwner holdingOwner;
        private Map map;
        private Faction faction;
        public IntVec3 Position { get; set; }
        public Map Map => map;
        public Map MapHeld => map ?? holdingOwner?.owner?.MapHeld;
        public bool Spawned => map != null;
        public bool Destroyed { get; private set; }
        public Faction Faction => faction;
        public virtual string Label => stackCount > 1 ? def.label + " x" + stackCount : def.label;
        public override string ToString() => Label;
        public string GetUniqueLoadID() => "Thing_" + thingIDNumber;
        public void SetFaction(Faction f) => faction = f;

        public virtual IEnumerable<Gizmo> GetGizmos() { yield break; }
        public virtual IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn) { yield break; }
        public virtual void ExposeData()
        {
            string defName = def?.defName;
            Scribe_Values.Look(ref defName, "def");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref stackCount, "stackCount");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                def = DefDatabase<ThingDef>.GetNamed(defName);
                nextID = Math.Max(nextID, thingIDNumber + 1);
                PostMake();
            }
            IntVec3 pos = Position;
            Scribe_Values.Look(ref pos, "pos");
            Position = pos;
            bool ofPlayer = faction == Faction.OfPlayer;
            Scribe_Values.Look(ref ofPlayer, "ofPlayer");
            faction = ofPlayer ? Faction.OfPlayer : null;
        }
        public virtual void PostMake() { }
        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            this.map = map;
            map.things.Add(this);
        }
        public virtual void DeSpawn()
        {
            map.things.Remove(this);
            map = null;
        }
        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Spawned) DeSpawn();
            holdingOwner?.Remove(this);
            Destroyed = true;
        }
        public virtual void DrawExtraSelectionOverlays() { }
        public virtual string GetInspectString() => "";
        public virtual void Tick() { }
        /// <summary>Splits off count items into a new unspawned thing of the same def.</summary>
        public Thing SplitOff(int count)
        {
            // Taking the whole stack here only removes the thing from its owner and leaves a
            // spawned thing on the map, where the game's SplitOff also despawns it; a count of
            // zero or less also goes ahead here and makes a piece of that count, where the game
            // throws.
            if (count >= stackCount) { holdingOwner?.Remove(this); return this; }
            stackCount -= count;
            Thing piece = ThingMaker.MakeThing(def);
            piece.stackCount = count;
            return piece;
        }
    }

    public enum DestroyMode { Vanish, KillFinalize }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            Thing t = (Thing)Activator.CreateInstance(def.thingClass ?? typeof(Thing), true);
            t.def = def;
            t.PostMake();
            return t;
        }
    }

    public class ThingComp
    {
        public Thing parent;
    }

    public class Building : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();
        protected Building() { }
        public override void PostMake()
        {
            base.PostMake();
            foreach (Type t in def.comps ?? new List<Type>())
            {
                var comp = (ThingComp)Activator.CreateInstance(t);
                comp.parent = this;
                comps.Add(comp);
            }
        }
        public T GetComp<T>() where T : class => comps.OfType<T>().FirstOrDefault();
    }

    public class RaceProperties
    {
        public bool packAnimal;
        public bool Animal;
        public bool Humanlike;
        public bool IsMechanoid;
    }

    public class Pawn : Thing
    {
        public Pawn_InventoryTracker inventory;
        public Pawn_JobTracker jobs;
        public Pawn_RopeTracker roping;
        public Pawn_GuestTracker guest;
        public Pawn_PathFollower pather;
        public string Name;
        public bool Dead, Downed, Drafted;
        public MentalState MentalState { get; set; }
        public MentalStateDef MentalStateDef => MentalState?.def;
        public RaceProperties RaceProps => def.race;
        public bool IsPrisoner => guest.IsPrisoner;
        public bool IsAnimal => RaceProps.Animal;
        public bool IsColonist => Faction == Faction.OfPlayer && RaceProps.Humanlike && !IsPrisoner;
        public bool IsColonistPlayerControlled => Spawned && IsColonist && MentalState == null;
        public bool IsColonyMechPlayerControlled => Spawned && RaceProps.IsMechanoid && Faction == Faction.OfPlayer;
        public override string Label => Name ?? def.label;

        public Pawn()
        {
            inventory = new Pawn_InventoryTracker(this);
            jobs = new Pawn_JobTracker(this);
            roping = new Pawn_RopeTracker(this);
            guest = new Pawn_GuestTracker();
            pather = new Pawn_PathFollower(this);
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            // Yields only what Thing gives, which is nothing, unlike the game's Pawn, which adds
            // its own commands such as the draft toggle.
            foreach (Gizmo g in base.GetGizmos()) yield return g;
        }

        public override IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn)
        {
            foreach (FloatMenuOption o in base.GetFloatMenuOptions(selPawn)) yield return o;
        }

        public override void Tick()
        {
            if (!Dead) jobs.JobTrackerTick();
        }

        /// <summary>The pawn's state, its inventory, its jobs and the animals it ropes.</summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref Name, "name");
            Scribe_Values.Look(ref Dead, "dead");
            Scribe_Values.Look(ref Downed, "downed");
            Scribe_Values.Look(ref Drafted, "drafted");
            Scribe_Values.Look(ref guest.IsPrisoner, "prisoner");
            Scribe_Values.Look(ref guest.waitInsteadOfEscapingTicks, "waitInsteadOfEscapingTicks");
            List<Thing> carried = inventory.innerContainer.ToList();
            Scribe_Collections.Look(ref carried, "inventory", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                foreach (Thing t in carried) inventory.innerContainer.TryAdd(t);
            jobs.ExposeData();
            List<Pawn> ropees = roping.Ropees.ToList();
            Scribe_Collections.Look(ref ropees, "ropees", LookMode.Reference);
            if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
                foreach (Pawn ropee in ropees) roping.RopePawn(ropee);
        }
    }

    public class Pawn_InventoryTracker
    {
        public Pawn pawn;
        public ThingOwner innerContainer;
        public bool UnloadEverything { get; set; }
        public Pawn_InventoryTracker(Pawn pawn)
        {
            this.pawn = pawn;
            innerContainer = new ThingOwner(pawn);
        }
        public bool Contains(Thing item) => innerContainer.Contains(item);
    }

    public class Pawn_RopeTracker
    {
        public Pawn pawn;
        public Pawn RopedByPawn { get; private set; }
        public List<Pawn> Ropees { get; } = new List<Pawn>();
        /// <summary>A rope on this pawn, or from it to another.</summary>
        public bool HasAnyRope => IsRoped || Ropees.Count > 0;
        public bool IsRoped => RopedByPawn != null;
        public Pawn_RopeTracker(Pawn pawn) { this.pawn = pawn; }
        public void RopePawn(Pawn ropee)
        {
            if (Ropees.Contains(ropee)) return;
            ropee.roping.RopedByPawn?.roping.Ropees.Remove(ropee);
            Ropees.Add(ropee);
            ropee.roping.RopedByPawn = pawn;
        }
        public void UnropeFromRoper()
        {
            RopedByPawn?.roping.Ropees.Remove(pawn);
            RopedByPawn = null;
        }
    }

    /// <summary>Things held inside another thing (a pawn's inventory, a shuttle's cargo).</summary>
    public class ThingOwner : IEnumerable<Thing>
    {
        public Thing owner;
        private readonly List<Thing> things = new List<Thing>();
        public ThingOwner(Thing owner) { this.owner = owner; }
        public int Count => things.Count;
        public Thing this[int index] => things[index];
        public bool Contains(Thing item) => things.Contains(item);
        public bool TryAdd(Thing item)
        {
            if (item.Spawned) item.DeSpawn();
            item.holdingOwner?.Remove(item);
            Thing same = things.FirstOrDefault(t => t.def == item.def);
            // Any stackable item merges whole into the first stack of its def, with no stack
            // limit, and the call always returns true; the game merges only up to the def's stack
            // limit and destroys an item it absorbs, while here the merged item is left as it was.
            if (same != null && item.def.stackable) { same.stackCount += item.stackCount; return true; }
            things.Add(item);
            item.holdingOwner = this;
            return true;
        }
        public bool Remove(Thing item)
        {
            if (!things.Remove(item)) return false;
            item.holdingOwner = null;
            return true;
        }
        public bool TryDrop(Thing thing, IntVec3 dropLoc, Map map, ThingPlaceMode mode, int count, out Thing resultingThing)
        {
            resultingThing = null;
            if (!things.Contains(thing)) return false;
            Thing piece = thing.SplitOff(count);
            if (!GenPlace.TryPlaceThing(piece, dropLoc, map, mode)) { TryAdd(piece); return false; }
            resultingThing = piece;
            return true;
        }
        public IEnumerator<Thing> GetEnumerator() => things.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Gizmo
    {
        public bool disabled;
        public string disabledReason;
    }

    public class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;
        public void Disable(string reason)
        {
            disabled = true;
            disabledReason = reason;
        }
        public virtual void ProcessInput() { }
    }

    public class Command_Action : Command
    {
        public Action action;
        public override void ProcessInput() => action();
    }

    public enum MenuOptionPriority { Default, DisabledOption }

    public class FloatMenuOption
    {
        public string Label { get; set; }
        public Action action;
        public MenuOptionPriority priority;
        public bool Disabled => action == null;
        public FloatMenuOption(string label, Action action, MenuOptionPriority priority = MenuOptionPriority.Default)
        {
            Label = label;
            this.action = action;
            this.priority = priority;
        }
        public void Chosen() => action?.Invoke();
    }
}

namespace UnityEngine
{
    /// <summary>Stand-in for an image: its path and the bytes of the file it was loaded from.</summary>
    public class Texture2D
    {
        public string path;
        public byte[] data;
    }
}
