// Stand-in for Unity's core object model (Object, GameObject, Component, Behaviour, MonoBehaviour, Transform,
// RectTransform, Canvas) and its small static services (Time, Screen, Application, Debug, Resources):
// not Unity; only what the app and the other stand-in files use. The frame loop is in PlayerLoop.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool IsDestroyed;
        public virtual string name { get => objectName; set => objectName = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.IsDestroyed;
            bool bNull = ReferenceEquals(b, null) || b.IsDestroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.IsDestroyed;
        public override bool Equals(object o) => o is Object other ? this == other : o == null && IsDestroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Takes effect at the end of the frame (or after t seconds), as in Unity.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj) PlayerLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (obj) PlayerLoop.DestroyNow(obj);
        }
        /// <summary>
        /// Does nothing in this stub; Unity moves the root object into a special scene so that
        /// loading another scene doesn't destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays);

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>().FirstOrDefault();
        public static T[] FindObjectsByType<T>() where T : Object
        {
            var result = new List<T>();
            foreach (var go in PlayerLoop.AllGameObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) result.Add(g);
                foreach (var c in go.Components) if (c is T t) result.Add(t);
            }
            return result.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool active = true;
        public Transform transform { get; private set; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            PlayerLoop.Register(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(RectTransform).IsAssignableFrom(type))
            {
                if (!(transform is RectTransform)) ReplaceTransform(new RectTransform());
                return transform;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            c.OnAttached();
            if (activeInHierarchy) PlayerLoop.Activate(c);
            return c;
        }

        private void ReplaceTransform(Transform t)
        {
            var old = transform;
            t.gameObject = this;
            t.CopyFrom(old);
            Components[Components.IndexOf(old)] = t;
            transform = t;
            old.IsDestroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in Components) if (!c.IsDestroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => Components.Where(c => !c.IsDestroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.Components) if (!c.IsDestroyed && c is T t) list.Add(t);
            foreach (var child in go.transform.Children.ToArray()) Collect(child.gameObject, includeInactive, list);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool before = activeInHierarchy;
            active = value;
            if (before != activeInHierarchy) PlayerLoop.HierarchyActiveChanged(this, !before);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        /// <summary>Called once when added to its GameObject, before Awake.</summary>
        internal virtual void OnAttached() { }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (gameObject != null && gameObject.activeInHierarchy) PlayerLoop.EnabledChanged(this, value);
            }
        }
        public bool isActiveAndEnabled => enabledFlag && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stopped = true; }
        public void StopAllCoroutines() => PlayerLoop.StopCoroutines(this);
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        internal readonly List<Transform> Children = new List<Transform>();
        protected Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 scale = Vector3.one;

        /// <summary>Takes the place of another transform of the same object (AddComponent of RectTransform).</summary>
        internal void CopyFrom(Transform o)
        {
            parentTransform = o.parentTransform;
            if (parentTransform != null) parentTransform.Children[parentTransform.Children.IndexOf(o)] = this;
            Children.AddRange(o.Children);
            foreach (var c in Children) c.parentTransform = this;
            CopyValues(o);
        }
        internal virtual void CopyValues(Transform o) { localPos = o.localPos; localRot = o.localRot; scale = o.scale; }

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentTransform) return;
            // With worldPositionStays, only the world z angle and the world x and y scale are
            // kept, and the local z scale stays as it was; Unity keeps the full world rotation and
            // lossy scale.
            Vector3 wp = position; float wz = rotation.ZDegrees; Vector3 ls = lossyScale;
            bool before = gameObject.activeInHierarchy;
            parentTransform?.Children.Remove(this);
            parentTransform = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
            {
                Vector3 ps = newParent != null ? newParent.lossyScale : Vector3.one;
                scale = new Vector3(ls.x / (ps.x == 0 ? 1 : ps.x), ls.y / (ps.y == 0 ? 1 : ps.y), scale.z);
                localRot = Quaternion.Euler(0, 0, wz - (newParent != null ? newParent.rotation.ZDegrees : 0));
                position = wp;
            }
            if (before != gameObject.activeInHierarchy) PlayerLoop.HierarchyActiveChanged(gameObject, !before);
        }

        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.Children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            var list = parentTransform.Children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentTransform) if (t == p) return true;
            return false;
        }
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => LocalScaleValue; set => scale = value; }
        internal virtual Vector3 LocalScaleValue => scale;
        /// <summary>
        /// Only the z angle is read back: x and y come out as 0 whatever localRotation holds,
        /// unlike Unity, which returns all three Euler angles.
        /// </summary>
        public Vector3 localEulerAngles { get => new Vector3(0, 0, localRot.ZDegrees); set => localRot = Quaternion.Euler(value); }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRot : parentTransform.rotation * localRot;
            set => localRot = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        /// <summary>
        /// As with localEulerAngles, x and y read as 0 here, while Unity gives all three world
        /// Euler angles.
        /// </summary>
        public Vector3 eulerAngles { get => new Vector3(0, 0, rotation.ZDegrees); set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                if (parentTransform == null) return s;
                var p = parentTransform.lossyScale;
                return new Vector3(s.x * p.x, s.y * p.y, s.z * p.z);
            }
        }
        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        /// <summary>Local point to world: scale, z rotation, translation, then the parent's.</summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            var s = localScale;
            Vector3 q = localRot * new Vector3(p.x * s.x, p.y * s.y, p.z * s.z) + localPosition;
            return parentTransform == null ? q : parentTransform.TransformPoint(q);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentTransform != null) p = parentTransform.InverseTransformPoint(p);
            var s = localScale;
            Vector3 q = Quaternion.Inverse(localRot) * (p - localPosition);
            return new Vector3(s.x == 0 ? 0 : q.x / s.x, s.y == 0 ? 0 : q.y / s.y, s.z == 0 ? 0 : q.z / s.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        private Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f);
        private Vector2 size = new Vector2(100, 100), anchoredPos;

        internal override void CopyValues(Transform o)
        {
            base.CopyValues(o);
            if (o is RectTransform r) { aMin = r.aMin; aMax = r.aMax; piv = r.piv; size = r.size; anchoredPos = r.anchoredPos; }
            else anchoredPos = (Vector2)localPos;
        }

        public Vector2 anchorMin { get => aMin; set => aMin = value; }
        public Vector2 anchorMax { get => aMax; set => aMax = value; }
        public Vector2 pivot { get => piv; set => piv = value; }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 anchoredPosition { get => anchoredPos; set => anchoredPos = value; }
        public Vector2 offsetMin
        {
            get => anchoredPos - Vector2.Scale(size, piv);
            set { Vector2 d = value - offsetMin; size -= d; anchoredPos += Vector2.Scale(d, Vector2.one - piv); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPos + Vector2.Scale(size, Vector2.one - piv);
            set { Vector2 d = value - offsetMax; size += d; anchoredPos += Vector2.Scale(d, piv); }
        }

        /// <summary>The root Screen Space Overlay canvas covers the screen; its scale is the canvas scale factor.</summary>
        private Canvas RootCanvas
        {
            get
            {
                if (parent is RectTransform) return null;
                var c = gameObject.GetComponent<Canvas>();
                return c != null && c.isRootCanvas ? c : null;
            }
        }

        private Rect ParentRect(out bool hasRect)
        {
            if (parent is RectTransform p) { hasRect = true; return p.rect; }
            hasRect = false;
            return default;
        }

        public Rect rect
        {
            get
            {
                var canvas = RootCanvas;
                if (canvas != null)
                {
                    float f = canvas.scaleFactor;
                    return new Rect(-Screen.width / f / 2, -Screen.height / f / 2, Screen.width / f, Screen.height / f);
                }
                Rect pr = ParentRect(out _);
                Vector2 s = Vector2.Scale(pr.size, aMax - aMin) + size;
                return new Rect(-s.x * piv.x, -s.y * piv.y, s.x, s.y);
            }
        }

        private Vector2 AnchorReference()
        {
            Rect pr = ParentRect(out bool has);
            if (!has) return Vector2.zero;
            Vector2 a = new Vector2(aMin.x + (aMax.x - aMin.x) * piv.x, aMin.y + (aMax.y - aMin.y) * piv.y);
            return pr.position + Vector2.Scale(pr.size, a);
        }

        public override Vector3 localPosition
        {
            get
            {
                if (RootCanvas != null) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
                Vector2 p = AnchorReference() + anchoredPos;
                return new Vector3(p.x, p.y, localPos.z);
            }
            set { anchoredPos = (Vector2)value - AnchorReference(); localPos.z = value.z; }
        }
        internal override Vector3 LocalScaleValue
        {
            get
            {
                var canvas = RootCanvas;
                return canvas != null ? new Vector3(canvas.scaleFactor, canvas.scaleFactor, 1) : base.LocalScaleValue;
            }
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float value)
        {
            int i = (int)axis;
            Rect pr = ParentRect(out _);
            Vector2 s = size;
            s[i] = value - pr.size[i] * (aMax[i] - aMin[i]);
            size = s;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        /// <summary>
        /// RectTransform's root-canvas sizing never checks this value, so a root canvas covers the
        /// screen whatever mode is set; in Unity a World Space canvas keeps its own rect and
        /// transform.
        /// </summary>
        public RenderMode renderMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        /// <summary>Runs layout and mesh updates of all canvases now.</summary>
        public static void ForceUpdateCanvases() => UI.CanvasUpdate.Run();
    }

    /// <summary>
    /// Empty in this stub: it holds no mesh, colour or material, and nothing is drawn.
    /// </summary>
    public sealed class CanvasRenderer : Component { }

    /// <summary>No camera is ever created: the app passes null cameras (Screen Space Overlay).</summary>
    public sealed class Camera : Behaviour { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Two required types at most here; Unity's attribute also has a constructor taking three.
        /// </summary>
        public Type m_Type0, m_Type1;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Waiting;
        internal float WaitUntil;
        internal bool Done, Stopped;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Stack.Push(routine); }
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Always true in this stub, so a coroutine that yields it never waits; Unity reports false
        /// until the operation finishes.
        /// </summary>
        public virtual bool isDone => true;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = StandIn.DefaultScreenWidth;
        public static int height { get; internal set; } = StandIn.DefaultScreenHeight;
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public static class Application
    {
        /// <summary>The stand-in runs as a desktop player.</summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => false;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>Ends the player loop (StandIn.QuitRequested).</summary>
        public static void Quit() => StandIn.QuitRequested = true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }

    /// <summary>No assets ship with the stand-in: Load finds nothing, built-in resources are made on request.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();
        public static T Load<T>(string path) where T : Object => null;
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!builtin.TryGetValue(path, out var o))
            {
                // Made with T's parameterless constructor, nonpublic allowed, and cached by path,
                // so later calls return the same blank object; Unity returns the asset that ships
                // with the engine.
                o = (Object)Activator.CreateInstance(typeof(T), true);
                o.name = System.IO.Path.GetFileNameWithoutExtension(path);
                builtin[path] = o;
            }
            return (T)o;
        }
    }
}
