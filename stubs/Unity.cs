// Stand-in for the Unity engine (UnityEngine), which cannot be had here: a plain
// scene of GameObjects and their components, with only the members the plug-in calls.
// Host runs frames (every MonoBehaviour's Update, by name, as Unity does).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly List<GameObject> Objects = new();

        // One frame: calls Update on every MonoBehaviour, with `pressed` down for this frame.
        public static void RunFrame(KeyControl pressed = null)
        {
            if (pressed != null) pressed.wasPressedThisFrame = true;
            try
            {
                foreach (var c in Objects.ToList().SelectMany(g => g.components.ToList()).OfType<MonoBehaviour>())
                    c.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);
            }
            finally { if (pressed != null) pressed.wasPressedThisFrame = false; }
        }

        // Unloads the scene: every GameObject goes but those kept by DontDestroyOnLoad.
        public static void UnloadScene() => Objects.RemoveAll(g => !g.dontDestroy);
    }

    /// <summary>
    /// Objects here compare by reference only. Unity's == also treats destroyed objects as null.
    /// </summary>
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;

        public virtual string name { get; set; }
        public int GetInstanceID() => id;

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Host.Objects.SelectMany(g => g.components).OfType<T>().ToArray();

        public static void DontDestroyOnLoad(Object target) =>
            ((target as Component)?.gameObject ?? (GameObject)target).dontDestroy = true;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool dontDestroy;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Host.Objects.Add(this);
        }

        // Components are made as IL2CPP types are: through their (IntPtr) constructor where they have one.
        public T AddComponent<T>() where T : Component
        {
            var ctor = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            var c = ctor != null ? (T)ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance<T>();
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ptr) { }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = new(0f, 0f, 0f, 1f);
    }

    // World-space bounds are set by the host.
    public class Collider : Component
    {
        /// <summary>
        /// This is a writable field here; Unity's Collider.bounds is read-only and computed from
        /// the object.
        /// </summary>
        public Bounds bounds;
    }

    public class BoxCollider : Collider { }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) =>
            new(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        // Degrees, applied Z, then X, then Y, as Unity does.
        public static Quaternion Euler(float ex, float ey, float ez)
        {
            double r = Math.PI / 360.0;
            double sx = Math.Sin(ex * r), cx = Math.Cos(ex * r), sy = Math.Sin(ey * r), cy = Math.Cos(ey * r);
            double sz = Math.Sin(ez * r), cz = Math.Cos(ez * r);
            return new((float)(cy * sx * cz + sy * cx * sz), (float)(sy * cx * cz - cy * sx * sz),
                (float)(cy * cx * sz - sy * sx * cz), (float)(cy * cx * cz + sy * sx * sz));
        }

        // Degrees in [0, 360), in Unity's Z-X-Y order.
        public Vector3 eulerAngles
        {
            get
            {
                double sinX = Math.Clamp(2.0 * (w * x - y * z), -1.0, 1.0);
                double ax = Math.Asin(sinX);
                double ay = Math.Atan2(2.0 * (x * z + w * y), 1.0 - 2.0 * (x * x + y * y));
                double az = Math.Atan2(2.0 * (x * y + w * z), 1.0 - 2.0 * (x * x + z * z));
                return new(Deg(ax), Deg(ay), Deg(az));
            }
        }

        static float Deg(double rad) => (float)(((rad * 180.0 / Math.PI) % 360.0 + 360.0) % 360.0);
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class LayerMask
    {
        // Layer names, as the host sets them.
        public static readonly Dictionary<int, string> Names = new();
        public static string LayerToName(int layer) => Names.TryGetValue(layer, out var n) ? n : "";
    }
}

namespace UnityEngine.Events
{
    // Persistent listeners: a target object and a method name, as the host sets them.
    public class UnityEvent
    {
        readonly List<(Object target, string method)> listeners = new();

        public void AddPersistentListener(Object target, string method) => listeners.Add((target, method));
        public int GetPersistentEventCount() => listeners.Count;
        public Object GetPersistentTarget(int index) => listeners[index].target;
        public string GetPersistentMethodName(int index) => listeners[index].method;
    }
}
