/*
 * Shows a one-line warning when a locked door refuses a drafted player pawn that is under a player
 * order or moving along a path. Door checks only queue a request, limited per pawn by a 90-tick
 * cooldown. The map component's tick later flushes the queue for its map and shows the message.
 * The cooldown table and the queue are static, shared across maps and guarded by one lock.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace DoorLockSystem
{
    public static class DoorLockNoPathMessageUtility
    {
        private const int MessageCooldownTicks = 90;

        private static readonly object Sync = new object();
        private static readonly Dictionary<int, int> LastMessageTickByPawn = new Dictionary<int, int>();
        private static readonly List<PendingMessage> PendingMessages = new List<PendingMessage>();

        /// <summary>
        /// Only queues the request; FlushQueuedMessages shows the message later.
        /// </summary>
        public static void TryShowLockedDoorNoPathMessage(Pawn pawn, Building_Door door)
        {
            TryQueueLockedDoorNoPathMessage(pawn, door);
        }

        public static void TryQueueLockedDoorNoPathMessage(Pawn pawn, Building_Door door)
        {
            if (pawn == null
                || door == null
                || pawn.Dead
                || pawn.Map == null
                || door.Map == null
                || pawn.Map != door.Map)
            {
                return;
            }

            if (!IsDraftedPlayerControlledPawn(pawn))
            {
                return;
            }

            Job curJob = pawn.CurJob;
            // Only pawns acting on a player-forced job or currently moving trigger a message; door
            // checks for other drafted pawns stay silent.
            bool hasPlayerOrder = curJob != null && curJob.playerForced;
            bool isPathing = pawn.pather != null && pawn.pather.Moving;
            if (!hasPlayerOrder && !isPathing)
            {
                return;
            }

            // Without a tick manager the tick is taken as 0.
            int currentTick = Find.TickManager != null ? Find.TickManager.TicksGame : 0;
            int pawnId = pawn.thingIDNumber;
            int mapId = pawn.Map.uniqueID;

            lock (Sync)
            {
                // For example, a message queued at tick 1000 blocks the same pawn until tick 1090,
                // since at tick 1089 the difference 89 is still under 90.
                if (LastMessageTickByPawn.TryGetValue(pawnId, out int lastTick)
                    && currentTick >= lastTick && currentTick - lastTick < MessageCooldownTicks)
                {
                    return;
                }

                // The timestamp is updated only when a message is queued, so suppressed attempts
                // do not extend the cooldown.
                LastMessageTickByPawn[pawnId] = currentTick;
                PendingMessages.Add(new PendingMessage { MapId = mapId, PawnId = pawnId });
            }
        }

        public static void FlushQueuedMessages(Map map)
        {
            if (map == null)
            {
                return;
            }

            int mapId = map.uniqueID;
            bool shouldShow = false;

            lock (Sync)
            {
                // Iterates backwards so RemoveAt does not skip entries. All pending entries for
                // this map collapse into a single message, whatever their count.
                for (int i = PendingMessages.Count - 1; i >= 0; i--)
                {
                    if (PendingMessages[i].MapId == mapId)
                    {
                        shouldShow = true;
                        PendingMessages.RemoveAt(i);
                    }
                }
            }

            if (!shouldShow)
            {
                return;
            }

            Messages.Message(
                "DLS.MessageNoPathLockedDoor".Translate().ToString(),
                MessageTypeDefOf.RejectInput,
                false);
        }

        private static bool IsDraftedPlayerControlledPawn(Pawn pawn)
        {
            if (pawn?.drafter == null || !pawn.drafter.Drafted)
            {
                return false;
            }

            if (pawn.Faction == Faction.OfPlayer)
            {
                return true;
            }

            // A drafted pawn outside the player faction still counts if it is a colonist or a
            // colony slave.
            return pawn.IsColonist || pawn.IsSlaveOfColony;
        }

        private struct PendingMessage
        {
            public int MapId;
            public int PawnId;
        }
    }
}
