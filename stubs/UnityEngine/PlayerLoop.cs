// Stand-in for Unity's player loop: component lifecycle (Awake, OnEnable, Start, Update, LateUpdate,
// FixedUpdate, OnDisable, OnDestroy), coroutines, deferred Destroy and Instantiate's cloning. Not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        private sealed class State { public bool Awoken, Started, Enabled; }

        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<Component> behaviours = new List<Component>();
        private static readonly Dictionary<Component, State> states = new Dictionary<Component, State>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float time)> pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        private static float fixedAccumulator;

        internal static IEnumerable<GameObject> AllGameObjects() => gameObjects.Where(g => !g.IsDestroyed).ToArray();
        internal static void Register(GameObject go) => gameObjects.Add(go);

        internal static MethodInfo Method(Type type, string name)
        {
            if (methodCache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(Component); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return methodCache[(type, name)] = m;
        }

        internal static void Send(Component c, string message)
        {
            var m = Method(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        /// <summary>Awake once, then OnEnable for an enabled behaviour, when its object is active in the hierarchy.</summary>
        internal static void Activate(Component c)
        {
            if (!(c is Behaviour b) || c.IsDestroyed) return;
            if (!states.TryGetValue(c, out var s))
            {
                states[c] = s = new State();
                behaviours.Add(c);
            }
            if (!s.Awoken) { s.Awoken = true; Send(c, "Awake"); }
            if (b.enabled && !s.Enabled && !c.IsDestroyed && c.gameObject.activeInHierarchy) { s.Enabled = true; Send(c, "OnEnable"); }
        }

        private static void Deactivate(Component c)
        {
            if (states.TryGetValue(c, out var s) && s.Enabled)
            {
                s.Enabled = false;
                Send(c, "OnDisable");
            }
        }

        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (enabled) Activate(b); else Deactivate(b);
        }

        internal static void HierarchyActiveChanged(GameObject go, bool nowActive)
        {
            foreach (var g in Subtree(go))
            {
                if (nowActive && !g.activeInHierarchy) continue;
                foreach (var c in g.Components.ToArray())
                {
                    if (nowActive) Activate(c);
                    else
                    {
                        Deactivate(c);
                        if (c is MonoBehaviour mb) StopCoroutines(mb);
                    }
                }
            }
        }

        private static IEnumerable<GameObject> Subtree(GameObject go)
        {
            yield return go;
            foreach (var child in go.transform.Children.ToArray())
                foreach (var g in Subtree(child.gameObject)) yield return g;
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                co.Done = true;
                return co;
            }
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in coroutines) if (co.Owner == (object)owner) co.Stopped = true;
        }

        private static bool Ready(Coroutine co)
        {
            switch (co.Waiting)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= co.WaitUntil;
                case WaitForSecondsRealtime _: return Time.realtimeSinceStartup >= co.WaitUntil;
                case Coroutine inner: return inner.Done || inner.Stopped;
                case AsyncOperation op: return op.isDone;
                // Any other yielded value, such as WaitForEndOfFrame or WaitForFixedUpdate,
                // resumes in the next frame's coroutine pass after Update. Unity instead resumes
                // these at the end of the frame or after a fixed step.
                default: return true;
            }
        }

        private static void Advance(Coroutine co)
        {
            while (!co.Stopped && co.Stack.Count > 0)
            {
                if (co.Owner.IsDestroyed) { co.Stopped = true; return; }
                var top = co.Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.Stopped = true; return; }
                if (!moved) { co.Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { co.Stack.Push(nested); continue; }
                co.Waiting = y;
                if (y is WaitForSeconds ws) co.WaitUntil = Time.time + ws.Seconds;
                if (y is WaitForSecondsRealtime wr) co.WaitUntil = Time.realtimeSinceStartup + wr.Seconds;
                return;
            }
            co.Done = true;
        }

        private static void RunCoroutines()
        {
            foreach (var co in coroutines.ToArray())
                if (!co.Done && !co.Stopped && Ready(co)) Advance(co);
            coroutines.RemoveAll(c => c.Done || c.Stopped);
        }

        // ---- destroy ----
        internal static void ScheduleDestroy(Object obj, float t) => pendingDestroy.Add((obj, Time.time + t));

        internal static void DestroyNow(Object obj)
        {
            if (obj.IsDestroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.Components.ToArray()) DestroyComponent(c);
                go.transform.parent?.Children.Remove(go.transform);
                go.IsDestroyed = true;
                gameObjects.Remove(go);
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.gameObject.Components.Remove(c);
            }
            else obj.IsDestroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c.IsDestroyed) return;
            if (states.TryGetValue(c, out var s))
            {
                Deactivate(c);
                if (s.Awoken) Send(c, "OnDestroy");
                states.Remove(c);
                behaviours.Remove(c);
            }
            if (c is MonoBehaviour mb) StopCoroutines(mb);
            c.IsDestroyed = true;
        }

        private static void RunPendingDestroy()
        {
            var due = pendingDestroy.Where(p => p.time <= Time.time).ToList();
            pendingDestroy.RemoveAll(p => p.time <= Time.time);
            foreach (var p in due) DestroyNow(p.obj);
        }

        // ---- the frame ----
        private static void ForEachBehaviour(string message, bool requireStarted)
        {
            foreach (var c in behaviours.ToArray())
            {
                if (c.IsDestroyed || !((Behaviour)c).isActiveAndEnabled) continue;
                var s = states[c];
                if (requireStarted && !s.Started) continue;
                Send(c, message);
            }
        }

        internal static void Frame(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            // deltaTime is not capped here, unlike Unity, which limits it to
            // Time.maximumDeltaTime. A long dt here therefore runs every fixed step it covers in
            // the loop below.
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            Input.BeginFrame();

            fixedAccumulator += Time.deltaTime;
            while (Time.fixedDeltaTime > 0 && fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                // During these calls Time.deltaTime and Time.time keep their frame values. In
                // Unity, FixedUpdate sees fixedDeltaTime and fixedTime instead. A behaviour gets
                // FixedUpdate only after its Start has run in a later Update phase, while Unity
                // calls Start before the first FixedUpdate.
                ForEachBehaviour("FixedUpdate", true);
                Physics2D.Simulate(Time.fixedDeltaTime);
            }

            // As in Unity, the input module handles the pointer after physics and before the scripts' Update.
            EventSystems.EventSystem.RunInputModules();

            foreach (var c in behaviours.ToArray())
            {
                if (c.IsDestroyed || !((Behaviour)c).isActiveAndEnabled) continue;
                var s = states[c];
                if (!s.Started) { s.Started = true; Send(c, "Start"); }
            }
            ForEachBehaviour("Update", true);
            RunCoroutines();
            ForEachBehaviour("LateUpdate", true);

            AudioSource.RunAudio(Time.unscaledDeltaTime);
            UI.CanvasUpdate.Run();
            RunPendingDestroy();
        }

        internal static void Clear()
        {
            foreach (var go in gameObjects.ToArray())
                if (!go.IsDestroyed && go.transform.parent == null) DestroyNow(go);
            gameObjects.Clear();
            behaviours.Clear();
            states.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            fixedAccumulator = 0;
        }
    }

    /// <summary>
    /// Instantiate's copy of a GameObject hierarchy: each component gets the values of its serialized fields
    /// (public and [SerializeField] in app code; all state but events in stand-in components), with references
    /// into the copied hierarchy pointed at the copies.
    /// </summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            GameObject srcRoot = original as GameObject ?? (original as Component)?.gameObject;
            // Only GameObjects and components can be cloned here. Unity's Instantiate also copies
            // other Objects, such as ScriptableObjects.
            if (srcRoot == null) throw new ArgumentException("Instantiate supports GameObjects and components here");
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component src, Component dst)>();
            GameObject root = CopyTree(srcRoot, null, map, pairs);
            foreach (var (src, dst) in pairs) CopyFields(src, dst, map);
            root.name = srcRoot.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            bool active = root.activeInHierarchy;
            // Awake and OnEnable reach the copies only after every field has been copied and the
            // parent set. A copy under an inactive parent, or of an inactive original, gets
            // neither until it is activated.
            if (active) PlayerLoop.HierarchyActiveChanged(root, true);
            return map[original];
        }

        private static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.tag = src.tag; go.layer = src.layer;
            if (!src.activeSelf) go.SetActive(false);
            map[src] = go;
            map[src.transform] = go.transform;
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.CopyValues(src.transform);
            foreach (var c in src.Components)
            {
                if (c is Transform || c.IsDestroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.gameObject = go;
                go.Components.Add(copy);
                copy.OnAttached();
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in src.transform.Children) CopyTree(child.gameObject, go.transform, map, pairs);
            return go;
        }

        private static bool IsStandIn(Type t) => t.Assembly == typeof(Object).Assembly;

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour b) typeof(Behaviour).GetField("enabledFlag", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(dst, b.enabled);
            for (var t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly && !IsStandIn(t)) continue;
                    if (!IsStandIn(t) && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    // UnityEvent fields keep the copy's own new instance even in app components,
                    // whereas Unity's Instantiate copies their persistent listeners.
                    if (IsEvent(f.FieldType)) continue;
                    if (!Serializable(f.FieldType, IsStandIn(t))) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
        }

        private static bool IsEvent(Type t)
        {
            for (; t != null; t = t.BaseType) if (t.Name.StartsWith("UnityEvent")) return true;
            return false;
        }

        private static bool Serializable(Type t, bool standIn)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Serializable(t.GetElementType(), standIn);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0], standIn);
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsValueType) return standIn || IsStandIn(t) || (t.Attributes & TypeAttributes.Serializable) != 0;
            return (t.Attributes & TypeAttributes.Serializable) != 0 || standIn && IsStandIn(t) && !t.IsGenericType;
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
                case IList list when v.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in list) copy.Add(CopyValue(e, map));
                    return copy;
            }
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || type.IsValueType) return v;
            var clone = Activator.CreateInstance(type, true);
            CopyFields(v, clone, map);
            return clone;
        }
    }
}
