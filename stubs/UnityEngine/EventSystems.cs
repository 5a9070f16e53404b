// Stand-in for Unity's UnityEngine.EventSystems (EventSystem, pointer events, EventTrigger, handler interfaces)
// and the Input System's InputSystemUIInputModule: not Unity; only the members src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped here; Unity keeps it, and the event data then
        /// exposes the current input module and selected object.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        /// <summary>
        /// Only Left exists in this stub, and the module reports every pointer as Left; Unity also
        /// has Right and Middle.
        /// </summary>
        public enum InputButton { Left = 0 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public InputButton button { get; set; }
        public bool dragging { get; set; }
        /// <summary>Overlay canvases only: there is never a camera.</summary>
        public Camera pressEventCamera => null;
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        internal GameObject pointerClick;
        internal bool eligibleForClick, hasPosition;
        internal readonly List<GameObject> hovered = new List<GameObject>();
    }

    public enum EventTriggerType
    {
        PointerEnter = 0, PointerExit = 1, PointerDown = 2, PointerUp = 3, PointerClick = 4, Drag = 5,
        /// <summary>
        /// A subset of Unity's types: there is no Drop, Scroll, Select, Deselect, Move, Submit or
        /// Cancel.
        /// </summary>
        BeginDrag = 13, EndDrag = 14,
    }

    /// <summary>Handles every pointer event (so it stops the search up the hierarchy) and runs the matching entries.</summary>
    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler,
        IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();

        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            for (int i = 0, n = triggers.Count; i < n; i++)
                if (triggers[i].eventID == id && triggers[i].callback != null) triggers[i].callback.Invoke(eventData);
        }

        public virtual void OnPointerEnter(PointerEventData eventData) => Execute(EventTriggerType.PointerEnter, eventData);
        public virtual void OnPointerExit(PointerEventData eventData) => Execute(EventTriggerType.PointerExit, eventData);
        public virtual void OnPointerDown(PointerEventData eventData) => Execute(EventTriggerType.PointerDown, eventData);
        public virtual void OnPointerUp(PointerEventData eventData) => Execute(EventTriggerType.PointerUp, eventData);
        public virtual void OnPointerClick(PointerEventData eventData) => Execute(EventTriggerType.PointerClick, eventData);
        public virtual void OnBeginDrag(PointerEventData eventData) => Execute(EventTriggerType.BeginDrag, eventData);
        public virtual void OnDrag(PointerEventData eventData) => Execute(EventTriggerType.Drag, eventData);
        public virtual void OnEndDrag(PointerEventData eventData) => Execute(EventTriggerType.EndDrag, eventData);
    }

    /// <summary>Sending an event to an object: each enabled component on it with the handler gets it; exceptions are logged.</summary>
    internal static class ExecuteEvents
    {
        private static IEnumerable<T> Handlers<T>(GameObject go) where T : class =>
            go == null || !go.activeInHierarchy ? Enumerable.Empty<T>()
                : go.GetComponents<Component>().Where(c => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)).Cast<T>();

        internal static bool Execute<T>(GameObject go, Action<T> call) where T : class
        {
            var handlers = Handlers<T>(go).ToList();
            foreach (var h in handlers)
            {
                try { call(h); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handlers.Count > 0;
        }

        /// <summary>The nearest object from go up the hierarchy that handles T.</summary>
        internal static GameObject GetEventHandler<T>(GameObject go) where T : class
        {
            for (var t = go == null ? null : go.transform; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Any()) return t.gameObject;
            return null;
        }

        internal static GameObject ExecuteHierarchy<T>(GameObject go, Action<T> call) where T : class
        {
            var target = GetEventHandler<T>(go);
            Execute(target, call);
            return target;
        }
    }

    public class EventSystem : MonoBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();

        public static EventSystem current
        {
            get => systems.Count > 0 ? systems[0] : null;
        }

        public int pixelDragThreshold { get; set; } = 10;

        protected virtual void OnEnable() => systems.Add(this);
        protected virtual void OnDisable() => systems.Remove(this);

        /// <summary>Player loop, first thing each frame after Input.BeginFrame: the current system's module processes the pointers.</summary>
        internal static void RunInputModules()
        {
            var es = current;
            if (es == null || !es.isActiveAndEnabled) return;
            es.GetComponents<BaseInputModule>().FirstOrDefault(m => m.isActiveAndEnabled)?.Process();
        }

        internal static void ResetState() => systems.Clear();
    }

    public abstract class BaseInputModule : MonoBehaviour
    {
        internal abstract void Process();

        /// <summary>
        /// The topmost raycast target under a screen point: the last graphic in draw order (UI's list) whose rect
        /// contains it and whose ICanvasRaycastFilters (on it and its parents, up to an override-sorting canvas;
        /// masks among them) all pass.
        /// </summary>
        internal static GameObject Raycast(Vector2 screenPoint)
        {
            var graphics = Graphic.ActiveRaycastGraphics();
            for (int i = graphics.Count - 1; i >= 0; i--)
            {
                var g = graphics[i];
                if (g.rectTransform != null && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, screenPoint, null)
                    && PassesFilters(g.transform, screenPoint)) return g.gameObject;
            }
            return null;
        }

        private static bool PassesFilters(Transform t, Vector2 sp)
        {
            // This walk goes on to the root, through canvases too; Unity's Graphic.Raycast stops
            // after a canvas that overrides sorting.
            for (; t != null; t = t.parent)
                foreach (var f in t.gameObject.GetComponents<ICanvasRaycastFilter>())
                    if (!f.IsRaycastLocationValid(sp, null)) return false;
            return true;
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    using UnityEngine.EventSystems;

    /// <summary>
    /// Each frame: the mouse (left button) or, while there are touches, each touch is a pointer; it is raycast and
    /// gets enter/exit, down, up, click (released over the press's click handler), begin drag/drag/end drag.
    /// </summary>
    public class InputSystemUIInputModule : BaseInputModule
    {
        private readonly Dictionary<int, PointerEventData> pointers = new Dictionary<int, PointerEventData>();
        private const int MouseId = -1;

        private PointerEventData Pointer(int id)
        {
            if (!pointers.TryGetValue(id, out var data))
                pointers[id] = data = new PointerEventData(EventSystem.current);
            return data;
        }

        internal override void Process()
        {
            if (Input.touchCount > 0)
            {
                for (int i = 0; i < Input.touchCount; i++)
                {
                    var touch = Input.GetTouch(i);
                    bool released = touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled;
                    var data = Pointer(touch.fingerId);
                    ProcessPointer(data, touch.position, touch.phase == TouchPhase.Began, released);
                    if (released)
                    {
                        EnterExit(data, null);
                        pointers.Remove(touch.fingerId);
                    }
                }
            }
            else if (!Input.MouseFromTouch)
                ProcessPointer(Pointer(MouseId), Input.mousePosition, Input.GetMouseButtonDown(0), Input.GetMouseButtonUp(0));
        }

        private void ProcessPointer(PointerEventData data, Vector2 position, bool pressed, bool released)
        {
            data.delta = data.hasPosition ? position - data.position : Vector2.zero;
            data.position = position;
            data.hasPosition = true;
            data.button = PointerEventData.InputButton.Left;
            var over = Raycast(position);
            EnterExit(data, over);
            if (pressed) Press(data, over);
            // A release is the frame's last event: a move in the same frame is dragged first.
            if (data.pointerDrag != null && data.delta != Vector2.zero) Drag(data);
            if (released) Release(data, over);
        }

        private void Press(PointerEventData data, GameObject over)
        {
            data.eligibleForClick = true;
            data.delta = Vector2.zero;
            data.dragging = false;
            data.pressPosition = data.position;
            var pressed = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(over, h => h.OnPointerDown(data));
            var click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            data.pointerPress = pressed ?? click;
            data.pointerClick = click;
            // No initialize-potential-drag event is sent to this object on press, as Unity's
            // module does.
            data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
        }

        private void Drag(PointerEventData data)
        {
            var es = EventSystem.current;
            float threshold = es != null ? es.pixelDragThreshold : 10;
            if (!data.dragging && (data.pressPosition - data.position).sqrMagnitude >= threshold * threshold)
            {
                ExecuteEvents.Execute<IBeginDragHandler>(data.pointerDrag, h => h.OnBeginDrag(data));
                data.dragging = true;
            }
            if (!data.dragging) return;
            if (data.pointerPress != data.pointerDrag)
            {
                // Dragging away from a pressed object that doesn't drag releases it, without a click.
                ExecuteEvents.Execute<IPointerUpHandler>(data.pointerPress, h => h.OnPointerUp(data));
                data.eligibleForClick = false;
                data.pointerPress = null;
            }
            ExecuteEvents.Execute<IDragHandler>(data.pointerDrag, h => h.OnDrag(data));
        }

        private void Release(PointerEventData data, GameObject over)
        {
            ExecuteEvents.Execute<IPointerUpHandler>(data.pointerPress, h => h.OnPointerUp(data));
            var click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            if (click != null && data.pointerClick == click && data.eligibleForClick)
                ExecuteEvents.Execute<IPointerClickHandler>(click, h => h.OnPointerClick(data));
            data.eligibleForClick = false;
            data.pointerPress = data.pointerClick = null;
            // No drop event goes to the object under the pointer before the drag ends; Unity sends
            // IDropHandler.OnDrop there first.
            if (data.pointerDrag != null && data.dragging)
                ExecuteEvents.Execute<IEndDragHandler>(data.pointerDrag, h => h.OnEndDrag(data));
            data.dragging = false;
            data.pointerDrag = null;
        }

        /// <summary>Exit to the objects left (up to the common parent), enter to the objects now under the pointer.</summary>
        private static void EnterExit(PointerEventData data, GameObject target)
        {
            if (target == null || data.pointerEnter == null)
            {
                foreach (var h in data.hovered.ToArray()) ExecuteEvents.Execute<IPointerExitHandler>(h, x => x.OnPointerExit(data));
                data.hovered.Clear();
                if (target == null) { data.pointerEnter = null; return; }
            }
            if (data.pointerEnter == target) return;
            var common = CommonRoot(data.pointerEnter, target);
            for (var t = data.pointerEnter == null ? null : data.pointerEnter.transform; t != null && t != common; t = t.parent)
            {
                ExecuteEvents.Execute<IPointerExitHandler>(t.gameObject, x => x.OnPointerExit(data));
                data.hovered.Remove(t.gameObject);
            }
            data.pointerEnter = target;
            for (var t = target.transform; t != null && t != common; t = t.parent)
            {
                ExecuteEvents.Execute<IPointerEnterHandler>(t.gameObject, x => x.OnPointerEnter(data));
                data.hovered.Add(t.gameObject);
            }
        }

        private static Transform CommonRoot(GameObject a, GameObject b)
        {
            if (a == null || b == null) return null;
            for (var t = a.transform; t != null; t = t.parent)
                if (b.transform == t || b.transform.IsChildOf(t)) return t;
            return null;
        }
    }
}
