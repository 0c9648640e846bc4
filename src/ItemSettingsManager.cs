/*
 * Reads per-item settings from a shared ItemSettings child of a bundle's parent prefab, where a
 * child named after each item holds marker children. The presence of a marker, or its first
 * child's name parsed as an integer, supplies each value.
 */
using StressLevelZero.Data;
using UnityEngine;

namespace CustomItemsFramework
{
    [System.Serializable]
    public class ItemSettings
    {
        public CategoryFilters category;
        public int poolAmount;
        public bool hideInMenu;
        public ItemSettings(bool hideInMenu)
        {
            this.hideInMenu = hideInMenu;
        }
    }
    internal static class ItemSettingsManager
    {
        /// <summary>
        /// Returns null when there is no ItemSettings child, so the caller falls back to per-item
        /// markers. An item without its own entry comes back hidden from the menu, and a hidden
        /// item keeps the default category and a pool amount of zero.
        /// </summary>
        internal static ItemSettings GetItemSettings(GameObject customItems, GameObject item)
        {
            Transform itemSettings = customItems.transform.Find("ItemSettings");
            if (itemSettings == null) return null;

            Transform itemSettingsValue = itemSettings.Find(item.name);
            if (itemSettingsValue == null) return new ItemSettings(true);

            ItemSettings settings = new(false);
            settings.hideInMenu = GetHideInMenu(itemSettingsValue);

            if (settings.hideInMenu) return settings;

            settings.category = GetCategory(itemSettingsValue);
            settings.poolAmount = GetPoolAmount(itemSettingsValue);
            return settings;
        }
        private static bool GetHideInMenu(Transform settingsObj)
        {
            Transform hideInMenu = settingsObj.Find("HideInMenu");
            return (hideInMenu != null);
        }
        private static int GetPoolAmount(Transform settingsObj)
        {
            Transform poolAmountTransform = settingsObj.Find("PoolAmount");
            // A missing marker or child, or a name that is not an integer, gives 10.
            if (poolAmountTransform != null && poolAmountTransform.childCount > 0 && int.TryParse(poolAmountTransform.GetChild(0).name, out int poolAmount)) return poolAmount;
            return 10;
        }
        private static CategoryFilters GetCategory(Transform settingsObj)
        {
            Transform categoryTransform = settingsObj.Find("Category");
            if (categoryTransform != null && categoryTransform.childCount > 0 && int.TryParse(categoryTransform.GetChild(0).name, out int category)) return (CategoryFilters)category;
            // A missing marker or child, or a name that is not an integer, gives GUNS.
            return CategoryFilters.GUNS;
        }
    }
}
