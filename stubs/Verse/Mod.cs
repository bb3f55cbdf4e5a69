// Stand-in for the game's mod classes, settings, translation, log and text helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Verse
{
    public sealed class ModContentPack
    {
        public string RootDir;
        public string PackageId;

        public ModContentPack(string rootDir, string packageId)
        {
            RootDir = rootDir;
            PackageId = packageId;
        }
    }

    public abstract class Mod
    {
        private ModSettings modSettings;

        public ModContentPack Content { get; }

        protected Mod(ModContentPack content)
        {
            Content = content;
        }

        /// <summary>Reads the settings file once; a missing file gives the defaults.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                T settings = new T { Mod = this };
                string file = SettingsFile(Content.PackageId, typeof(T));
                if (File.Exists(file))
                {
                    Scribe.LoadFromFile(settings, file);
                }
                modSettings = settings;
            }
            return (T)modSettings;
        }

        internal static string SettingsFile(string packageId, Type settingsType)
        {
            return Path.Combine(StandInHost.ConfigFolder, "Mod_" + packageId + "_" + settingsType.Name + ".xml");
        }

        public virtual string SettingsCategory() => "";

        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;

        public virtual void ExposeData() { }

        public void Write()
        {
            Directory.CreateDirectory(StandInHost.ConfigFolder);
            Scribe.SaveToFile(this, Mod.SettingsFile(Mod.Content.PackageId, GetType()), "SettingsBlock");
        }
    }

    public static class Translator
    {
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();

        /// <summary>Unknown keys come back as the key itself.</summary>
        public static string Translate(this string key, params object[] args)
        {
            string text = Keyed.TryGetValue(key, out string found) ? found : key;
            return args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
        }
    }

    public static class GenText
    {
        public static string ToStringPercent(this float f) => (f * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Messages are kept in Lines and printed to the console, and a warning is only a message with
    /// a "Warning: " prefix, while the game writes to its own log with a separate warning level.
    /// </summary>
    public static class Log
    {
        public static readonly List<string> Lines = new List<string>();

        public static void Message(string text)
        {
            Lines.Add(text);
            Console.WriteLine(text);
        }

        public static void Warning(string text) => Message("Warning: " + text);
    }
}
