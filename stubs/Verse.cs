/*
 * Stand-in for the game (Verse), not the game: things, pawns, defs, maps and the host's start-up,
 * with only the members DoorLockSystem calls and what the host needs to run them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    public static class GenTypes
    {
        public static IEnumerable<Type> AllTypes
        {
            get
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try
                    {
                        types = assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        types = ex.Types;
                    }

                    foreach (Type type in types)
                    {
                        if (type != null)
                        {
                            yield return type;
                        }
                    }
                }
            }
        }
    }

    public static class StaticConstructorOnStartupUtility
    {
        /// <summary>The host runs these once the defs are loaded.</summary>
        public static void CallAll()
        {
            foreach (Type type in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
        }
    }

    public static class LongEventHandler
    {
        private static readonly List<Action> toExecuteWhenFinished = new List<Action>();

        public static void ExecuteWhenFinished(Action action)
        {
            toExecuteWhenFinished.Add(action);
        }

        /// <summary>The host runs the queue when loading finishes.</summary>
        public static void ExecuteToExecuteWhenFinished()
        {
            List<Action> actions = new List<Action>(toExecuteWhenFinished);
            toExecuteWhenFinished.Clear();
            actions.ForEach(action => action());
        }
    }

    public class ModContentPack
    {
        public readonly string RootDir;

        public ModContentPack(string rootDir)
        {
            RootDir = rootDir;
        }
    }

    public abstract class Mod
    {
        public ModContentPack Content { get; }

        protected Mod(ModContentPack content)
        {
            Content = content;
        }
    }

    public struct TaggedString
    {
        private readonly string rawText;

        public TaggedString(string rawText)
        {
            this.rawText = rawText;
        }

        public override string ToString() => rawText;

        public static implicit operator string(TaggedString taggedString) => taggedString.rawText;
    }

    public static class LanguageDatabase
    {
        internal static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();

        /// <summary>Loads a mod's Languages/English/Keyed/*.xml, as the game does for the active language.</summary>
        public static void LoadKeyed(ModContentPack content)
        {
            foreach (string file in Directory.GetFiles(Path.Combine(content.RootDir, "Languages", "English", "Keyed"), "*.xml"))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlElement element in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    Keyed[element.Name] = element.InnerText;
                }
            }
        }
    }

    public static class Translator
    {
        /// <summary>A key with no text shows the key; {0}, {1}... take the arguments.</summary>
        public static TaggedString Translate(this string key, params object[] args)
        {
            string text = LanguageDatabase.Keyed.TryGetValue(key, out string keyed) ? keyed : key;
            for (int i = 0; i < args.Length; i++)
            {
                text = text.Replace("{" + i + "}", args[i]?.ToString());
            }

            return new TaggedString(text);
        }
    }

    public class Def
    {
        public string defName;
        public string label;
    }

    public class RaceProperties
    {
        public bool Humanlike;
        public bool Animal;
        public bool IsMechanoid;
    }

    public class ThingDef : Def
    {
        public Type thingClass;
        public RaceProperties race;
        public List<Type> inspectorTabs;
        public List<InspectTabBase> inspectorTabsResolved;
    }

    public class JobDef : Def
    {
        public Type driverClass;
        public string reportString;
    }

    public class MessageTypeDef : Def
    {
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defsList = new List<T>();

        public static List<T> AllDefsListForReading => defsList;

        public static void Add(T def)
        {
            defsList.Add(def);
        }
    }

    public struct IntVec3
    {
        public int x;
        public int y;
        public int z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public int DistanceToSquared(IntVec3 b) => (x - b.x) * (x - b.x) + (z - b.z) * (z - b.z);
    }

    public struct Rot4
    {
        public static Rot4 South => new Rot4();
    }

    public struct LocalTargetInfo
    {
        private Thing thingInt;

        public Thing Thing => thingInt;

        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo { thingInt = thing };
    }

    public class Name
    {
        public Name(string name)
        {
            ToStringShort = name;
        }

        public string ToStringShort { get; }
    }

    public class Thing
    {
        public ThingDef def;
        public int thingIDNumber = -1;

        public Map Map { get; internal set; }
        public bool Spawned => Map != null;
        public IntVec3 Position { get; set; }
        public Faction Faction { get; set; }

        /// <summary>
        /// Always built from def.label here, even for a pawn; in the game a named pawn's short
        /// label is its name.
        /// </summary>
        public string LabelShortCap => string.IsNullOrEmpty(def?.label) ? def?.label : char.ToUpperInvariant(def.label[0]) + def.label.Substring(1);

        public virtual string GetInspectString() => string.Empty;

        public void DeSpawn()
        {
            Map?.mapPawns.AllPawnsSpawned.Remove(this as Pawn);
            Map = null;
        }
    }

    public class Pawn : Thing
    {
        public Name Name;
        public Pawn_AgeTracker ageTracker = new Pawn_AgeTracker();
        public Pawn_DraftController drafter = new Pawn_DraftController();
        public Pawn_PathFollower pather = new Pawn_PathFollower();
        public Pawn_JobTracker jobs = new Pawn_JobTracker();

        public RaceProperties RaceProps => def?.race;
        public bool Dead { get; set; }
        public bool Downed { get; set; }
        public bool IsPrisonerOfColony { get; set; }
        public bool IsSlaveOfColony { get; set; }
        public bool IsColonist => Faction == Faction.OfPlayer && RaceProps != null && RaceProps.Humanlike && !IsSlaveOfColony;
        public Job CurJob => jobs?.curJob;

        public bool HostileTo(Faction fac) => Faction != null && Faction.HostileTo(fac);
    }

    public static class GenSpawn
    {
        private static int nextThingID = 1;

        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map)
        {
            if (newThing.thingIDNumber < 0)
            {
                newThing.thingIDNumber = nextThingID++;
            }

            newThing.Position = loc;
            newThing.Map = map;
            if (newThing is Pawn pawn)
            {
                map.mapPawns.AllPawnsSpawned.Add(pawn);
            }

            return newThing;
        }
    }

    public class MapPawns
    {
        public readonly List<Pawn> AllPawnsSpawned = new List<Pawn>();
    }

    public abstract class MapComponent : IExposable
    {
        public Map map;

        protected MapComponent(Map map)
        {
            this.map = map;
        }

        public virtual void MapComponentTick()
        {
        }

        public virtual void ExposeData()
        {
        }
    }

    public sealed class Map : IExposable
    {
        private static int nextMapID;

        public int uniqueID;
        public readonly MapPawns mapPawns = new MapPawns();
        public readonly List<MapComponent> components = new List<MapComponent>();

        /// <summary>As the game does, every loaded MapComponent class gets one instance on each map.</summary>
        public Map()
        {
            // Unlike this constructor, new Map() in the game neither fills the components nor
            // joins the game's list of maps; map generation and loading do those steps.
            uniqueID = nextMapID++;
            foreach (Type type in GenTypes.AllTypes.Where(t => typeof(MapComponent).IsAssignableFrom(t) && !t.IsAbstract))
            {
                components.Add((MapComponent)Activator.CreateInstance(type, this));
            }

            Find.Maps.Add(this);
        }

        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();

        public void MapPreTick()
        {
            components.ForEach(component => component.MapComponentTick());
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref uniqueID, "uniqueID");
            foreach (MapComponent component in components)
            {
                // Each component is saved in its own node named after its class, and one with no
                // node in the file keeps its state; the game saves the components together as a
                // deep list named components.
                if (Scribe.EnterNode(component.GetType().Name))
                {
                    component.ExposeData();
                    Scribe.ExitNode();
                }
            }
        }
    }

    public class TickManager
    {
        private int ticksGameInt;

        public int TicksGame => ticksGameInt;

        public void DoSingleTick()
        {
            ticksGameInt++;
            Find.Maps.ForEach(map => map.MapPreTick());
        }
    }

    public static class Find
    {
        public static TickManager TickManager { get; } = new TickManager();
        public static Selector Selector { get; } = new Selector();
        public static List<Map> Maps { get; } = new List<Map>();
    }

    public static class Messages
    {
        public static readonly List<string> Log = new List<string>();

        public static void Message(string text, MessageTypeDef def, bool historical = true)
        {
            // Prints to the console and keeps the text in Log, ignoring historical; the game shows
            // the text on screen and archives it only when historical is true.
            Log.Add(text);
            Console.WriteLine("Message (" + def.defName + "): " + text);
        }
    }

    public abstract class InspectTabBase
    {
        public string labelKey;
        protected Vector2 size;

        public virtual bool IsVisible => true;

        protected abstract void FillTab();

        /// <summary>One frame of the tab: what it draws lands in Widgets.Drawn; a click or wheel turn nothing took stays pending.</summary>
        public void DoTabGUI()
        {
            Widgets.Drawn.Clear();
            FillTab();
        }
    }

    public abstract class ITab : InspectTabBase
    {
        protected Thing SelThing => Find.Selector.SingleSelectedThing;
    }

    public static class InspectTabManager
    {
        private static readonly Dictionary<Type, InspectTabBase> sharedInstances = new Dictionary<Type, InspectTabBase>();

        public static InspectTabBase GetSharedInstance(Type tabType)
        {
            if (!sharedInstances.TryGetValue(tabType, out InspectTabBase tab))
            {
                tab = (InspectTabBase)Activator.CreateInstance(tabType);
                sharedInstances[tabType] = tab;
            }

            return tab;
        }
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin) =>
            new Rect(rect.x + margin, rect.y + margin, rect.width - 2f * margin, rect.height - 2f * margin);
    }
}
