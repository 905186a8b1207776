// One test per job in shared/DESIGN.md, through the patched game methods, the tab and the saves.
using System.IO;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Xunit;

namespace DoorLockSystem.Tests
{
    /// <summary>
    /// Each test builds its own Map, but the mod, the defs and the message log are shared through
    /// Game.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Start_AppliesThePatchesOnce()
        {
            // Together with the static constructor, the mod is constructed three times here, yet
            // each patched method must carry a single postfix.
            new DoorLockSystemMod(Game.Content);
            new DoorLockSystemMod(Game.Content);

            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Building_Door), "PawnCanOpen")).Postfixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Building_Door), "GetInspectString")).Postfixes);
        }

        [Fact]
        public void DoorDecision_FollowsTheDoorsSettingsPerCategory()
        {
            Map map = new Map();
            Building_Door door = Game.Door(map);
            Building_Door otherModDoor = Game.Door(map, new OtherModDoor());
            Pawn colonist = Game.Pawn(map, "colonist");
            Pawn slaveChild = Game.Pawn(map, "slave", age: 8f);
            Pawn mech = Game.Pawn(map, "mechanoid");
            Pawn prisoner = Game.Pawn(map, "prisoner");
            // Settings hold disabled ids per category; the slave pawn is 8, so it falls under
            // slave children.
            Game.Settings(door).DisabledSlaveChildIds.Add(slaveChild.thingIDNumber);
            Game.Settings(door).DisabledMechanoidIds.Add(mech.thingIDNumber);

            Assert.True(door.PawnCanOpen(colonist));
            Assert.False(door.PawnCanOpen(slaveChild));
            Assert.False(door.PawnCanOpen(mech));
            // The prisoner is on no list, yet is denied, because an unknown prisoner starts out
            // disabled.
            Assert.False(door.PawnCanOpen(prisoner));
            // The other mod's override says false, but the lock's rules let an allowed colonist
            // through.
            Assert.True(otherModDoor.PawnCanOpen(colonist));
        }

        [Fact]
        public void LedAnimal_PassesWhileItsHandlerMayPass()
        {
            Map map = new Map();
            Building_Door door = Game.Door(map);
            Pawn dog = Game.Pawn(map, "animal");
            Pawn handler = Game.Pawn(map, "colonist", x: 10);
            Game.Settings(door).DisabledAnimalIds.Add(dog.thingIDNumber);
            Assert.False(door.PawnCanOpen(dog));

            // While the handler's rope job targets the dog, the dog passes despite its own
            // disabled entry. Once the handler, an adult colonist, is disabled, the dog is denied
            // again.
            Game.Rope(handler, dog);
            Assert.True(door.PawnCanOpen(dog));

            Game.Settings(door).DisabledColonistAdultIds.Add(handler.thingIDNumber);
            Assert.False(door.PawnCanOpen(dog));
        }

        [Fact]
        public void InspectString_AddsTheLockLineOnceAndCreatesTheSettings()
        {
            Map map = new Map();
            Building_Door door = Game.Door(map, new OtherModDoor());

            // OtherModDoor forwards to base, and the expected text is the door's own line followed
            // by exactly one lock line. Reading the string is enough to create the door's
            // settings.
            string text = door.GetInspectString();

            Assert.Equal("Door\nDoor lock: per-pawn access rules apply.", text);
            Assert.NotNull(DoorLockUtility.GetDoorLockSettings(door));
        }

        [Fact]
        public void Tab_IsOnTheDoorDefOnceAndVisibleOnlyForADoorOnAMap()
        {
            Building_Door door = Game.Door(new Map());
            // The tab must appear once in both the resolved list and the def list.
            ITab_DoorLockAccess tab = Assert.IsType<ITab_DoorLockAccess>(Assert.Single(Game.DoorDef.inspectorTabsResolved));
            Assert.Single(Game.DoorDef.inspectorTabs);

            Find.Selector.SingleSelectedThing = door;
            Assert.True(tab.IsVisible);
            // The door stays selected after DeSpawn, so only its leaving the map can hide the tab.
            door.DeSpawn();
            Assert.False(tab.IsVisible);
        }

        [Fact]
        public void AccessScreen_TogglesAPawnAndTheAllowAllRow()
        {
            Map map = new Map();
            Building_Door door = Game.Door(map);
            Pawn prisoner = Game.Pawn(map, "prisoner");
            Pawn first = Game.Pawn(map, "colonist");
            Pawn second = Game.Pawn(map, "colonist");

            InspectTabBase tab = Game.DrawTab(door);
            // Clicking the group header opens the prisoners group, and clicking the "#id" row
            // toggles that pawn. The prisoner goes from denied, as unknown, to allowed.
            Game.Click(tab, "Prisoners");
            Game.Click(tab, "#" + prisoner.thingIDNumber);
            Assert.True(door.PawnCanOpen(prisoner));

            Game.Click(tab, "Colonists");
            // Clicking the allow-all row of the colonists group, while all are allowed, disables
            // every colonist in it.
            Game.Click(tab, "全部允许");
            Assert.False(door.PawnCanOpen(first));
            Assert.False(door.PawnCanOpen(second));
        }

        [Fact]
        public void AccessScreen_WheelBringsTheLastPawnOfALongGroupIntoReach()
        {
            Map map = new Map();
            Building_Door door = Game.Door(map);
            Pawn first = Game.Pawn(map, "colonist");
            Game.Pawn(map, "colonist");
            Game.Pawn(map, "colonist");
            Pawn last = Game.Pawn(map, "colonist");

            InspectTabBase tab = Game.DrawTab(door);
            // With four colonists, the last row is not drawn in the first frame. A wheel event
            // over the first row's view scrolls the list, and the next frame can then click the
            // last row.
            Assert.Null(Game.Label("#" + last.thingIDNumber));
            Widgets.Wheel = Game.Label("#" + first.thingIDNumber).View.center;
            tab.DoTabGUI();
            Game.Click(tab, "#" + last.thingIDNumber);
            Assert.False(door.PawnCanOpen(last));
        }

        [Fact]
        public void Saving_BringsEachDoorsSettingsBack()
        {
            Map map = new Map();
            Building_Door door = Game.Door(map);
            DoorLockAccessSettings settings = Game.Settings(door);
            // Two switches are changed and AllowVisitorChildren is left at its default, so the
            // test checks both saved and default values.
            settings.AllowVisitors = false;
            settings.AllowOverrideVanilla = false;
            settings.DisabledColonistAdultIds.Add(7);
            settings.KnownPrisonerChildIds.Add(8);
            string file = Path.GetTempFileName();

            // The whole map is saved and then loaded into a new Map. The loaded settings are then
            // found through the original door object.
            Scribe.InitSaving(file, "savegame");
            map.ExposeData();
            Scribe.FinalizeSaving();
            Map loaded = new Map();
            Scribe.InitLoading(file);
            loaded.ExposeData();
            Scribe.FinalizeLoading();

            DoorLockAccessSettings back = loaded.GetComponent<DoorLockMapComponent>().GetDoorLockSettings(door);
            Assert.False(back.AllowVisitors);
            Assert.True(back.AllowVisitorChildren);
            Assert.False(back.AllowOverrideVanilla);
            Assert.Equal(new[] { 7 }, back.DisabledColonistAdultIds);
            Assert.Equal(new[] { 8 }, back.KnownPrisonerChildIds);
        }

        [Fact]
        public void NoPathMessage_IsSentOnTheMapTickOncePer90Ticks()
        {
            Map map = new Map();
            Building_Door door = Game.Door(map);
            Pawn colonist = Game.Pawn(map, "colonist");
            colonist.drafter.Drafted = true;
            colonist.pather.Moving = true;
            Game.Settings(door).DisabledColonistAdultIds.Add(colonist.thingIDNumber);
            int before = Messages.Log.Count;

            // Two denials in the same tick post nothing until the tick runs, and then only one
            // message.
            door.PawnCanOpen(colonist);
            door.PawnCanOpen(colonist);
            Assert.Equal(before, Messages.Log.Count);
            Game.Tick(1);
            Assert.Equal("A locked door is in the way.", Messages.Log.Last());

            // Trace: the message is posted at tick T. A denial plus 89 ticks reaches T+89, which
            // adds nothing. One more tick reaches T+90, which adds the second message.
            door.PawnCanOpen(colonist);
            Game.Tick(89);
            Assert.Equal(before + 1, Messages.Log.Count);
            door.PawnCanOpen(colonist);
            Game.Tick(1);
            Assert.Equal(before + 2, Messages.Log.Count);
        }
    }
}
