/*
 * Loads skin bundles from the user's custom skins folder and reskins level objects. A skin bundle
 * holds a parent prefab whose children are the skins: each is named after the level object it
 * reskins and carries a Renderer whose materials are the skin. Bundles and skins stay loaded for
 * the whole session, and each level load gives the matching renderers the skin's materials.
 */
using BoneworksModdingToolkit;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CustomItemsFramework.Skins
{
    public static class CustomSkins
    {
        /// <summary>
        /// Relative to the user data directory and ending in a separator, as in ItemLoading.
        /// </summary>
        private static string customSkinsLocalDir = "CustomSkins" + Path.DirectorySeparatorChar;
        private static string parentObjectName = "CustomSkins.prefab";
        private static List<GameObject> skins = new();

        public static void OnApplicationStart()
        {
            string customSkinsFullDir = AssetBundles.userDataDir + customSkinsLocalDir;
            Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), customSkinsFullDir));
            foreach (string file in Directory.GetFiles(customSkinsFullDir, "*.melon"))
            {
                LoadSkinsFromBundle(Path.GetFileName(file));
            }
        }
        private static void LoadSkinsFromBundle(string fileName)
        {
            AssetBundle assetBundle = null;
            if (AssetBundles.LoadBundle(customSkinsLocalDir + fileName, false, ref assetBundle))
            {
                Il2CppSystem.Object parentObject = assetBundle.LoadAsset(parentObjectName);
                if (parentObject != null)
                {
                    assetBundle.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    Transform parentTransform = parentObject.Cast<GameObject>().transform;
                    for (int i = 0; i < parentTransform.childCount; i++)
                    {
                        GameObject skin = parentTransform.GetChild(i).gameObject;
                        skin.hideFlags = HideFlags.DontUnloadUnusedAsset;
                        ItemShaders.FixObjectShader(skin);
                        skins.Add(skin);
                    }
                    MelonLoader.MelonLogger.Log($"{parentTransform.childCount} skins in {fileName}");
                    return;
                }
            }
            MelonLoader.MelonLogger.Log("Failed to load skins from " + fileName);
        }
        /// <summary>
        /// Renderers of inactive objects are not found, so they keep their materials.
        /// </summary>
        public static void OnLevelWasLoaded()
        {
            foreach (Renderer renderer in Object.FindObjectsOfType<Renderer>())
            {
                foreach (GameObject skin in skins)
                {
                    Renderer skinRenderer = skin.GetComponent<Renderer>();
                    if (skin.name == renderer.gameObject.name && skinRenderer != null) renderer.materials = skinRenderer.materials;
                }
            }
        }
    }
}
