/*
 * Stand-in for UnityEngine's object model: a small scene of GameObjects, their components and
 * transforms. Objects made with new GameObject or Instantiate are in the scene; objects loaded from
 * a bundle are assets and are not. A destroyed object compares equal to null and converts to false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object : Il2CppSystem.Object
    {
        private static int nextInstanceID = 1;
        private int instanceID = nextInstanceID++;
        internal bool destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceID;

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
        public static bool operator ==(Object a, Object b) => a ? (bool)b && ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && !this;
        public override int GetHashCode() => instanceID;
        public override string ToString() => name;

        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject) gameObject.DestroyTree();
            else if (obj is Component component) { component.gameObject.components.Remove(component); component.destroyed = true; }
            else if (obj is not null) obj.destroyed = true;
        }
        /// <summary>Marks the root of the object's tree to stay when a level loads.</summary>
        public static void DontDestroyOnLoad(Object obj)
        {
            GameObject gameObject = obj as GameObject ?? (obj as Component)?.gameObject;
            if (gameObject) gameObject.transform.root.gameObject.keepOnLoad = true;
        }
        /// <summary>The components of type T on the active objects of the scene.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.scene.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();

        /// <summary>
        /// Clones the whole tree of the original with its components into the scene, names the
        /// clone "&lt;name&gt;(Clone)" and points references inside the tree at the clone.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject root = original as GameObject ?? (original as Component)?.gameObject;
            if (!root) throw new ArgumentException("The object to instantiate is null.");
            Dictionary<object, object> clones = new(ReferenceEqualityComparer.Instance);
            foreach (GameObject gameObject in root.Tree())
            {
                clones[gameObject] = gameObject.Copy();
                foreach (Component component in gameObject.components) clones[component] = component.Copy();
            }
            foreach (object clone in clones.Values.ToList()) RemapFields(clone, clones);
            GameObject rootClone = (GameObject)clones[root];
            // Unparenting keeps the original's world position and rotation.
            rootClone.transform.parent = null;
            rootClone.name = root.name + "(Clone)";
            foreach (GameObject gameObject in rootClone.Tree()) { gameObject.keepOnLoad = false; GameObject.scene.Add(gameObject); }
            return (T)clones[original];
        }

        private Object Copy()
        {
            Object copy = (Object)MemberwiseClone();
            copy.instanceID = nextInstanceID++;
            return copy;
        }

        private static void RemapFields(object target, Dictionary<object, object> clones)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.FieldType.IsValueType) field.SetValue(target, Remap(field.GetValue(target), clones));
                }
            }
        }

        /// <summary>
        /// Objects of the tree become their clones, other Unity objects stay shared, lists are
        /// copied, and nested plain data of the game is copied deeply.
        /// </summary>
        private static object Remap(object value, Dictionary<object, object> clones)
        {
            switch (value)
            {
                case null or string or Delegate: return value;
                case Object obj: return clones.TryGetValue(obj, out object clone) ? clone : obj;
                case Events.UnityEvent: return new Events.UnityEvent();
                case Array array:
                    Array arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < arrayCopy.Length; i++) arrayCopy.SetValue(Remap(array.GetValue(i), clones), i);
                    return arrayCopy;
                case IList list:
                    IList listCopy = (IList)Activator.CreateInstance(list.GetType());
                    foreach (object item in list) listCopy.Add(Remap(item, clones));
                    return listCopy;
            }
            if (value.GetType().Assembly != typeof(Object).Assembly) return value;
            object copy = value.GetType().GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
            RemapFields(copy, clones);
            return copy;
        }
    }
}
