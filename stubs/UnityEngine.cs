/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): objects, components and
 * behaviours, the maths types, time, scenes and the frame loop. Not the engine: a destroyed object
 * compares equal to null as in Unity, Instantiate copies a prefab's components, and EngineLoop lets
 * game time pass by calling Update, advancing coroutines and then OnGUI on live behaviours.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        internal void NewId() => id = ++nextId;
        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) && Alive(b) ? ReferenceEquals(a, b) : !Alive(a) && !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => id;

        /// <summary>
        /// Destruction happens at once here, while Unity defers it until the end of the current
        /// frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!Alive(o)) return;
            if (o is GameObject go) go.DestroyNow();
            else if (o is Component c) { c.destroyed = true; c.gameObject.components.Remove(c); (c as MonoBehaviour)?.Call("OnDestroy"); }
            else o.destroyed = true;
        }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.scene = SceneManager.Persistent;
        }
        /// <summary>
        /// Copies a ScriptableObject's fields.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // A shallow field copy, so arrays and referenced objects stay shared with the
            // original, unlike Unity, which copies serialized fields into new ones.
            var copy = (T)original.MemberwiseClone();
            copy.id = ++nextId; copy.name = original.name + "(Clone)";
            return copy;
        }
        /// <summary>
        /// Only the object's own components are copied here, not its child objects, while Unity's
        /// Instantiate copies the whole hierarchy.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => original.CloneAt(position, rotation);
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.world.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> world = new();
        internal readonly List<Component> components = new();
        bool active = true;
        public Transform transform { get; }
        public Scene scene { get; internal set; }
        public string tag { get; set; } = "Untagged";
        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool inWorld)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            if (inWorld) { scene = SceneManager.Active; world.Add(this); }
        }
        /// <summary>
        /// A prefab: a template that Instantiate copies, not in the world itself.
        /// </summary>
        internal static GameObject Prefab(string name) => new GameObject(name, false);
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => active = value;
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs here even on an inactive object and no OnEnable follows, whereas Unity
            // runs Awake only once the object is active, then OnEnable.
            if (world.Contains(this)) (component as MonoBehaviour)?.Call("Awake");
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public static GameObject[] FindGameObjectsWithTag(string tag) => world.Where(g => g.tag == tag && g.activeInHierarchy).ToArray();

        internal GameObject CloneAt(Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(name + "(Clone)") { tag = tag };
            copy.transform.position = position; copy.transform.rotation = rotation;
            var map = new Dictionary<Component, Component> { [transform] = copy.transform };
            foreach (var c in components.Where(c => !(c is Transform)))
            {
                var clone = c.MemberwiseCopy();
                clone.gameObject = copy; copy.components.Add(clone); map[c] = clone;
            }
            // Fields that point at the prefab's own components point at the copy's.
            foreach (var clone in map.Values)
                for (var t = clone.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(clone) is Component old && map.TryGetValue(old, out var mapped)) f.SetValue(clone, mapped);
            foreach (var b in copy.components.OfType<MonoBehaviour>().ToArray()) b.Call("Awake");
            return copy;
        }
        internal void DestroyNow()
        {
            foreach (var child in world.Where(g => g != this && g.transform.parent == transform).ToArray()) child.DestroyNow();
            destroyed = true; world.Remove(this);
            foreach (var c in components.ToArray()) { c.destroyed = true; (c as MonoBehaviour)?.Call("OnDestroy"); }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        internal Component MemberwiseCopy() { var copy = (Component)MemberwiseClone(); copy.NewId(); return copy; }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 eulerAngles => rotation.eulerAngles;
        /// <summary>
        /// Only the yaw is used here, so pitch and roll never tilt forward, unlike Unity's full
        /// rotation.
        /// </summary>
        public Vector3 forward { get { float yaw = rotation.eulerAngles.y * Mathf.Deg2Rad; return new Vector3(Mathf.Sin(yaw), 0, Mathf.Cos(yaw)); } }
        public Transform parent { get; private set; }
        /// <summary>
        /// Only the link changes here; positions stay world positions and never follow the parent,
        /// unlike Unity, where children move with their parent.
        /// </summary>
        public void SetParent(Transform value) => parent = value;
        public bool IsChildOf(Transform other) { for (var t = this; t != null; t = t.parent) if (t == other) return true; return false; }
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }

    public sealed class Coroutine { internal IEnumerator routine; internal MonoBehaviour owner; }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        internal static readonly List<Coroutine> coroutines = new();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { routine = routine, owner = this };
            // Runs to its first yield at once, as Unity does.
            if (routine.MoveNext()) coroutines.Add(c);
            return c;
        }
        internal void Call(string method)
        {
            var key = (GetType(), method);
            if (!methods.TryGetValue(key, out var info))
            {
                for (var t = GetType(); info == null && t != null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = info;
            }
            info?.Invoke(this, null);
        }
    }

    public class Animator : Behaviour { }
    public class Camera : Behaviour { }
    public class Collider : Component { public Bounds bounds { get; set; } }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public bool Contains(Vector3 p) => Math.Abs(p.x - center.x) <= size.x / 2 && Math.Abs(p.y - center.y) <= size.y / 2 && Math.Abs(p.z - center.z) <= size.z / 2;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = from.magnitude * to.magnitude;
            return d == 0 ? 0 : (float)(Math.Acos(Math.Max(-1, Math.Min(1, (from.x * to.x + from.y * to.y + from.z * to.z) / d))) * 180 / Math.PI);
        }
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector2 { public float x, y; }

    public struct Quaternion
    {
        Vector3 euler;
        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { euler = new Vector3(x, y, z) };
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        /// <summary>
        /// The angles come back as stored, unlike Unity, which returns them normalized to 0 to 360.
        /// </summary>
        public Vector3 eulerAngles => euler;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
    }

    public struct Matrix4x4
    {
        public Vector3 scale;
        /// <summary>
        /// Keeps only the scale here; Unity's TRS builds a full matrix from position, rotation and
        /// scale.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => new Matrix4x4 { scale = scale };
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0; }
    }

    public enum WrapMode { Default = 0, Clamp = 1 }

    public class AnimationCurve
    {
        Keyframe[] stored;
        public AnimationCurve(params Keyframe[] keys) { stored = (Keyframe[])keys.Clone(); }
        public Keyframe[] keys { get => (Keyframe[])stored.Clone(); set => stored = (Keyframe[])value.Clone(); }
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }
        /// <summary>
        /// Straight lines between keys, held flat outside them.
        /// </summary>
        public float Evaluate(float t)
        {
            if (stored.Length == 0) return 0;
            if (t <= stored[0].time) return stored[0].value;
            for (int i = 1; i < stored.Length; i++)
                if (t <= stored[i].time)
                {
                    var a = stored[i - 1]; var b = stored[i];
                    return a.value + (b.value - a.value) * (t - a.time) / Math.Max(1e-6f, b.time - a.time);
                }
            return stored[stored.Length - 1].value;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI, Deg2Rad = PI / 180f;
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0, 1);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Cos(float v) => (float)Math.Cos(v);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        /// <summary>
        /// Both follow game time here, while Unity's realtimeSinceStartup runs on wall-clock time.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static float deltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public struct RaycastHit { public Vector3 point, normal; }

    /// <summary>
    /// A flat, open world: the ground is the plane y = 0 and nothing stands in the way.
    /// </summary>
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            // The hit is always the ground point straight below the origin, whatever the
            // direction's slope, and maxDistance is compared with height; Unity casts along the
            // direction.
            hit = new RaycastHit { point = new Vector3(origin.x, 0, origin.z), normal = Vector3.up };
            return direction.y < 0 && origin.y >= 0 && origin.y <= maxDistance;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction query) => false;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction query) => false;
    }

    public class Texture : Object { }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }
    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) => new Font { name = fontNames[0] };
    }

    /// <summary>
    /// The frame loop the host program and tests call to let game time pass.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>
        /// One frame: time moves on, Update runs on live behaviours, coroutines advance, then OnGUI.
        /// </summary>
        public static void Frame(float seconds = 0.1f)
        {
            Time.deltaTime = seconds; Time.time += seconds;
            // Only Update and OnGUI run each frame here; Unity also calls Start, OnEnable,
            // LateUpdate and FixedUpdate.
            foreach (var b in Live()) if (b) b.Call("Update");
            foreach (var c in MonoBehaviour.coroutines.ToArray())
                if (!c.owner || !c.routine.MoveNext()) MonoBehaviour.coroutines.Remove(c);
            GUI.BeginPass();
            foreach (var b in Live()) if (b) b.Call("OnGUI");
            GUI.EndPass();
        }
        /// <summary>
        /// Lets the given game seconds pass in frames.
        /// </summary>
        public static void Run(float seconds, float step = 0.1f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += step) Frame(step);
        }
        /// <summary>
        /// The application quits: OnApplicationQuit runs on every live behaviour.
        /// </summary>
        public static void Quit() { foreach (var b in Live()) b.Call("OnApplicationQuit"); }
        static MonoBehaviour[] Live() => GameObject.world.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => b.enabled).ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name { get; internal set; } }
    public enum LoadSceneMode { Single, Additive }
    public static class SceneManager
    {
        internal static Scene Active = new Scene { name = "SampleSceneRelay" };
        internal static readonly Scene Persistent = new Scene { name = "DontDestroyOnLoad" };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>
        /// Loading alone removes every object not kept by DontDestroyOnLoad, then sceneLoaded fires.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var scene = new Scene { name = sceneName };
            if (mode == LoadSceneMode.Single)
            {
                // The old objects go and sceneLoaded fires within this call, while Unity completes
                // a single-mode load on the next frame.
                foreach (var g in GameObject.world.Where(g => g.scene.name != Persistent.name && g.transform.parent == null).ToArray()) Object.Destroy(g);
                Active = scene;
            }
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
