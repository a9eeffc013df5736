// Stand-in for Unity (UnityEngine, UnityEngine.UI, TMPro), not Unity itself: a plain object model
// written from what the plug-in calls. AddComponent and Instantiate run Awake, Destroy makes
// `== null` true, and StandIn.Host's frame loop runs Start once, then Update, and due Invokes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Object gives each instance an id from one shared counter, and its `==` and bool conversion
    /// treat a destroyed object as equal to null. GameObject, Component and Transform form a tree
    /// that Wake, CloneTree and DestroyTree walk from each parent down to its children.
    /// </summary>
    public class Object
    {
        private static int s_nextId;
        private int m_id = ++s_nextId;
        internal bool m_destroyed;
        private string m_name = "";

        public virtual string name { get { return m_name; } set { m_name = value; } }
        public int GetInstanceID() { return m_id; }
        /// <summary>
        /// Gives only the name, where Unity also appends the type in brackets.
        /// </summary>
        public override string ToString() { return name; }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return m_id; }

        private static bool Alive(Object o) { return !(o is null) && !o.m_destroyed; }
        internal void NewId() { m_id = ++s_nextId; }
        public static bool operator ==(Object a, Object b) { return Alive(a) ? ReferenceEquals(a, b) : !Alive(b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return Alive(o); }

        public static void Destroy(Object o)
        {
            // Destruction here takes effect at once, where Unity waits until the end of the
            // current frame.
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c && Alive(c))
            {
                c.m_destroyed = true;
                c.gameObject.m_components.Remove(c);
            }
        }

        public static GameObject Instantiate(GameObject original)
        {
            return Instantiate(original, original.transform.position, original.transform.rotation);
        }

        // Clones the object with its components and children, points references inside the copy
        // at the copy, and wakes the copy's components.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<object, object>();
            GameObject copy = original.CloneTree(map, null);
            copy.name = original.name + "(Clone)";
            foreach (object o in map.Values)
            {
                if (!(o is Component component)) continue;
                for (Type t = component.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(component) is object v && map.TryGetValue(v, out object mapped)) f.SetValue(component, mapped);
            }
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.Wake();
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;
        /// <summary>A prefab asset: in no scene, so its components never wake.</summary>
        public bool m_isAsset;
        public Transform transform { get; }

        /// <summary>
        /// With no argument the name is "GameObject", where Unity's parameterless constructor names
        /// it "New Game Object".
        /// </summary>
        public GameObject(string name = "GameObject", bool asset = false)
        {
            this.name = name;
            m_isAsset = asset;
            transform = AddComponent<Transform>();
        }

        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return m_active; } }
        public bool activeInHierarchy { get { return m_active && (transform?.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            m_active = value;
            if (value) Wake();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            m_components.Add(c);
            Wake();
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in m_components) if (c is T t) return t;
            return null;
        }

        public T GetComponentInChildren<T>() where T : class
        {
            // Inactive children are searched too, where Unity's default skips inactive objects.
            return GetComponent<T>() ?? transform.m_children.Select(ch => ch.gameObject.GetComponentInChildren<T>()).FirstOrDefault(t => t != null);
        }

        public T GetComponentInParent<T>() where T : class
        {
            // Inactive parents are searched too, where Unity's default skips inactive objects.
            return GetComponent<T>() ?? transform.parent?.gameObject.GetComponentInParent<T>();
        }

        // Runs Awake once on each component that has not woken, while the object is in the scene.
        internal void Wake()
        {
            if (transform == null || m_isAsset || m_destroyed || !activeInHierarchy) return;
            foreach (Component c in m_components.ToList())
            {
                if (c.m_awoken || c.m_destroyed) continue;
                c.m_awoken = true;
                if (c is MonoBehaviour mb) StandIn.Host.Add(mb);
                StandIn.Host.Call(c, "Awake");
            }
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.Wake();
        }

        internal GameObject CloneTree(Dictionary<object, object> map, Transform parent)
        {
            var copy = new GameObject(name) { m_active = m_active };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.m_localPosition = transform.m_localPosition;
            copy.transform.rotation = transform.rotation;
            if (parent != null) copy.transform.SetParent(parent);
            foreach (Component c in m_components)
            {
                if (c is Transform) continue;
                Component clone = c.Clone();
                clone.gameObject = copy;
                copy.m_components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in transform.m_children) child.gameObject.CloneTree(map, copy.transform);
            return copy;
        }

        internal void DestroyTree()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            foreach (Component c in m_components) c.m_destroyed = true;
            foreach (Transform child in transform.m_children) child.gameObject.DestroyTree();
        }
    }

    public class Component : Object
    {
        internal bool m_awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() where T : class { return gameObject.GetComponentInChildren<T>(); }
        public T GetComponentInParent<T>() where T : class { return gameObject.GetComponentInParent<T>(); }
        // A copy with its own instance id, not yet awake, with no Start run or Invoke pending.
        internal Component Clone()
        {
            var copy = (Component)MemberwiseClone();
            copy.NewId();
            copy.m_awoken = false;
            if (copy is MonoBehaviour mb) { mb.m_started = false; mb.m_invokes = new Dictionary<string, float>(); }
            return copy;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;
        internal Dictionary<string, float> m_invokes = new Dictionary<string, float>();

        /// <summary>
        /// A second Invoke of the same method replaces the pending one, where Unity keeps both
        /// calls queued.
        /// </summary>
        public void Invoke(string methodName, float time) { m_invokes[methodName] = Time.time + time; }
        public void CancelInvoke(string methodName) { m_invokes.Remove(methodName); }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        public Transform parent { get; private set; }
        public Quaternion rotation = Quaternion.identity;

        public Vector3 position
        {
            // Adds only the parent's position, where Unity also applies the parent's rotation and
            // scale.
            get { return parent != null ? parent.position + m_localPosition : m_localPosition; }
            set { m_localPosition = parent != null ? value - parent.position : value; }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }

        /// <summary>
        /// The local position is kept, so the world position shifts with the new parent, where
        /// Unity's SetParent keeps the world position by default.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
        }

        /// <summary>
        /// Matches only a direct child's name, where Unity's Find also takes slash-separated paths.
        /// </summary>
        public Transform Find(string n) { return m_children.FirstOrDefault(c => c.name == n); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }
        public static Vector3 forward { get { return new Vector3(0, 0, 1); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

        // A turn about the vertical axis, in degrees.
        public static Quaternion Yaw(float degrees)
        {
            double half = degrees * Math.PI / 360;
            return new Quaternion(0, (float)Math.Sin(half), 0, (float)Math.Cos(half));
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Cross(u, v) * 2;
            return v + t * q.w + Cross(u, t);
        }

        private static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        public override string ToString() { return "(" + x + ", " + y + ", " + z + ", " + w + ")"; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
    }

    // Set by StandIn.Host's frame loop.
    public static class Time
    {
        public static float time;
        public static float unscaledTime;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1); } }
        public static Color red { get { return new Color(1, 0, 0); } }
        /// <summary>
        /// Unity prints colours in an RGBA form with three decimals instead.
        /// </summary>
        public override string ToString() { return r == 1 && g == 1 && b == 1 ? "white" : r == 1 && g == 0 && b == 0 ? "red" : "(" + r + ", " + g + ", " + b + ")"; }
    }

    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift = 304,
    }
}

namespace UnityEngine.UI
{
    // The plug-in names this namespace; the stand-in's UI text is TMPro.TMP_Text.
    public class Text : Component
    {
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Component
    {
        public string text = "";
        public UnityEngine.Color color = UnityEngine.Color.white;
    }
}
