// Stand-in for the Unity engine (UnityEngine), not the engine itself: a plain object model with
// no renderer, physics or scene files. GameObjects hold components, Awake runs when a component
// joins an active object (or when its object is activated), Destroy runs OnDestroy, and Frame.Run
// is the host's frame: it advances Time, runs every active behaviour's Update and ends the frame's
// key presses, which the host sets with Input.SetKey.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        /// <summary>
        /// This stub destroys at once, whereas Unity defers Destroy until the end of the current
        /// frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component component) component.gameObject.RemoveComponent(component);
        }
    }

    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> s_live = new();
        private readonly List<Component> _components = new();
        private readonly List<Component> _awaiting = new();

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            _components.Add(transform);
            s_live.Add(this);
            foreach (var type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        public static GameObject Find(string name) => s_live.FirstOrDefault(go => go.activeInHierarchy && go.name == name);

        internal static GameObject[] Live => s_live.ToArray();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            _components.Add(component);
            if (activeInHierarchy) component.Send("Awake");
            else _awaiting.Add(component);
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(_components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (activeInHierarchy) AwakeWaiting();
        }

        private void AwakeWaiting()
        {
            var waiting = _awaiting.ToArray();
            _awaiting.Clear();
            foreach (var component in waiting) component.Send("Awake");
            foreach (var child in transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) child.gameObject.AwakeWaiting();
            }
        }

        internal bool IsAwake(Component component) => !_awaiting.Contains(component);

        internal IEnumerable<Behaviour> Behaviours => _components.OfType<Behaviour>().ToArray();

        internal void RemoveComponent(Component component)
        {
            if (IsAwake(component)) component.Send("OnDestroy");
            _components.Remove(component);
        }

        internal void DestroyNow()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var component in _components.ToArray())
            {
                if (component != transform) RemoveComponent(component);
            }
            transform.SetParent(null, true);
            s_live.Remove(this);
        }
    }

    public class Component : Object
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new();

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Calls the engine message (Awake, Update, OnDestroy) that this component's class declares.</summary>
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!s_messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method == null && type != null; type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_messages[key] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing enabled here is a plain assignment, whereas Unity calls OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();

        public Vector3 position { get; set; }
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// The worldPositionStays flag is ignored here. Positions never follow the parent, whereas
        /// in Unity moving a parent moves its children.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
    }

    /// <summary>The host's frame loop (the engine's player loop in the game).</summary>
    public static class Frame
    {
        public static void Run(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (var go in GameObject.Live)
            {
                foreach (var behaviour in go.Behaviours)
                {
                    // This stub never sends Start, whereas Unity calls Start once before a
                    // behaviour's first Update.
                    if (go.activeInHierarchy && behaviour.enabled && go.IsAwake(behaviour)) behaviour.Send("Update");
                }
            }
            Input.EndFrame();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None,
        Tab,
        Escape,
        E,
        RightShift,
        LeftShift,
        JoystickButton1
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new();
        private static readonly HashSet<KeyCode> s_pressed = new();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_pressed.Contains(key);

        /// <summary>The host presses (down) or releases a key; a press counts as down until the frame ends.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && s_held.Add(key)) s_pressed.Add(key);
            if (!down) s_held.Remove(key);
        }

        internal static void EndFrame() => s_pressed.Clear();
    }

    public static class Random
    {
        private static readonly System.Random s_random = new();
        /// <summary>
        /// NextDouble never returns 1, whereas Unity's Random.value can return both 0 and 1.
        /// </summary>
        public static float value => (float)s_random.NextDouble();
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new() { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public static Color operator *(Color c, float f) => new(c.r * f, c.g * f, c.b * f, c.a * f);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color) => $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}";
        private static int Byte(float channel) => (int)MathF.Round(Mathf.Clamp01(channel) * 255f);
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Font : Object
    {
    }

    public class Sprite : Object
    {
    }

    public static class Resources
    {
        /// <summary>Loads an engine built-in resource by its path, here a fresh object named after it.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public class Material : Object
    {
        private readonly HashSet<string> _keywords = new();
        private readonly Dictionary<string, Color> _colors = new();

        public Material(string name) { this.name = name; }

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
        public void SetColor(string property, Color color) => _colors[property] = color;
        public Color GetColor(string property) => _colors.TryGetValue(property, out var color) ? color : default;
    }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();

        /// <summary>Reading gives a fresh array of this renderer's own materials; assigning replaces them.</summary>
        public Material[] materials
        {
            // The cloned array holds the very Material objects that were assigned. Unity instead
            // gives the renderer its own copies of shared materials on first access.
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        private bool _emissionEnabled = true;
        private Color _startColor = Color.white;

        public bool isPlaying { get; private set; } = true;
        public EmissionModule emission => new(this);
        public MainModule main => new(this);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var system in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) system.isPlaying = false;
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _system;
            internal EmissionModule(ParticleSystem system) { _system = system; }
            public bool enabled { get => _system._emissionEnabled; set => _system._emissionEnabled = value; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }
            public Color startColor { get => _system._startColor; set => _system._startColor = value; }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke()
        {
            foreach (var call in _listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Text : Graphic
    {
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public string text { get; set; } = "";
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public Events.UnityEvent onClick { get; } = new();
    }
}
