// Stand-in for Unity's UnityEngine.UI controls (Selectable, Button, InputField, Dropdown, Slider, Scrollbar,
// ScrollRect, DefaultControls): not Unity; only the members src/ calls. Values set from code fire the events as
// Unity's setters do; the user's part comes through the pointer (event system) and StandIn.Type / PickOption.
// No keyboard focus, caret, colour transitions or dropdown list popup.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Takes pointer down/up/enter/exit like Unity's, so those stop at it instead of reaching its parents.</summary>
    public class Selectable : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private bool m_Interactable = true;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }

        internal bool UsableByUser => isActiveAndEnabled && m_Interactable;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && UsableByUser) m_OnClick.Invoke();
        }
    }

    /// <summary>Takes clicks and drags (text selection in Unity), so those stop at it.</summary>
    public class InputField : Selectable, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum ContentType { Standard, IntegerNumber, DecimalNumber }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] private string m_Text = "";
        [SerializeField] private Text m_TextComponent;
        [SerializeField] private Graphic m_Placeholder;
        [SerializeField] private ContentType m_ContentType = ContentType.Standard;
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private bool m_CustomCaretColor;
        [SerializeField] private Color m_CaretColor = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        [SerializeField] private int m_CaretWidth = 1;
        private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        private SubmitEvent m_OnEndEdit = new SubmitEvent();

        /// <summary>Setting it validates by contentType, cuts at characterLimit and fires onValueChanged if it changed.</summary>
        public string text { get => m_Text; set => SetText(value); }
        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public ContentType contentType { get => m_ContentType; set => m_ContentType = value; }
        public int characterLimit { get => m_CharacterLimit; set => m_CharacterLimit = Math.Max(0, value); }
        public bool customCaretColor { get => m_CustomCaretColor; set => m_CustomCaretColor = value; }
        public Color caretColor { get => m_CaretColor; set => m_CaretColor = value; }
        public int caretWidth { get => m_CaretWidth; set => m_CaretWidth = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }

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
            int n = m_CharacterLimit > 0 ? Math.Min(m_CharacterLimit, value.Length) : value.Length;
            for (int i = 0; i < n; i++)
            {
                char c = Validate(result, value[i]);
                if (c != 0) result += c;
            }
            m_Text = result;
            UpdateLabel();
            m_OnValueChanged.Invoke(m_Text);
        }

        /// <summary>The character as typed at the end of text, or 0 where the content type refuses it.</summary>
        private char Validate(string text, char ch)
        {
            if (m_ContentType == ContentType.Standard) return ch;
            if (ch >= '0' && ch <= '9') return ch;
            if (ch == '-' && text.Length == 0) return ch;
            if (ch == '.' && m_ContentType == ContentType.DecimalNumber && !text.Contains('.')) return ch;
            return (char)0;
        }

        private void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }

        /// <summary>
        /// As a user: selects all, types the characters one by one (the first accepted one replaces the old text; each
        /// accepted one fires onValueChanged), then ends the edit (onEndEdit).
        /// </summary>
        internal void TypeAsUser(string typed)
        {
            if (!UsableByUser) throw new InvalidOperationException($"InputField '{name}' is not active and interactable");
            if (typed.Length == 0) SetText("");
            string current = null;
            foreach (char ch in typed)
            {
                string before = current ?? "";
                if (m_CharacterLimit > 0 && before.Length >= m_CharacterLimit) break;
                char c = Validate(before, ch);
                if (c == 0) continue;
                current = before + c;
                m_Text = current;
                UpdateLabel();
                m_OnValueChanged.Invoke(m_Text);
            }
            m_OnEndEdit.Invoke(m_Text);
        }
    }

    /// <summary>Takes clicks (which open its list in Unity; here StandIn.PickOption picks).</summary>
    public class Dropdown : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] private string m_Text;
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public string text { get => m_Text; set => m_Text = value; }
        }
        public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] private RectTransform m_Template;
        [SerializeField] private Text m_CaptionText, m_ItemText;
        [SerializeField] private int m_Value;
        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        private DropdownEvent m_OnValueChanged = new DropdownEvent();

        public RectTransform template { get => m_Template; set { m_Template = value; RefreshShownValue(); } }
        public Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public Text itemText { get => m_ItemText; set { m_ItemText = value; RefreshShownValue(); } }
        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        /// <summary>Unless it equals the value or there are no options: clamped to the options, fires onValueChanged.</summary>
        public int value
        {
            get => m_Value;
            set
            {
                if (m_Options.Count == 0 || value == m_Value) return;
                m_Value = Mathf.Clamp(value, 0, m_Options.Count - 1);
                RefreshShownValue();
                m_OnValueChanged.Invoke(m_Value);
            }
        }

        /// <summary>The list shown on a click is built from the template, which stays hidden until then.</summary>
        protected virtual void Awake() { if (m_Template != null) m_Template.gameObject.SetActive(false); }

        public virtual void OnPointerClick(PointerEventData eventData) { }

        public void RefreshShownValue()
        {
            if (m_CaptionText != null)
                m_CaptionText.text = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value].text ?? "" : "";
        }

        public void AddOptions(List<string> options)
        {
            foreach (var s in options) m_Options.Add(new OptionData(s));
            RefreshShownValue();
        }

        public void AddOptions(List<OptionData> options)
        {
            m_Options.AddRange(options);
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        /// <summary>As a user opening the list and picking item index (picking the current one fires nothing).</summary>
        internal void PickAsUser(int index)
        {
            if (!UsableByUser) throw new InvalidOperationException($"Dropdown '{name}' is not active and interactable");
            if (index < 0 || index >= m_Options.Count)
                throw new ArgumentOutOfRangeException(nameof(index), $"Dropdown '{name}' has {m_Options.Count} options");
            value = index;
        }
    }

    public class Slider : Selectable, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private RectTransform m_FillRect, m_HandleRect;
        [SerializeField] private Direction m_Direction = Direction.LeftToRight;
        [SerializeField] private float m_MinValue, m_MaxValue = 1, m_Value;
        [SerializeField] private bool m_WholeNumbers;
        [NonSerialized] private Vector2 dragOffset;
        private SliderEvent m_OnValueChanged = new SliderEvent();

        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); UpdateVisuals(); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); UpdateVisuals(); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value); UpdateVisuals(); } }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        /// <summary>Clamped to min..max (rounded with wholeNumbers); a change fires onValueChanged.</summary>
        public float value { get => m_Value; set => Set(value); }
        public float normalizedValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0 : Mathf.Clamp01((m_Value - m_MinValue) / (m_MaxValue - m_MinValue));
            set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }

        private int Axis => m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
        private bool Reversed => m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;

        protected virtual void OnEnable() { Set(m_Value); UpdateVisuals(); }

        private void Set(float input)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            UpdateVisuals();
            m_OnValueChanged.Invoke(v);
        }

        /// <summary>The fill stretches from the start edge to the value, the handle sits at the value.</summary>
        private void UpdateVisuals()
        {
            float n = Reversed ? 1 - normalizedValue : normalizedValue;
            if (m_FillRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                if (Reversed) min[Axis] = n; else max[Axis] = n;
                m_FillRect.anchorMin = min; m_FillRect.anchorMax = max;
            }
            if (m_HandleRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                min[Axis] = max[Axis] = n;
                m_HandleRect.anchorMin = min; m_HandleRect.anchorMax = max;
            }
        }

        /// <summary>The value follows the pointer along the area the handle (or fill) moves in.</summary>
        private void UpdateDrag(PointerEventData eventData)
        {
            var area = (m_HandleRect != null ? m_HandleRect.parent : m_FillRect != null ? m_FillRect.parent : null) as RectTransform;
            if (area == null || area.rect.size[Axis] <= 0) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, eventData.pressEventCamera, out Vector2 local);
            float n = Mathf.Clamp01((local - area.rect.position - dragOffset)[Axis] / area.rect.size[Axis]);
            normalizedValue = Reversed ? 1 - n : n;
        }

        /// <summary>A press on the handle grabs it where pressed; elsewhere the value jumps to the pointer.</summary>
        public override void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !UsableByUser) return;
            dragOffset = Vector2.zero;
            if (m_HandleRect != null && RectTransformUtility.RectangleContainsScreenPoint(m_HandleRect, eventData.position, eventData.pressEventCamera))
                RectTransformUtility.ScreenPointToLocalPointInRectangle(m_HandleRect, eventData.position, eventData.pressEventCamera, out dragOffset);
            else UpdateDrag(eventData);
        }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && UsableByUser) UpdateDrag(eventData);
        }
    }

    public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }

        [SerializeField] private RectTransform m_HandleRect;
        [SerializeField] private Direction m_Direction = Direction.LeftToRight;
        [SerializeField] private float m_Value, m_Size = 0.2f;
        [NonSerialized] private Vector2 dragOffset;
        private ScrollEvent m_OnValueChanged = new ScrollEvent();

        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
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
                m_OnValueChanged.Invoke(value);
            }
        }
        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public ScrollEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        private int Axis => m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
        private bool Reversed => m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;

        protected virtual void OnEnable() => UpdateVisuals();

        /// <summary>
        /// With includeRectLayouts, a change of axis swaps x and y of this rect and those below it, and a change of
        /// reversal mirrors them along the axis, as Unity's RectTransformUtility.FlipLayoutAxes/FlipLayoutOnAxis do.
        /// </summary>
        public void SetDirection(Direction direction, bool includeRectLayouts)
        {
            int oldAxis = Axis;
            bool oldReversed = Reversed;
            m_Direction = direction;
            if (includeRectLayouts)
            {
                if (Axis != oldAxis) Flip((RectTransform)transform, -1);
                if (Reversed != oldReversed) Flip((RectTransform)transform, Axis);
            }
            UpdateVisuals();
        }

        /// <summary>axis -1: swap x and y; otherwise mirror on that axis. Children first, then the rect itself.</summary>
        private static void Flip(RectTransform rt, int axis)
        {
            for (int i = 0; i < rt.childCount; i++) if (rt.GetChild(i) is RectTransform child) Flip(child, axis);
            if (axis < 0)
            {
                static Vector2 Swap(Vector2 v) => new Vector2(v.y, v.x);
                rt.anchorMin = Swap(rt.anchorMin); rt.anchorMax = Swap(rt.anchorMax); rt.pivot = Swap(rt.pivot);
                rt.sizeDelta = Swap(rt.sizeDelta); rt.anchoredPosition = Swap(rt.anchoredPosition);
                return;
            }
            Vector2 pivot = rt.pivot, pos = rt.anchoredPosition, aMin = rt.anchorMin, aMax = rt.anchorMax;
            pivot[axis] = 1 - pivot[axis];
            pos[axis] = -pos[axis];
            float t = aMin[axis]; aMin[axis] = 1 - aMax[axis]; aMax[axis] = 1 - t;
            rt.pivot = pivot; rt.anchoredPosition = pos; rt.anchorMin = aMin; rt.anchorMax = aMax;
        }

        /// <summary>The handle covers size of the track, at value along it.</summary>
        private void UpdateVisuals()
        {
            if (m_HandleRect == null) return;
            Vector2 min = Vector2.zero, max = Vector2.one;
            float movement = Mathf.Clamp01(m_Value) * (1 - m_Size);
            if (Reversed) { min[Axis] = 1 - movement - m_Size; max[Axis] = 1 - movement; }
            else { min[Axis] = movement; max[Axis] = movement + m_Size; }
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
            if (eventData.button != PointerEventData.InputButton.Left || !UsableByUser || !(m_HandleRect?.parent is RectTransform track)) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(track, eventData.position, eventData.pressEventCamera, out Vector2 local);
            Vector2 handleCorner = local - dragOffset - track.rect.position - (m_HandleRect.rect.size - m_HandleRect.sizeDelta) * 0.5f;
            float remaining = track.rect.size[Axis] * (1 - m_Size);
            if (remaining <= 0) return;
            float n = Mathf.Clamp01(handleCorner[Axis] / remaining);
            value = Reversed ? 1 - n : n;
        }
    }

    public class ScrollRect : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        [SerializeField] private RectTransform m_Content, m_Viewport;
        [SerializeField] private bool m_Horizontal = true, m_Vertical = true;
        [SerializeField] private MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] private float m_Elasticity = 0.1f;
        [SerializeField] private bool m_Inertia = true;
        [SerializeField] private float m_DecelerationRate = 0.135f;
        [SerializeField] private float m_ScrollSensitivity = 1f;
        [SerializeField] private Scrollbar m_HorizontalScrollbar, m_VerticalScrollbar;
        [SerializeField] private ScrollbarVisibility m_HorizontalScrollbarVisibility, m_VerticalScrollbarVisibility;
        [NonSerialized] private Vector2 velocity, prevPosition, dragStartCursor, contentStartPosition, viewMin, viewMax, contentMin, contentMax;
        [NonSerialized] private bool dragging, hasRebuiltLayout;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public MovementType movementType { get => m_MovementType; set => m_MovementType = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get => m_HorizontalScrollbarVisibility; set => m_HorizontalScrollbarVisibility = value; }
        public ScrollbarVisibility verticalScrollbarVisibility { get => m_VerticalScrollbarVisibility; set => m_VerticalScrollbarVisibility = value; }
        public Scrollbar horizontalScrollbar
        {
            get => m_HorizontalScrollbar;
            set { Listen(m_HorizontalScrollbar, 0, false); m_HorizontalScrollbar = value; Listen(value, 0, m_Horizontal); }
        }
        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set { Listen(m_VerticalScrollbar, 1, false); m_VerticalScrollbar = value; Listen(value, 1, m_Vertical); }
        }
        /// <summary>0 = content's left (bottom) edge at the view's, 1 = its right (top) edge at the view's.</summary>
        public float horizontalNormalizedPosition { get { UpdateBounds(); return NormalizedPosition(0); } set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get { UpdateBounds(); return NormalizedPosition(1); } set => SetNormalizedPosition(value, 1); }

        private RectTransform ViewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;

        private void Listen(Scrollbar bar, int axis, bool on)
        {
            if (bar == null) return;
            UnityAction<float> call = axis == 0 ? SetHorizontalNormalizedPosition : SetVerticalNormalizedPosition;
            bar.onValueChanged.RemoveListener(call);
            if (on) bar.onValueChanged.AddListener(call);
        }
        private void SetHorizontalNormalizedPosition(float v) => SetNormalizedPosition(v, 0);
        private void SetVerticalNormalizedPosition(float v) => SetNormalizedPosition(v, 1);

        protected virtual void OnEnable()
        {
            Listen(m_HorizontalScrollbar, 0, m_Horizontal);
            Listen(m_VerticalScrollbar, 1, m_Vertical);
        }
        protected virtual void OnDisable() => hasRebuiltLayout = false;

        /// <summary>The view's rect and the content's corners in the view's space; content smaller than the view is
        /// treated as view-sized, placed by its pivot.</summary>
        private void UpdateBounds()
        {
            Rect view = ViewRect.rect;
            viewMin = view.min; viewMax = view.max;
            if (m_Content == null) { contentMin = contentMax = Vector2.zero; return; }
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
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
                float center = (contentMin[axis] + contentMax[axis]) / 2 - excess * (m_Content.pivot[axis] - 0.5f);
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
            if (m_Content == null) return;
            // Content built since this was enabled is laid out first, as Unity does.
            if (!hasRebuiltLayout) Canvas.ForceUpdateCanvases();
            UpdateBounds();
            float hidden = (contentMax[axis] - contentMin[axis]) - (viewMax[axis] - viewMin[axis]);
            float target = viewMin[axis] - value * hidden;
            Vector3 local = m_Content.localPosition;
            float old = axis == 0 ? local.x : local.y, newLocal = old + target - contentMin[axis];
            if (Mathf.Abs(old - newLocal) <= 0.01f) return;
            if (axis == 0) local.x = newLocal; else local.y = newLocal;
            m_Content.localPosition = local;
            velocity[axis] = 0;
            UpdateBounds();
        }

        /// <summary>How far the content must move back to stay within the view (zero when unrestricted).</summary>
        private Vector2 CalculateOffset(Vector2 delta)
        {
            Vector2 offset = Vector2.zero;
            if (m_MovementType == MovementType.Unrestricted) return offset;
            if (m_Horizontal)
            {
                float minOffset = viewMin.x - (contentMin.x + delta.x), maxOffset = viewMax.x - (contentMax.x + delta.x);
                if (minOffset < -0.001f) offset.x = minOffset; else if (maxOffset > 0.001f) offset.x = maxOffset;
            }
            if (m_Vertical)
            {
                float minOffset = viewMin.y - (contentMin.y + delta.y), maxOffset = viewMax.y - (contentMax.y + delta.y);
                if (maxOffset > 0.001f) offset.y = maxOffset; else if (minOffset < -0.001f) offset.y = minOffset;
            }
            return offset;
        }

        private void SetContentAnchoredPosition(Vector2 position)
        {
            if (!m_Horizontal) position.x = m_Content.anchoredPosition.x;
            if (!m_Vertical) position.y = m_Content.anchoredPosition.y;
            if (position == m_Content.anchoredPosition) return;
            m_Content.anchoredPosition = position;
            UpdateBounds();
        }

        private static float RubberDelta(float overStretching, float viewSize) =>
            (1 - 1 / (Mathf.Abs(overStretching) * 0.55f / viewSize + 1)) * viewSize * Mathf.Sign(overStretching);

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !isActiveAndEnabled || m_Content == null) return;
            UpdateBounds();
            RectTransformUtility.ScreenPointToLocalPointInRectangle(ViewRect, eventData.position, eventData.pressEventCamera, out dragStartCursor);
            contentStartPosition = m_Content.anchoredPosition;
            dragging = true;
        }

        /// <summary>The content follows the pointer, held inside the view (Clamped) or stretched past it (Elastic).</summary>
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!dragging || eventData.button != PointerEventData.InputButton.Left || !isActiveAndEnabled) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(ViewRect, eventData.position, eventData.pressEventCamera, out Vector2 cursor)) return;
            UpdateBounds();
            Vector2 position = contentStartPosition + (cursor - dragStartCursor);
            Vector2 offset = CalculateOffset(position - m_Content.anchoredPosition);
            position += offset;
            if (m_MovementType == MovementType.Elastic)
                for (int axis = 0; axis < 2; axis++)
                    if (offset[axis] != 0) position[axis] -= RubberDelta(offset[axis], viewMax[axis] - viewMin[axis]);
            SetContentAnchoredPosition(position);
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) dragging = false;
        }

        /// <summary>After a drag the content coasts (inertia), springs back (Elastic) or is held in (Clamped).</summary>
        protected virtual void LateUpdate()
        {
            if (m_Content == null) return;
            UpdateBounds();
            float dt = Time.unscaledDeltaTime;
            Vector2 offset = CalculateOffset(Vector2.zero);
            if (dt > 0)
            {
                if (!dragging && (offset != Vector2.zero || velocity != Vector2.zero))
                {
                    Vector2 position = m_Content.anchoredPosition;
                    for (int axis = 0; axis < 2; axis++)
                    {
                        if (m_MovementType == MovementType.Elastic && offset[axis] != 0)
                        {
                            float speed = velocity[axis];
                            position[axis] = SmoothDamp(position[axis], position[axis] + offset[axis], ref speed, m_Elasticity, dt);
                            velocity[axis] = Mathf.Abs(speed) < 1 ? 0 : speed;
                        }
                        else if (m_Inertia)
                        {
                            velocity[axis] *= Mathf.Pow(m_DecelerationRate, dt);
                            if (Mathf.Abs(velocity[axis]) < 1) velocity[axis] = 0;
                            position[axis] += velocity[axis] * dt;
                        }
                        else velocity[axis] = 0;
                    }
                    if (m_MovementType == MovementType.Clamped) position += CalculateOffset(position - m_Content.anchoredPosition);
                    SetContentAnchoredPosition(position);
                }
                if (dragging && m_Inertia)
                    velocity = Vector2.Lerp(velocity, (m_Content.anchoredPosition - prevPosition) / dt, dt * 10);
            }
            prevPosition = m_Content.anchoredPosition;
            UpdateScrollbars(offset);
            UpdateScrollbarVisibility(m_HorizontalScrollbar, m_Horizontal, m_HorizontalScrollbarVisibility, 0);
            UpdateScrollbarVisibility(m_VerticalScrollbar, m_Vertical, m_VerticalScrollbarVisibility, 1);
        }

        /// <summary>Called by the canvas update after layout: scrollbars follow the laid-out content.</summary>
        internal void PostLayout()
        {
            hasRebuiltLayout = true;
            if (m_Content == null) return;
            UpdateBounds();
            UpdateScrollbars(Vector2.zero);
        }

        private void UpdateScrollbars(Vector2 offset)
        {
            for (int axis = 0; axis < 2; axis++)
            {
                var bar = axis == 0 ? m_HorizontalScrollbar : m_VerticalScrollbar;
                if (bar == null) continue;
                float contentSize = contentMax[axis] - contentMin[axis];
                bar.size = contentSize > 0 ? Mathf.Clamp01((viewMax[axis] - viewMin[axis] - Mathf.Abs(offset[axis])) / contentSize) : 1;
                bar.value = NormalizedPosition(axis);
            }
        }

        /// <summary>Permanent bars show when their axis scrolls; AutoHide ones only while the content is larger than the view.</summary>
        private void UpdateScrollbarVisibility(Scrollbar bar, bool axisEnabled, ScrollbarVisibility visibility, int axis)
        {
            if (bar == null) return;
            bool show = visibility == ScrollbarVisibility.Permanent ? axisEnabled
                : contentMax[axis] - contentMin[axis] > viewMax[axis] - viewMin[axis] + 0.01f;
            if (bar.gameObject.activeSelf != show) bar.gameObject.SetActive(show);
        }

        /// <summary>Critically damped spring towards target over about smoothTime seconds (Unity's Mathf.SmoothDamp).</summary>
        private static float SmoothDamp(float current, float target, ref float velocity, float smoothTime, float dt)
        {
            smoothTime = Mathf.Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime, x = omega * dt;
            float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = current - target;
            float temp = (velocity + omega * change) * dt;
            velocity = (velocity - omega * temp) * exp;
            float output = target + (change + temp) * exp;
            if (target - current > 0 == output > target) { output = target; velocity = (output - target) / dt; }
            return output;
        }
    }

    public static class DefaultControls
    {
        public struct Resources
        {
            public Sprite standard, background, dropdown, mask;
        }

        private static GameObject Child(string name, GameObject parent, params System.Type[] components)
        {
            var types = new List<System.Type> { typeof(RectTransform) };
            types.AddRange(components);
            var go = new GameObject(name, types.ToArray());
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static RectTransform Place(GameObject go, Vector2 anchorMin, Vector2 anchorMax, Vector2 sizeDelta)
        {
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.sizeDelta = sizeDelta;
            return rt;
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
            var barRt = Place(scrollbar, Vector2.right, Vector2.one, new Vector2(scrollbar.GetComponent<RectTransform>().sizeDelta.x, 0));
            barRt.pivot = Vector2.one;

            var textColor = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
            foreach (var t in new[] { label.GetComponent<Text>(), itemLabel.GetComponent<Text>() })
            {
                t.color = textColor;
                t.alignment = TextAnchor.MiddleLeft;
            }
            itemBackground.GetComponent<Image>().color = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f);
            template.GetComponent<Image>().sprite = resources.standard;
            template.GetComponent<Image>().type = Image.Type.Sliced;
            var scroll = template.GetComponent<ScrollRect>();
            scroll.content = content.GetComponent<RectTransform>();
            scroll.viewport = viewport.GetComponent<RectTransform>();
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            viewport.GetComponent<Mask>().showMaskGraphic = false;
            viewport.GetComponent<Image>().sprite = resources.mask;
            arrow.GetComponent<Image>().sprite = resources.dropdown;
            var background = root.GetComponent<Image>();
            background.sprite = resources.standard;
            background.type = Image.Type.Sliced;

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

        /// <summary>Unity's hierarchy: "Scrollbar" (Image, Scrollbar; 160 x 20, left to right) / "Sliding Area" / "Handle" (Image).</summary>
        public static GameObject CreateScrollbar(Resources resources)
        {
            var root = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            root.GetComponent<RectTransform>().sizeDelta = new Vector2(160, 20);
            var area = new GameObject("Sliding Area", typeof(RectTransform));
            area.transform.SetParent(root.transform, false);
            var areaRt = area.GetComponent<RectTransform>();
            areaRt.sizeDelta = new Vector2(-20, -20);
            areaRt.anchorMin = Vector2.zero;
            areaRt.anchorMax = Vector2.one;
            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(area.transform, false);
            handle.GetComponent<RectTransform>().sizeDelta = new Vector2(20, 20);
            var bg = root.GetComponent<Image>();
            bg.sprite = resources.background;
            bg.type = Image.Type.Sliced;
            var handleImage = handle.GetComponent<Image>();
            handleImage.sprite = resources.standard;
            handleImage.type = Image.Type.Sliced;
            root.GetComponent<Scrollbar>().handleRect = handle.GetComponent<RectTransform>();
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
