// Stand-in for the Unity engine (UnityEngine): objects with Unity's null rules, game objects and
// components, a frame loop that calls Awake, Start, Update, LateUpdate, OnGUI and OnDestroy by
// name, the math types, time, random numbers, textures and sprites. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Only the original's components are copied, by MemberwiseClone, so child objects are
            // left out and other fields still point at what the original's fields point at, unlike
            // Unity, which copies the whole hierarchy and remaps references inside it.
            GameObject clone = original.Clone(original.name + "(Clone)", false);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            foreach (Component c in clone.m_components.ToArray()) Engine.Awake(c);
            return clone;
        }

        public static void Destroy(Object obj) => Engine.Destroy(obj);

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            List<T> found = new List<T>();
            foreach (GameObject go in Engine.Roots) found.AddRange(go.GetComponentsInChildren<T>());
            return found.ToArray();
        }

        public static void DontDestroyOnLoad(Object obj)
        {
            // A component passed here is ignored, unlike Unity, which keeps that component's game
            // object.
            if (obj is GameObject go) go.m_keep = true;
        }
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_prefab;
        internal bool m_keep;
        public Transform transform { get; }
        public bool activeInHierarchy => !m_prefab;

        public GameObject(string name = "GameObject") : this(name, false) { }

        internal GameObject(string name, bool prefab)
        {
            this.name = name;
            m_prefab = prefab;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
            if (!prefab) Engine.Roots.Add(this);
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in m_components) if (c is T t) return t;
            return null;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            m_components.Add(c);
            Engine.Awake(c);
            return c;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            List<T> found = new List<T>();
            Collect(this, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> found) where T : class
        {
            foreach (Component c in go.m_components) if (c is T t) found.Add(t);
            foreach (Transform child in go.transform.m_children) Collect(child.gameObject, found);
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        // A copy of this object and its components: a prefab copy when prefab is set (Jotunn's
        // clones), else a new scene object whose components are woken by the caller.
        internal GameObject Clone(string cloneName, bool prefab)
        {
            GameObject go = new GameObject(cloneName, prefab);
            foreach (Component c in m_components)
            {
                if (c is Transform) continue;
                Component copy = c.Copy();
                copy.gameObject = go;
                go.m_components.Add(copy);
            }
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual Component Copy()
        {
            Component c = (Component)MemberwiseClone();
            c.m_started = false;
            return c;
        }

        internal bool m_started;
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform _parent;
        /// <summary>
        /// Position and rotation are stored per transform and never combined with the parent's, so
        /// moving a parent leaves its children in place, unlike Unity.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
        public Transform parent => _parent;

        public void SetParent(Transform p)
        {
            _parent?.m_children.Remove(this);
            _parent = p;
            p?.m_children.Add(this);
            // Parenting to null detaches the object but does not add it back to the roots, so the
            // frame loop no longer reaches it, unlike Unity, where it becomes a scene root again.
            if (p != null) Engine.Roots.Remove(gameObject);
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        // The rectangle in screen pixels, y up from the bottom.
        public Rect rect { get; set; }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.x, r.y, 0f);
            corners[1] = new Vector3(r.x, r.y + r.height, 0f);
            corners[2] = new Vector3(r.x + r.width, r.y + r.height, 0f);
            corners[3] = new Vector3(r.x + r.width, r.y, 0f);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect r = rect;
            rect = axis == Axis.Horizontal ? new Rect(r.x, r.y, size, r.height) : new Rect(r.x, r.y, r.width, size);
        }
    }

    /// <summary>The frame loop and the object lifecycle: what Unity's player does each frame.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        private static readonly List<Object> Doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static bool _inFrame;

        /// <summary>Runs frames of dt seconds until the given time has passed.</summary>
        public static void Run(float seconds, float dt = 0.05f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += dt) Frame(dt);
        }

        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            _inFrame = true;
            try
            {
                foreach (MonoBehaviour b in Live())
                {
                    if (b.m_started || b.m_destroyed) continue;
                    b.m_started = true;
                    Send(b, "Start");
                }
                Phase("Update");
                Phase("LateUpdate");
                GUI.BeginPass();
                // OnGUI runs once per frame here, while Unity calls it at least twice a frame, for
                // the layout and repaint events.
                Phase("OnGUI");
            }
            finally
            {
                _inFrame = false;
            }
        }

        private static void Phase(string message)
        {
            foreach (MonoBehaviour b in Live()) if (!b.m_destroyed && b.m_started) Send(b, message);
            Flush();
        }

        private static List<MonoBehaviour> Live()
        {
            List<MonoBehaviour> all = new List<MonoBehaviour>();
            foreach (GameObject go in Roots.ToArray())
                if (go.activeInHierarchy) all.AddRange(go.GetComponentsInChildren<MonoBehaviour>());
            return all;
        }

        internal static void Awake(Component c)
        {
            if (c is MonoBehaviour && !c.gameObject.m_prefab) Send(c, "Awake");
        }

        private static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            try
            {
                m?.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("[Error  : Unity] " + type.Name + "." + message + ": " + e.InnerException);
            }
        }

        internal static void Destroy(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_destroyed) return;
            // Outside a frame the object goes at once, unlike Unity, which always waits until the
            // current update loop ends; inside a frame it waits for the end of the current phase.
            if (_inFrame) Doomed.Add(obj);
            else Kill(obj);
        }

        private static void Flush()
        {
            while (Doomed.Count > 0)
            {
                Object o = Doomed[0];
                Doomed.RemoveAt(0);
                Kill(o);
            }
        }

        private static void Kill(Object obj)
        {
            if (obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) Kill(child.gameObject);
                foreach (Component c in go.m_components.ToArray()) Kill(c);
                go.m_destroyed = true;
                Roots.Remove(go);
                return;
            }
            Component comp = (Component)obj;
            if (comp is MonoBehaviour && !comp.gameObject.m_prefab) Send(comp, "OnDestroy");
            comp.m_destroyed = true;
            comp.gameObject.m_components.Remove(comp);
        }

        /// <summary>Destroys every scene object not kept across scenes, as loading a scene does.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in Roots.ToArray()) if (!go.m_keep) Kill(go);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        /// <summary>
        /// Starts locked, unlike Unity, where the cursor starts unlocked.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public enum KeyCode { None = 0, F8 = 289 }

    public static class Random
    {
        /// <summary>
        /// The fixed seed gives the same numbers on every run, unlike Unity, which seeds randomly
        /// at startup.
        /// </summary>
        private static readonly System.Random Rng = new System.Random(1);

        /// <summary>
        /// Max itself is never returned, though Unity's float Range includes it.
        /// </summary>
        public static float Range(float min, float max) => min + (float)Rng.NextDouble() * (max - min);

        public static Vector2 insideUnitCircle
        {
            get
            {
                double a = Rng.NextDouble() * Math.PI * 2, r = Math.Sqrt(Rng.NextDouble());
                return new Vector2((float)(Math.Cos(a) * r), (float)(Math.Sin(a) * r));
            }
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static float Exp(float f) => MathF.Exp(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public Vector2 normalized { get { float m = MathF.Sqrt(x * x + y * y); return m > 1e-5f ? new Vector2(x / m, y / m) : new Vector2(0f, 0f); } }
        public static float Distance(Vector2 a, Vector2 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
        public static Vector2 operator *(Vector2 v, float f) => new Vector2(v.x * f, v.y * f);
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);
        // Unity compares vectors to within about 1e-5.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public string ToString(string format) => "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", "
            + y.ToString(format, CultureInfo.InvariantCulture) + ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Unity's order: around z, then x, then y.
        public static Quaternion Euler(float ex, float ey, float ez)
        {
            Quaternion Axis(float deg, float ax, float ay, float az)
            {
                float h = deg * MathF.PI / 360f, s = MathF.Sin(h);
                return new Quaternion(ax * s, ay * s, az * s, MathF.Cos(h));
            }
            return Axis(ey, 0f, 1f, 0f) * Axis(ex, 1f, 0f, 0f) * Axis(ez, 0f, 0f, 1f);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float yMax => y + height;
    }

    public struct Matrix4x4
    {
        public Vector3 translation;
        public Quaternion rotation;
        public Vector3 scale;
        /// <summary>
        /// Only the three parts are kept, with no matrix or multiplication, unlike Unity's
        /// Matrix4x4.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { translation = pos, rotation = q, scale = s };
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Clamp }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>
        /// Format and mipChain are ignored, and Apply does nothing, where Unity uploads the pixels
        /// to the GPU.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Rect, pivot and pixelsPerUnit are ignored; only the texture is kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color> { { "_Color", Color.white } };
        public Color color { get => _colors["_Color"]; set => _colors["_Color"] = value; }
        /// <summary>
        /// True only for _Color and colors set here, unlike Unity, which answers from the shader's
        /// properties.
        /// </summary>
        public bool HasProperty(string property) => _colors.ContainsKey(property);
        public void SetColor(string property, Color c) => _colors[property] = c;
    }

    public class Renderer : Component
    {
        /// <summary>
        /// The getter gives back the same array each time, unlike Unity, which hands out
        /// per-renderer copies of the materials.
        /// </summary>
        public Material[] materials { get; set; } = new Material[0];
    }
}
