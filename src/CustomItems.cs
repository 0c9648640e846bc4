/*
 * Mod entry point. At startup it sets up preferences, the loader and the hooks before loading
 * items and adding them to the spawn menu. On level loads it notifies listeners of each item
 * prefab, and in debug mode it fully reloads every bundle. It shows a disclaimer at level
 * initialization while the mod is active, and lets other code clone a loaded item by title.
 */
using BoneworksModdingToolkit;
using CustomItemsFramework.FireModes;
using CustomItemsFramework.ItemReplacement;
using CustomItemsFramework.Skins;
using MelonLoader;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace CustomItemsFramework
{
    public class CustomItemsMod : MelonMod
    {
        internal static bool isModActive = true;
        /// <summary>
        /// Each handler receives the item's prefab rather than a spawned copy.
        /// </summary>
        public static event Action<GameObject> OnItemAdded;
        /// <summary>
        /// Counts every level load, including level 0, so it can detect the second load.
        /// </summary>
        private int levelsLoaded = 0;
        public override void OnApplicationStart()
        {
            // Preferences are set up first because the later steps read their flags.
            Preferences.Setup();
            ItemLoading.Setup();
            VersionChecking.CheckVersion(this, "https://bonetome.com/boneworks/code/95/");
            ItemEnhancements.Setup();
            CustomSkins.OnApplicationStart();
            FireModesController.OnApplicationStart();
            // Items must be loaded before AddItemsToSpawnMenu, which reads the list filled here.
            ItemLoading.LoadItems(true);
            AddItemsToSpawnMenu(false);
            if (Preferences.itemReplacement) ItemReplacer.Setup();
        }
        public override void OnLevelWasLoaded(int level)
        {
            levelsLoaded++;
            if (level == 0) return;
            // Listeners are notified once, on the second load overall, provided that load is not
            // level 0; level 0 loads still raise the count before returning.
            if (levelsLoaded == 2) InvokeOnItemAdded();
            CustomSkins.OnLevelWasLoaded();

            // In debug mode every load rebuilds everything. Menu entries are removed and the
            // keep-alive flags cleared while the references are still valid. The lists are then
            // emptied, the bundles unloaded and the caches cleared, after which items are loaded
            // again, re-added with replacement and announced to listeners.
            if (Preferences.debugMode)
            {
                for (int i = 0; i < ItemLoading.itemDatas.Count; i++)
                {
                    SpawnMenu.RemoveItem(ItemLoading.itemDatas[i].title);
                    ItemLoading.itemDatas[i].gameObject.hideFlags = HideFlags.None;
                }
                ItemLoading.ClearItemDatas();
                ItemLoading.UnloadAssetBundles();
                ItemShaders.fixedMaterials.Clear();
                ItemReplacer.ResetReplacements();
                Console.ClearLogs();
                ItemLoading.LoadItems(false);
                AddItemsToSpawnMenu(true);
                InvokeOnItemAdded();
            }
        }
        public override void OnLevelWasInitialized(int level)
        {
            if (!isModActive) return;
            // The disclaimer is skipped only when Preferences.dave is set.
            if (!Preferences.dave) DisclaimerUI.CreateText();
            if (level != 0 && Preferences.itemReplacement) ItemReplacer.OnLevelWasInitialized();
        }
        public override void OnUpdate()
        {
            FireModesController.OnUpdate();
        }
        /// <summary>
        /// Matches titles ignoring case and returns an active clone of the first match, or null
        /// when none matches. If instantiating a match throws, the search moves on to the next item
        /// with the same title.
        /// </summary>
        public static GameObject GetCustomItem(string name)
        {
            string itemName = name.ToLower();
            for (int i = 0; i < ItemLoading.itemDatas.Count; i++)
            {
                if (ItemLoading.itemDatas[i].title.ToLower() == itemName)
                {
                    try
                    {
                        GameObject gameObject = UnityEngine.Object.Instantiate(ItemLoading.itemDatas[i].gameObject);
                        gameObject.SetActive(true);
                        return gameObject;
                    }
                    catch { }
                }
            }
            return null;
        }
        private void InvokeOnItemAdded()
        {
            for (int i = 0; i < ItemLoading.itemDatas.Count; i++)
            {
                if (ItemLoading.itemDatas[i].gameObject != null)
                {
                    OnItemAdded?.Invoke(ItemLoading.itemDatas[i].gameObject);
                }
            }
        }
        /// <summary>
        /// Items marked hidden are skipped; replaceExistingItems is passed on so a reload can
        /// overwrite entries with the same title.
        /// </summary>
        private void AddItemsToSpawnMenu(bool replaceExistingItems)
        {
            for (int i = 0; i < ItemLoading.itemDatas.Count; i++)
            {
                var itemData = ItemLoading.itemDatas[i];
                if (itemData.hideInSpawnMenu) continue;

                SpawnMenu.AddItem(itemData.gameObject, itemData.title, itemData.poolAmount, itemData.category, replaceExistingItems);
            }
        }
    }
    internal static class DisclaimerUI
    {
        private static Canvas canvas;

        /// <summary>
        /// The canvas is built once and kept across scenes, so later calls do nothing while it
        /// exists. It scales against a 1920x1080 reference so the red text keeps its size at any
        /// resolution.
        /// </summary>
        public static void CreateText()
        {
            if (canvas == null)
            {
                canvas = new GameObject("DisclaimerCanvas").AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.worldCamera = Camera.current;
                CanvasScaler scaler = canvas.gameObject.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                scaler.referenceResolution = new Vector2(1920, 1080);
                GameObject.DontDestroyOnLoad(canvas.gameObject);

                Text disclaimerText = UI.CreateText(canvas, "", 1, new Vector2(500, 100), new Vector2(1f, 0), new Vector2(-10f, 0f), UI.AnchorType.BottomRight, UnityEngine.TextAnchor.LowerRight);
                disclaimerText.text = "NOT ALL WEAPONS/ITEMS ARE OFFICIAL";
                disclaimerText.color = Color.red;
                disclaimerText.fontSize = 25;
                disclaimerText.GetComponent<RectTransform>().localScale = Vector3.one;
                disclaimerText.GetComponent<RectTransform>().sizeDelta = new Vector2(500, 100);
            }
        }
    }
}
