/*
 * Stores per-door access settings for one map, keyed by the door's thingIDNumber, and saves them
 * with the map. Every read and write of the dictionary goes through one lock object. The
 * component's tick also flushes any queued locked-door messages for this map.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace DoorLockSystem
{
    public class DoorLockMapComponent : MapComponent
    {
        /// <summary>
        /// Keys are thing ID numbers, which the scribe saves as plain values.
        /// </summary>
        private Dictionary<int, DoorLockAccessSettings> doorLockSettings = new Dictionary<int, DoorLockAccessSettings>();
        private readonly object doorLockSettingsLock = new object();

        public DoorLockMapComponent(Map map) : base(map)
        {
        }

        public DoorLockAccessSettings GetOrCreateDoorLockSettings(Building_Door door)
        {
            if (door == null)
            {
                // A null door gets a fresh settings object that is not stored, so any edits to it
                // are lost.
                return new DoorLockAccessSettings();
            }

            lock (doorLockSettingsLock)
            {
                if (doorLockSettings == null)
                {
                    doorLockSettings = new Dictionary<int, DoorLockAccessSettings>();
                }

                // A stored null value is replaced, just as a missing key is.
                if (!doorLockSettings.TryGetValue(door.thingIDNumber, out DoorLockAccessSettings settings) || settings == null)
                {
                    settings = new DoorLockAccessSettings();
                    doorLockSettings[door.thingIDNumber] = settings;
                }

                return settings;
            }
        }

        /// <summary>
        /// Unlike GetOrCreateDoorLockSettings, this returns null for a door with no entry, and the
        /// door lock decision then falls back to category defaults.
        /// </summary>
        public DoorLockAccessSettings GetDoorLockSettings(Building_Door door)
        {
            if (door == null)
            {
                return null;
            }

            lock (doorLockSettingsLock)
            {
                if (doorLockSettings == null)
                {
                    return null;
                }

                doorLockSettings.TryGetValue(door.thingIDNumber, out DoorLockAccessSettings settings);
                return settings;
            }
        }

        public override void MapComponentTick()
        {
            base.MapComponentTick();
            // Runs every tick, so a message queued by a door check appears on the next tick of
            // this map.
            DoorLockNoPathMessageUtility.FlushQueuedMessages(map);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            lock (doorLockSettingsLock)
            {
                // Keys are saved as values, and each settings object is saved deeply through its
                // own ExposeData.
                Scribe_Collections.Look(
                    ref doorLockSettings,
                    "doorLockSettings",
                    LookMode.Value,
                    LookMode.Deep);
                // Loading a save without this key can leave the field null, so it is reset to an
                // empty dictionary.
                if (doorLockSettings == null)
                {
                    doorLockSettings = new Dictionary<int, DoorLockAccessSettings>();
                }
            }
        }
    }
}
