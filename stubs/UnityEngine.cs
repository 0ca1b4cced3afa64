/*
 * Stand-in for the engine (UnityEngine), not the engine itself: its math types, Time, Debug,
 * objects, components and a plain frame loop (EngineLoop.Step) that sends behaviours their
 * messages in the engine's order. Nothing is drawn or simulated beyond moving rigidbodies by
 * their velocity. Only the members the plug-in calls, and the few its host needs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Every GameObject joins one static list that Find, the frame loop and DestroyAll walk. Awake
    /// is sent to each MonoBehaviour as it is attached, even on an inactive object, whereas Unity
    /// delays Awake until the object is active. Start, OnEnable and OnDisable, which Unity sends,
    /// are never sent here. Transforms store plain positions, so children do not move with their
    /// parent.
    /// </summary>
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() { this = normalized; }
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        // Equal when closer than 1e-5, as the engine compares them.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => ToString("F2");
        public string ToString(string format)
        {
            var c = CultureInfo.InvariantCulture;
            return "(" + x.ToString(format, c) + ", " + y.ToString(format, c) + ", " + z.ToString(format, c) + ")";
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        private static byte Byte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Repeat(float t, float length) => Math.Min(Math.Max(t - (float)Math.Floor(t / length) * length, 0f), length);
        // Interpolates from -> to with a smoothed t, as the engine's SmoothStep does.
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    /// <summary>
    /// There is no == overload, so a destroyed object stays non-null here, while Unity makes it
    /// compare equal to null.
    /// </summary>
    public class Object
    {
        private static int _lastId;
        private int _id = ++_lastId;
        public string name { get; set; } = "";
        public int GetInstanceID() => _id;

        internal Object Copy()
        {
            var o = (Object)MemberwiseClone();
            o._id = ++_lastId;
            return o;
        }

        /// <summary>
        /// Copies only the root's components, field by field, so references inside them still point
        /// at the original's objects, and child objects are not cloned. Unity clones the whole
        /// hierarchy and remaps references within it.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var go = new GameObject(original.name + "(Clone)");
            go.transform.position = position;
            foreach (var c in original.components) go.Attach((Component)c.Copy());
            return go;
        }

        /// <summary>
        /// Destroys a GameObject at once, child objects first, and ignores a component. Unity
        /// defers destruction to the end of the frame and can destroy a single component.
        /// </summary>
        public static void Destroy(Object obj) { (obj as GameObject)?.DestroyNow(); }
        public static void Destroy(Object obj, float t) { EngineLoop.DestroyAt(obj, Time.time + t); }
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool destroyed;
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            All.Add(this);
            foreach (var t in components) if (t != typeof(RectTransform)) AddComponent(t);
        }

        /// <summary>The first active object of that name.</summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.activeSelf && g.name == name);

        public void SetActive(bool value) { activeSelf = value; }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            EngineLoop.Send(c, "Awake");
        }

        /// <summary>
        /// The Transform is not kept in components, so GetComponent&lt;Transform&gt;() gives null
        /// here, where Unity returns the object's transform.
        /// </summary>
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeSelf) return new T[0];
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components) EngineLoop.Send(c, "OnDestroy");
            transform.SetParent(null, false);
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        public Vector3 position;
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(index, parent.children.Count), this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, offsetMin, offsetMax;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        /// <summary>Runs to the first yield now; each later frame resumes it once.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) coroutines.Add(routine);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    /// <summary>
    /// The engine's frame loop. Step advances one frame of dt seconds: FixedUpdate, rigidbodies
    /// move by their velocity, Update, coroutines resume, LateUpdate, then timed destroys run.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<(Object obj, float at)> Timed = new List<(Object, float)>();

        public static void Step(float dt)
        {
            // Runs one FixedUpdate per Step with fixedDeltaTime set to dt. Unity keeps its own
            // fixed step and runs FixedUpdate zero or more times per frame.
            Time.deltaTime = Time.fixedDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            SendAll("FixedUpdate");
            foreach (var body in Live().OfType<Rigidbody>()) body.position += body.linearVelocity * dt;
            SendAll("Update");
            // Coroutines of disabled behaviours are skipped, though Unity keeps them running until
            // the object is deactivated. Yielded values such as waits or nested routines are
            // ignored, and each routine simply resumes once a frame.
            foreach (var b in Live().OfType<MonoBehaviour>().Where(b => b.enabled))
                foreach (var routine in b.coroutines.ToArray())
                    if (!routine.MoveNext()) b.coroutines.Remove(routine);
            SendAll("LateUpdate");
            foreach (var t in Timed.Where(t => t.at <= Time.time).ToArray())
            {
                Timed.Remove(t);
                Object.Destroy(t.obj);
            }
        }

        /// <summary>Destroys every object, as leaving the scene does; time goes on.</summary>
        public static void DestroyAll()
        {
            foreach (var go in GameObject.All.ToArray()) go.DestroyNow();
            Timed.Clear();
        }

        internal static void DestroyAt(Object obj, float at) { Timed.Add((obj, at)); }

        private static IEnumerable<Component> Live() =>
            GameObject.All.Where(g => g.activeSelf).SelectMany(g => g.components).ToArray();

        private static void SendAll(string message)
        {
            foreach (var b in Live().OfType<MonoBehaviour>())
                if (b.enabled && !b.gameObject.destroyed) Send(b, message);
        }

        /// <summary>Calls the named message, private ones and those of base classes too.</summary>
        internal static void Send(Component c, string message)
        {
            if (!(c is MonoBehaviour)) return;
            var key = (c.GetType(), message);
            if (!Messages.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = m;
            }
            m?.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }
}
