/*
 * Finds bundle files under the user's custom items folder, loads each bundle and turns the
 * children of its parent prefab into item records. Each record is added both to a global list and
 * to a per-bundle list. Settings come from a shared ItemSettings object when the bundle has one,
 * or else from marker children on each item. Bundles stay loaded and are tracked so that a debug
 * reload can clear the lists, unload them and load again. A legacy format with a single prefab is
 * still accepted.
 */
using BoneworksModdingToolkit;
using StressLevelZero.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace CustomItemsFramework
{
    internal static class ItemLoading
    {
        /// <summary>
        /// The title is the item's object name; the spawn menu and GetCustomItem use it as the
        /// item's key.
        /// </summary>
        internal struct ItemData
        {
            public GameObject gameObject;
            public string title;
            public int poolAmount;
            public CategoryFilters category;
            public bool hideInSpawnMenu;

            public ItemData(GameObject gameObject, string name, int poolAmount, CategoryFilters category, bool hideInSpawnMenu)
            {
                this.gameObject = gameObject;
                title = name;
                this.poolAmount = poolAmount;
                this.category = category;
                this.hideInSpawnMenu = hideInSpawnMenu;
            }
        }
        /// <summary>
        /// Groups the items of one bundle under the bundle's file name without its extension.
        /// </summary>
        internal struct BundleData
        {
            public string bundleName;
            public List<ItemData> items;

            public BundleData(string bundleName, List<ItemData> items)
            {
                this.bundleName = bundleName;
                this.items = items;
            }
        }
        /// <summary>
        /// Holds the name and the category prefix of one item for the verbose log line.
        /// </summary>
        private struct VerboseLoggingInfo
        {
            public string name;
            public string category;

            public VerboseLoggingInfo(string name, string category)
            {
                this.name = name;
                this.category = category;
            }
        }
        /// <summary>
        /// Ensures the success header is printed once per process; nothing here resets it, so
        /// reloads do not repeat it.
        /// </summary>
        private static bool hasStartedLoggingSuccess = false;
        private static bool isModActive { get => CustomItemsMod.isModActive; set => CustomItemsMod.isModActive = value; }
        /// <summary>
        /// Relative to the user data directory and ending in a separator, so file names can be
        /// appended directly.
        /// </summary>
        internal static string customItemsLocalDir = "CustomItems" + Path.DirectorySeparatorChar;
        internal static string customItemsFullDir;
        internal static string parentObjectName = "CustomItems.prefab";
        internal static string oldCompatibilityName = "CustomGun.prefab";
        internal static List<ItemData> itemDatas = new();
        internal static List<BundleData> bundleDatas = new();
        internal static List<AssetBundle> assetBundles = new();

        internal static string categoryName = "Category";
        internal static string poolAmountName = "PoolAmount";
        internal static string hideInMenuName = "HideInMenu";
        internal static void Setup()
        {
            customItemsFullDir = AssetBundles.userDataDir + customItemsLocalDir;
            // Creates the folder under the current directory if it is missing and does nothing if
            // it already exists.
            Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), customItemsFullDir));
        }
        internal static void LoadItems(bool shouldLog)
        {
            List<string> files = GetFilesRecursive(customItemsFullDir);
            // With no bundle files the mod counts as inactive, which skips the disclaimer and the
            // item replacement at level initialization.
            isModActive = files.Count > 0;
            if (!isModActive) return;
            for (int i = 0; i < files.Count; i++)
            {
                LoadFilesFromBundle(files[i], shouldLog);
            }
            if (shouldLog) Console.WritePostLoadLog();
        }
        internal static void LoadFilesFromBundle(string fileName, bool shouldLog)
        {
            AssetBundle assetBundle = null;
            // Files are listed relative to the full directory, so prefixing the local directory
            // gives the path that LoadBundle expects.
            if (AssetBundles.LoadBundle(customItemsLocalDir + fileName, false, ref assetBundle))
            {
                Il2CppSystem.Object parentObject = assetBundle.LoadAsset(parentObjectName);
                if (parentObject != null)
                {
                    // Marking the bundle and each item keeps them from being released by Unity's
                    // unused-asset cleanup on scene changes.
                    assetBundle.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    List<ItemData> itemsFromBundle = new List<ItemData>();
                    GameObject parentGameObject = parentObject.Cast<GameObject>();
                    int loadedCount = 0;
                    // Starts at the child count and loses one for the ItemSettings child, so a
                    // parent with five children, one of them ItemSettings, reports a total of 4.
                    int totalCount = parentGameObject.transform.childCount;
                    List<VerboseLoggingInfo> verboseNames = new List<VerboseLoggingInfo>();
                    for (int k = 0; k < parentGameObject.transform.childCount; k++)
                    {
                        // An item that throws is skipped; it is neither counted nor added to any
                        // item list, and its exception's text goes to Console.exceptions.
                        try
                        {
                            GameObject item = parentGameObject.transform.GetChild(k).gameObject;
                            item.hideFlags = HideFlags.DontUnloadUnusedAsset;
                            // The ItemSettings child holds configuration only and is not an item.
                            if (item.name == "ItemSettings")
                            {
                                totalCount--;
                                continue;
                            }
                            ItemShaders.FixObjectShader(item);
                            // Non-null whenever the parent has an ItemSettings child; otherwise
                            // the item's own marker children supply the values.
                            var itemSettings = ItemSettingsManager.GetItemSettings(parentGameObject, item);
                            if (itemSettings != null)
                            {
                                CategoryFilters category = itemSettings.category;
                                int poolAmount = itemSettings.poolAmount;
                                ItemData itemData = new(item, item.name, poolAmount, category, itemSettings.hideInMenu);
                                itemDatas.Add(itemData);
                                itemsFromBundle.Add(itemData);
                                // Turns an enum name such as GUNS into "Guns/", while hidden items
                                // get no prefix.
                                string categoryPrefix = itemSettings.hideInMenu ? "" : $"{CultureInfo.CurrentCulture.TextInfo.ToTitleCase(category.ToString().ToLower())}/";
                                verboseNames.Add(new(item.name, categoryPrefix));
                                loadedCount++;
                                continue;
                            }
                            else
                            {
                                // Defaults used when the item has no markers.
                                int category = 7;
                                int poolAmount = 10;
                                Transform hideInMenu = item.transform.Find(hideInMenuName);

                                // Reads the Category child's first child name as an integer;
                                // without that child, the first child of the item's last child is
                                // read instead, and the default stays when that is missing or not
                                // an integer.
                                Transform categoryTransform = item.transform.Find(categoryName);
                                if (categoryTransform != null) category = Convert.ToInt32(categoryTransform.GetChild(0).name);
                                else if (item.transform.childCount > 0 && item.transform.GetChild(item.transform.childCount - 1).childCount > 0 && int.TryParse(item.transform.GetChild(item.transform.childCount - 1).GetChild(0).name, out int lastChildCategory)) category = lastChildCategory;

                                Transform poolAmountTransform = item.transform.Find(poolAmountName);
                                if (poolAmountTransform != null) poolAmount = Convert.ToInt32(poolAmountTransform.GetChild(0).name);
                                ItemData itemData = new(item, item.name, poolAmount, (CategoryFilters)category, hideInMenu != null);
                                itemDatas.Add(itemData);
                                itemsFromBundle.Add(itemData);
                                string categoryPrefix = (hideInMenu != null) ? "" : $"{CultureInfo.CurrentCulture.TextInfo.ToTitleCase(((CategoryFilters)category).ToString().ToLower())}/";
                                verboseNames.Add(new(item.name, categoryPrefix));
                                loadedCount++;
                            }
                        }
                        catch (Exception e) { Console.exceptions.Add(e.ToString()); }
                    }
                    // A bundle with no loaded items is logged as failed but is still kept loaded
                    // and recorded below.
                    if (loadedCount > 0)
                    {
                        Console.successfulBundles.Add(fileName);
                        if (!hasStartedLoggingSuccess)
                        {
                            MelonLoader.MelonLogger.Log("Successfully loaded items from the following bundles:");
                            hasStartedLoggingSuccess = true;
                        }
                        if (shouldLog)
                        {
                            Console.LogSuccess(fileName, loadedCount, totalCount);
                            if (Preferences.useVerboseLogging)
                            {
                                // Verbose names are printed in the reverse of their loading order.
                                for (int c = verboseNames.Count - 1; c >= 0; c--) MelonLoader.MelonLogger.Log("    - " + verboseNames[c].category + verboseNames[c].name);
                            }
                        }
                    }
                    else Console.failedBundles.Add(fileName);
                    // Tracked so that UnloadAssetBundles can release the bundle on a debug reload.
                    assetBundles.Add(assetBundle);
                    // The item list is copied into a new list for the bundle record.
                    bundleDatas.Add(new(Path.GetFileNameWithoutExtension(fileName), new(itemsFromBundle)));
                    return;
                }
                // A bundle without the parent prefab but with the legacy prefab becomes a single
                // item titled "Funny Gun", with pool 10 and the default category, shown in the
                // menu. That bundle is tracked in assetBundles, as is one with neither prefab, but
                // is not added to bundleDatas.
                assetBundles.Add(assetBundle);
                Il2CppSystem.Object legacyObject = assetBundle.LoadAsset(oldCompatibilityName);
                if (legacyObject != null)
                {
                    GameObject gameObject = legacyObject.Cast<GameObject>();
                    gameObject.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    ItemShaders.FixObjectShader(gameObject);
                    itemDatas.Add(new(gameObject, "Funny Gun", 10, default(CategoryFilters), false));
                    Console.successfulBundles.Add(fileName);
                    if (!hasStartedLoggingSuccess)
                    {
                        MelonLoader.MelonLogger.Log("Successfully loaded items from the following bundles:");
                        hasStartedLoggingSuccess = true;
                    }
                    if (shouldLog) Console.LogSuccess(fileName, 1, 1);
                    return;
                }
            }
            // Reached when the bundle fails to load or holds neither prefab.
            Console.failedBundles.Add(fileName);
        }
        /// <summary>
        /// Collects files whose path contains ".melon" and returns each path as the part after the
        /// full directory, so "&lt;full dir&gt;guns\a.melon" becomes "guns\a.melon". Folders ending
        /// in "-ignore" or "_ignore" are skipped with everything inside them.
        /// </summary>
        private static List<string> GetFilesRecursive(string path)
        {
            List<string> files = new List<string>();
            string[] fileArray = Directory.GetFiles(path);
            foreach (string file in fileArray)
            {
                if (file.Contains(".melon")) files.Add(file.Split(new string[] { customItemsFullDir }, System.StringSplitOptions.None)[1]);
            }
            string[] directoryArray = Directory.GetDirectories(path);
            foreach (string dir in directoryArray)
            {
                if (dir.EndsWith("-ignore") || dir.EndsWith("_ignore")) continue;
                files.AddRange(GetFilesRecursive(dir));
            }
            return files;
        }
        /// <summary>
        /// Only empties the lists; the bundles stay loaded until UnloadAssetBundles runs.
        /// </summary>
        internal static void ClearItemDatas()
        {
            itemDatas.Clear();
            bundleDatas.Clear();
        }
        internal static void UnloadAssetBundles()
        {
            for (int i = 0; i < assetBundles.Count; i++)
            {
                // Unload(true) also destroys objects loaded from the bundle, so the references to
                // them must be dropped before this call.
                assetBundles[i].Unload(true);
            }
            assetBundles.Clear();
        }
    }
}
