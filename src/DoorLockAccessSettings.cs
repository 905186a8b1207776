/*
 * Stores one door's access rules and decides whether a pawn may pass. Visitors are controlled by
 * two on/off switches. Every other category keeps a list of denied thing ID numbers. Prisoners
 * also have a known-ID list: EnsureDefaultForPawn registers a newly met prisoner as known and
 * denied, and IsAllowedForDecision lets a prisoner through only once that prisoner is known and no
 * longer in the disabled list. ExposeData writes and reads every switch and list with the saved
 * game.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace DoorLockSystem;

public class DoorLockAccessSettings : IExposable
{
	public bool AllowOverrideVanilla = true;

	public bool AllowVisitors = true;

	public bool AllowVisitorChildren = true;

	/// <summary>
	/// Each Disabled list holds pawn thingIDNumber values; an ID's presence denies that pawn, and
	/// its absence allows it.
	/// </summary>
	public List<int> DisabledColonistAdultIds = new List<int>();

	public List<int> DisabledColonistChildIds = new List<int>();

	public List<int> DisabledPrisonerAdultIds = new List<int>();

	public List<int> DisabledPrisonerChildIds = new List<int>();

	/// <summary>Prisoner adults/children already seen by this door — new ones default to deny until toggled.</summary>
	public List<int> KnownPrisonerAdultIds = new List<int>();

	public List<int> KnownPrisonerChildIds = new List<int>();

	public List<int> DisabledSlaveAdultIds = new List<int>();

	public List<int> DisabledSlaveChildIds = new List<int>();

	public List<int> DisabledMechanoidIds = new List<int>();

	public List<int> DisabledAnimalIds = new List<int>();

	/// <summary>
	/// The same method runs for both saving and loading, so the string keys must stay unchanged for
	/// existing saves to load their lists.
	/// </summary>
	public void ExposeData()
	{
		Scribe_Values.Look(ref AllowOverrideVanilla, "allowOverrideVanilla", defaultValue: true);
		Scribe_Values.Look(ref AllowVisitors, "allowVisitors", defaultValue: true);
		Scribe_Values.Look(ref AllowVisitorChildren, "allowVisitorChildren", defaultValue: true);
		Scribe_Collections.Look(ref DisabledColonistAdultIds, "disabledColonistAdultIds", LookMode.Value);
		Scribe_Collections.Look(ref DisabledColonistChildIds, "disabledColonistChildIds", LookMode.Value);
		Scribe_Collections.Look(ref DisabledPrisonerAdultIds, "disabledPrisonerAdultIds", LookMode.Value);
		Scribe_Collections.Look(ref DisabledPrisonerChildIds, "disabledPrisonerChildIds", LookMode.Value);
		Scribe_Collections.Look(ref KnownPrisonerAdultIds, "knownPrisonerAdultIds", LookMode.Value);
		Scribe_Collections.Look(ref KnownPrisonerChildIds, "knownPrisonerChildIds", LookMode.Value);
		Scribe_Collections.Look(ref DisabledSlaveAdultIds, "disabledSlaveAdultIds", LookMode.Value);
		Scribe_Collections.Look(ref DisabledSlaveChildIds, "disabledSlaveChildIds", LookMode.Value);
		Scribe_Collections.Look(ref DisabledMechanoidIds, "disabledMechanoidIds", LookMode.Value);
		Scribe_Collections.Look(ref DisabledAnimalIds, "disabledAnimalIds", LookMode.Value);
		// A list can come back null after loading; each one is replaced with an empty list so
		// later Contains and Add calls have a list to work on.
		if (DisabledColonistAdultIds == null)
		{
			DisabledColonistAdultIds = new List<int>();
		}
		if (DisabledColonistChildIds == null)
		{
			DisabledColonistChildIds = new List<int>();
		}
		if (DisabledPrisonerAdultIds == null)
		{
			DisabledPrisonerAdultIds = new List<int>();
		}
		if (DisabledPrisonerChildIds == null)
		{
			DisabledPrisonerChildIds = new List<int>();
		}
		if (KnownPrisonerAdultIds == null)
		{
			KnownPrisonerAdultIds = new List<int>();
		}
		if (KnownPrisonerChildIds == null)
		{
			KnownPrisonerChildIds = new List<int>();
		}
		if (DisabledSlaveAdultIds == null)
		{
			DisabledSlaveAdultIds = new List<int>();
		}
		if (DisabledSlaveChildIds == null)
		{
			DisabledSlaveChildIds = new List<int>();
		}
		if (DisabledMechanoidIds == null)
		{
			DisabledMechanoidIds = new List<int>();
		}
		if (DisabledAnimalIds == null)
		{
			DisabledAnimalIds = new List<int>();
		}
	}

	/// <summary>
	/// Categories without a list, such as the visitor ones, fall through to null; callers here
	/// treat a null list as allowed.
	/// </summary>
	public List<int> DisabledIdsFor(DoorLockAccessCategory category)
	{
		return category switch
		{
			DoorLockAccessCategory.ColonistAdult => DisabledColonistAdultIds, 
			DoorLockAccessCategory.ColonistChild => DisabledColonistChildIds, 
			DoorLockAccessCategory.PrisonerAdult => DisabledPrisonerAdultIds, 
			DoorLockAccessCategory.PrisonerChild => DisabledPrisonerChildIds, 
			DoorLockAccessCategory.SlaveAdult => DisabledSlaveAdultIds, 
			DoorLockAccessCategory.SlaveChild => DisabledSlaveChildIds, 
			DoorLockAccessCategory.Mechanoid => DisabledMechanoidIds, 
			DoorLockAccessCategory.Animal => DisabledAnimalIds, 
			_ => null, 
		};
	}

	/// <summary>
	/// Only the two prisoner categories get a default; for any other category, or a null pawn,
	/// nothing changes.
	/// </summary>
	public void EnsureDefaultForPawn(Pawn pawn, DoorLockAccessCategory category)
	{
		if (pawn == null)
		{
			return;
		}
		if (category == DoorLockAccessCategory.PrisonerAdult)
		{
			EnsurePrisonerKnownAndDeniedByDefault(pawn.thingIDNumber, KnownPrisonerAdultIds, DisabledPrisonerAdultIds);
		}
		else if (category == DoorLockAccessCategory.PrisonerChild)
		{
			EnsurePrisonerKnownAndDeniedByDefault(pawn.thingIDNumber, KnownPrisonerChildIds, DisabledPrisonerChildIds);
		}
	}

	private static void EnsurePrisonerKnownAndDeniedByDefault(int pawnId, List<int> knownIds, List<int> disabledIds)
	{
		if (knownIds == null || disabledIds == null)
		{
			return;
		}
		// The disabled entry is added only on the first sighting. Example: prisoner 42 is met, so
		// 42 joins both lists and is denied. The player then removes 42 from the disabled list.
		// Later calls find 42 already known and leave it allowed instead of denying it again.
		if (!knownIds.Contains(pawnId))
		{
			knownIds.Add(pawnId);
			if (!disabledIds.Contains(pawnId))
			{
				disabledIds.Add(pawnId);
			}
		}
	}

	/// <summary>
	/// Strict resolution for prisoners: only pawns known to this door whose ID is not toggled off are allowed.
	/// </summary>
	public bool IsAllowedForDecision(Pawn pawn, DoorLockAccessCategory category)
	{
		if (pawn == null)
		{
			return false;
		}
		int id = pawn.thingIDNumber;
		switch (category)
		{
		// Example: ID 42 in KnownPrisonerAdultIds and absent from DisabledPrisonerAdultIds gives
		// true; an ID never passed through EnsureDefaultForPawn gives false even if it is absent
		// from the disabled list.
		case DoorLockAccessCategory.PrisonerAdult:
			if (KnownPrisonerAdultIds != null && KnownPrisonerAdultIds.Contains(id) && (DisabledPrisonerAdultIds == null || !DisabledPrisonerAdultIds.Contains(id)))
			{
				return true;
			}
			return false;
		case DoorLockAccessCategory.PrisonerChild:
			if (KnownPrisonerChildIds != null && KnownPrisonerChildIds.Contains(id) && (DisabledPrisonerChildIds == null || !DisabledPrisonerChildIds.Contains(id)))
			{
				return true;
			}
			return false;
		case DoorLockAccessCategory.VisitorAdult:
			return AllowVisitors;
		case DoorLockAccessCategory.VisitorChild:
			return AllowVisitorChildren;
		// Colonists, slaves, mechanoids and animals are allowed unless their ID is listed as
		// disabled.
		default:
		{
			List<int> disabled = DisabledIdsFor(category);
			return disabled == null || !disabled.Contains(id);
		}
		}
	}

	/// <summary>
	/// Reads no instance state; it reports the starting permission by category alone, denying both
	/// prisoner categories to match what EnsureDefaultForPawn gives new prisoners.
	/// </summary>
	public static bool DefaultAllowedForCategory(DoorLockAccessCategory category)
	{
		if (category == DoorLockAccessCategory.PrisonerAdult || category == DoorLockAccessCategory.PrisonerChild)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Whether this pawn is allowed for their resolved access category.
	/// </summary>
	public bool IsAllowed(Pawn pawn, DoorLockAccessCategory category)
	{
		if (pawn == null)
		{
			return false;
		}
		// Unlike IsAllowedForDecision, prisoners are judged only by their disabled list here, so a
		// prisoner whose ID is absent from it is allowed whether or not the door has seen them
		// before.
		switch (category)
		{
		case DoorLockAccessCategory.VisitorAdult:
			return AllowVisitors;
		case DoorLockAccessCategory.VisitorChild:
			return AllowVisitorChildren;
		default:
		{
			List<int> disabled = DisabledIdsFor(category);
			return disabled == null || !disabled.Contains(pawn.thingIDNumber);
		}
		}
	}
}
