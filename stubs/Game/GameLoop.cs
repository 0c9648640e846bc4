/*
 * Stand-in for the game's loop and for the part of MelonLoader that loads and calls mods, shared by
 * the host program and the tests so that both drive the same code. Like MelonLoader, it catches and
 * logs an exception thrown by a mod callback and goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader;
using Newtonsoft.Json.Linq;
using StressLevelZero.Interaction;
using StressLevelZero.Props.Weapons;
using UnityEngine;

namespace Stubs
{
    public static class GameLoop
    {
        /// <summary>Seconds that one frame advances Time.time.</summary>
        public const float frameTime = 0.02f;
        public static readonly List<MelonMod> mods = new();
        /// <summary>The name of the level loaded last: its file's name without extension.</summary>
        public static string sceneName = "";
        private static readonly Hand hand = new();

        /// <summary>Starts the mod of every DLL in the folder whose MelonInfo names one.</summary>
        public static void LoadMods(string folder)
        {
            foreach (string file in Directory.GetFiles(folder, "*.dll")) StartMod(Assembly.LoadFrom(Path.GetFullPath(file)));
        }

        public static void StartMod(Assembly assembly)
        {
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null) return;
            MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mods.Add(mod);
            Call(mod.OnApplicationStart);
        }

        /// <summary>
        /// Destroys the scene objects not kept by DontDestroyOnLoad, puts the objects of the level
        /// file (a stand-in bundle) into the scene under their own names, then tells the mods.
        /// </summary>
        public static void LoadLevel(int index, string file = null)
        {
            foreach (GameObject gameObject in GameObject.scene.Where(o => o.transform.parent == null && !o.keepOnLoad).ToList()) UnityEngine.Object.Destroy(gameObject);
            sceneName = file == null ? "" : Path.GetFileNameWithoutExtension(file);
            if (file != null)
            {
                foreach (JProperty asset in JObject.Parse(File.ReadAllText(file)).Properties()) BundleReader.Read((JObject)asset.Value, true);
            }
            foreach (MelonMod mod in mods) Call(() => mod.OnLevelWasLoaded(index));
            foreach (MelonMod mod in mods) Call(() => mod.OnLevelWasInitialized(index));
        }

        /// <summary>Each frame: time advances, triggers act, the mods update, coroutines go on.</summary>
        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Time.time += frameTime;
                Time.frameCount++;
                foreach (Gun gun in UnityEngine.Object.FindObjectsOfType<Gun>()) gun.OnTrigger();
                foreach (MelonMod mod in mods) Call(mod.OnUpdate);
                MelonCoroutines.OnFrame();
            }
        }

        /// <summary>Pulls the gun's trigger and holds it for the frames given, running a frame each.</summary>
        public static void Fire(Gun gun, int frames = 1)
        {
            gun.triggerPulled = gun.triggerHeld = true;
            RunFrames(frames);
            gun.triggerHeld = false;
        }

        public static void Grab(GameObject gameObject) => hand.AttachObject(gameObject);

        /// <summary>The active objects of the scene, each with its path from its root.</summary>
        public static IEnumerable<(string path, GameObject gameObject)> SceneObjects() =>
            GameObject.scene.Where(o => o.activeInHierarchy).Select(o => (PathOf(o.transform), o));

        /// <summary>Finds an active scene object by its path, as the scene listing gives it.</summary>
        public static GameObject Find(string path) => SceneObjects().FirstOrDefault(o => o.path == path).gameObject;

        private static string PathOf(Transform transform) => transform.parent == null ? transform.name : PathOf(transform.parent) + "/" + transform.name;

        /// <summary>Prints what a player would see or hear.</summary>
        public static void Show(string text) => Console.WriteLine(text);

        private static void Call(Action callback)
        {
            try { callback(); }
            catch (Exception e) { Console.WriteLine("[Error] " + e); }
        }
    }
}
