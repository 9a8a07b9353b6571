// Stand-in for the Unity engine (UnityEngine): objects, components, the fixed step, coroutines and maths.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        internal bool destroyed;
        internal bool keepOnLoad;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => (!a && !b) || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static void DontDestroyOnLoad(Object o)
        {
            var go = o is Component c ? c.gameObject : o as GameObject;
            if (go) go.transform.root.gameObject.keepOnLoad = true;
        }

        /// <summary>
        /// Takes effect at once, unlike Unity, which destroys at the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o.destroyed = true;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var go = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            var clone = go.CloneTree(null, map);
            foreach (var copy in map.Values.OfType<Component>()) GameObject.Rewire(copy, map);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            clone.name = go.name + "(Clone)";
            clone.WakeTree();
            return (T)map[original];
        }
        /// <summary>
        /// The clone gets identity rotation here, whereas Unity's one-argument Instantiate keeps
        /// the original's rotation.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object =>
            Instantiate(original, (original as GameObject ?? (original as Component).gameObject).transform.position, Quaternion.identity);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.live.ToArray().Where(g => g && g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object, while Unity also sends Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        /// <summary>
        /// Finds only components on live game objects, whereas Unity's also returns assets and
        /// other loaded objects of the type.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.live.ToArray().Where(g => g).SelectMany(g => g.GetComponents<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool awake;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Components are woken only on their first activation, and OnEnable or OnDisable is never
        /// sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value && activeInHierarchy) WakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // An object that was woken and later deactivated still wakes a newly added component
            // here, whereas Unity waits until the object is active.
            if (awake || activeInHierarchy) Wake(c);
            return c;
        }

        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        static void Wake(Component c)
        {
            if (c.awoken || !(c is Behaviour)) return;
            c.awoken = true;
            Engine.Call(c, "Awake");
            Engine.pendingStart.Add(c);
        }

        internal void WakeTree()
        {
            if (!activeInHierarchy) return;
            awake = true;
            foreach (var c in components.ToArray()) Wake(c);
            foreach (var child in transform.children.ToArray()) child.gameObject.WakeTree();
        }

        internal void RemoveComponent(Component c)
        {
            if (!components.Remove(c)) return;
            c.destroyed = true;
            if (c.awoken) Engine.Call(c, "OnDestroy");
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            destroyed = true;
            live.Remove(this);
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in components.ToArray().Reverse()) RemoveComponent(c);
            if (transform.parent) transform.parent.children.Remove(transform);
        }

        internal GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { activeSelf = activeSelf, keepOnLoad = false };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.SetParent(parent);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.rotation = transform.rotation;
            foreach (var c in components.Skip(1))
            {
                // Copies every field, including private and non-serialized ones, and Rewire remaps
                // all of them, unlike Unity, which clones only serialized fields.
                var cc = (Component)c.CloneShallow();
                cc.awoken = false;
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (var child in transform.children) child.gameObject.CloneTree(copy.transform, map);
            return copy;
        }

        // Points a copied component's references into the source hierarchy at their copies, as Unity does.
        internal static void Rewire(Component copy, Dictionary<Object, Object> map)
        {
            for (var t = copy.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(copy) is Object o && map.TryGetValue(o, out var m))
                        f.SetValue(copy, m);
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return GetComponents<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        internal bool awoken;
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject ? gameObject.name : ""; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        internal object CloneShallow() => MemberwiseClone();

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this, routine = routine };
            Engine.coroutines.Add(co);
            co.Resume();
            return co;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        /// <summary>
        /// Rotation is stored as world rotation and does not follow a parent that turns, unlike
        /// Unity, and there is no scale.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform root => parent ? parent.root : this;

        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform newParent)
        {
            var world = position;
            if (parent) parent.children.Remove(this);
            parent = newParent;
            if (parent) parent.children.Add(this);
            position = world;
        }
        public Transform GetChild(int index) => children[index];
        public Vector3 TransformPoint(Vector3 local) => position + rotation * local;
        public Vector3 InverseTransformPoint(Vector3 world) => Quaternion.Inverse(rotation) * (world - position);
    }

    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class Collider : Component { }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
        internal bool done;

        internal void Resume()
        {
            // A coroutine stops only when its owner is destroyed, whereas Unity also stops it when
            // the object is deactivated.
            if (!owner || !routine.MoveNext()) { done = true; return; }
            // Any other yield, including null or a Coroutine, resumes on the next step, whereas
            // Unity waits for a yielded Coroutine to finish.
            resumeAt = routine.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    // The engine's loop, driven by the host program (or a test) one fixed step at a time.
    public static class Engine
    {
        internal static readonly List<Component> pendingStart = new List<Component>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(object target, string method)
        {
            var key = (target.GetType(), method);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = target.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            m?.Invoke(target, null);
        }

        static void RunStarts()
        {
            while (pendingStart.Count > 0)
            {
                var c = pendingStart[0];
                pendingStart.RemoveAt(0);
                if (c) Call(c, "Start");
            }
        }

        /// <summary>
        /// Each step sends only FixedUpdate and never Update or LateUpdate, as Unity's frame loop
        /// would.
        /// </summary>
        public static void Step()
        {
            RunStarts();
            Time.time += Time.fixedDeltaTime;
            foreach (var go in GameObject.live.ToArray())
                if (go && go.activeInHierarchy)
                    foreach (var b in go.GetComponents<Behaviour>())
                        if (b && b.awoken) Call(b, "FixedUpdate");
            foreach (var co in coroutines.ToArray())
                if (!co.done && Time.time >= co.resumeAt - 1e-4f) co.Resume();
            coroutines.RemoveAll(c => c.done);
            RunStarts();
        }

        public static void Advance(float seconds)
        {
            for (var end = Time.time + seconds - 1e-4f; Time.time < end;) Step();
        }

        // Unloads the scene: every object not kept with DontDestroyOnLoad is destroyed.
        public static void LoadScene()
        {
            foreach (var go in GameObject.live.ToArray())
                if (go && !go.transform.parent && !go.keepOnLoad) Object.Destroy(go);
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-9f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal) => v - normal * (Dot(v, normal) / Dot(normal, normal));
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            var half = degrees * (float)Math.PI / 360f;
            var a = axis.normalized * (float)Math.Sin(half);
            return new Quaternion(a.x, a.y, a.z, (float)Math.Cos(half));
        }
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static Vector3 onUnitSphere =>
            new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)) is var v && v.sqrMagnitude is var s && s > 1e-4f && s <= 1f ? v.normalized : onUnitSphere;
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    // The stand-in world has no geometry, so a ray meets nothing.
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = default;
            return false;
        }
    }
}
