/*
 * Stand-in for the rest of UnityEngine that the mod reaches: time, coroutine waits, rendering
 * data, colliders, random numbers, canvases and events.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>Seconds since start; the game loop advances it by a fixed step each frame.</summary>
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> gameShaders = new();
        /// <summary>The game's own shader of that name.</summary>
        public static Shader Find(string name)
        {
            if (!gameShaders.TryGetValue(name, out Shader shader)) gameShaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Renderer : Component
    {
        public Material[] materials { get; set; } = Array.Empty<Material>();
    }

    public class Collider : Component { }

    public static class Physics
    {
        /// <summary>The colliders of active scene objects within the radius of the position.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Object.FindObjectsOfType<Collider>().Where(c => Vector3.Distance(c.transform.position, position) <= radius).ToArray();
    }

    public static class Random
    {
        private static readonly System.Random random = new();
        /// <summary>A whole number from min up to but not including max.</summary>
        public static int Range(int min, int max) => random.Next(min, max);
    }

    public class Camera : Behaviour
    {
        public static Camera current => null;
    }

    public enum RenderMode { ScreenSpaceOverlay }
    public enum TextAnchor { LowerRight }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> listeners = new();
        public void AddListener(Action call) => listeners.Add(call);
        public void Invoke() { foreach (Action call in listeners.ToList()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text { get; set; }
        public Color color { get; set; }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight }
        public ScaleMode uiScaleMode { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public Vector2 referenceResolution { get; set; }
    }
}
