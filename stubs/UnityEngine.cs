// Stand-in for the Unity engine's object model: objects, game objects, components, behaviours,
// coroutines and the frame loop (Engine.RunFrame, which the host calls once a frame).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal bool m_destroyed;
        public string name { get; set; } = "";

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        /// <summary>Copies a whole hierarchy with its components; references between the copied
        /// objects are pointed at the copies.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (Object o in map.Values) if (o is Component c) Remap(c, map);
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            copy.WakeUp();
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, m_active = src.m_active };
            go.transform.position = src.transform.position;
            go.transform.rotation = src.transform.rotation;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src.m_components)
            {
                if (c is Transform) continue;
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = go;
                clone.m_awake = false;
                clone.OnCloned();
                go.m_components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in src.transform) CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object to)) f.SetValue(c, to);
                    else if (f.GetValue(c) is Object[] arr && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                    {
                        var copy = (Object[])arr.Clone();
                        for (int i = 0; i < copy.Length; i++) if (copy[i] is Object e && map.TryGetValue(e, out Object m)) copy[i] = m;
                        f.SetValue(c, copy);
                    }
                }
        }

        /// <summary>Destroyed at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is object) Engine.PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            obj.OnDestroyed();
            obj.m_destroyed = true;
        }

        internal virtual void OnDestroyed() { }

        /// <summary>
        /// The sort mode is ignored and objects come in hierarchy order; Unity sorts them by
        /// instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Engine.Roots.ToList().SelectMany(g => g.GetComponentsInChildren<T>(false)).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
            Engine.Roots.Add(this);
        }

        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag is set and Awake is sent if it is due; Unity also sends OnEnable and
        /// OnDisable to the object's behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            m_active = value;
            WakeUp();
        }

        /// <summary>Calls Awake on every component that has not had it, once the object is active.</summary>
        internal void WakeUp()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToList()) c.Wake();
            foreach (Transform child in transform) child.gameObject.WakeUp();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            m_components.Add(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.m_active) return;
            found.AddRange(go.m_components.OfType<T>());
            foreach (Transform child in go.transform) Collect(child.gameObject, includeInactive, found);
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform) DestroyImmediate(child.gameObject);
            foreach (Component c in m_components.ToList()) DestroyImmediate(c);
            transform.SetParent(null, false);
            Engine.Roots.Remove(this);
        }
    }

    public class Component : Object
    {
        internal bool m_awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Gives a copy made by Instantiate its own mutable state.</summary>
        internal virtual void OnCloned() { }

        internal virtual void Wake() => m_awake = true;

        internal override void OnDestroyed() => gameObject.m_components.Remove(this);
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> m_children = new List<Transform>();
        public Vector3 position;
        public Quaternion rotation;
        public Transform parent { get; private set; }

        public Transform GetChild(int index) => m_children[index];

        /// <summary>
        /// worldPositionStays is ignored and position is left as it was; Unity changes the local
        /// transform to keep the world position when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent.m_children.Remove(this);
            else Engine.Roots.Remove(gameObject);
            parent = newParent;
            if (parent != null) parent.m_children.Add(this);
            else if (!gameObject.m_destroyed) Engine.Roots.Add(gameObject);
        }

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal MonoBehaviour m_owner;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs until its first yield now, then a step each frame; a yielded
        /// IEnumerator runs to its end before the outer one goes on.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { m_owner = this };
            co.m_stack.Push(routine);
            if (Engine.Step(co)) Engine.Coroutines.Add(co);
            return co;
        }

        internal override void Wake()
        {
            if (m_awake) return;
            m_awake = true;
            Send("Awake");
        }

        internal void Send(string message)
        {
            MethodInfo m;
            lock (Messages)
            {
                if (!Messages.TryGetValue((GetType(), message), out m))
                    Messages[(GetType(), message)] = m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            }
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { System.Console.Error.WriteLine($"Exception in {GetType().Name}.{message}: {e.InnerException}"); }
        }

        internal override void OnDestroyed()
        {
            if (m_awake) Send("OnDestroy");
            base.OnDestroyed();
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>Seconds at the start of this frame.</summary>
        public static float time { get; internal set; }
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    /// <summary>The engine's frame loop, called by the host: Update on every active behaviour,
    /// a step of every coroutine, then the objects destroyed during the frame.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        public static void RunFrame()
        {
            Time.time = Time.realtimeSinceStartup;
            // Only Update is sent each frame; Unity also sends Start once before a behaviour's
            // first Update, and LateUpdate after all Updates.
            foreach (MonoBehaviour b in Roots.ToList().SelectMany(g => g.GetComponentsInChildren<MonoBehaviour>(false)))
                if (b.enabled && b.m_awake && !b.m_destroyed) b.Send("Update");
            foreach (Coroutine co in Coroutines.ToList())
                if (!Step(co)) Coroutines.Remove(co);
            foreach (Object o in PendingDestroy.ToList()) Object.DestroyImmediate(o);
            PendingDestroy.Clear();
        }

        /// <summary>Advances a coroutine to its next yield; false once it has ended.</summary>
        internal static bool Step(Coroutine co)
        {
            while (co.m_stack.Count > 0)
            {
                if (co.m_owner == null || !co.m_owner.gameObject.activeInHierarchy) return false;
                IEnumerator top = co.m_stack.Peek();
                try { if (!top.MoveNext()) { co.m_stack.Pop(); continue; } }
                catch (Exception e) { System.Console.Error.WriteLine("Exception in a coroutine: " + e); return false; }
                // Any other yielded value, including a Coroutine or a wait object, just resumes
                // next frame; Unity waits for the given time or for the yielded coroutine to end.
                if (top.Current is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                return true;
            }
            return false;
        }
    }
}
