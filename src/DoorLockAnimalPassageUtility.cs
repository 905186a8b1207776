/*
 * Decides whether a player-owned animal may pass a locked door because a humanlike player pawn is
 * leading or handling it. IsTemporarilyAllowedBecauseHandled finds a handler, then asks the
 * regular door lock decision for that handler, so the animal gets through only where its handler
 * could. The handler search tries three sources in turn: targets of the animal's own escort-like
 * job, then every spawned pawn whose escort-like job targets the animal, then reflection over the
 * animal and its job tracker for handler-named fields and properties. Each candidate must pass
 * IsValidHandler, which includes a 40-cell distance limit.
 */
using System;
using System.Reflection;
using RimWorld;
using Verse;
using Verse.AI;

namespace DoorLockSystem
{
    internal static class DoorLockAnimalPassageUtility
    {
        /// <summary>
        /// Compared against squared cell distance, so no square root is needed. A handler 30 cells
        /// away on both axes gives 900 + 900 = 1800, which exceeds 1600 and is rejected even though
        /// each axis is under 40.
        /// </summary>
        private const int HandlerSearchRadiusSquared = 40 * 40;

        /// <summary>
        /// Counts only animals that are neither humanlike nor mechanoid; a null pawn or a null race
        /// yields false.
        /// </summary>
        public static bool IsDoorLockAnimal(Pawn pawn)
        {
            return pawn?.RaceProps != null
                && pawn.RaceProps.Animal
                && !pawn.RaceProps.Humanlike
                && !pawn.RaceProps.IsMechanoid;
        }

        public static bool IsTemporarilyAllowedBecauseHandled(Pawn animal, Building_Door door)
        {
            // Wild or other-faction animals, unspawned animals and checks against a door on
            // another map get no handler exemption.
            if (!IsDoorLockAnimal(animal)
                || animal.Faction != Faction.OfPlayer
                || door?.Map == null
                || animal.Map == null
                || animal.Map != door.Map)
            {
                return false;
            }

            Pawn handler = TryFindActiveHandler(animal, door.Map);
            // The handler's own door permission decides. A false return from
            // TryGetDoorLockDecision, meaning no decision, also denies the exemption.
            return handler != null
                && DoorLockUtility.TryGetDoorLockDecision(handler, door, out bool allowed, out _)
                && allowed;
        }

        private static Pawn TryFindActiveHandler(Pawn animal, Map map)
        {
            // The cheapest check comes first, because the animal's current job may name its
            // handler directly as a target.
            Pawn fromJob = TryGetPlayerHandlerFromAnimalJob(animal);
            if (IsValidHandler(fromJob, animal, map))
            {
                return fromJob;
            }

            if (map?.mapPawns == null)
            {
                return null;
            }

            // Falls back to scanning every spawned pawn on the map and returns the first valid one
            // whose escort-like job targets this animal, so the cost grows with map population.
            foreach (Pawn pawn in map.mapPawns.AllPawnsSpawned)
            {
                if (IsValidHandler(pawn, animal, map)
                    && JobLooksLikeAnimalEscort(pawn.CurJob)
                    && JobTargetsPawn(pawn.CurJob, animal))
                {
                    return pawn;
                }
            }

            // Last resort, reached only when neither job-based search found a valid handler.
            Pawn fromReflection = TryFindHandlerByReflection(animal, map);
            return IsValidHandler(fromReflection, animal, map) ? fromReflection : null;
        }

        private static Pawn TryGetPlayerHandlerFromAnimalJob(Pawn animal)
        {
            Job job = animal?.CurJob;
            if (!JobLooksLikeAnimalEscort(job))
            {
                return null;
            }

            return TryGetPlayerPawnFromJobTargets(job);
        }

        private static Pawn TryGetPlayerPawnFromJobTargets(Job job)
        {
            // Targets are checked in the order A, B, C, and the first humanlike player pawn wins.
            Pawn pawn = TargetThingAsPawn(job?.targetA);
            if (IsPlayerHandlerPawn(pawn))
            {
                return pawn;
            }

            pawn = TargetThingAsPawn(job?.targetB);
            if (IsPlayerHandlerPawn(pawn))
            {
                return pawn;
            }

            pawn = TargetThingAsPawn(job?.targetC);
            return IsPlayerHandlerPawn(pawn) ? pawn : null;
        }

        private static Pawn TargetThingAsPawn(LocalTargetInfo? target)
        {
            return target.HasValue ? target.Value.Thing as Pawn : null;
        }

        private static bool JobTargetsPawn(Job job, Pawn targetPawn)
        {
            if (job == null || targetPawn == null)
            {
                return false;
            }

            if (job.targetA.Thing == targetPawn || job.targetB.Thing == targetPawn || job.targetC.Thing == targetPawn)
            {
                return true;
            }

            // Multi-target jobs keep extra targets in queues, so these are searched too; queue
            // items that are not LocalTargetInfo are ignored.
            if (TargetQueueContainsPawn(job.targetQueueA, targetPawn)
                || TargetQueueContainsPawn(job.targetQueueB, targetPawn))
            {
                return true;
            }

            return false;
        }

        private static bool TargetQueueContainsPawn(System.Collections.IEnumerable queue, Pawn targetPawn)
        {
            if (queue == null || targetPawn == null)
            {
                return false;
            }

            foreach (object item in queue)
            {
                if (item is LocalTargetInfo info && info.Thing == targetPawn)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool JobLooksLikeAnimalEscort(Job job)
        {
            if (job?.def == null)
            {
                return false;
            }

            // Builds one lowercase string from the def name, the driver class name and the report
            // string. Keywords are then matched as plain substrings anywhere in that text, so any
            // job whose text contains, for example, "carry" counts as escort-like.
            string text = (job.def.defName ?? string.Empty)
                + " " + (job.def.driverClass != null ? job.def.driverClass.Name : string.Empty)
                + " " + (job.def.reportString ?? string.Empty);
            text = text.ToLowerInvariant();

            return text.Contains("rope")
                || text.Contains("roped")
                || text.Contains("lead")
                || text.Contains("pen")
                || text.Contains("haul")
                || text.Contains("carry")
                || text.Contains("rescue")
                || text.Contains("tend");
        }

        private static bool IsValidHandler(Pawn handler, Pawn animal, Map map)
        {
            // Dead, downed, off-map or non-player pawns cannot act as handlers.
            if (!IsPlayerHandlerPawn(handler)
                || handler.Map != map
                || handler.Dead
                || handler.Downed)
            {
                return false;
            }

            // A null animal skips the distance limit.
            if (animal != null && handler.Position.DistanceToSquared(animal.Position) > HandlerSearchRadiusSquared)
            {
                return false;
            }

            return true;
        }

        private static bool IsPlayerHandlerPawn(Pawn pawn)
        {
            // Player faction, colonist or colony slave all qualify, but only for humanlike pawns,
            // so player animals and mechanoids never count as handlers.
            return pawn?.RaceProps != null
                && pawn.RaceProps.Humanlike
                && (pawn.Faction == Faction.OfPlayer || pawn.IsColonist || pawn.IsSlaveOfColony);
        }

        private static Pawn TryFindHandlerByReflection(Pawn animal, Map map)
        {
            // Any reflection exception is swallowed and treated as no handler found.
            try
            {
                Pawn pawn = TryFindPawnInObjectByReflection(animal, 0);
                if (IsValidHandler(pawn, animal, map))
                {
                    return pawn;
                }

                // The second pass inspects the animal's job tracker object rather than the pawn
                // itself.
                pawn = TryFindPawnInObjectByReflection(animal?.jobs, 0);
                if (IsValidHandler(pawn, animal, map))
                {
                    return pawn;
                }
            }
            catch
            {
            }

            return null;
        }

        private static Pawn TryFindPawnInObjectByReflection(object obj, int depth)
        {
            if (obj == null || depth > 1)
            {
                return null;
            }

            Type type = obj.GetType();
            // Only instance members whose lowercase names contain a handler-like keyword are read.
            // Fields are tried before properties, and the first player pawn found is returned.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!LooksLikeHandlerField(field.Name.ToLowerInvariant()))
                {
                    continue;
                }

                object value = SafeGetField(field, obj);
                Pawn pawn = ExtractPawnFromValue(value, depth);
                if (IsPlayerHandlerPawn(pawn))
                {
                    return pawn;
                }
            }

            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Indexed and write-only properties are skipped because they cannot be read
                // without arguments.
                if (property.GetIndexParameters().Length != 0
                    || !property.CanRead
                    || !LooksLikeHandlerField(property.Name.ToLowerInvariant()))
                {
                    continue;
                }

                object value = SafeGetProperty(property, obj);
                Pawn pawn = ExtractPawnFromValue(value, depth);
                if (IsPlayerHandlerPawn(pawn))
                {
                    return pawn;
                }
            }

            return null;
        }

        private static bool LooksLikeHandlerField(string lowerName)
        {
            return lowerName.Contains("rope")
                || lowerName.Contains("roper")
                || lowerName.Contains("handler")
                || lowerName.Contains("carrier")
                || lowerName.Contains("leader")
                || lowerName.Contains("follow");
        }

        /// <summary>
        /// A getter exception becomes null, so one failing member does not stop the scan.
        /// </summary>
        private static object SafeGetField(FieldInfo field, object obj)
        {
            try
            {
                return field.GetValue(obj);
            }
            catch
            {
                return null;
            }
        }

        private static object SafeGetProperty(PropertyInfo prop, object obj)
        {
            try
            {
                return prop.GetValue(obj, null);
            }
            catch
            {
                return null;
            }
        }

        private static Pawn ExtractPawnFromValue(object value, int depth)
        {
            if (value == null)
            {
                return null;
            }

            if (value is Pawn pawn)
            {
                return pawn;
            }

            if (value is Thing thing)
            {
                return thing as Pawn;
            }

            // Strings are excluded because they enumerate characters. Other collections are
            // searched item by item, and the first humanlike player pawn found is returned.
            if (value is System.Collections.IEnumerable enumerable && !(value is string))
            {
                foreach (object item in enumerable)
                {
                    Pawn candidate = ExtractPawnFromValue(item, depth + 1);
                    if (IsPlayerHandlerPawn(candidate))
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }
    }
}
