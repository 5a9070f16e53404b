// Stand-in for Unity's UnityEngine.UI graphics (Graphic, Image, Text, Shadow/Outline, RectMask2D/Mask, CanvasScaler,
// GraphicRaycaster, VertexHelper), the canvas update, RectTransformUtility and the text enums: not Unity; only the
// members src/ and the other stand-in files call. No renderer: meshes are built (OnPopulateMesh) but not drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public static UIVertex simpleVert => new UIVertex { color = new Color32(255, 255, 255, 255) };
    }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    /// <summary>Cameras are always null here (Screen Space Overlay): world units are screen pixels.</summary>
    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local);
            return rect.rect.Contains(local);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Runs once at the end of every frame (the player loop) and from Canvas.ForceUpdateCanvases: layout (groups and
    /// fitters), then the scroll rects' bounds and scrollbars, then OnPopulateMesh of every graphic marked dirty.
    /// </summary>
    internal static class CanvasUpdate
    {
        private static readonly List<Graphic> dirty = new List<Graphic>();
        private static bool running;

        internal static void MarkDirty(Graphic g) { if (!dirty.Contains(g)) dirty.Add(g); }

        internal static void Run()
        {
            if (running) return;
            running = true;
            try
            {
                LayoutRebuilder.Rebuild(null);
                foreach (var sr in Object.FindObjectsByType<ScrollRect>()) if (sr.isActiveAndEnabled) sr.PostLayout();
                var now = dirty.ToArray();
                dirty.Clear();
                // A graphic that is inactive now is marked dirty again by its OnEnable.
                foreach (var g in now) if (g != null && g.isActiveAndEnabled) g.Rebuild();
            }
            finally { running = false; }
        }

        /// <summary>Called by StandIn.Reset: forgets the graphics of the old world.</summary>
        internal static void ResetState() => dirty.Clear();
    }

    public class VertexHelper
    {
        internal readonly List<UIVertex> Vertices = new List<UIVertex>();
        internal readonly List<int> Indices = new List<int>();
        public int currentVertCount => Vertices.Count;
        public void Clear() { Vertices.Clear(); Indices.Clear(); }
        public void AddVert(UIVertex v) => Vertices.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { Indices.Add(idx0); Indices.Add(idx1); Indices.Add(idx2); }
    }

    public abstract class Graphic : MonoBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        public virtual Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform;

        public virtual void SetAllDirty() => SetVerticesDirty();
        /// <summary>OnPopulateMesh runs before the frame ends (or at the next Canvas.ForceUpdateCanvases).</summary>
        public virtual void SetVerticesDirty() => CanvasUpdate.MarkDirty(this);

        protected virtual void Awake() { }
        protected virtual void OnEnable() => SetAllDirty();

        internal void Rebuild() => OnPopulateMesh(new VertexHelper());

        /// <summary>Unity's default mesh: one quad over the rect in the graphic's color.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform != null ? rectTransform.rect : default;
            vh.Clear();
            var v = UIVertex.simpleVert;
            v.color = color;
            v.position = new Vector3(r.xMin, r.yMin); vh.AddVert(v);
            v.position = new Vector3(r.xMin, r.yMax); vh.AddVert(v);
            v.position = new Vector3(r.xMax, r.yMax); vh.AddVert(v);
            v.position = new Vector3(r.xMax, r.yMin); vh.AddVert(v);
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>
        /// For the events helper: the active, enabled graphics with raycastTarget set, under root canvases that have an
        /// active GraphicRaycaster, in draw order (canvases by sortingOrder, then hierarchy order: later siblings and
        /// children are drawn on top, so the topmost hit is the last one that contains the point).
        /// </summary>
        internal static List<Graphic> ActiveRaycastGraphics()
        {
            var result = new List<Graphic>();
            var roots = Object.FindObjectsByType<Canvas>().Where(c => c.isActiveAndEnabled && c.isRootCanvas).OrderBy(c => c.sortingOrder);
            foreach (var canvas in roots)
            {
                var raycaster = canvas.GetComponent<GraphicRaycaster>();
                if (raycaster != null && raycaster.isActiveAndEnabled) Collect(canvas.transform, result);
            }
            return result;
        }

        private static void Collect(Transform t, List<Graphic> into)
        {
            foreach (var g in t.GetComponents<Graphic>()) if (g.enabled && g.raycastTarget) into.Add(g);
            for (int i = 0; i < t.childCount; i++)
            {
                var child = t.GetChild(i);
                if (child.gameObject.activeSelf) Collect(child, into);
            }
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private bool m_PreserveAspect;

        public Sprite sprite { get => m_Sprite; set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); } }
        public Type type { get => m_Type; set { m_Type = value; SetVerticesDirty(); } }
        public bool preserveAspect { get => m_PreserveAspect; set { m_PreserveAspect = value; SetVerticesDirty(); } }

        /// <summary>Layout input: the sprite's size in canvas units (100 reference pixels per unit); 0 without a sprite.</summary>
        internal float PreferredSize(int axis) =>
            m_Sprite == null ? 0f : (axis == 0 ? m_Sprite.rect.width : m_Sprite.rect.height) * 100f / m_Sprite.pixelsPerUnit;
    }

    /// <summary>
    /// Measures without a font: each character below U+0080 advances 0.6 of the font size, any other the full size;
    /// a line is 1.15 font sizes high. Wrapped text breaks at spaces, or anywhere in a word wider than the rect.
    /// </summary>
    public class Text : MaskableGraphic
    {
        [SerializeField] private string m_Text = "";
        [SerializeField] private Font m_Font;
        [SerializeField] private int m_FontSize = 14;
        [SerializeField] private FontStyle m_FontStyle = FontStyle.Normal;
        [SerializeField] private TextAnchor m_Alignment = TextAnchor.UpperLeft;
        [SerializeField] private HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;
        [SerializeField] private VerticalWrapMode m_VerticalOverflow = VerticalWrapMode.Truncate;

        public virtual string text
        {
            get => m_Text;
            set { value ??= ""; if (m_Text == value) return; m_Text = value; SetVerticesDirty(); }
        }
        public Font font { get => m_Font; set { m_Font = value; SetAllDirty(); } }
        public int fontSize { get => m_FontSize; set { m_FontSize = value; SetVerticesDirty(); } }
        public FontStyle fontStyle { get => m_FontStyle; set { m_FontStyle = value; SetVerticesDirty(); } }
        public TextAnchor alignment { get => m_Alignment; set { m_Alignment = value; SetVerticesDirty(); } }
        public HorizontalWrapMode horizontalOverflow { get => m_HorizontalOverflow; set { m_HorizontalOverflow = value; SetVerticesDirty(); } }
        public VerticalWrapMode verticalOverflow { get => m_VerticalOverflow; set { m_VerticalOverflow = value; SetVerticesDirty(); } }

        public virtual float preferredWidth => m_Text.Split('\n').Max(Advance);
        public virtual float preferredHeight => Lines(m_HorizontalOverflow == HorizontalWrapMode.Wrap ? rectTransform.rect.width : float.MaxValue) * m_FontSize * 1.15f;

        private float Advance(string s) { float w = 0; foreach (char c in s) w += c < 0x80 ? m_FontSize * 0.6f : m_FontSize; return w; }

        private int Lines(float maxWidth)
        {
            int lines = 0;
            foreach (string para in m_Text.Split('\n'))
            {
                lines++;
                float x = 0;
                foreach (string word in para.Split(' '))
                {
                    float w = Advance(word), space = x > 0 ? Advance(" ") : 0;
                    if (x > 0 && x + space + w > maxWidth) { lines++; x = 0; space = 0; }
                    // A word wider than the line breaks inside itself.
                    while (w > maxWidth && maxWidth > 0) { lines++; w -= maxWidth; }
                    x += space + w;
                }
            }
            return lines;
        }
    }

    /// <summary>Holds its values; the effect itself would be drawn by the renderer.</summary>
    public class Shadow : MonoBehaviour
    {
        [SerializeField] private Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] private Vector2 m_EffectDistance = new Vector2(1f, -1f);
        public Color effectColor { get => m_EffectColor; set => m_EffectColor = value; }
        public Vector2 effectDistance { get => m_EffectDistance; set => m_EffectDistance = value; }
    }

    public class Outline : Shadow { }

    /// <summary>Clips nothing (no renderer), but raycasts outside its rect miss its children, as in Unity.</summary>
    public class RectMask2D : MonoBehaviour, ICanvasRaycastFilter
    {
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) =>
            !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform, sp, eventCamera);
    }

    public class Mask : MonoBehaviour, ICanvasRaycastFilter
    {
        [SerializeField] private bool m_ShowMaskGraphic = true;
        public bool showMaskGraphic { get => m_ShowMaskGraphic; set => m_ShowMaskGraphic = value; }
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) =>
            !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform, sp, eventCamera);
    }

    /// <summary>Marks a canvas whose graphics the event system raycasts (see Graphic.ActiveRaycastGraphics).</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : MonoBehaviour { }

    /// <summary>Sets its root canvas's scaleFactor when enabled and in every Update, as Unity's does.</summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        [SerializeField] private ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] private float m_ScaleFactor = 1f;
        [SerializeField] private Vector2 m_ReferenceResolution = new Vector2(800, 600);
        [SerializeField] private ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] private float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set => m_UiScaleMode = value; }
        public float scaleFactor { get => m_ScaleFactor; set => m_ScaleFactor = Mathf.Max(0.01f, value); }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set => m_ReferenceResolution = value; }
        public ScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set => m_ScreenMatchMode = value; }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set => m_MatchWidthOrHeight = value; }

        protected virtual void OnEnable() => Handle();
        protected virtual void Update() => Handle();

        private void Handle()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas || m_UiScaleMode == ScaleMode.ConstantPhysicalSize) return;
            if (m_UiScaleMode == ScaleMode.ConstantPixelSize) { canvas.scaleFactor = m_ScaleFactor; return; }
            float w = Screen.width / m_ReferenceResolution.x, h = Screen.height / m_ReferenceResolution.y;
            canvas.scaleFactor = m_ScreenMatchMode == ScreenMatchMode.Expand ? Mathf.Min(w, h)
                : m_ScreenMatchMode == ScreenMatchMode.Shrink ? Mathf.Max(w, h)
                // Weighted in log2 space, so doubling one side counts as much as halving the other.
                : Mathf.Pow(2f, Mathf.Lerp(Log2(w), Log2(h), m_MatchWidthOrHeight));
        }

        private static float Log2(float v) => (float)System.Math.Log(v, 2);
    }
}
