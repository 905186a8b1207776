// The rules the jobs rest on, where a fault would hide.
using System.IO;
using RimWorld;
using Verse;
using Xunit;

namespace DoorLockSystem.Tests
{
    /// <summary>
    /// Each test checks one rule the job tests build on, using a fresh map and door.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Prisoners_UnknownIsDeniedAndSeededUntilToggled()
        {
            Map map = new Map();
            Building_Door door = Game.Door(map);
            Pawn prisoner = Game.Pawn(map, "prisoner");
            DoorLockAccessSettings settings = Game.Settings(door);

            // The first check on an unknown adult prisoner denies it and records its id in both
            // the known list and the disabled list.
            Assert.False(door.PawnCanOpen(prisoner));
            Assert.Contains(prisoner.thingIDNumber, settings.KnownPrisonerAdultIds);
            Assert.Contains(prisoner.thingIDNumber, settings.DisabledPrisonerAdultIds);

            // The id stays in the known list, so it is not seeded again, and removing it from the
            // disabled list lets the prisoner pass.
            settings.DisabledPrisonerAdultIds.Remove(prisoner.thingIDNumber);
            Assert.True(door.PawnCanOpen(prisoner));
        }

        [Fact]
        public void Visitors_FollowTheirTwoSwitches()
        {
            Map map = new Map();
            Building_Door door = Game.Door(map);
            Pawn adult = Game.Pawn(map, "visitor");
            Pawn child = Game.Pawn(map, "visitor", age: 8f);
            // The adult visitor passes because AllowVisitors keeps its value, and only the
            // children switch stops the 8-year-old.
            Game.Settings(door).AllowVisitorChildren = false;

            Assert.True(door.PawnCanOpen(adult));
            Assert.False(door.PawnCanOpen(child));
        }

        [Fact]
        public void Age13IsAChildAndOlderIsAnAdult()
        {
            Map map = new Map();
            Building_Door door = Game.Door(map);
            Pawn thirteen = Game.Pawn(map, "colonist", age: 13f);
            Pawn older = Game.Pawn(map, "colonist", age: 13.5f);
            // Both ids are put on the colonist child list. At 13 the pawn is a child and is
            // denied. At 13.5 it is an adult, and the adult list is empty.
            Game.Settings(door).DisabledColonistChildIds.AddRange(new[] { thirteen.thingIDNumber, older.thingIDNumber });

            Assert.False(door.PawnCanOpen(thirteen));
            Assert.True(door.PawnCanOpen(older));
        }

        [Fact]
        public void WildAnimalsAndHostilePawnsKeepTheGamesAnswer()
        {
            Map map = new Map();
            Building_Door unownedDoor = Game.Door(map);
            // The door has no faction, so the lock leaves the game's own answer, which is true
            // here, even with the wild animal disabled and visitors switched off.
            unownedDoor.Faction = null;
            Pawn wild = Game.Pawn(map, "wild");
            Pawn hostile = Game.Pawn(map, "hostile");
            Game.Settings(unownedDoor).DisabledAnimalIds.Add(wild.thingIDNumber);
            Game.Settings(unownedDoor).AllowVisitors = false;

            Assert.True(unownedDoor.PawnCanOpen(wild));
            Assert.True(unownedDoor.PawnCanOpen(hostile));
        }

        [Fact]
        public void InvalidHandler_DoesNotLetTheAnimalThrough()
        {
            Map map = new Map();
            Building_Door door = Game.Door(map);
            Pawn dog = Game.Pawn(map, "animal");
            Pawn downed = Game.Pawn(map, "colonist");
            Pawn far = Game.Pawn(map, "colonist", x: 41);
            Pawn elsewhere = Game.Pawn(new Map(), "colonist");
            Game.Settings(door).DisabledAnimalIds.Add(dog.thingIDNumber);
            // A downed handler, a handler at x 41 and a pawn on another map each fail to lead the
            // dog through.
            downed.Downed = true;

            foreach (Pawn handler in new[] { downed, far })
            {
                Game.Rope(handler, dog);
                Assert.False(door.PawnCanOpen(dog));
                // The job is cleared after each try, so the next handler is tested alone.
                handler.jobs.curJob = null;
            }

            // This time the rope job sits on the dog and points at a pawn on a different map, and
            // that must not count as a handler.
            dog.jobs.curJob = new Verse.AI.Job { def = Game.RopeDef, targetA = elsewhere };
            Assert.False(door.PawnCanOpen(dog));
        }

        [Fact]
        public void NoPathMessage_OnlyForADraftedPlayerPawnOrderedOrMoving()
        {
            Map map = new Map();
            Building_Door door = Game.Door(map);
            Pawn undrafted = Game.Pawn(map, "colonist");
            undrafted.pather.Moving = true;
            Pawn idle = Game.Pawn(map, "colonist");
            idle.drafter.Drafted = true;
            Pawn ordered = Game.Pawn(map, "colonist");
            ordered.drafter.Drafted = true;
            // The forced job only marks an order from the player; the job def itself does not
            // matter here.
            ordered.jobs.curJob = new Verse.AI.Job { def = Game.RopeDef, playerForced = true };
            Game.Settings(door).DisabledColonistAdultIds.AddRange(new[] { undrafted.thingIDNumber, idle.thingIDNumber, ordered.thingIDNumber });
            int before = Messages.Log.Count;

            // Moving while undrafted and being drafted while idle both post nothing. Only a
            // drafted pawn with a forced order gets a message.
            door.PawnCanOpen(undrafted);
            door.PawnCanOpen(idle);
            Game.Tick(1);
            Assert.Equal(before, Messages.Log.Count);
            door.PawnCanOpen(ordered);
            Game.Tick(1);
            Assert.Equal(before + 1, Messages.Log.Count);
        }

        [Fact]
        public void SettingsLoadedWithoutLists_ComeBackEmpty()
        {
            string file = Path.GetTempFileName();
            // The saved settings mark disabledAnimalIds as null and hold no other lists at all.
            // The object also starts with two null lists.
            File.WriteAllText(file, "<savegame><settings><disabledAnimalIds IsNull=\"True\" /></settings></savegame>");
            DoorLockAccessSettings settings = new DoorLockAccessSettings { DisabledAnimalIds = null, KnownPrisonerAdultIds = null };

            Scribe.InitLoading(file);
            // Entering the settings node makes ExposeData read the values inside that element.
            Scribe.EnterNode("settings");
            settings.ExposeData();
            Scribe.FinalizeLoading();

            // After loading, the nulled list, the list that started null and a list that was never
            // saved all come back as empty lists, not null.
            Assert.Empty(settings.DisabledAnimalIds);
            Assert.Empty(settings.KnownPrisonerAdultIds);
            Assert.Empty(settings.DisabledColonistAdultIds);
        }
    }
}
