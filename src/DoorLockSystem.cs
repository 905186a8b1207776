/*
 * Sets up the mod's Harmony patches and the central door access decision. DoorLockUtility finds
 * the map component, fetches a door's settings and maps a pawn to an access category. It then asks
 * the settings, or the category defaults when the door has none, whether the pawn may pass. Player
 * animals are judged by a per-door list of disabled animal IDs instead of by category. A false
 * return from TryGetDoorLockDecision means the lock system has no opinion, and vanilla door rules
 * stand.
 */
using HarmonyLib;
using System;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace DoorLockSystem
{
    public class DoorLockSystemMod : Mod
    {
        /// <summary>
        /// Static, so constructing the mod class a second time in the same process does not patch
        /// again.
        /// </summary>
        private static bool patched = false;

        public DoorLockSystemMod(ModContentPack content) : base(content)
        {
            if (patched)
            {
                return;
            }

            var harmony = new Harmony("pribemex.doorlocksystem");
            harmony.PatchAll();
            patched = true;
        }
    }

    public enum DoorLockAccessCategory
    {
        /// <summary>
        /// Categories split pawns by their relationship to the colony and into child or adult;
        /// mechanoids and animals have no age split.
        /// </summary>
        ColonistAdult,
        ColonistChild,
        PrisonerAdult,
        PrisonerChild,
        SlaveAdult,
        SlaveChild,
        VisitorAdult,
        VisitorChild,
        Mechanoid,
        Animal
    }

    public static class DoorLockUtility
    {
        public static DoorLockMapComponent GetComponent(Map map)
        {
            return map?.GetComponent<DoorLockMapComponent>();
        }

        /// <summary>
        /// Always returns an object. Without a map or component it is a detached instance that is
        /// never saved.
        /// </summary>
        public static DoorLockAccessSettings GetOrCreateDoorLockSettings(Building_Door door)
        {
            if (door?.Map == null)
            {
                return new DoorLockAccessSettings();
            }

            var comp = GetComponent(door.Map);
            if (comp == null)
            {
                return new DoorLockAccessSettings();
            }

            return comp.GetOrCreateDoorLockSettings(door);
        }

        public static DoorLockAccessSettings GetDoorLockSettings(Building_Door door)
        {
            if (door?.Map == null)
            {
                return null;
            }

            var comp = GetComponent(door.Map);
            return comp?.GetDoorLockSettings(door);
        }

        /// <summary>
        /// Lock target for animal checks on a door that has no settings object to lock on.
        /// </summary>
        private static readonly object StaticDefaultSettingsLock = new object();

        public static bool TryGetDoorLockDecision(Pawn pawn, Building_Door door, out bool allowed, out bool allowOverrideVanilla)
        {
            allowed = false;
            allowOverrideVanilla = false;

            if (pawn == null || pawn.Dead || door?.Map == null || pawn.Map == null || pawn.Map != door.Map)
            {
                return false;
            }

            DoorLockAccessSettings settings = GetDoorLockSettings(door);
            // Set to true before the animal branch. Animals reset it to false, while every other
            // decision leaves it true.
            allowOverrideVanilla = true;

            if (DoorLockAnimalPassageUtility.IsDoorLockAnimal(pawn))
            {
                if (pawn.Faction != Faction.OfPlayer)
                {
                    return false;
                }

                // Locks the same settings instance as the category check below, or a shared static
                // object when the door has no settings.
                object animalLock = settings ?? StaticDefaultSettingsLock;
                lock (animalLock)
                {
                    // Player animals are allowed by default: only their ID in DisabledAnimalIds
                    // blocks them, and a door without settings blocks none.
                    allowed = settings == null
                        || settings.DisabledAnimalIds == null
                        || !settings.DisabledAnimalIds.Contains(pawn.thingIDNumber);
                }

                allowOverrideVanilla = false;
                return true;
            }

            // Pawns that fit no category get no decision, for example hostile or factionless
            // humanlikes and non-player mechanoids.
            if (!TryGetDoorAccessCategory(pawn, out DoorLockAccessCategory category))
            {
                return false;
            }

            if (settings == null)
            {
                // A door with no stored settings uses the category default.
                allowed = DoorLockAccessSettings.DefaultAllowedForCategory(category);
                return true;
            }

            lock (settings)
            {
                // A prisoner this door has not met yet is registered as known and denied.
                settings.EnsureDefaultForPawn(pawn, category);
                allowed = settings.IsAllowedForDecision(pawn, category);
            }

            return true;
        }

        public static bool IsChildForDoorAccess(Pawn pawn)
        {
            if (pawn?.ageTracker == null)
            {
                return false;
            }

            // The cutoff on biological age is inclusive: 13.0 years counts as a child, 13.5 as an
            // adult.
            return pawn.ageTracker.AgeBiologicalYearsFloat <= 13f;
        }

        public static bool TryGetDoorAccessCategory(Pawn pawn, out DoorLockAccessCategory category)
        {
            category = DoorLockAccessCategory.ColonistAdult;
            if (pawn?.RaceProps == null)
            {
                return false;
            }

            // Mechanoids qualify only when player-owned; other mechanoids fall through and then
            // fail the humanlike test.
            if (pawn.RaceProps.IsMechanoid && pawn.Faction == Faction.OfPlayer)
            {
                category = DoorLockAccessCategory.Mechanoid;
                return true;
            }

            if (!pawn.RaceProps.Humanlike)
            {
                return false;
            }

            // The first matching status wins, in the order prisoner, slave, colonist or player
            // faction, visitor.
            bool child = IsChildForDoorAccess(pawn);
            if (pawn.IsPrisonerOfColony)
            {
                category = child ? DoorLockAccessCategory.PrisonerChild : DoorLockAccessCategory.PrisonerAdult;
                return true;
            }

            if (pawn.IsSlaveOfColony)
            {
                category = child ? DoorLockAccessCategory.SlaveChild : DoorLockAccessCategory.SlaveAdult;
                return true;
            }

            if (pawn.IsColonist || pawn.Faction == Faction.OfPlayer)
            {
                category = child ? DoorLockAccessCategory.ColonistChild : DoorLockAccessCategory.ColonistAdult;
                return true;
            }

            if (IsVisitorForDoorAccess(pawn))
            {
                category = child ? DoorLockAccessCategory.VisitorChild : DoorLockAccessCategory.VisitorAdult;
                return true;
            }

            return false;
        }

        private static bool IsVisitorForDoorAccess(Pawn pawn)
        {
            if (pawn == null || pawn.Faction == null || pawn.Faction == Faction.OfPlayer)
            {
                return false;
            }

            if (pawn.IsColonist || pawn.IsPrisonerOfColony || pawn.IsSlaveOfColony)
            {
                return false;
            }

            // Any non-hostile pawn of another faction counts, so every such guest shares the
            // visitor categories.
            return !pawn.HostileTo(Faction.OfPlayer);
        }
    }
}
