// Stand-in for the Unity engine (UnityEngine): a plain object model, not the engine. Objects and
// components in a parent/child hierarchy, Instantiate and Destroy, RectTransform maths, colours,
// vectors, Time and Screen, and the frame loop the host drives with Engine.Step.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        string m_name = "";

        public virtual string name { get => m_name; set => m_name = value; }

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Dead(this);
        public override int GetHashCode() => base.GetHashCode();

        internal Object Copy() => (Object)MemberwiseClone();

        // Copies a GameObject with its children and components; references between them point at the copies.
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            // Unlike Unity, the copy keeps the original's name with no "(Clone)" suffix, and no
            // Awake runs on the copied behaviours. MemberwiseClone also leaves fields that are not
            // Objects, such as lists, shared with the original, where Unity copies serialized
            // ones.
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(original, map);
            foreach (var c in map.Values.ToList())
                for (var t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object v && map.TryGetValue(v, out var mapped))
                            f.SetValue(c, mapped);
            copy.transform.m_parent = null;
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = (GameObject)source.Copy();
            map[source] = go;
            go.m_components = new List<Component>();
            foreach (var c in source.m_components)
            {
                var cc = (Component)c.Copy();
                map[c] = cc;
                go.m_components.Add(cc);
                if (cc is MonoBehaviour b) Engine.Behaviours.Add(b);
            }
            go.transform.m_children = new List<Transform>();
            foreach (var child in source.transform.m_children)
                go.transform.m_children.Add(CopyTree(child.gameObject, map).transform);
            Engine.Objects.Add(go);
            return go;
        }

        /// <summary>
        /// Destruction happens at once, OnDestroy included, whereas Unity defers it to the end of
        /// the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.m_children.ToList()) Destroy(child.gameObject);
                foreach (var c in go.m_components.ToList()) { c.Gone(); }
                go.m_destroyed = true;
                go.transform.m_parent?.m_children.Remove(go.transform);
                Engine.Objects.Remove(go);
            }
            else if (obj is Component c && !(c is Transform))
            {
                c.Gone();
                c.gameObject.m_components.Remove(c);
            }
        }
    }

    public class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
            Engine.Objects.Add(this);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes. Unity would also call OnEnable or OnDisable and run Awake on
        /// first activation, so a behaviour added while its object was inactive never gets Awake
        /// here.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour b)
            {
                Engine.Behaviours.Add(b);
                if (activeInHierarchy) Engine.Call(b, "Awake");
            }
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.m_components.OfType<T>());
            foreach (var child in go.transform.m_children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void Gone()
        {
            if (m_destroyed) return;
            if (this is MonoBehaviour b) { Engine.Call(b, "OnDestroy"); Engine.Behaviours.Remove(b); }
            m_destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        public Vector3 localScale = Vector3.one;

        public Transform parent => m_parent;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        /// <summary>
        /// Only direct children are matched by name; Unity's Find also follows a path such as
        /// "a/b".
        /// </summary>
        public Transform Find(string n) => m_children.FirstOrDefault(c => c.name == n);
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Clamp(index, 0, m_parent.m_children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        /// <summary>
        /// worldPositionStays is ignored: a plain Transform here has no position of its own (the
        /// parent's, or zero at the root), unlike Unity.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
        }
        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public virtual Vector3 position => m_parent == null ? Vector3.zero : m_parent.position;
    }

    // A rectangle in its parent's rectangle. A transform without a parent is the screen: its
    // position is its anchoredPosition and its size its sizeDelta.
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f);

        Vector2 Size => m_parent is RectTransform p ? sizeDelta + Vector2.Scale(anchorMax - anchorMin, p.Size) : sizeDelta;

        public override Vector3 position
        {
            get
            {
                if (!(m_parent is RectTransform p)) return m_parent == null ? (Vector3)anchoredPosition : m_parent.position;
                var anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                Vector2 local = Vector2.Scale(anchor - p.pivot, p.Size) + anchoredPosition;
                return p.position + Vector3.Scale(p.lossyScale, local);
            }
        }

        // bottom left, top left, top right, bottom right, in world space
        public void GetWorldCorners(Vector3[] corners)
        {
            Vector3 s = lossyScale, size = Size, at = position;
            var min = at - Vector3.Scale(Vector3.Scale(pivot, size), s);
            var max = min + Vector3.Scale(size, s);
            corners[0] = min; corners[1] = new Vector3(min.x, max.y); corners[2] = max; corners[3] = new Vector3(max.x, min.y);
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true, ignoreParentGroups;
    }

    public class Sprite : Object
    {
        public Sprite(string name) { this.name = name; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => (x, y).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0f) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
    }

    public static class ColorUtility
    {
        // #RGB, #RGBA, #RRGGBB or #RRGGBBAA
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = default;
            // Only the '#' forms are read; Unity also accepts colour names such as "red", which
            // fail here.
            if (string.IsNullOrEmpty(html) || html[0] != '#') return false;
            var hex = html.Substring(1);
            if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(ch => new string(ch, 2)));
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color((v >> 24) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed values, whereas Unity reports the actual screen size.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public enum KeyCode
    {
        /// <summary>
        /// The numeric values differ from Unity's (where Alpha0 is 48), though Alpha0 to Alpha9
        /// stay consecutive as in Unity.
        /// </summary>
        None, Backspace, Tab, Return, Escape, Space, Insert, Delete, Home, End, Backslash,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    // The engine's frame loop, which the host drives: each Step advances Time and the input
    // (Engine.FrameStarted), then calls FixedUpdate, Update and LateUpdate on every active behaviour.
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        public static event Action FrameStarted;

        public static void Step(float seconds = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            FrameStarted?.Invoke();
            // FixedUpdate runs exactly once per Step with deltaTime equal to the step, whereas
            // Unity runs it zero or more times per frame at its fixed timestep. Start, OnEnable
            // and OnDisable are never called.
            foreach (var phase in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var b in Behaviours.ToList())
                    if (b && b.enabled && b.gameObject.activeInHierarchy) Call(b, phase);
        }

        // Loads an empty scene: every object there is is destroyed.
        public static void Unload()
        {
            foreach (var go in Objects.Where(o => o.transform.parent == null).Reverse().ToList()) Object.Destroy(go);
        }

        internal static void Call(MonoBehaviour b, string method)
        {
            var key = (b.GetType(), method);
            if (!Methods.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            // An exception from a behaviour is rethrown and ends the Step, whereas Unity logs it
            // and carries on with the other behaviours.
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public class TMP_FontAsset : Object { }

    // Stand-in for TextMeshPro's text component.
    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.white;
        public float fontSize = 16f;
        public FontStyles fontStyle;
        public TMP_FontAsset font;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
    }
}
