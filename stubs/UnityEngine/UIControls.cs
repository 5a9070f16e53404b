// Stand-in for Unity's UnityEngine.UI controls (Selectable, Button, InputField, Dropdown, Slider, Scrollbar,
// ScrollRect, DefaultControls): not Unity; only the members src/ calls. Values set from code fire the events as
// Unity's setters do; the user's part comes through the pointer (event system) and StandIn.Type / PickOption.
// No keyboard focus, caret, colour transitions or dropdown list popup.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Takes pointer down and up like Unity's, so those stop at it instead of reaching its parents.</summary>
    public class Selectable : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled) onClick.Invoke();
        }
    }

    /// <summary>Takes clicks and drags (text selection in Unity), so those stop at it. No focus or caret.</summary>
    public class InputField : Selectable, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum ContentType { Standard, IntegerNumber = 2, DecimalNumber = 3 }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string m_Text = "";
        private Text m_TextComponent;
        private Graphic m_Placeholder;

        /// <summary>Setting it validates by contentType, cuts at characterLimit and fires onValueChanged if it changed.</summary>
        public string text { get => m_Text; set => SetText(value); }
        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public int caretWidth { get; set; } = 1;
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();

        protected virtual void OnEnable() => UpdateLabel();
        public virtual void OnPointerClick(PointerEventData eventData) { }
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }

        private void SetText(string value)
        {
            value ??= "";
            if (m_Text == value) return;
            string result = "";
            int n = characterLimit > 0 ? Math.Min(characterLimit, value.Length) : value.Length;
            for (int i = 0; i < n; i++)
                if (Accepts(result, value[i])) result += value[i];
            Changed(result);
        }

        private void Changed(string value)
        {
            m_Text = value;
            UpdateLabel();
            onValueChanged.Invoke(m_Text);
        }

        private void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }

        /// <summary>Whether ch may follow text: a number takes digits and a leading '-', a decimal one also one '.'.</summary>
        private bool Accepts(string text, char ch) => contentType == ContentType.Standard
            || ch >= '0' && ch <= '9' || ch == '-' && text.Length == 0
            || ch == '.' && contentType == ContentType.DecimalNumber && !text.Contains('.');

        /// <summary>
        /// As a user: selects all, types the characters one by one (the first accepted one replaces the old text; each
        /// accepted one fires onValueChanged), then ends the edit (onEndEdit).
        /// </summary>
        internal void TypeAsUser(string typed)
        {
            if (!isActiveAndEnabled) throw new InvalidOperationException($"InputField '{name}' is not active");
            if (typed.Length == 0) SetText("");
            string current = null;
            foreach (char ch in typed)
            {
                current ??= "";
                if (characterLimit > 0 && current.Length >= characterLimit) break;
                if (!Accepts(current, ch)) continue;
                current += ch;
                Changed(current);
            }
            onEndEdit.Invoke(m_Text);
        }
    }

    /// <summary>Takes clicks (which open its list in Unity; here StandIn.PickOption picks).</summary>
    public class Dropdown : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }
        public class DropdownEvent : UnityEvent<int> { }

        private int m_Value;

        public RectTransform template { get; set; }
        public Text captionText { get; set; }
        public Text itemText { get; set; }
        public List<OptionData> options { get; private set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; } = new DropdownEvent();

        /// <summary>Unless it equals the value or there are no options: clamped to the options, fires onValueChanged.</summary>
        public int value
        {
            get => m_Value;
            set
            {
                if (options.Count == 0 || value == m_Value) return;
                m_Value = Mathf.Clamp(value, 0, options.Count - 1);
                RefreshShownValue();
                onValueChanged.Invoke(m_Value);
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData) { }

        private void RefreshShownValue()
        {
            if (captionText != null) captionText.text = m_Value < options.Count ? options[m_Value].text ?? "" : "";
        }

        public void AddOptions(List<string> options)
        {
            foreach (var s in options) this.options.Add(new OptionData(s));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        /// <summary>As a user opening the list and picking item index (picking the current one fires nothing).</summary>
        internal void PickAsUser(int index)
        {
            if (!isActiveAndEnabled) throw new InvalidOperationException($"Dropdown '{name}' is not active");
            if (index < 0 || index >= options.Count)
                throw new ArgumentOutOfRangeException(nameof(index), $"Dropdown '{name}' has {options.Count} options");
            value = index;
        }
    }

    /// <summary>The app only holds (unassigned) references to sliders.</summary>
    public class Slider : Selectable { }

    public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler
    {
        public enum Direction { LeftToRight, BottomToTop = 2 }
        public class ScrollEvent : UnityEvent<float> { }

        private RectTransform m_HandleRect;
        private Direction direction = Direction.LeftToRight;
        private float m_Value, m_Size = 0.2f;
        [NonSerialized] private Vector2 dragOffset;

        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        /// <summary>0..1; a change fires onValueChanged.</summary>
        public float value
        {
            get => m_Value;
            set
            {
                value = Mathf.Clamp01(value);
                if (m_Value == value) return;
                m_Value = value;
                UpdateVisuals();
                onValueChanged.Invoke(value);
            }
        }
        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public ScrollEvent onValueChanged { get; } = new ScrollEvent();

        private int Axis => direction == Direction.LeftToRight ? 0 : 1;

        protected virtual void OnEnable() => UpdateVisuals();

        /// <summary>
        /// With includeRectLayouts, a change of axis swaps x and y of this rect and those below it, as Unity's
        /// RectTransformUtility.FlipLayoutAxes does.
        /// </summary>
        public void SetDirection(Direction direction, bool includeRectLayouts)
        {
            int oldAxis = Axis;
            this.direction = direction;
            if (includeRectLayouts && Axis != oldAxis) SwapAxes((RectTransform)transform);
            UpdateVisuals();
        }

        private static void SwapAxes(RectTransform rt)
        {
            for (int i = 0; i < rt.childCount; i++) if (rt.GetChild(i) is RectTransform child) SwapAxes(child);
            static Vector2 Swap(Vector2 v) => new Vector2(v.y, v.x);
            rt.anchorMin = Swap(rt.anchorMin); rt.anchorMax = Swap(rt.anchorMax); rt.pivot = Swap(rt.pivot);
            rt.sizeDelta = Swap(rt.sizeDelta); rt.anchoredPosition = Swap(rt.anchoredPosition);
        }

        /// <summary>The handle covers size of the track, at value along it.</summary>
        private void UpdateVisuals()
        {
            if (m_HandleRect == null) return;
            Vector2 min = Vector2.zero, max = Vector2.one;
            float movement = Mathf.Clamp01(m_Value) * (1 - m_Size);
            min[Axis] = movement; max[Axis] = movement + m_Size;
            m_HandleRect.anchorMin = min; m_HandleRect.anchorMax = max;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            dragOffset = Vector2.zero;
            if (m_HandleRect == null || !RectTransformUtility.RectangleContainsScreenPoint(m_HandleRect, eventData.pressPosition, eventData.pressEventCamera)) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(m_HandleRect, eventData.pressPosition, eventData.pressEventCamera, out Vector2 local);
            dragOffset = local - m_HandleRect.rect.center;
        }

        /// <summary>The handle follows the pointer (keeping where it was grabbed) within its track.</summary>
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !isActiveAndEnabled || !(m_HandleRect?.parent is RectTransform track)) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(track, eventData.position, eventData.pressEventCamera, out Vector2 local);
            Vector2 handleCorner = local - dragOffset - track.rect.position - (m_HandleRect.rect.size - m_HandleRect.sizeDelta) * 0.5f;
            float remaining = track.rect.size[Axis] * (1 - m_Size);
            if (remaining <= 0) return;
            value = Mathf.Clamp01(handleCorner[Axis] / remaining);
        }
    }

    /// <summary>Elastic (Unity's default; the app sets Clamped everywhere) is held in like Clamped.</summary>
    public class ScrollRect : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType { Elastic = 1, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        private const float DecelerationRate = 0.135f;
        private Scrollbar m_VerticalScrollbar;
        [NonSerialized] private Vector2 velocity, prevPosition, dragStartCursor, contentStartPosition, viewMin, viewMax, contentMin, contentMax;
        [NonSerialized] private bool dragging, hasRebuiltLayout;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set { Listen(false); m_VerticalScrollbar = value; Listen(vertical); }
        }
        /// <summary>0 = content's bottom edge at the view's, 1 = its top edge at the view's.</summary>
        public float verticalNormalizedPosition { set => SetNormalizedPosition(value, 1); }

        private RectTransform ViewRect => viewport != null ? viewport : (RectTransform)transform;

        private void Listen(bool on)
        {
            if (m_VerticalScrollbar == null) return;
            m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
            if (on) m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
        }
        private void SetVerticalNormalizedPosition(float v) => SetNormalizedPosition(v, 1);

        protected virtual void OnEnable() => Listen(vertical);
        protected virtual void OnDisable() => hasRebuiltLayout = false;

        /// <summary>The view's rect and the content's corners in the view's space; content smaller than the view is
        /// treated as view-sized, placed by its pivot.</summary>
        private void UpdateBounds()
        {
            Rect view = ViewRect.rect;
            viewMin = view.min; viewMax = view.max;
            if (content == null) { contentMin = contentMax = Vector2.zero; return; }
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            contentMin = new Vector2(float.MaxValue, float.MaxValue); contentMax = new Vector2(float.MinValue, float.MinValue);
            foreach (var c in corners)
            {
                Vector2 p = ViewRect.InverseTransformPoint(c);
                contentMin = Vector2.Min(contentMin, p); contentMax = Vector2.Max(contentMax, p);
            }
            for (int axis = 0; axis < 2; axis++)
            {
                float excess = (viewMax[axis] - viewMin[axis]) - (contentMax[axis] - contentMin[axis]);
                if (excess <= 0) continue;
                float center = (contentMin[axis] + contentMax[axis]) / 2 - excess * (content.pivot[axis] - 0.5f);
                float half = (viewMax[axis] - viewMin[axis]) / 2;
                contentMin[axis] = center - half; contentMax[axis] = center + half;
            }
        }

        private float NormalizedPosition(int axis)
        {
            float contentSize = contentMax[axis] - contentMin[axis], viewSize = viewMax[axis] - viewMin[axis];
            if (contentSize <= viewSize) return viewMin[axis] > contentMin[axis] ? 1 : 0;
            return (viewMin[axis] - contentMin[axis]) / (contentSize - viewSize);
        }

        private void SetNormalizedPosition(float value, int axis)
        {
            if (content == null) return;
            // Content built since this was enabled is laid out first, as Unity does.
            if (!hasRebuiltLayout) Canvas.ForceUpdateCanvases();
            UpdateBounds();
            float hidden = (contentMax[axis] - contentMin[axis]) - (viewMax[axis] - viewMin[axis]);
            float target = viewMin[axis] - value * hidden;
            Vector3 local = content.localPosition;
            float old = axis == 0 ? local.x : local.y, newLocal = old + target - contentMin[axis];
            if (Mathf.Abs(old - newLocal) <= 0.01f) return;
            if (axis == 0) local.x = newLocal; else local.y = newLocal;
            content.localPosition = local;
            velocity[axis] = 0;
            UpdateBounds();
        }

        /// <summary>How far the content must move back to stay within the view.</summary>
        private Vector2 CalculateOffset(Vector2 delta)
        {
            Vector2 offset = Vector2.zero;
            if (horizontal)
            {
                float minOffset = viewMin.x - (contentMin.x + delta.x), maxOffset = viewMax.x - (contentMax.x + delta.x);
                if (minOffset < -0.001f) offset.x = minOffset; else if (maxOffset > 0.001f) offset.x = maxOffset;
            }
            if (vertical)
            {
                float minOffset = viewMin.y - (contentMin.y + delta.y), maxOffset = viewMax.y - (contentMax.y + delta.y);
                if (maxOffset > 0.001f) offset.y = maxOffset; else if (minOffset < -0.001f) offset.y = minOffset;
            }
            return offset;
        }

        private void SetContentAnchoredPosition(Vector2 position)
        {
            if (!horizontal) position.x = content.anchoredPosition.x;
            if (!vertical) position.y = content.anchoredPosition.y;
            if (position == content.anchoredPosition) return;
            content.anchoredPosition = position;
            UpdateBounds();
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !isActiveAndEnabled || content == null) return;
            UpdateBounds();
            RectTransformUtility.ScreenPointToLocalPointInRectangle(ViewRect, eventData.position, eventData.pressEventCamera, out dragStartCursor);
            contentStartPosition = content.anchoredPosition;
            dragging = true;
        }

        /// <summary>The content follows the pointer, held inside the view.</summary>
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!dragging || eventData.button != PointerEventData.InputButton.Left || !isActiveAndEnabled) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(ViewRect, eventData.position, eventData.pressEventCamera, out Vector2 cursor);
            UpdateBounds();
            Vector2 position = contentStartPosition + (cursor - dragStartCursor);
            SetContentAnchoredPosition(position + CalculateOffset(position - content.anchoredPosition));
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) dragging = false;
        }

        /// <summary>After a drag the content coasts on, slowing down (inertia), and is held inside the view.</summary>
        protected virtual void LateUpdate()
        {
            if (content == null) return;
            UpdateBounds();
            float dt = Time.unscaledDeltaTime;
            Vector2 offset = CalculateOffset(Vector2.zero);
            if (dt > 0)
            {
                if (!dragging && (offset != Vector2.zero || velocity != Vector2.zero))
                {
                    Vector2 position = content.anchoredPosition;
                    for (int axis = 0; axis < 2; axis++)
                    {
                        velocity[axis] *= Mathf.Pow(DecelerationRate, dt);
                        if (Mathf.Abs(velocity[axis]) < 1) velocity[axis] = 0;
                        position[axis] += velocity[axis] * dt;
                    }
                    SetContentAnchoredPosition(position + CalculateOffset(position - content.anchoredPosition));
                }
                if (dragging) velocity = Vector2.Lerp(velocity, (content.anchoredPosition - prevPosition) / dt, dt * 10);
            }
            prevPosition = content.anchoredPosition;
            UpdateScrollbar(offset);
            if (m_VerticalScrollbar != null)
            {
                // Permanent shows the bar while vertical scrolling is on; the AutoHide kinds while the content is taller than the view.
                bool show = verticalScrollbarVisibility == ScrollbarVisibility.Permanent ? vertical
                    : contentMax.y - contentMin.y > viewMax.y - viewMin.y + 0.01f;
                if (m_VerticalScrollbar.gameObject.activeSelf != show) m_VerticalScrollbar.gameObject.SetActive(show);
            }
        }

        /// <summary>Called by the canvas update after layout: the scrollbar follows the laid-out content.</summary>
        internal void PostLayout()
        {
            hasRebuiltLayout = true;
            if (content == null) return;
            UpdateBounds();
            UpdateScrollbar(Vector2.zero);
        }

        private void UpdateScrollbar(Vector2 offset)
        {
            if (m_VerticalScrollbar == null) return;
            float contentSize = contentMax.y - contentMin.y;
            m_VerticalScrollbar.size = contentSize > 0 ? Mathf.Clamp01((viewMax.y - viewMin.y - Mathf.Abs(offset.y)) / contentSize) : 1;
            m_VerticalScrollbar.value = NormalizedPosition(1);
        }
    }

    public static class DefaultControls
    {
        /// <summary>The sprites Unity's controls would use; the app passes none.</summary>
        public struct Resources { }

        private static GameObject Child(string name, GameObject parent, params Type[] components)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static RectTransform Place(GameObject go, Vector2 anchorMin, Vector2 anchorMax, Vector2 sizeDelta)
        {
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.sizeDelta = sizeDelta;
            return rt;
        }

        /// <summary>Unity's hierarchy: "Scrollbar" (Image, Scrollbar; 160 x 20, left to right) / "Sliding Area" / "Handle" (Image).</summary>
        public static GameObject CreateScrollbar(Resources resources)
        {
            var root = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            root.GetComponent<RectTransform>().sizeDelta = new Vector2(160, 20);
            var area = Child("Sliding Area", root);
            Place(area, Vector2.zero, Vector2.one, new Vector2(-20, -20));
            var handle = Child("Handle", area, typeof(Image));
            handle.GetComponent<RectTransform>().sizeDelta = new Vector2(20, 20);
            root.GetComponent<Scrollbar>().handleRect = handle.GetComponent<RectTransform>();
            return root;
        }

        /// <summary>
        /// Unity's hierarchy and sizes: "Dropdown" (Image, Dropdown; 160 x 30) / "Label" (caption Text), "Arrow", and the
        /// inactive "Template" (Image, ScrollRect) / "Viewport" (Image, Mask) / "Content" / "Item" / "Item Background",
        /// "Item Checkmark", "Item Label" (item Text), with the "Scrollbar" beside the viewport; options A, B and C.
        /// The Item has no Toggle: the list that would be built from it on a click is not built here.
        /// </summary>
        public static GameObject CreateDropdown(Resources resources)
        {
            var root = new GameObject("Dropdown", typeof(RectTransform), typeof(Image), typeof(Dropdown));
            root.GetComponent<RectTransform>().sizeDelta = new Vector2(160, 30);
            var label = Child("Label", root, typeof(Text));
            var arrow = Child("Arrow", root, typeof(Image));
            var template = Child("Template", root, typeof(Image), typeof(ScrollRect));
            var viewport = Child("Viewport", template, typeof(Image), typeof(Mask));
            var content = Child("Content", viewport);
            var item = Child("Item", content);
            var itemBackground = Child("Item Background", item, typeof(Image));
            var itemCheckmark = Child("Item Checkmark", item, typeof(Image));
            var itemLabel = Child("Item Label", item, typeof(Text));
            var scrollbar = CreateScrollbar(resources);
            scrollbar.name = "Scrollbar";
            scrollbar.transform.SetParent(template.transform, false);
            var bar = scrollbar.GetComponent<Scrollbar>();
            bar.SetDirection(Scrollbar.Direction.BottomToTop, true);
            Place(scrollbar, Vector2.right, Vector2.one, new Vector2(scrollbar.GetComponent<RectTransform>().sizeDelta.x, 0)).pivot = Vector2.one;

            foreach (var t in new[] { label.GetComponent<Text>(), itemLabel.GetComponent<Text>() })
            {
                t.color = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
                t.alignment = TextAnchor.MiddleLeft;
            }
            itemBackground.GetComponent<Image>().color = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f);
            var scroll = template.GetComponent<ScrollRect>();
            scroll.content = content.GetComponent<RectTransform>();
            scroll.viewport = viewport.GetComponent<RectTransform>();
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            viewport.GetComponent<Mask>().showMaskGraphic = false;

            var dropdown = root.GetComponent<Dropdown>();
            dropdown.template = template.GetComponent<RectTransform>();
            dropdown.captionText = label.GetComponent<Text>();
            dropdown.itemText = itemLabel.GetComponent<Text>();
            itemLabel.GetComponent<Text>().text = "Option A";
            dropdown.AddOptions(new List<string> { "Option A", "Option B", "Option C" });

            var labelRt = Place(label, Vector2.zero, Vector2.one, Vector2.zero);
            labelRt.offsetMin = new Vector2(10, 6); labelRt.offsetMax = new Vector2(-25, -7);
            Place(arrow, new Vector2(1, 0.5f), new Vector2(1, 0.5f), new Vector2(20, 20)).anchoredPosition = new Vector2(-15, 0);
            var templateRt = Place(template, Vector2.zero, Vector2.right, new Vector2(0, 150));
            templateRt.pivot = new Vector2(0.5f, 1); templateRt.anchoredPosition = new Vector2(0, 2);
            Place(viewport, Vector2.zero, Vector2.one, new Vector2(-18, 0)).pivot = new Vector2(0, 1);
            var contentRt = Place(content, Vector2.up, Vector2.one, new Vector2(0, 28));
            contentRt.pivot = new Vector2(0.5f, 1); contentRt.anchoredPosition = Vector2.zero;
            Place(item, new Vector2(0, 0.5f), new Vector2(1, 0.5f), new Vector2(0, 20));
            Place(itemBackground, Vector2.zero, Vector2.one, Vector2.zero);
            Place(itemCheckmark, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(20, 20)).anchoredPosition = new Vector2(10, 0);
            var itemLabelRt = Place(itemLabel, Vector2.zero, Vector2.one, Vector2.zero);
            itemLabelRt.offsetMin = new Vector2(20, 1); itemLabelRt.offsetMax = new Vector2(-10, -2);
            template.SetActive(false);
            return root;
        }
    }
}

namespace UnityEngine
{
    public static partial class StandIn
    {
        /// <summary>Types text into the field as a user would, replacing what it held, then ends the edit.</summary>
        public static void Type(UI.InputField field, string text) => field.TypeAsUser(text);
        /// <summary>Picks option index of the dropdown as a user would from its opened list.</summary>
        public static void PickOption(UI.Dropdown dropdown, int index) => dropdown.PickAsUser(index);
    }
}
