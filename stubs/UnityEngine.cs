// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform, MonoBehaviour), math, Time and Random.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
        internal bool destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = (object)a == null || a.destroyed, bn = (object)b == null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        internal const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T made = Instantiate(original, null, false);
            var go = made as GameObject ?? (made as Component)?.gameObject;
            if (go != null) { go.transform.position = position; go.transform.rotation = rotation; }
            return made;
        }

        // Clones the hierarchy (references inside point to the clone) and wakes it when active.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(source, map);
            foreach (var o in map.Values) if (o is Component c) Remap(c, map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            copy.WakeAll();
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { activeSelf = source.activeSelf };
            map[source] = copy;
            foreach (var c in source.components)
            {
                // MemberwiseClone is shallow, so a list or array field is shared with the
                // original, and Remap retargets only fields typed as Object. Unity's Instantiate
                // copies serialized lists and rewires the references inside them.
                var made = c is Transform ? copy.transform : (Component)c.MemberwiseClone();
                made.gameObject = copy;
                made.awoken = false;
                if (!(c is Transform)) copy.components.Add(made);
                else { copy.transform.localPosition = c.transform.localPosition; copy.transform.localRotation = c.transform.localRotation; }
                map[c] = made;
            }
            foreach (var child in source.transform.children) CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(Declared))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out Object to))
                        f.SetValue(c, to);
        }

        /// <summary>
        /// This takes effect at once here and calls no OnDestroy. Unity delays Destroy until the
        /// end of the current frame, and only DestroyImmediate acts at once.
        /// </summary>
        public static void Destroy(Object o)
        {
            if ((object)o == null) return;
            if (o is Component c) { c.destroyed = true; c.gameObject.components.Remove(c); return; }
            var go = (GameObject)o;
            go.transform.SetParent(null, false);
            go.MarkDestroyed();
        }
        public static void DestroyImmediate(Object o) => Destroy(o);
        /// <summary>
        /// This does nothing here, unlike Unity, which moves the object out of the loaded scene so
        /// a scene change keeps it.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) { activeSelf = value; WakeAll(); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t) return t; return default; }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            if (GetComponent<T>() is T own) return own;
            foreach (var child in transform.children)
                if (child.gameObject.GetComponentInChildren<T>(includeInactive) is T found) return found;
            return default;

        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (!includeInactive && !activeInHierarchy) return found.ToArray();
            foreach (var c in components) if (c is T t) found.Add(t);
            foreach (var child in transform.children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        internal void WakeAll()
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToArray()) if (!c.awoken) c.Wake();
            foreach (var child in transform.children.ToArray()) child.gameObject.WakeAll();
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            foreach (var c in components) c.destroyed = true;
            foreach (var child in transform.children) child.gameObject.MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        internal bool awoken;

        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// Only Awake is called here, unlike Unity, which also calls OnEnable, and Start before the
        /// object's first frame.
        /// </summary>
        internal void Wake()
        {
            awoken = true;
            for (Type t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                var awake = t.GetMethod("Awake", Declared, null, Type.EmptyTypes, null);
                if (awake == null) continue;
                try { awake.Invoke(this, null); }
                catch (TargetInvocationException e) { throw e.InnerException; }
                return;
            }
        }
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        static readonly List<IEnumerator> running = new List<IEnumerator>();

        // Runs to the first yield now; Time.Frame runs one more step a frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) running.Add(routine);
            return new Coroutine();
        }

        /// <summary>
        /// Every yield here waits exactly one Frame, whatever it yields, and a routine keeps
        /// running after its behaviour is destroyed. In Unity, WaitForSeconds and similar yields
        /// wait longer, and destroying the behaviour stops its coroutines.
        /// </summary>
        internal static void StepCoroutines() { foreach (var r in running.ToArray()) if (!r.MoveNext()) running.Remove(r); }

        internal static int Running => running.Count;
    }

    public sealed class Coroutine { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Vector3 position
        {
            // The parent's rotation and scale are ignored here, so a child's world position is a
            // plain sum of offsets. Unity applies the parent's full transform.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }
        /// <summary>
        /// World rotation is just the local one here, unlike Unity, which combines it with every
        /// parent's rotation.
        /// </summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }

        public void SetParent(Transform to, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = to;
            to?.children.Add(this);
            if (worldPositionStays) position = world;
        }

    }

    public sealed class RectTransform : Transform { }

    public static class Time
    {
        public static float time;

        public static void Frame(float seconds = 0.02f) { time += seconds; MonoBehaviour.StepCoroutines(); }

        public static int RunCoroutines(int most = 10000)
        {
            int frames = 0;
            while (MonoBehaviour.Running > 0 && frames < most) { Frame(); frames++; }
            return frames;
        }
    }

    public static class Random
    {
        /// <summary>
        /// The seed is fixed at 1, so every run draws the same sequence, unlike Unity, whose seed
        /// differs between runs.
        /// </summary>
        static readonly System.Random rng = new System.Random(1);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static Vector3 insideUnitSphere
        {
            get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; }
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static int FloorToInt(float v) => (int)Math.Floor(v);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Euler(float x, float y, float z)
        {
            double r = Math.PI / 360.0;
            double cx = Math.Cos(x * r), sx = Math.Sin(x * r), cy = Math.Cos(y * r), sy = Math.Sin(y * r), cz = Math.Cos(z * r), sz = Math.Sin(z * r);
            return new Quaternion((float)(cy * sx * cz + sy * cx * sz), (float)(sy * cx * cz - cy * sx * sz),
                (float)(cy * cx * sz - sy * sx * cz), (float)(cy * cx * cz + sy * sx * sz));
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour { public string text = ""; }
}

