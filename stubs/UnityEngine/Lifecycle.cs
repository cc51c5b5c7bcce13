// Stand-in for the Unity engine: object registry, script messages (Awake, OnEnable, ...) and destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // The messages a script type declares (private or public, on the type or its bases).
    internal sealed class Messages
    {
        static readonly Dictionary<Type, Messages> Cache = new Dictionary<Type, Messages>();
        public MethodInfo Awake, OnEnable, OnDisable, Start, Update, FixedUpdate, LateUpdate, OnDestroy;
        public bool Ticks => Start != null || Update != null || FixedUpdate != null || LateUpdate != null;

        public static Messages Of(Type t)
        {
            lock (Cache)
            {
                if (Cache.TryGetValue(t, out var m)) return m;
                m = new Messages
                {
                    Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), OnDisable = Find(t, "OnDisable"),
                    Start = Find(t, "Start"), Update = Find(t, "Update"), FixedUpdate = Find(t, "FixedUpdate"),
                    LateUpdate = Find(t, "LateUpdate"), OnDestroy = Find(t, "OnDestroy")
                };
                Cache[t] = m;
                return m;
            }
        }

        static MethodInfo Find(Type t, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }

    internal static class Lifecycle
    {
        [ThreadStatic] internal static GameObject Constructing;
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Scripts = new List<MonoBehaviour>();
        internal static readonly List<Collider> Colliders = new List<Collider>();
        static readonly List<Object> Pending = new List<Object>();
        static readonly HashSet<Object> PendingSet = new HashSet<Object>();
        static bool _needCompact;

        internal static Component Create(GameObject go, Type type)
        {
            var prev = Constructing;
            Constructing = go;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { Constructing = prev; }
            go._components.Add(c);
            if (c is MonoBehaviour mb && Messages.Of(type).Ticks) Scripts.Add(mb);
            if (c is Collider col) Colliders.Add(col);
            return c;
        }

        internal static void Call(MonoBehaviour mb, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                object r = m.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, null, null);
                // Whatever message returns an IEnumerator is run as a coroutine here, while Unity
                // allows that only for Start and the collision and trigger messages and reports an
                // error for Awake, OnEnable, Update and the like.
                if (r is IEnumerator routine && !mb._destroyed && mb.gameObject.activeInHierarchy) Coroutines.Start(mb, routine);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // A component first active in the hierarchy: Awake once, then OnEnable if enabled.
        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb._destroyed) return;
            var msg = Messages.Of(mb.GetType());
            if (!mb._awoken)
            {
                mb._awoken = true;
                Call(mb, msg.Awake);
            }
            if (mb.enabled && !mb._enabledCalled && !mb._destroyed && mb.gameObject.activeInHierarchy)
            {
                mb._enabledCalled = true;
                Call(mb, msg.OnEnable);
            }
        }

        static void Disable(MonoBehaviour mb)
        {
            if (!mb._enabledCalled) return;
            mb._enabledCalled = false;
            Call(mb, Messages.Of(mb.GetType()).OnDisable);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || !mb._awoken || mb._destroyed || !mb.gameObject.activeInHierarchy) return;
            if (mb.enabled) Wake(mb);
            else Disable(mb);
        }

        internal static void ActivityChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            if (now) ActivateTree(go.transform);
            else DeactivateTree(go.transform);
        }

        internal static void ActivateTree(Transform t)
        {
            var go = t.gameObject;
            if (go._destroyed || !go.activeInHierarchy) return;
            foreach (var c in go._components.ToArray())
                if (go.activeInHierarchy) Wake(c);
            foreach (var child in t._children.ToArray()) ActivateTree(child);
        }

        static void DeactivateTree(Transform t)
        {
            foreach (var c in t.gameObject._components.ToArray())
            {
                if (!(c is MonoBehaviour mb)) continue;
                Coroutines.StopAll(mb);
                Disable(mb);
            }
            foreach (var child in t._children.ToArray()) DeactivateTree(child);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (PendingSet.Add(obj)) Pending.Add(obj);
        }

        internal static void ProcessPending()
        {
            while (Pending.Count > 0)
            {
                var batch = Pending.ToArray();
                Pending.Clear();
                PendingSet.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj._destroyed || obj._dying) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t: Debug.LogError($"Can't destroy the Transform of '{t.name}'; destroy the game object instead."); break;
                case Component c: DestroyComponent(c); break;
                // Other objects, such as a ScriptableObject, are only marked destroyed here and
                // get no OnDisable or OnDestroy, while Unity sends both to a ScriptableObject it
                // destroys.
                default: obj._destroyed = true; break;
            }
        }

        static void DestroyGameObject(GameObject root)
        {
            var all = new List<GameObject>();
            Collect(root.transform, all);
            foreach (var g in all)
            {
                g._dying = true;
                foreach (var c in g._components) c._dying = true;
            }
            foreach (var g in all)
                foreach (var c in g._components.ToArray())
                    if (c is MonoBehaviour mb) { Coroutines.StopAll(mb); Disable(mb); }
            foreach (var g in all)
                foreach (var c in g._components.ToArray())
                    if (c is MonoBehaviour mb && mb._awoken) Call(mb, Messages.Of(mb.GetType()).OnDestroy);
            foreach (var g in all)
            {
                foreach (var c in g._components) c._destroyed = true;
                g._destroyed = true;
            }
            root.transform._parent?._children.Remove(root.transform);
            _needCompact = true;
        }

        static void Collect(Transform t, List<GameObject> all)
        {
            all.Add(t.gameObject);
            foreach (var child in t._children) Collect(child, all);
        }

        static void DestroyComponent(Component c)
        {
            c._dying = true;
            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
                Disable(mb);
                if (mb._awoken) Call(mb, Messages.Of(mb.GetType()).OnDestroy);
            }
            c._destroyed = true;
            c.gameObject._components.Remove(c);
            _needCompact = true;
        }

        // Drops destroyed entries from the registries (at the end of a frame).
        internal static void Compact()
        {
            if (!_needCompact) return;
            _needCompact = false;
            GameObjects.RemoveAll(g => g._destroyed);
            Scripts.RemoveAll(s => s._destroyed);
            Colliders.RemoveAll(c => c._destroyed);
        }
    }
}
