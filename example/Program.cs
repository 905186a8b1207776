/*
 * Plays the game's part for DoorLockSystem on the stand-in in stubs/: loads the mod, makes one map,
 * then runs a script of commands (a file named on the command line, or standard input), one a line.
 * See sample.txt for every command; `click [N] TEXT` clicks the Nth drawn label that holds TEXT, and
 * `scroll [N] TEXT` turns the mouse wheel one notch down over the scroll view that holds that label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DoorLockSystem;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

static class Program
{
    /// <summary>
    /// Doors spawned by the door command use this def; its thingClass is the plain Building_Door,
    /// so they answer PawnCanOpen with the base rule.
    /// </summary>
    static readonly ThingDef DoorDef = new ThingDef { defName = "Door", label = "door", thingClass = typeof(Building_Door) };
    /// <summary>
    /// Def for the otherdoor command: its thingClass is SealedDoor, whose PawnCanOpen override
    /// refuses every pawn, so a script can compare a door class that has its own rule with the
    /// plain one.
    /// </summary>
    static readonly ThingDef OtherDoorDef = new ThingDef { defName = "SealedDoor", label = "sealed door", thingClass = typeof(SealedDoor) };
    static readonly ThingDef HumanDef = new ThingDef { defName = "Human", label = "human", race = new RaceProperties { Humanlike = true } };
    static readonly ThingDef MechDef = new ThingDef { defName = "Mech", label = "mech", race = new RaceProperties { IsMechanoid = true } };
    static readonly ThingDef AnimalDef = new ThingDef { defName = "Dog", label = "dog", race = new RaceProperties { Animal = true } };
    static readonly JobDef GotoDef = new JobDef { defName = "Goto", reportString = "going" };
    static readonly JobDef RopeDef = new JobDef { defName = "RopeToPen", reportString = "roping" };
    /// <summary>
    /// Visitors is not hostile itself, so by Faction.HostileTo it is hostile only to Raiders;
    /// Raiders is hostile to every other faction, the player's included.
    /// </summary>
    static readonly Faction Visitors = new Faction();
    static readonly Faction Raiders = new Faction { hostile = true };
    /// <summary>
    /// Maps each name given in the script to the thing spawned under it; a new thing under a used
    /// name replaces the entry, and remove leaves the entry in place.
    /// </summary>
    static readonly Dictionary<string, Thing> Things = new Dictionary<string, Thing>();
    /// <summary>
    /// The one map all commands use; its constructor gives it one instance of each MapComponent
    /// class in the loaded assemblies and adds it to Find.Maps, which is how tick reaches those
    /// components.
    /// </summary>
    static Map map;

    static void Main(string[] args)
    {
        string root = AppContext.BaseDirectory;
        // Walks up from the build folder until one holds About/About.xml, e.g.
        // /x/mod/bin/Debug/net6.0/ is trimmed to /x/mod/bin/Debug/net6.0, then gives
        // /x/mod/bin/Debug, and so on up to /x/mod; the trim matters because GetDirectoryName of a
        // path ending in a slash only drops that slash.
        while (!File.Exists(Path.Combine(root, "About", "About.xml")))
        {
            root = Path.GetDirectoryName(root.TrimEnd('/')) ?? throw new DirectoryNotFoundException("mod folder with About/About.xml");
        }

        ModContentPack content = new ModContentPack(root);
        LanguageDatabase.LoadKeyed(content);
        // Built twice; the loop below prints each patched method's postfix count, so a second
        // construction that added its postfixes again shows a count above one.
        new DoorLockSystemMod(content);
        new DoorLockSystemMod(content);
        foreach (var method in Harmony.GetAllPatchedMethods())
        {
            Console.WriteLine($"patched {method.DeclaringType.Name}.{method.Name}: {Harmony.GetPatchInfo(method).Postfixes.Count} postfix");
        }

        DefDatabase<ThingDef>.Add(DoorDef);
        DefDatabase<ThingDef>.Add(OtherDoorDef);
        StaticConstructorOnStartupUtility.CallAll();
        LongEventHandler.ExecuteToExecuteWhenFinished();
        foreach (ThingDef def in new[] { DoorDef, OtherDoorDef })
        {
            Console.WriteLine($"{def.defName} tabs: {string.Join(", ", def.inspectorTabsResolved.Select(tab => tab.GetType().Name))}");
        }

        map = new Map();
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        for (string line = input.ReadLine(); line != null; line = input.ReadLine())
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines whose first word starts with # are skipped without echo: '   #
            // note' is skipped, while 'door #1' runs.
            if (words.Length == 0 || words[0].StartsWith("#"))
            {
                continue;
            }

            Console.WriteLine("> " + line.Trim());
            try
            {
                Run(words);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IndexOutOfRangeException || ex is IOException)
            {
                // Only these kinds are reported, and the script goes on with the next line: a
                // missing word gives IndexOutOfRangeException, a bad number FormatException, an
                // unknown name or command ArgumentException, a save file that can't be opened an
                // IOException. Any other exception ends the program.
                Console.WriteLine("error: " + ex.Message);
            }
        }
    }

    static void Run(string[] words)
    {
        switch (words[0])
        {
            case "door":
                // Doors belong to the player; Spawn looks for 'at X Z' from the third word on, so
                // 'door d1 at 3 4' puts d1 at (3, 0, 4).
                Spawn(words[1], new Building_Door { def = DoorDef, Faction = Faction.OfPlayer }, words, 2);
                break;
            case "otherdoor":
                Spawn(words[1], new SealedDoor { def = OtherDoorDef, Faction = Faction.OfPlayer }, words, 2);
                break;
            case "pawn":
                MakePawn(words);
                break;
            case "lead":
                Get<Pawn>(words[1]).jobs.curJob = new Job { def = RopeDef, targetA = Get<Pawn>(words[2]) };
                Console.WriteLine($"{words[1]} ropes {words[2]}");
                break;
            case "move":
                Get<Thing>(words[1]).Position = new IntVec3(int.Parse(words[2]), 0, int.Parse(words[3]));
                Console.WriteLine($"{words[1]} is at {words[2]},{words[3]}");
                break;
            case "remove":
                // DeSpawn clears the thing's map and drops a pawn from the map's spawned pawns,
                // but the name stays in Things, so later commands still find it.
                Get<Thing>(words[1]).DeSpawn();
                Console.WriteLine($"{words[1]} left the map");
                break;
            case "canopen":
                bool open = Get<Building_Door>(words[2]).PawnCanOpen(Get<Pawn>(words[1]));
                Console.WriteLine($"{words[1]} {(open ? "may" : "may not")} open {words[2]}");
                break;
            case "inspect":
                Console.WriteLine(Get<Building_Door>(words[1]).GetInspectString());
                break;
            case "tab":
                Building_Door door = Get<Building_Door>(words[1]);
                // The tabs read their door from the selector, so it is set before drawing; click
                // and scroll also take the door from the selector, so they need an earlier tab
                // command.
                Find.Selector.SingleSelectedThing = door;
                foreach (InspectTabBase tab in door.def.inspectorTabsResolved)
                {
                    Console.WriteLine($"tab {tab.labelKey.Translate()}: {(tab.IsVisible ? "shown" : "hidden")}");
                    if (tab.IsVisible)
                    {
                        Draw(tab);
                    }
                }
                break;
            case "click":
            case "scroll":
                // An optional number picks among several matches: 'click 2 Open door' takes the
                // second label holding 'Open door', and 'click Lock' the first holding 'Lock'.
                bool numbered = int.TryParse(words[1], out int nth);
                string text = string.Join(" ", words.Skip(numbered ? 2 : 1));
                nth = numbered ? nth : 1;
                // Searches the items of the last frame drawn, by Draw or an earlier click;
                // checkboxes are recorded with null Text, so only labels can be named.
                DrawnItem item = Widgets.Drawn.Where(drawn => drawn.Text != null && drawn.Text.Contains(text)).Skip(nth - 1).FirstOrDefault()
                    ?? throw new ArgumentException($"no drawn label '{text}' number {nth}");
                InspectTabBase shown = ((Building_Door)Find.Selector.SingleSelectedThing).def.inspectorTabsResolved.First(t => t.IsVisible);
                if (words[0] == "click")
                {
                    Widgets.Click = item.Rect.center;
                }
                else
                {
                    // The wheel aims at the center of the scroll view the label was drawn in, not
                    // at the label, since a label cut off at the view's edge could have its center
                    // outside the view.
                    Widgets.Wheel = item.View.center;
                }

                // One frame with the input pending; a widget that takes it sets it back to null,
                // and the change it makes shows only in a later frame.
                shown.DoTabGUI();
                // Input still pending means nothing under the point took it; both are cleared so
                // the next frame does not take stale input.
                if (Widgets.Click != null || Widgets.Wheel != null)
                {
                    Widgets.Click = null;
                    Widgets.Wheel = null;
                    throw new ArgumentException($"nothing on the screen took the {words[0]} on '{text}'");
                }

                Draw(shown);
                break;
            case "tick":
                // With no count one tick runs; each tick raises TicksGame by one and calls
                // MapComponentTick on every component of every map, so 'tick 0' only prints the
                // current count.
                int ticks = words.Length > 1 ? int.Parse(words[1]) : 1;
                for (int i = 0; i < ticks; i++)
                {
                    Find.TickManager.DoSingleTick();
                }
                Console.WriteLine($"tick {Find.TickManager.TicksGame}");
                break;
            case "save":
                Scribe.InitSaving(words[1], "savegame");
                Scribe.EnterNode("map");
                map.ExposeData();
                Scribe.ExitNode();
                Scribe.FinalizeSaving();
                Console.WriteLine("saved " + words[1]);
                break;
            case "load":
                // Reads back into the existing map and its components rather than making new ones;
                // Things and the spawned things stay as they are.
                Scribe.InitLoading(words[1]);
                Scribe.EnterNode("map");
                map.ExposeData();
                Scribe.ExitNode();
                Scribe.FinalizeLoading();
                Console.WriteLine("loaded " + words[1]);
                break;
            default:
                throw new ArgumentException("unknown command " + words[0]);
        }
    }

    static void MakePawn(string[] words)
    {
        string kind = words[2];
        Pawn pawn = new Pawn { Name = new Name(words[1]), def = HumanDef, Faction = Faction.OfPlayer };
        switch (kind)
        {
            case "colonist":
                break;
            case "prisoner":
                pawn.Faction = Visitors;
                pawn.IsPrisonerOfColony = true;
                break;
            case "slave":
                pawn.IsSlaveOfColony = true;
                break;
            case "visitor":
                pawn.Faction = Visitors;
                break;
            case "hostile":
                pawn.Faction = Raiders;
                break;
            case "mechanoid":
                pawn.def = MechDef;
                break;
            case "animal":
                pawn.def = AnimalDef;
                break;
            case "wild":
                pawn.def = AnimalDef;
                pawn.Faction = null;
                break;
            default:
                throw new ArgumentException("unknown pawn kind " + kind);
        }

        // Flags are matched against every word of the line, the name included; a child is 8 years
        // old, any other pawn 30.
        pawn.ageTracker.AgeBiologicalYearsFloat = words.Contains("child") ? 8f : 30f;
        pawn.drafter.Drafted = words.Contains("drafted");
        pawn.pather.Moving = words.Contains("moving");
        pawn.Downed = words.Contains("downed");
        if (words.Contains("ordered"))
        {
            pawn.jobs.curJob = new Job { def = GotoDef, playerForced = true };
        }

        Spawn(words[1], pawn, words, 3);
    }

    static void Spawn(string name, Thing thing, string[] words, int from)
    {
        // IndexOf searches from 'from' on; with no 'at' the thing goes to (0, 0, 0).
        int at = Array.IndexOf(words, "at", from);
        IntVec3 cell = at < 0 ? new IntVec3() : new IntVec3(int.Parse(words[at + 1]), 0, int.Parse(words[at + 2]));
        Things[name] = GenSpawn.Spawn(thing, cell, map);
        Console.WriteLine($"{name} #{thing.thingIDNumber} {string.Join(" ", words.Skip(2))}");
    }

    /// <summary>
    /// A name bound to another kind of thing fails like an unknown one, e.g. Get&lt;Pawn&gt; on
    /// door d1 gives 'no Pawn named d1'.
    /// </summary>
    static T Get<T>(string name) where T : Thing =>
        Things.TryGetValue(name, out Thing thing) && thing is T typed ? typed : throw new ArgumentException($"no {typeof(T).Name} named {name}");

    /// <summary>Draws one frame of the tab and prints each label, a checkbox with the label on its row.</summary>
    static void Draw(InspectTabBase tab)
    {
        tab.DoTabGUI();
        string box = null;
        foreach (DrawnItem item in Widgets.Drawn)
        {
            // A checkbox is held back and printed in front of the next label, as the two share a
            // row; a checkbox followed by another checkbox is printed alone.
            if (item.Checked != null)
            {
                if (box != null)
                {
                    Console.WriteLine("  " + box);
                }
                box = item.Checked.Value ? "[x]" : "[ ]";
                continue;
            }

            Console.WriteLine("  " + (box != null ? box + " " : "") + item.Text);
            box = null;
        }
    }
}

/// <summary>A door class of another mod, whose own rule lets no one through.</summary>
class SealedDoor : Building_Door
{
    public override bool PawnCanOpen(Pawn p) => false;
}
