/*
 * Stand-in for MelonLoader: the mod base class and its attribute, the logger, coroutines run on the
 * game loop's frames, and preferences kept in UserData/modprefs.ini. Stubs.GameLoop plays the part
 * of MelonLoader that loads and calls mods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnApplicationStart() { }
        public virtual void OnLevelWasLoaded(int level) { }
        public virtual void OnLevelWasInitialized(int level) { }
        public virtual void OnUpdate() { }
    }

    /// <summary>Names the mod class of an assembly, which MelonLoader creates and starts.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
        }
    }

    public static class MelonLogger
    {
        /// <summary>Writes to standard output, after the name of the calling mod.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Log(string text) => Write(Assembly.GetCallingAssembly(), text);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogWarning(string text) => Write(Assembly.GetCallingAssembly(), "[Warning] " + text);
        internal static void Write(Assembly mod, string text)
        {
            string name = mod.GetCustomAttribute<MelonInfoAttribute>()?.Name;
            System.Console.WriteLine(name == null ? text : $"[{name}] {text}");
        }
    }

    public static class MelonCoroutines
    {
        private static readonly List<(IEnumerator routine, float resumeTime)> running = new();

        /// <summary>Runs the routine to its first yield now, and on later frames from there.</summary>
        public static void Start(IEnumerator routine) => Step(routine);

        private static void Step(IEnumerator routine)
        {
            if (!routine.MoveNext()) return;
            running.Add((routine, routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : Time.time));
        }

        /// <summary>Called by the game loop once a frame, after the mods' OnUpdate.</summary>
        internal static void OnFrame()
        {
            foreach (var entry in running.Where(e => e.resumeTime <= Time.time).ToList())
            {
                running.Remove(entry);
                Step(entry.routine);
            }
        }
    }

    /// <summary>Keeps preferences in UserData/modprefs.ini, one [category] per mod.</summary>
    public static class MelonPrefs
    {
        private static readonly string filePath = Path.Combine("UserData", "modprefs.ini");
        private static Dictionary<string, Dictionary<string, string>> categories;

        public static void RegisterCategory(string name, string displayText)
        {
            Load();
            if (!categories.ContainsKey(name)) categories[name] = new();
        }
        public static void RegisterBool(string section, string name, bool defaultValue, string displayText = null) =>
            Register(section, name, defaultValue ? "true" : "false");
        public static void RegisterString(string section, string name, string defaultValue, string displayText = null) =>
            Register(section, name, defaultValue);
        public static bool GetBool(string section, string name) => bool.Parse(GetString(section, name));
        public static string GetString(string section, string name) => categories[section][name];

        /// <summary>Writes a missing entry with its default; an entry in the file keeps its value.</summary>
        private static void Register(string section, string name, string defaultValue)
        {
            RegisterCategory(section, section);
            if (categories[section].TryAdd(name, defaultValue)) Save();
        }

        private static void Load()
        {
            if (categories != null) return;
            categories = new();
            if (!File.Exists(filePath)) return;
            Dictionary<string, string> current = null;
            foreach (string line in File.ReadAllLines(filePath).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) categories[line[1..^1]] = current = new();
                else if (current != null && line.Contains('=')) current[line[..line.IndexOf('=')].Trim()] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllLines(filePath, categories.SelectMany(c => new[] { $"[{c.Key}]" }.Concat(c.Value.Select(e => $"{e.Key} = {e.Value}")).Append("")));
        }
    }
}
