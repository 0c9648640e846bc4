/*
 * Holds the mod's name, author, version and download link as constants, which the assembly-level
 * MelonInfo attribute passes to MelonLoader when registering CustomItemsMod.
 */
using BoneworksModdingToolkit;
using CustomItemsFramework;
using CustomItemsFramework.FireModes;
using CustomItemsFramework.ItemReplacement;
using MelonLoader;
using System;
using UnityEngine;

[assembly: MelonInfo(typeof(CustomItemsMod), BuildInfo.Name, BuildInfo.Version, BuildInfo.Author, BuildInfo.DownloadLink)]

namespace CustomItemsFramework
{
    public static class BuildInfo
    {
        public const string Name = "Custom Items Framework";
        public const string Author = "Example Author";
        public const string Company = null;
        public const string Version = "1.4.1";
        public const string DownloadLink = null;
    }
}
