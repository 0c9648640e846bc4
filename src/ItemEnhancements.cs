/*
 * Extends guns and grabbable items through markers that the item author places as named child
 * objects. Before a gun fires, a hook decides how its muzzle flash should look and how large its
 * casing should be. Hooks on the flare spawner and the casing spawner then read those decisions.
 * The flash choice is held in a static field, and the casing scales wait in a first-in, first-out
 * queue that pairs each shot with the casing it spawns. Separately, grabbing an object can call a
 * method or set a property on one of its components, as named by "PATH=", "COMPONENT=",
 * "FUNCTION=", "BOOL=", "NUMBER=" and "VALUE=" child names. All handlers catch their own
 * exceptions, so a malformed item never stops the game's code.
 */
using BoneworksModdingToolkit.BoneHook;
using HarmonyLib;
using MelonLoader;
using StressLevelZero.Props.Weapons;
using StressLevelZero.Pool;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnhollowerBaseLib;
using UnhollowerRuntimeLib;
using UnityEngine;

namespace CustomItemsFramework
{
    internal static class ItemEnhancements
    {
        /// <summary>
        /// Default lets the game spawn its own flare, Silenced replaces it with a smaller flare,
        /// and None suppresses it.
        /// </summary>
        private enum MuzzleFlashType { Default, Silenced, None }
        private static readonly string instantiateOnFireTransformName = "InstantiateOnFire";
        private static readonly string noMuzzleFlashName = "NoMuzzleFlash";
        private static readonly string silencedMuzzleFlashName = "SilencedMuzzleFlash";
        private static readonly string forceMuzzleFlashName = "ForceMuzzleFlash";
        private static readonly string casingScaleName = "BulletCasingScale";
        private static readonly string onGrabbedName = "OnGrabbed";
        private static readonly string pathIdentifier = "PATH=";
        private static readonly string componentIdentifier = "COMPONENT=";
        private static readonly string functionIdentifier = "FUNCTION=";
        private static readonly string boolIdentifier = "BOOL=";
        private static readonly string numberIdentifier = "NUMBER=";
        private static readonly string valueIdentifier = "VALUE=";
        /// <summary>
        /// Written by the fire prefix for the gun about to fire and read by the flare prefix, so it
        /// relies on the flare being spawned after that gun's fire prefix has run.
        /// </summary>
        private static MuzzleFlashType muzzleFlashType = MuzzleFlashType.Default;
        /// <summary>
        /// The fire prefix enqueues one scale for each shot that passes its casing check, and the
        /// casing postfix dequeues one for each casing spawned, so scales are matched to casings in
        /// firing order.
        /// </summary>
        private static Queue<Vector3> casingScales = new();

        public static void Setup()
        {
            GunHooks.OnGunFire += OnGunFire;
            // The fire prefix must run before the game's OnFire so that the flash type and casing
            // scale are settled before the flare and casing are spawned.
            CustomHooks.CreateHook(typeof(Gun).GetMethod("OnFire", AccessTools.all), typeof(ItemEnhancements).GetMethod("OnGunFirePrefix", AccessTools.all), true);
            // Only the overload taking position, rotation and flare type is hooked, so the
            // prefix's own call, which also passes a scale, goes to a different overload.
            MethodInfo originalSpawnFlare = typeof(PoolSpawner).GetMethod("SpawnMuzzleFlare", AccessTools.all, null, new Type[] { typeof(Vector3), typeof(Quaternion), typeof(PoolSpawner.MuzzleFlareType) }, null);
            CustomHooks.CreateHook(originalSpawnFlare, typeof(ItemEnhancements).GetMethod("SpawnMuzzleFlarePrefix", AccessTools.all), true);
            MethodInfo originalSpawnBulletCasing = typeof(PoolSpawner).GetMethod("SpawnBulletCasing", AccessTools.all);
            CustomHooks.CreateHook(originalSpawnBulletCasing, typeof(ItemEnhancements).GetMethod("SpawnBulletCasingPostfix", AccessTools.all));
            PlayerHooks.OnPlayerGrabObject += PlayerHooks_OnPlayerGrabObject;
        }
        /// <summary>
        /// Expected layout on the grabbed object: an active child whose name contains "OnGrabbed"
        /// holds "PATH=&lt;path&gt;" children. Under each of those, the first child is
        /// "COMPONENT=&lt;type name&gt;", and its first child is "FUNCTION=&lt;method&gt;",
        /// "BOOL=&lt;property&gt;" or "NUMBER=&lt;property&gt;", with an optional or required
        /// "VALUE=&lt;text&gt;" child. For example, PATH=Slide &gt; COMPONENT=&lt;type&gt; &gt;
        /// NUMBER=&lt;property&gt; &gt; VALUE=0.5 sets that property to 0.5 on the component of the
        /// Slide object.
        /// </summary>
        private static void PlayerHooks_OnPlayerGrabObject(GameObject obj)
        {
            try
            {
                for (int i = 0; i < obj.transform.childCount; i++)
                {
                    Transform child = obj.transform.GetChild(i);

                    if (child.name.Contains(onGrabbedName) && child.gameObject.activeSelf)
                    {
                        for (int p = 0; p < child.transform.childCount; p++)
                        {
                            Transform param = child.GetChild(p);

                            if (param.name.Contains(pathIdentifier))
                            {
                                string pathName = param.name.Replace(pathIdentifier, "");
                                // A path that matches nothing under the root falls back to the
                                // root transform of the grabbed item.
                                Transform foundSubObject = child.root.Find(pathName);
                                Transform objTransform = foundSubObject != null ? foundSubObject : child.root;

                                if (objTransform != null)
                                {
                                    Transform targetObjectComponent = param.GetChild(0);
                                    string customComponentName = targetObjectComponent.name.Replace(componentIdentifier, "");
                                    // The component name must be resolvable by Type.GetType, and
                                    // only the first COMPONENT child and its first setting child
                                    // are read.
                                    Type customComponentType = Type.GetType(customComponentName);
                                    Component customComponent = objTransform.GetComponent(Il2CppType.From(customComponentType));

                                    // TryCast is invoked through reflection because the component
                                    // type is known only at runtime; the result is the typed
                                    // wrapper that the later reflection calls act on.
                                    var castedCustomComponent = typeof(Il2CppObjectBase).GetMethod("TryCast").MakeGenericMethod(customComponentType).Invoke(customComponent, new object[] { });

                                    Transform targetFieldComponent = targetObjectComponent.GetChild(0);

                                    if (targetFieldComponent.name.Contains(functionIdentifier))
                                    {
                                        string fieldName = targetFieldComponent.name.Replace(functionIdentifier, "");
                                        MethodInfo[] methods = customComponentType.GetMethods();
                                        foreach (MethodInfo method in methods)
                                        {
                                            if (method.Name == fieldName)
                                            {
                                                // Only the first method with a matching name is
                                                // called, and it receives null for every parameter.
                                                // Reflection passes the default value for value-type
                                                // parameters.
                                                method.Invoke(castedCustomComponent, new object[method.GetParameters().Length]);
                                                break;
                                            }
                                        }
                                    }
                                    else if (targetFieldComponent.name.Contains(boolIdentifier))
                                    {
                                        string fieldName = targetFieldComponent.name.Replace(boolIdentifier, "");
                                        PropertyInfo property = customComponentType.GetProperty(fieldName, AccessTools.all);
                                        bool value;
                                        // With a VALUE child the property is set to the parsed
                                        // text, such as "true" or "False". Without one, the
                                        // current value is flipped, so each grab toggles it.
                                        if (targetFieldComponent.childCount > 0)
                                        {
                                            string amountString = targetFieldComponent.GetChild(0).name.Replace(valueIdentifier, "");
                                            value = bool.Parse(amountString);
                                        }
                                        else
                                        {
                                            bool lastValue = (bool)property.GetValue(castedCustomComponent);
                                            value = !lastValue;
                                        }

                                        property.SetValue(castedCustomComponent, value);
                                    }
                                    else if (targetFieldComponent.name.Contains(numberIdentifier))
                                    {
                                        string fieldName = targetFieldComponent.name.Replace(numberIdentifier, "");
                                        PropertyInfo property = customComponentType.GetProperty(fieldName, AccessTools.all);

                                        string amountString = targetFieldComponent.GetChild(0).name.Replace(valueIdentifier, "");
                                        // Parsing uses the invariant culture so "0.5" reads the
                                        // same under any system locale. ChangeType then converts
                                        // to the property's type, for example 2.7 becomes 3 for an
                                        // int property.
                                        float value = float.Parse(amountString, CultureInfo.InvariantCulture);
                                        property.SetValue(castedCustomComponent, Convert.ChangeType(value, property.PropertyType));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in the chain stops processing the rest of this grab and is only
                // logged as a warning.
                MelonLogger.LogWarning(e.Message);
            }
        }
        /// <summary>
        /// Returning false skips the game's flare. Silenced spawns a replacement flare scaled to
        /// 0.15 and returns false, None returns false with nothing spawned, and Default returns
        /// true. If an exception occurs, the game's flare still appears.
        /// </summary>
        private static bool SpawnMuzzleFlarePrefix(Vector3 Position, Quaternion Direction, PoolSpawner.MuzzleFlareType muzzleFlareType)
        {
            try
            {
                if (muzzleFlashType == MuzzleFlashType.Silenced) PoolSpawner.SpawnMuzzleFlare(Position, Direction, Vector3.one * .15f, muzzleFlareType);
                return muzzleFlashType == MuzzleFlashType.Default;
            }
            catch { return true; }
        }
        private static void OnGunFirePrefix(Gun __instance)
        {
            try
            {
                // Reset on every shot so a setting from a previous gun never carries over.
                muzzleFlashType = MuzzleFlashType.Default;
                // Either the gun is silenced without a ForceMuzzleFlash child, or it has a
                // SilencedMuzzleFlash child. A NoMuzzleFlash child, checked next, overrides both,
                // so a gun with all three markers shows no flash.
                if ((__instance.isSilenced && !__instance.transform.Find(forceMuzzleFlashName)) || __instance.transform.Find(silencedMuzzleFlashName)) muzzleFlashType = MuzzleFlashType.Silenced;
                if (__instance.transform.Find(noMuzzleFlashName)) muzzleFlashType = MuzzleFlashType.None;

                // Only shots that pass this check add a queue entry, which keeps the queue in step
                // with the casings the postfix sees.
                if (__instance.shellSpawnTransform != null && __instance.chamberedCartridge.ammoVariables.cartridgeType != Cartridge.AmmoVariables.CartridgeType.None)
                {
                    Transform scale = __instance.transform.Find(casingScaleName);
                    // The scale is read from the first child's name, for example "0.5, 0.5, 2"
                    // gives (0.5, 0.5, 2), and guns without the marker get scale one.
                    if (scale != null) casingScales.Enqueue(Vector3FromString(scale.GetChild(0).name));
                    else casingScales.Enqueue(Vector3.one);
                }
            }
            catch { }
        }
        /// <summary>
        /// Clones every child of the InstantiateOnFire marker at that child's current world
        /// position and rotation, so the template children can stay inactive on the gun.
        /// </summary>
        private static void OnGunFire(Gun gun)
        {
            try
            {
                Transform instantiateTransform = gun.transform.Find(instantiateOnFireTransformName);
                if (instantiateTransform != null)
                {
                    for (int i = 0; i < instantiateTransform.childCount; i++)
                    {
                        Transform objTransform = instantiateTransform.GetChild(i);
                        GameObject obj = GameObject.Instantiate(objTransform.gameObject);
                        // Detached from any parent so the clone stays where it spawned instead of
                        // moving with the gun.
                        obj.transform.parent = null;
                        obj.transform.position = objTransform.position;
                        obj.transform.rotation = objTransform.rotation;
                        obj.SetActive(true);
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// When the queue is empty the casing gets scale one; assigning the scale every time means
        /// a casing never keeps a scale set for an earlier shot.
        /// </summary>
        private static void SpawnBulletCasingPostfix(CaseEject __result)
        {
            try
            {
                Vector3 scale = Vector3.one;
                if (casingScales.Count > 0) scale = casingScales.Dequeue();
                __result.transform.localScale = scale;
            }
            catch { }
        }
        /// <summary>
        /// Needs at least three comma-separated numbers in invariant format. Fewer, or text that is
        /// not a number, throws, which the caller's catch swallows, and any extra values are
        /// ignored.
        /// </summary>
        private static Vector3 Vector3FromString(string str)
        {
            string[] values = str.Split(',');
            CultureInfo cultureInfo = CultureInfo.InvariantCulture;
            return new Vector3(float.Parse(values[0].Trim(), cultureInfo), float.Parse(values[1].Trim(), cultureInfo), float.Parse(values[2].Trim(), cultureInfo));
        }
    }
}
