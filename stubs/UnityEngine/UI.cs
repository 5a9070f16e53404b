// Stand-in for Unity's UnityEngine.UI graphics (Graphic, Image, Text, Shadow/Outline, RectMask2D/Mask, CanvasScaler,
// GraphicRaycaster, VertexHelper), the canvas update, RectTransformUtility and the text enums: not Unity; only the
// members src/ and the other stand-in files call. No renderer: meshes are built (OnPopulateMesh) but not drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft = 3, MiddleCenter }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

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
    }

    public class VertexHelper
    {
        internal readonly List<UIVertex> Vertices = new List<UIVertex>();
        internal readonly List<int> Indices = new List<int>();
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

        /// <summary>OnPopulateMesh runs before the frame ends (or at the next Canvas.ForceUpdateCanvases).</summary>
        public virtual void SetVerticesDirty() => CanvasUpdate.MarkDirty(this);

        protected virtual void Awake() { }
        protected virtual void OnEnable() => SetVerticesDirty();

        internal void Rebuild() => OnPopulateMesh(new VertexHelper());

        /// <summary>Unity's Image and Text build their quads here; nothing reads those, so only overrides do work.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) { }

        /// <summary>
        /// For the events helper: the active, enabled graphics with raycastTarget set, under root canvases that have an
        /// active GraphicRaycaster, in draw order (hierarchy order: later siblings and
        /// children are drawn on top, so the topmost hit is the last one that contains the point).
        /// </summary>
        internal static List<Graphic> ActiveRaycastGraphics()
        {
            var result = new List<Graphic>();
            var roots = Object.FindObjectsByType<Canvas>().Where(c => c.isActiveAndEnabled && c.isRootCanvas);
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
        public enum Type { Simple, Sliced }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }

        /// <summary>Layout input: the sprite's size in canvas units (100 reference pixels per unit); 0 without a sprite.</summary>
        internal float PreferredSize(int axis) =>
            sprite == null ? 0f : (axis == 0 ? sprite.rect.width : sprite.rect.height) * 100f / sprite.pixelsPerUnit;
    }

    /// <summary>Holds its values; no font metrics, so it gives layout no preferred size (none of the app's layouts asks).</summary>
    public class Text : MaskableGraphic
    {
        private string m_Text = "";
        /// <summary>null reads back as "", as in Unity.</summary>
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    /// <summary>Holds its values; the effect itself would be drawn by the renderer.</summary>
    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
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
        public bool showMaskGraphic { get; set; } = true;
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
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }

        protected virtual void OnEnable() => Handle();
        protected virtual void Update() => Handle();

        private void Handle()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas) return;
            if (uiScaleMode == ScaleMode.ConstantPixelSize) { canvas.scaleFactor = 1f; return; }
            // Width and height ratios weighted in log2 space, so doubling one side counts as much as halving the other.
            double w = Math.Log(Screen.width / referenceResolution.x, 2), h = Math.Log(Screen.height / referenceResolution.y, 2);
            canvas.scaleFactor = (float)Math.Pow(2, w + (h - w) * Mathf.Clamp01(matchWidthOrHeight));
        }
    }
}
