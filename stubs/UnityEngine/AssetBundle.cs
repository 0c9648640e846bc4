/*
 * Stand-in for UnityEngine's AssetBundle. A stand-in bundle file is JSON: asset name -> object
 * tree, each object {name, active, position, rotation (Euler degrees), scale,
 * components: {TypeName: {member: value}}, children: [...]}. A member that refers to an object or
 * component is written as its path from the asset's root object, as Transform.Find takes it ("" is
 * the root); nested plain data is a nested JSON object. A missing or malformed file fails to load,
 * and so does a file that a bundle not yet unloaded holds, as in Unity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private static readonly HashSet<string> loadedFiles = new();
        private readonly Dictionary<string, GameObject> assets = new();
        private string file;

        /// <summary>Returns null when the file is missing, malformed or already loaded.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            string file = Path.GetFullPath(path);
            if (loadedFiles.Contains(file)) return null;
            try
            {
                AssetBundle bundle = new() { name = Path.GetFileName(path), file = file };
                foreach (JProperty asset in JObject.Parse(File.ReadAllText(path)).Properties())
                {
                    bundle.assets[asset.Name] = BundleReader.Read((JObject)asset.Value, false);
                }
                loadedFiles.Add(file);
                return bundle;
            }
            catch (Exception) { return null; }
        }

        public Il2CppSystem.Object LoadAsset(string name) => assets.TryGetValue(name, out GameObject asset) && asset ? asset : null;

        /// <summary>With unloadAllLoadedObjects, destroys every object loaded from the bundle.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (GameObject asset in assets.Values) Destroy(asset);
            assets.Clear();
            loadedFiles.Remove(file);
            destroyed = true;
        }
    }

    /// <summary>Builds object trees from the JSON of stand-in bundles and level files.</summary>
    internal static class BundleReader
    {
        internal static GameObject Read(JObject json, bool inScene)
        {
            List<Action<GameObject>> fills = new();
            GameObject root = Build(json, null, inScene, fills);
            // Members are filled once the whole tree exists, so paths can point anywhere in it.
            foreach (Action<GameObject> fill in fills) fill(root);
            return root;
        }

        private static GameObject Build(JObject json, Transform parent, bool inScene, List<Action<GameObject>> fills)
        {
            GameObject gameObject = new((string)json["name"], inScene);
            gameObject.SetActive((bool?)json["active"] ?? true);
            Transform transform = gameObject.transform;
            transform.parent = parent;
            transform.localPosition = ReadVector(json["position"]) ?? Vector3.zero;
            Vector3 euler = ReadVector(json["rotation"]) ?? Vector3.zero;
            transform.localRotation = Quaternion.Euler(euler.x, euler.y, euler.z);
            transform.localScale = ReadVector(json["scale"]) ?? Vector3.one;
            foreach (JProperty entry in (json["components"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                Type type = typeof(Component).Assembly.GetTypes().Single(t => t.Name == entry.Name && typeof(Component).IsAssignableFrom(t));
                Component component = gameObject.Attach((Component)Activator.CreateInstance(type));
                fills.Add(root => Fill(component, (JObject)entry.Value, root));
            }
            foreach (JObject child in json["children"] ?? new JArray()) Build(child, transform, inScene, fills);
            return gameObject;
        }

        private static void Fill(object target, JObject members, GameObject root)
        {
            foreach (JProperty member in members.Properties())
            {
                PropertyInfo property = target.GetType().GetProperty(member.Name) ?? throw new MissingMemberException(target.GetType().Name, member.Name);
                property.SetValue(target, ReadValue(member.Value, property.PropertyType, root));
            }
        }

        private static object ReadValue(JToken value, Type type, GameObject root)
        {
            if (value.Type == JTokenType.Null) return null;
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                string path = (string)value;
                Transform found = path == "" ? root.transform : root.transform.Find(path) ?? throw new ArgumentException("No object at " + path);
                return type == typeof(GameObject) ? found.gameObject : found.GetComponent(type);
            }
            if (type == typeof(Vector3)) return ReadVector(value);
            if (type.IsArray || typeof(IList).IsAssignableFrom(type) && type.IsGenericType)
            {
                Type itemType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                List<object> items = value.Select(item => ReadValue(item, itemType, root)).ToList();
                IList list = type.IsArray ? Array.CreateInstance(itemType, items.Count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < items.Count; i++) { if (type.IsArray) list[i] = items[i]; else list.Add(items[i]); }
                return list;
            }
            if (value is JObject members)
            {
                object data = Activator.CreateInstance(type);
                Fill(data, members, root);
                return data;
            }
            return value.ToObject(type);
        }

        private static Vector3? ReadVector(JToken value) =>
            value == null ? null : new Vector3((float)value[0], (float)value[1], (float)value[2]);
    }
}
