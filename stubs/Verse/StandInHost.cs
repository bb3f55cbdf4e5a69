// Stand-in for the game itself: what the game does for a mod and the mod's code does not.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using RimWorld;

namespace Verse
{
    public static partial class StandInHost
    {
        /// <summary>Where mod settings files are read and written.</summary>
        public static string ConfigFolder = Path.Combine(Path.GetTempPath(), "StandInHostConfig");

        private static readonly List<Action> defCrossRefs = new List<Action>();

        /// <summary>The host's own lines: jobs started and ended, meals.</summary>
        public static void Report(string line) => Console.WriteLine("  [host] " + line);

        /// <summary>
        /// Loads the host's defs and the mod's Defs/ into one document, applies the mod's Patches/,
        /// makes the defs, fills the [DefOf] classes, reads the English Keyed strings and
        /// constructs the mod's Mod classes. Returns the mods made.
        /// </summary>
        public static List<Mod> LoadMod(string modFolder)
        {
            LoadAssembliesBesideHost();
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("Defs"));
            string hostDefs = Path.Combine(Path.GetDirectoryName(typeof(StandInHost).Assembly.Location), "HostDefs");
            foreach (string file in XmlFiles(hostDefs).Concat(XmlFiles(Path.Combine(modFolder, "Defs"))))
            {
                XmlDocument part = new XmlDocument();
                part.Load(file);
                foreach (XmlElement def in part.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    doc.DocumentElement.AppendChild(doc.ImportNode(def, true));
                }
            }
            foreach (string file in XmlFiles(Path.Combine(modFolder, "Patches")))
            {
                ApplyPatches(doc, file);
            }
            defCrossRefs.Clear();
            // Abstract, Name and ParentName attributes are not applied here, so every element
            // becomes a def and no def inherits from another, unlike the game.
            foreach (XmlElement element in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                Type defType = GenTypes.GetTypeInAnyAssembly(element.Name);
                if (defType == null || !typeof(Def).IsAssignableFrom(defType))
                {
                    throw new InvalidDataException("Unknown def type " + element.Name);
                }
                Def def = (Def)ReadObject(element, defType);
                typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("Add").Invoke(null, new object[] { def });
            }
            defCrossRefs.ForEach(resolve => resolve());
            FillDefOfs();
            // Only English Keyed files are read here, while the game reads the active language and
            // falls back to English.
            foreach (string file in XmlFiles(Path.Combine(modFolder, "Languages", "English", "Keyed")))
            {
                XmlDocument keyed = new XmlDocument();
                keyed.Load(file);
                foreach (XmlElement entry in keyed.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    Translator.Keyed[entry.Name] = entry.InnerText;
                }
            }
            XmlDocument about = new XmlDocument();
            about.Load(Path.Combine(modFolder, "About", "About.xml"));
            ModContentPack content = new ModContentPack(modFolder, about.DocumentElement["packageId"].InnerText);
            return InstancesOfEach<Mod>(content);
        }

        /// <summary>The game loads the mods' assemblies; here they sit beside the host.</summary>
        private static void LoadAssembliesBesideHost()
        {
            HashSet<string> loaded = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name));
            foreach (string dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                if (!loaded.Contains(Path.GetFileNameWithoutExtension(dll)))
                {
                    try
                    {
                        Assembly.Load(AssemblyName.GetAssemblyName(dll));
                    }
                    catch (BadImageFormatException)
                    {
                    }
                }
            }
        }

        /// <summary>One of each concrete subclass of T in the loaded assemblies, made with the given argument.</summary>
        internal static List<T> InstancesOfEach<T>(object ctorArg) => AllTypes()
            .Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract)
            .Select(t => (T)Activator.CreateInstance(t, ctorArg)).ToList();

        internal static IEnumerable<Type> AllTypes() => AppDomain.CurrentDomain.GetAssemblies().SelectMany(a =>
        {
            try
            {
                return a.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null).ToArray();
            }
        });

        private static IEnumerable<string> XmlFiles(string folder) =>
            Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();

        /// <summary>PatchOperationAdd: appends the value's children to each node the xpath selects.</summary>
        private static void ApplyPatches(XmlDocument doc, string file)
        {
            XmlDocument patch = new XmlDocument();
            patch.Load(file);
            foreach (XmlElement op in patch.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                // Only PatchOperationAdd is supported, and any other class throws. Its order
                // setting is ignored, and an xpath that matches nothing does nothing, while the
                // game reports that operation as failed.
                if (op.GetAttribute("Class") != "PatchOperationAdd")
                {
                    throw new InvalidDataException(file + ": unsupported patch operation " + op.GetAttribute("Class"));
                }
                foreach (XmlNode target in doc.SelectNodes(op["xpath"].InnerText))
                {
                    foreach (XmlNode add in op["value"].ChildNodes.OfType<XmlElement>())
                    {
                        target.AppendChild(doc.ImportNode(add, true));
                    }
                }
            }
        }

        /// <summary>One field per child element; elements naming no field are left out.</summary>
        private static object ReadObject(XmlElement element, Type type)
        {
            object obj = Activator.CreateInstance(type);
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo field = type.GetField(child.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // An element that names no field is skipped silently here, while the game logs an
                // XML error for it.
                if (field != null)
                {
                    ReadValue(child, field.FieldType, value => field.SetValue(obj, value));
                }
            }
            return obj;
        }

        /// <summary>Sets the value read; a def named by another def is set once all defs are made.</summary>
        private static void ReadValue(XmlElement node, Type type, Action<object> set)
        {
            string className = node.GetAttribute("Class");
            if (className.Length > 0)
            {
                type = GenTypes.GetTypeInAnyAssembly(className) ?? throw new InvalidDataException("Unknown class " + className);
            }
            string text = node.InnerText.Trim();
            if (type == typeof(Type))
            {
                set(GenTypes.GetTypeInAnyAssembly(text) ?? throw new InvalidDataException("Unknown class " + text));
            }
            else if (typeof(Def).IsAssignableFrom(type))
            {
                defCrossRefs.Add(() => set(typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamed").Invoke(null, new object[] { text })));
            }
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                Type itemType = type.GetGenericArguments()[0];
                foreach (XmlElement li in node.ChildNodes.OfType<XmlElement>())
                {
                    int index = list.Add(itemType.IsValueType ? Activator.CreateInstance(itemType) : null);
                    ReadValue(li, itemType, value => list[index] = value);
                }
                set(list);
            }
            else if (type == typeof(string) || type.IsPrimitive || type.IsEnum)
            {
                set(Scribe.Parse(text, type));
            }
            else
            {
                set(ReadObject(node, type));
            }
        }

        private static void FillDefOfs()
        {
            foreach (Type defOf in AllTypes().Where(t => t.IsDefined(typeof(DefOfAttribute), false)))
            {
                foreach (FieldInfo field in defOf.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    // A [DefOf] field whose def is missing is left null without a message, while
                    // the game logs an error for it.
                    object def = typeof(DefDatabase<>).MakeGenericType(field.FieldType).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { field.Name });
                    field.SetValue(null, def);
                }
            }
        }
    }
}
