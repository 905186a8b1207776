/*
 * Stand-in for the game (RimWorld, RimWorld.Planet, Verse.AI), not the game: doors, factions, jobs and
 * the pawn trackers, with only the members DoorLockSystem calls and a plain vanilla door rule.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Verse;
using Verse.AI;

namespace RimWorld
{
    public class Faction
    {
        public static readonly Faction OfPlayer = new Faction();

        /// <summary>A hostile faction is hostile to every other faction.</summary>
        public bool hostile;

        public bool HostileTo(Faction other) => other != null && other != this && (hostile || other.hostile);
    }

    public class Building_Door : Thing
    {
        /// <summary>The game's own answer: unowned doors open for all; owned doors for non-hostile, free pawns.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool PawnCanOpen(Pawn p) =>
            Faction == null || (p.Faction != null && !p.Faction.HostileTo(Faction) && !p.IsPrisonerOfColony);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetInspectString() => "Door";
    }

    public class Pawn_AgeTracker
    {
        public float AgeBiologicalYearsFloat { get; set; } = 30f;
    }

    public class Pawn_DraftController
    {
        public bool Drafted { get; set; }
    }

    public class Selector
    {
        public Thing SingleSelectedThing;
    }

    public static class MessageTypeDefOf
    {
        public static MessageTypeDef RejectInput = new MessageTypeDef { defName = "RejectInput" };
    }

    /// <summary>The game's UI textures; this stand-in has none.</summary>
    public static class TexUI
    {
    }

    /// <summary>The game's pawn portraits; this stand-in renders none.</summary>
    public static class PortraitsCache
    {
    }
}

namespace RimWorld.Planet
{
    /// <summary>The world object a map belongs to; present so the namespace exists.</summary>
    public class MapParent
    {
    }
}

namespace Verse.AI
{
    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
        public LocalTargetInfo targetB;
        public LocalTargetInfo targetC;
        public List<LocalTargetInfo> targetQueueA;
        public List<LocalTargetInfo> targetQueueB;
        public bool playerForced;
    }

    public class Pawn_JobTracker
    {
        public Job curJob;
    }

    public class Pawn_PathFollower
    {
        public bool Moving { get; set; }
    }
}
