// Stand-in for the Unity engine (UnityEngine), which cannot be had here: the objects, maths,
// time, input and physics that the plug-in and the game stand-in call, and a frame loop
// (Runtime.Run) that calls the message methods by name, as Unity does, so Harmony patches run.
// It also stands in for Unity's Animation Rigging package: the arm rig (RigBuilder).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only these keys exist here, and they lack Unity's numeric values, so Enum.TryParse fails on
    /// any other key name.
    /// </summary>
    public enum KeyCode { None, F6, F7, F8, F9 }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this * (1f / m) : zero; } }
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        static Quaternion Axis(Vector3 axis, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        /// <summary>Unity's order: z, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            Axis(Vector3.up, y) * Axis(Vector3.right, x) * Axis(Vector3.forward, z);

        /// <summary>Yaw and pitch that turn +z onto forward; upwards is taken as world up.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            // The upwards argument is ignored and the roll is always 0, unlike Unity, which uses
            // upwards to set the roll.
            Vector3 f = forward.normalized;
            float yaw = (float)(Math.Atan2(f.x, f.z) * 180.0 / Math.PI);
            float pitch = (float)(-Math.Asin(Math.Clamp(f.y, -1f, 1f)) * 180.0 / Math.PI);
            return Euler(pitch, yaw, 0f);
        }

        public Vector3 eulerAngles
        {
            get
            {
                // Only the forward direction is read back, so z (the roll) is always 0 here, while
                // Unity also returns the roll; pitch and yaw are brought into 0 to 360.
                Vector3 f = this * Vector3.forward;
                float yaw = (float)(Math.Atan2(f.x, f.z) * 180.0 / Math.PI);
                float pitch = (float)(-Math.Asin(Math.Clamp(f.y, -1f, 1f)) * 180.0 / Math.PI);
                return new Vector3((pitch + 360f) % 360f, (yaw + 360f) % 360f, 0f);
            }
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int value) => Math.Abs(value);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public static class Random
    {
        internal static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// NextDouble stays below 1, so maxInclusive can come back only through float rounding,
        /// whereas Unity's float Range can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)Rng.NextDouble() * (maxInclusive - minInclusive);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// There is no timeScale, so unscaled time equals time, and both advance only in 0.02 s
        /// steps from Runtime.Frame.
        /// </summary>
        public static float unscaledTime => time;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> Queued = new HashSet<KeyCode>();

        /// <summary>A key press that the next frame sees (the keyboard of this machine).</summary>
        public static void Press(KeyCode key) => Queued.Add(key);
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);

        /// <summary>
        /// A key pressed between frames shows as down for exactly the next frame, and pressing the
        /// same key twice before that frame counts once.
        /// </summary>
        internal static void BeginFrame() { Pressed.Clear(); Pressed.UnionWith(Queued); Queued.Clear(); }
    }

    public class Object
    {
        internal bool destroyed;
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        public static implicit operator bool(Object exists) => !(exists is null) && !exists.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction is immediate here: components get OnDestroy and the object leaves the live
        /// list before Destroy returns, whereas Unity waits until the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T[] FindObjectsOfType<T>() => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) =>
            GameObject.Live.Where(g => g.inScene && (includeInactive || g.activeInHierarchy))
                .SelectMany(g => g.components.OfType<T>()).ToArray();

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            // Every field of each component is copied, including private and unserialized ones.
            // References into the copied tree are then pointed at the copies, and list fields get
            // new lists holding the same items. Unity copies only serialized fields.
            GameObject copy = source.CloneTree(null, map);
            copy.name = source.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (var pair in map)
                if (pair.Value is Component c) c.RemapFields(map);
            copy.Wake();
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name => go.name;
        public bool CompareTag(string tag) => go.CompareTag(tag);
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);

        /// <summary>A copy's references into the copied hierarchy point at the copies, as Unity does.</summary>
        internal void RemapFields(Dictionary<Object, Object> map)
        {
            for (Type t = GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(this);
                    if (v is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(this, mapped);
                    else if (v is IList list && !(v is Array)) f.SetValue(this, Activator.CreateInstance(f.FieldType, list));
                }
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (go.activeInHierarchy && go.awake) Runtime.Message(this, value ? "OnEnable" : "OnDisable");
            }
        }
        internal bool started;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Runtime.StartCoroutine(this, routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);

        public Transform parent => parentT;
        public Transform root => parentT == null ? this : parentT.root;
        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 position
        {
            // Scale is never applied, so a parent's localScale does not affect its children's
            // world positions, as it does in Unity.
            get => parentT == null ? _localPosition : parentT.position + parentT.rotation * _localPosition;
            set => _localPosition = parentT == null ? value : Inverse(parentT.rotation) * (value - parentT.position);
        }
        public Quaternion rotation
        {
            get => parentT == null ? _localRotation : parentT.rotation * _localRotation;
            set => _localRotation = parentT == null ? value : Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentT) if (t == parent) return true;
            return false;
        }

        /// <summary>Keeps the world position and rotation, as Unity's SetParent does.</summary>
        public void SetParent(Transform parent)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parentT?.children.Remove(this);
            parentT = parent;
            parent?.children.Add(this);
            position = p;
            rotation = r;
            go.SetInScene(parent == null ? go.inScene : parent.go.inScene);
        }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    /// <summary>
    /// No physics step runs, so velocity, angularVelocity and useGravity are only stored and never
    /// move anything.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public class Material : Object { }

    public class MeshRenderer : Component
    {
        /// <summary>
        /// The same array is returned on every read, whereas Unity's materials getter hands out
        /// copies of the materials.
        /// </summary>
        public Material[] materials { get; set; } = { new Material() };
    }

    public class AudioSource : Behaviour { }
    public class AudioListener : Behaviour { }
    public class Camera : Behaviour { }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Collider collider { get; internal set; }
    }

    /// <summary>The world is a flat floor at height 0 and nothing else.</summary>
    public static class Physics
    {
        static Collider floor;
        static Collider Floor => floor ? floor : floor = new GameObject("Floor", false).AddComponent<Collider>();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            if (origin.y < 0f || d.y >= 0f) return false;
            float distance = origin.y / -d.y;
            if (distance > maxDistance) return false;
            hitInfo = new RaycastHit { point = origin + d * distance, collider = Floor };
            return true;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius) =>
            Math.Min(start.y, end.y) - radius < 0f;
    }

    public static class Resources
    {
        /// <summary>Every loaded object of the type, assets (prefabs) included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() =>
            GameObject.Live.SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool inScene, awake, keepOnLoad;
        bool activeSelf = true;

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject(string name) : this(name, true) { }

        /// <summary>inScene false makes an asset: loaded, active, but out of the scene and its frames.</summary>
        public GameObject(string name, bool inScene)
        {
            this.name = name;
            this.inScene = inScene;
            transform = new Transform { go = this };
            components.Add(transform);
            Live.Add(this);
            awake = true;
        }

        GameObject(string name, Transform parent)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            Live.Add(this);
            if (parent != null) { transform.parentT = parent; parent.children.Add(transform); inScene = parent.go.inScene; }
        }

        public bool activeInHierarchy => activeSelf && (transform.parentT == null || transform.parentT.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool was = activeInHierarchy;
            activeSelf = value;
            if (awake && was != activeInHierarchy) Broadcast(value ? "OnEnable" : "OnDisable", activeOnly: true);
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { go = this };
            components.Add(c);
            if (awake && inScene && activeInHierarchy)
            {
                Runtime.Message(c, "Awake");
                if (!(c is Behaviour b) || b.enabled) Runtime.Message(c, "OnEnable");
            }
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (!components.Remove(c)) return;
            if (awake) Runtime.Message(c, "OnDestroy");
            c.destroyed = true;
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t && c) return t; return default; }

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g.components.OfType<T>());
            foreach (Transform child in g.transform.children.ToList()) Collect(child.go, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parentT)
            {
                if (!includeInactive && !t.go.activeInHierarchy) continue;
                T c = t.go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Only the exact name of an active scene object matches; Unity also accepts a path with
        /// slashes.
        /// </summary>
        public static GameObject Find(string name) =>
            Live.FirstOrDefault(g => g.inScene && g.activeInHierarchy && g.name == name);

        /// <summary>
        /// A tag that is not defined gives null here, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) =>
            Live.FirstOrDefault(g => g.inScene && g.activeInHierarchy && g.tag == tag);

        /// <summary>Calls the named method on every component of this object that has it.</summary>
        public void SendMessage(string methodName, object value)
        {
            // As in Unity, disabled behaviours receive the message too. A message with no receiver
            // passes silently here, whereas Unity's default option logs an error.
            foreach (var c in components.ToList())
                if (c) Runtime.Message(c, methodName, value);
        }

        internal void SetInScene(bool value)
        {
            inScene = value;
            foreach (Transform child in transform.children) child.go.SetInScene(value);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToList()) child.go.DestroyTree();
            foreach (var c in components.ToList()) RemoveComponent(c);
            transform.parentT?.children.Remove(transform);
            transform.parentT = null;
            destroyed = true;
            Live.Remove(this);
        }

        internal GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name, parent) { layer = layer, tag = tag, activeSelf = activeSelf, inScene = true };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in components)
            {
                if (c is Transform) continue;
                var cc = (Component)c.MemberwiseCloneComponent();
                cc.go = copy;
                if (cc is Behaviour b) b.started = false;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in transform.children) child.go.CloneTree(copy.transform, map);
            return copy;
        }

        /// <summary>Awake and OnEnable for a new copy's active components, as Instantiate does.</summary>
        internal void Wake()
        {
            awake = true;
            if (activeInHierarchy)
                foreach (var c in components.ToList())
                {
                    if (c is Transform || !c) continue;
                    Runtime.Message(c, "Awake");
                    if (!(c is Behaviour b) || b.enabled) Runtime.Message(c, "OnEnable");
                }
            foreach (Transform child in transform.children.ToList()) child.go.Wake();
        }

        void Broadcast(string message, bool activeOnly)
        {
            foreach (var c in components.ToList())
                if (c && (!(c is Behaviour b) || b.enabled)) Runtime.Message(c, message);
            foreach (Transform child in transform.children.ToList())
                if (!activeOnly || child.go.activeSelf) child.go.Broadcast(message, activeOnly);
        }
    }

    internal static class ObjectCloning
    {
        static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static object MemberwiseCloneComponent(this Component c) => Clone.Invoke(c, null);
    }

    /// <summary>
    /// The engine's frame loop: Start before a behaviour's first Update, Update every frame on
    /// active behaviours, then the coroutines. An exception in a message is logged and the frame
    /// goes on, as in Unity.
    /// </summary>
    public static class Runtime
    {
        public const float FrameTime = 0.02f;
        static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string, int), MethodInfo> Messages = new Dictionary<(Type, string, int), MethodInfo>();

        /// <summary>Runs frames of 0.02 s until the given time has passed.</summary>
        public static void Run(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameTime));
            for (int i = 0; i < frames; i++) Frame();
        }

        /// <summary>
        /// Only Start and Update are called, so FixedUpdate, LateUpdate and other per-frame
        /// messages never run here.
        /// </summary>
        public static void Frame()
        {
            Time.time += FrameTime;
            Input.BeginFrame();
            var behaviours = GameObject.Live.Where(g => g.inScene && g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<Behaviour>()).ToList();
            foreach (var b in behaviours)
                if (b && b.enabled && b.gameObject.activeInHierarchy && !b.started) { b.started = true; Message(b, "Start"); }
            foreach (var b in behaviours)
                if (b && b.enabled && b.gameObject.activeInHierarchy) Message(b, "Update");
            foreach (var c in Coroutines.ToList())
                if (Time.time >= c.resumeAt - 1e-4f) Step(c);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            Coroutines.Add(c);
            Step(c);
            return c;
        }

        static void Step(Coroutine c)
        {
            if (!Coroutines.Contains(c)) return;
            // A coroutine ends here only when its owner is destroyed, so deactivating the owner's
            // object leaves it running, whereas Unity stops it.
            if (!c.owner) { End(c); return; }
            try
            {
                if (!c.routine.MoveNext()) { End(c); return; }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Error] {ex}");
                End(c);
                return;
            }
            // Any yielded value other than WaitForSeconds, including a nested coroutine or
            // enumerator, waits exactly one frame here; Unity would wait for the nested routine to
            // finish.
            c.resumeAt = c.routine.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time + FrameTime;
        }

        static void End(Coroutine c)
        {
            Coroutines.Remove(c);
            (c.routine as IDisposable)?.Dispose();
        }

        internal static void Message(Component target, string name, params object[] args)
        {
            var key = (target.GetType(), name, args.Length);
            if (!Messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = target.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length);
                Messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, args); }
            catch (TargetInvocationException ex) { Console.WriteLine($"[Error] {target.GetType().Name}.{name}: {ex.InnerException}"); }
        }

        /// <summary>Clears the world for a new map: every object not kept on load is destroyed, assets too.</summary>
        public static void Clear()
        {
            foreach (var g in GameObject.Live.Where(g => g.transform.parentT == null && !g.keepOnLoad).ToList())
                g.DestroyTree();
        }
    }
}

namespace UnityEngine.Animations.Rigging
{
    /// <summary>The animation rig of a character's arms; Build applies its IK targets.</summary>
    public class RigBuilder : Behaviour
    {
        public int builds;
        /// <summary>
        /// No IK is applied: Build only counts its calls in builds and always reports success.
        /// </summary>
        public bool Build() { builds++; return true; }
    }
}
