// Plays the game's part for the tests: loads the mod once as the host does, then makes maps, doors and pawns.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using DoorLockSystem;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DoorLockSystem.Tests
{
    /// <summary>A door class of another mod that overrides the game's rule.</summary>
    public class OtherModDoor : Building_Door
    {
        /// <summary>
        /// NoInlining keeps this override a real call, so a patch on it still runs. The tests
        /// expect the door lock's answer here, not this constant false: a colonist with no disabled
        /// entry must pass.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool PawnCanOpen(Pawn p) => false;

        /// <summary>
        /// This override only calls the base method, so a patch on both methods could add the lock
        /// line twice. The inspect-string test checks that the line appears exactly once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetInspectString() => base.GetInspectString();
    }

    internal static class Game
    {
        /// <summary>
        /// This def is added to DefDatabase in the static constructor, and the tab tests read the
        /// access tab back from its inspector tab lists.
        /// </summary>
        public static readonly ThingDef DoorDef = new ThingDef { defName = "Door", label = "door", thingClass = typeof(Building_Door) };
        public static readonly ModContentPack Content;
        /// <summary>
        /// The three race defs differ only in their race flags. A pawn's human, animal or mechanoid
        /// category comes from whichever def Pawn assigns.
        /// </summary>
        private static readonly ThingDef HumanDef = new ThingDef { race = new RaceProperties { Humanlike = true } };
        private static readonly ThingDef AnimalDef = new ThingDef { race = new RaceProperties { Animal = true } };
        private static readonly ThingDef MechDef = new ThingDef { race = new RaceProperties { IsMechanoid = true } };
        /// <summary>
        /// One shared faction, neither the player's nor hostile, is used by both visitors and
        /// prisoners; the prisoner flag is what tells them apart.
        /// </summary>
        public static readonly Faction Visitors = new Faction();
        public static readonly JobDef RopeDef = new JobDef { defName = "RopeToPen" };

        static Game()
        {
            // The loop walks up from the test binary folder until it finds a folder that holds
            // About/About.xml. TrimEnd('/') stops GetDirectoryName from returning the same folder
            // when the path ends in a slash.
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "About", "About.xml")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }

            Content = new ModContentPack(root);
            // Keyed texts are loaded before the mod is constructed. The door def is added before
            // the startup calls, and the tab test depends on that order to find the access tab on
            // DoorDef.
            LanguageDatabase.LoadKeyed(Content);
            new DoorLockSystemMod(Content);
            DefDatabase<ThingDef>.Add(DoorDef);
            StaticConstructorOnStartupUtility.CallAll();
            LongEventHandler.ExecuteToExecuteWhenFinished();
        }

        /// <summary>
        /// Spawns the given door, or a plain Building_Door, at the origin, owned by the player.
        /// </summary>
        public static Building_Door Door(Map map, Building_Door door = null)
        {
            door = door ?? new Building_Door();
            door.def = DoorDef;
            door.Faction = Faction.OfPlayer;
            return (Building_Door)GenSpawn.Spawn(door, new IntVec3(), map);
        }

        /// <summary>kind: colonist, prisoner, slave, visitor, hostile, mechanoid, animal, wild.</summary>
        public static Pawn Pawn(Map map, string kind, float age = 30f, int x = 0)
        {
            // Every pawn starts as an adult humanlike player pawn, and the kind string then
            // overrides parts of it. An unrecognised kind stays a colonist.
            Pawn pawn = new Pawn { Name = new Name(kind), def = HumanDef, Faction = Faction.OfPlayer };
            pawn.ageTracker.AgeBiologicalYearsFloat = age;
            // Both flags are set for every kind, and each is true only for its own kind.
            pawn.IsPrisonerOfColony = kind == "prisoner";
            pawn.IsSlaveOfColony = kind == "slave";
            if (kind == "prisoner" || kind == "visitor")
            {
                pawn.Faction = Visitors;
            }
            else if (kind == "hostile")
            {
                // Each hostile pawn gets a faction of its own.
                pawn.Faction = new Faction { hostile = true };
            }
            else if (kind == "mechanoid")
            {
                // A mechanoid keeps the player faction and differs only by its def.
                pawn.def = MechDef;
            }
            else if (kind == "animal" || kind == "wild")
            {
                pawn.def = AnimalDef;
                // A wild animal has no faction. An "animal" belongs to the player.
                pawn.Faction = kind == "wild" ? null : Faction.OfPlayer;
            }

            // x sets the distance along one axis. The handler tests use 10 as in reach and 41 as
            // out of reach.
            return (Pawn)GenSpawn.Spawn(pawn, new IntVec3(x, 0, 0), map);
        }

        /// <summary>
        /// The first call for a door creates its settings, so later calls return that same object.
        /// </summary>
        public static DoorLockAccessSettings Settings(Building_Door door) => DoorLockUtility.GetOrCreateDoorLockSettings(door);

        /// <summary>
        /// Only the handler's current job changes: a RopeToPen job that targets the animal.
        /// </summary>
        public static void Rope(Pawn handler, Pawn animal) => handler.jobs.curJob = new Job { def = RopeDef, targetA = animal };

        public static InspectTabBase DrawTab(Building_Door door)
        {
            // The door must be selected before drawing, because the tab draws whatever is
            // selected. Single throws if the def carries no access tab or more than one.
            Find.Selector.SingleSelectedThing = door;
            InspectTabBase tab = DoorDef.inspectorTabsResolved.Single(t => t is ITab_DoorLockAccess);
            tab.DoTabGUI();
            return tab;
        }

        /// <summary>The first label drawn in the last frame that holds text, or null.</summary>
        public static DrawnItem Label(string text) => Widgets.Drawn.FirstOrDefault(item => item.Text != null && item.Text.Contains(text));

        /// <summary>Clicks the first label drawn that holds text, in a new frame of the tab, which must take it.</summary>
        public static void Click(InspectTabBase tab, string text)
        {
            // Aims the click at the centre of the label's rect. A missing label throws here. After
            // the redraw, Click must be null, which shows that a control took the click.
            Widgets.Click = Label(text).Rect.center;
            tab.DoTabGUI();
            Assert.Null(Widgets.Click);
        }

        public static void Tick(int ticks)
        {
            // Each step runs one whole game tick, so per-tick work such as messages is done in
            // order.
            for (int i = 0; i < ticks; i++)
            {
                Find.TickManager.DoSingleTick();
            }
        }
    }
}
