/*
 * Stand-in for the game's save system (Verse.Scribe), not the game: it writes what ExposeData looks
 * at to an XML file and reads it back, for plain values and for IExposable items (LookMode.Deep).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    public enum LookMode
    {
        Undefined,
        Value,
        Deep
    }

    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars
    }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;

        private static XmlDocument doc;
        private static string filePath;
        internal static XmlElement curNode;

        public static void InitSaving(string path, string documentElementName)
        {
            doc = new XmlDocument();
            curNode = (XmlElement)doc.AppendChild(doc.CreateElement(documentElementName));
            filePath = path;
            mode = LoadSaveMode.Saving;
        }

        public static void FinalizeSaving()
        {
            doc.Save(filePath);
            mode = LoadSaveMode.Inactive;
        }

        public static void InitLoading(string path)
        {
            doc = new XmlDocument();
            doc.Load(path);
            curNode = doc.DocumentElement;
            mode = LoadSaveMode.LoadingVars;
        }

        public static void FinalizeLoading()
        {
            // Only resets the mode here; in the game, finalizing a load also runs the
            // cross-reference and post-load-init passes, which call ExposeData again with the mode
            // set to ResolvingCrossRefs and then PostLoadInit.
            mode = LoadSaveMode.Inactive;
        }

        /// <summary>Saving: adds the node; loading: false when the save has no such node.</summary>
        public static bool EnterNode(string nodeName)
        {
            XmlElement node = mode == LoadSaveMode.Saving ? AddChild(nodeName) : curNode[nodeName];
            if (node == null)
            {
                return false;
            }

            curNode = node;
            return true;
        }

        public static void ExitNode()
        {
            curNode = (XmlElement)curNode.ParentNode;
        }

        internal static XmlElement AddChild(string name) => (XmlElement)curNode.AppendChild(doc.CreateElement(name));

        internal static void ExposeWithin(XmlElement node, IExposable exposable)
        {
            XmlElement outer = curNode;
            curNode = node;
            exposable.ExposeData();
            curNode = outer;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (forceSave || !Equals(value, defaultValue))
                {
                    Scribe.AddChild(label).InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.curNode[label];
                value = node == null ? defaultValue : (T)Convert.ChangeType(node.InnerText, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                XmlElement node = Scribe.AddChild(label);
                if (list == null)
                {
                    node.SetAttribute("IsNull", "True");
                    return;
                }

                list.ForEach(item => WriteItem(node, item, lookMode));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.curNode[label];
                list = node == null || node.HasAttribute("IsNull") ? null : ReadItems<T>(node, lookMode);
            }
        }

        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                XmlElement node = Scribe.AddChild(label);
                if (dict == null)
                {
                    node.SetAttribute("IsNull", "True");
                    return;
                }

                XmlElement keys = (XmlElement)node.AppendChild(node.OwnerDocument.CreateElement("keys"));
                XmlElement values = (XmlElement)node.AppendChild(node.OwnerDocument.CreateElement("values"));
                foreach (KeyValuePair<K, V> pair in dict)
                {
                    WriteItem(keys, pair.Key, keyLookMode);
                    WriteItem(values, pair.Value, valueLookMode);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.curNode[label];
                if (node == null || node.HasAttribute("IsNull"))
                {
                    dict = null;
                    return;
                }

                List<K> keys = ReadItems<K>(node["keys"], keyLookMode);
                List<V> values = ReadItems<V>(node["values"], valueLookMode);
                dict = new Dictionary<K, V>();
                for (int i = 0; i < keys.Count; i++)
                {
                    dict[keys[i]] = values[i];
                }
            }
        }

        private static void WriteItem<T>(XmlElement parent, T item, LookMode lookMode)
        {
            XmlElement li = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement("li"));
            if (item == null)
            {
                li.SetAttribute("IsNull", "True");
            }
            else if (lookMode == LookMode.Deep)
            {
                Scribe.ExposeWithin(li, (IExposable)item);
            }
            else
            {
                li.InnerText = Convert.ToString(item, CultureInfo.InvariantCulture);
            }
        }

        private static List<T> ReadItems<T>(XmlElement parent, LookMode lookMode)
        {
            List<T> items = new List<T>();
            foreach (XmlElement li in parent.ChildNodes)
            {
                if (li.HasAttribute("IsNull"))
                {
                    items.Add(default);
                }
                else if (lookMode == LookMode.Deep)
                {
                    // Always builds a plain T with its parameterless constructor; the game writes
                    // a Class attribute when a deep item's type differs from T and builds that
                    // type on load.
                    T item = Activator.CreateInstance<T>();
                    Scribe.ExposeWithin(li, (IExposable)item);
                    items.Add(item);
                }
                else
                {
                    items.Add((T)Convert.ChangeType(li.InnerText, typeof(T), CultureInfo.InvariantCulture));
                }
            }

            return items;
        }
    }
}
