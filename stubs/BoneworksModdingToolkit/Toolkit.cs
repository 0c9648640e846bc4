/*
 * Stand-in for the game's modding toolkit (BoneworksModdingToolkit): bundle loading from the user
 * data folder, the spawn menu's entries, UI text, the version check, and hooks on the game's
 * methods made with Lib.Harmony.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using StressLevelZero.Data;
using StressLevelZero.Interaction;
using StressLevelZero.Props.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace BoneworksModdingToolkit
{
    public static class AssetBundles
    {
        public static string userDataDir = "UserData" + Path.DirectorySeparatorChar;

        /// <summary>Loads the bundle at the path under the user data folder; false when it fails.</summary>
        public static bool LoadBundle(string path, bool logFailure, ref AssetBundle assetBundle)
        {
            assetBundle = AssetBundle.LoadFromFile(userDataDir + path);
            if (assetBundle == null && logFailure) MelonLogger.LogWarning("Failed to load bundle " + path);
            return assetBundle != null;
        }
    }

    public static class SpawnMenu
    {
        public record Entry(string title, GameObject prefab, int poolAmount, CategoryFilters category);
        public static readonly List<Entry> entries = new();

        /// <summary>Without replaceExisting, an entry that has the title already stays.</summary>
        public static void AddItem(GameObject prefab, string title, int poolAmount, CategoryFilters category, bool replaceExisting = false)
        {
            int index = entries.FindIndex(e => e.title == title);
            Entry entry = new(title, prefab, poolAmount, category);
            if (index < 0) entries.Add(entry);
            else if (replaceExisting) entries[index] = entry;
        }
        public static void RemoveItem(string title) => entries.RemoveAll(e => e.title == title);
    }

    public static class UI
    {
        public enum AnchorType { BottomRight }

        /// <summary>Puts a Text, on an object of its own, under the canvas.</summary>
        public static Text CreateText(Canvas canvas, string text, int scale, Vector2 sizeDelta, Vector2 pivot, Vector2 anchoredPosition, AnchorType anchorType, TextAnchor alignment)
        {
            RectTransform rectTransform = new() { sizeDelta = sizeDelta, localScale = Vector3.one * scale };
            GameObject gameObject = new("Text", true, rectTransform);
            rectTransform.parent = canvas.transform;
            Text label = gameObject.AddComponent<Text>();
            label.text = text;
            label.alignment = alignment;
            return label;
        }
    }

    public static class VersionChecking
    {
        /// <summary>The mod's page can't be reached here, so this only says what it would check.</summary>
        public static void CheckVersion(MelonMod mod, string url)
        {
            Assembly assembly = mod.GetType().Assembly;
            MelonLogger.Write(assembly, $"Version {assembly.GetCustomAttribute<MelonInfoAttribute>()?.Version}; the newest version would be checked at {url}");
        }
    }
}

namespace BoneworksModdingToolkit.BoneHook
{
    public static class CustomHooks
    {
        private static readonly Harmony harmony = new("BoneworksModdingToolkit.BoneHook");

        /// <summary>Patches the original with the hook, as a prefix when isPrefix is set, else a postfix.</summary>
        public static void CreateHook(MethodInfo original, MethodInfo hook, bool isPrefix = false)
        {
            if (isPrefix) harmony.Patch(original, prefix: new HarmonyMethod(hook));
            else harmony.Patch(original, postfix: new HarmonyMethod(hook));
        }
    }

    public static class GunHooks
    {
        /// <summary>Raised after each shot of a gun.</summary>
        public static event Action<Gun> OnGunFire;
        static GunHooks() => CustomHooks.CreateHook(typeof(Gun).GetMethod(nameof(Gun.OnFire)), typeof(GunHooks).GetMethod(nameof(OnFirePostfix), BindingFlags.NonPublic | BindingFlags.Static));
        private static void OnFirePostfix(Gun __instance) => OnGunFire?.Invoke(__instance);
    }

    public static class PlayerHooks
    {
        /// <summary>Raised each time the player grabs an object.</summary>
        public static event Action<GameObject> OnPlayerGrabObject;
        static PlayerHooks() => CustomHooks.CreateHook(typeof(Hand).GetMethod(nameof(Hand.AttachObject)), typeof(PlayerHooks).GetMethod(nameof(AttachObjectPostfix), BindingFlags.NonPublic | BindingFlags.Static));
        private static void AttachObjectPostfix(GameObject objectToAttach) => OnPlayerGrabObject?.Invoke(objectToAttach);
    }
}
