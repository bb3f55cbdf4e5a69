// Stand-in for the game's save system (Scribe): a plain XML writer and reader in four passes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    public interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    public enum LookMode { Undefined, Value, Deep, Reference }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;

        /// <summary>The element the current ExposeData reads from or writes into.</summary>
        internal static XmlElement curNode;
        private static XmlDocument doc;
        private static List<KeyValuePair<IExposable, XmlElement>> exposed;
        private static Dictionary<string, ILoadReferenceable> loadedById;

        public static void SaveToFile(IExposable root, string file, string rootName)
        {
            doc = new XmlDocument();
            XmlElement rootNode = doc.CreateElement(rootName);
            doc.AppendChild(rootNode);
            mode = LoadSaveMode.Saving;
            try
            {
                Expose(root, rootNode);
                doc.Save(file);
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
                curNode = null;
            }
        }

        /// <summary>Reads the values and deep objects, then resolves references by load id, then runs PostLoadInit.</summary>
        public static void LoadFromFile(IExposable root, string file)
        {
            doc = new XmlDocument();
            doc.Load(file);
            exposed = new List<KeyValuePair<IExposable, XmlElement>>();
            loadedById = new Dictionary<string, ILoadReferenceable>();
            try
            {
                mode = LoadSaveMode.LoadingVars;
                Expose(root, doc.DocumentElement);
                foreach (KeyValuePair<IExposable, XmlElement> pair in exposed)
                {
                    if (pair.Key is ILoadReferenceable referenceable)
                    {
                        loadedById[referenceable.GetUniqueLoadID()] = referenceable;
                    }
                }
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    foreach (KeyValuePair<IExposable, XmlElement> pair in exposed.ToArray())
                    {
                        curNode = pair.Value;
                        pair.Key.ExposeData();
                    }
                }
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
                curNode = null;
                exposed = null;
            }
        }

        internal static void Expose(IExposable obj, XmlElement node)
        {
            XmlElement outer = curNode;
            curNode = node;
            if (mode == LoadSaveMode.LoadingVars)
            {
                exposed.Add(new KeyValuePair<IExposable, XmlElement>(obj, node));
            }
            try
            {
                obj.ExposeData();
            }
            finally
            {
                curNode = outer;
            }
        }

        /// <summary>Exposes an object that already exists (a map's managers) under its own element.</summary>
        public static void Nested(IExposable obj, string label)
        {
            if (mode == LoadSaveMode.Saving)
            {
                Expose(obj, AddChild(curNode, label));
            }
            else if (mode == LoadSaveMode.LoadingVars && Child(label) != null)
            {
                Expose(obj, Child(label));
            }
        }

        internal static XmlElement Child(string label) => curNode?[label];

        internal static XmlElement AddChild(XmlElement parent, string label)
        {
            XmlElement el = doc.CreateElement(label);
            parent.AppendChild(el);
            return el;
        }

        internal static ILoadReferenceable Resolve(string id) =>
            id != null && loadedById.TryGetValue(id, out ILoadReferenceable found) ? found : null;

        internal static string Format(object value)
        {
            return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString();
        }

        /// <summary>
        /// Only strings, enums, IntVec3 and types that Convert.ChangeType accepts are read here,
        /// while the game's parser also reads types such as Vector3, Color and FloatRange.
        /// </summary>
        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string))
            {
                return text;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }
            if (type == typeof(IntVec3))
            {
                return IntVec3.FromString(text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>Makes the object a Deep node named by its Class attribute, or the declared type.</summary>
        internal static object MakeDeep(XmlElement node, Type declared, object[] ctorArgs)
        {
            string className = node.GetAttribute("Class");
            Type type = className.Length > 0 ? GenTypes.GetTypeInAnyAssembly(className) ?? declared : declared;
            return ctorArgs != null && ctorArgs.Length > 0
                ? Activator.CreateInstance(type, ctorArgs)
                : Activator.CreateInstance(type, nonPublic: true);
        }

        internal static void WriteDeep(XmlElement node, IExposable value, Type declared)
        {
            if (value.GetType() != declared)
            {
                node.SetAttribute("Class", value.GetType().FullName);
            }
            Expose(value, node);
        }
    }

    /// <summary>
    /// A short name here matches a type in any namespace, taking the first found in load order,
    /// while the game only tries its own listed namespaces in front of a short name.
    /// </summary>
    public static class GenTypes
    {
        /// <summary>By full name first, then by short name, as def files name their classes.</summary>
        public static Type GetTypeInAnyAssembly(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null)
            ?? StandInHost.AllTypes().FirstOrDefault(t => t.Name == name);
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (forceSave || !EqualityComparer<T>.Default.Equals(value, defaultValue))
                {
                    Scribe.AddChild(Scribe.curNode, label).InnerText = Scribe.Format(value);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.Child(label);
                value = node == null ? defaultValue : (T)Scribe.Parse(node.InnerText, typeof(T));
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label) where T : ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // A null reference writes no element here, while the game writes the text null. On
                // loading, both give null.
                if (refee != null)
                {
                    Scribe.AddChild(Scribe.curNode, label).InnerText = refee.GetUniqueLoadID();
                }
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                refee = Scribe.Resolve(Scribe.Child(label)?.InnerText) is T found ? found : default;
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs) where T : IExposable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (target != null)
                {
                    Scribe.WriteDeep(Scribe.AddChild(Scribe.curNode, label), target, typeof(T));
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.Child(label);
                // A missing element leaves target as it was, while the game sets it to null when
                // the element is missing or marked IsNull.
                if (node != null)
                {
                    target = (T)Scribe.MakeDeep(node, typeof(T), ctorArgs);
                    Scribe.Expose(target, node);
                }
            }
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>Value lists hold one li per item; Deep lists recreate each li by its Class attribute.</summary>
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null)
                {
                    return;
                }
                XmlElement node = Scribe.AddChild(Scribe.curNode, label);
                foreach (T item in list)
                {
                    XmlElement li = Scribe.AddChild(node, "li");
                    if (lookMode == LookMode.Deep)
                    {
                        Scribe.WriteDeep(li, (IExposable)item, typeof(T));
                    }
                    else if (lookMode == LookMode.Reference)
                    {
                        li.InnerText = ((ILoadReferenceable)item)?.GetUniqueLoadID();
                    }
                    else
                    {
                        li.InnerText = Scribe.Format(item);
                    }
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars && lookMode != LookMode.Reference
                || Scribe.mode == LoadSaveMode.ResolvingCrossRefs && lookMode == LookMode.Reference)
            {
                XmlElement node = Scribe.Child(label);
                if (node == null)
                {
                    list = null;
                    return;
                }
                list = new List<T>();
                foreach (XmlElement li in node.ChildNodes)
                {
                    if (lookMode == LookMode.Deep)
                    {
                        T item = (T)Scribe.MakeDeep(li, typeof(T), null);
                        Scribe.Expose((IExposable)item, li);
                        list.Add(item);
                    }
                    else if (lookMode == LookMode.Reference)
                    {
                        list.Add(Scribe.Resolve(li.InnerText) is T found ? found : default);
                    }
                    else
                    {
                        list.Add((T)Scribe.Parse(li.InnerText, typeof(T)));
                    }
                }
            }
        }
    }
}
