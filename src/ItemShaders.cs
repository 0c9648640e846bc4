/*
 * Bundled materials carry copies of the game's shaders that do not render in the game, so each
 * material is given the game's own shader of the same name. Each material is fixed once; the debug
 * reload clears the list so reloaded materials are fixed again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CustomItemsFramework
{
    internal static class ItemShaders
    {
        internal static List<Material> fixedMaterials = new();

        /// <summary>
        /// Covers every renderer of the object and its children, inactive ones included.
        /// </summary>
        internal static void FixObjectShader(GameObject gameObject)
        {
            foreach (Renderer renderer in gameObject.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.materials)
                {
                    if (material == null || material.shader == null || fixedMaterials.Contains(material)) continue;
                    material.shader = Shader.Find(material.shader.name);
                    fixedMaterials.Add(material);
                }
            }
        }
    }
}
