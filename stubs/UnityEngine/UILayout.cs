// Stand-in for Unity's UI auto layout (LayoutGroup, Horizontal/Vertical/GridLayoutGroup, ContentSizeFitter,
// LayoutElement, LayoutRebuilder): not Unity; only the members src/ calls. The placing and sizing follow Unity's
// rules: min/preferred/flexible sizes from LayoutElement (which wins), layout groups, Image and Text; widths are laid
// out top-down first, then heights, so that heights may depend on the widths just set.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UI
{
    public static class LayoutRebuilder
    {
        /// <summary>Lays out the groups and fitters under layoutRoot (all of them if null) now.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) => Rebuild(layoutRoot);

        internal static void Rebuild(RectTransform root)
        {
            // Parents before children; on one object the fitter sizes it before its group places the children.
            var controllers = Object.FindObjectsByType<MonoBehaviour>()
                .Where(c => (c is LayoutGroup || c is ContentSizeFitter) && c.isActiveAndEnabled && c.transform is RectTransform
                    && (root == null || c.transform.IsChildOf(root)))
                .OrderBy(c => Depth(c.transform)).ThenBy(c => c is LayoutGroup ? 1 : 0).ToList();
            for (int axis = 0; axis < 2; axis++)
                foreach (var c in controllers)
                    if (c is LayoutGroup g) g.SetChildrenAlongAxis(axis);
                    else ((ContentSizeFitter)c).SetLayout(axis);
        }

        private static int Depth(Transform t) { int d = 0; for (; t.parent != null; t = t.parent) d++; return d; }

        // ---- layout input of one RectTransform, as Unity's LayoutUtility reads it ----
        internal static float MinSize(RectTransform rt, int axis) => Property(rt, axis, 0);
        internal static float PreferredSize(RectTransform rt, int axis) => Mathf.Max(Property(rt, axis, 0), Property(rt, axis, 1));
        internal static float FlexibleSize(RectTransform rt, int axis) => Property(rt, axis, 2);

        /// <summary>kind 0 min, 1 preferred, 2 flexible. Highest priority wins (LayoutElement 1, others 0); negatives are unset.</summary>
        private static float Property(RectTransform rt, int axis, int kind)
        {
            float value = 0;
            int best = int.MinValue;
            foreach (var c in rt.GetComponents<Behaviour>())
            {
                if (!c.isActiveAndEnabled) continue;
                float v; int priority = 0;
                switch (c)
                {
                    case LayoutElement e: v = e.Get(axis, kind); priority = 1; break;
                    case LayoutGroup g: v = g.Input(axis, kind); break;
                    case Image img: v = kind == 1 ? img.PreferredSize(axis) : kind == 2 ? -1 : 0; break;
                    case Text txt: v = kind == 1 ? (axis == 0 ? txt.preferredWidth : txt.preferredHeight) : kind == 2 ? -1 : 0; break;
                    default: continue;
                }
                if (priority < best || v < 0) continue;
                if (priority > best) { value = v; best = priority; }
                else if (v > value) value = v;
            }
            return value;
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        [SerializeField] private bool m_IgnoreLayout;
        [SerializeField] private float m_MinWidth = -1, m_MinHeight = -1, m_PreferredWidth = -1, m_PreferredHeight = -1;
        [SerializeField] private float m_FlexibleWidth = -1, m_FlexibleHeight = -1;

        public bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
        public float flexibleWidth { get => m_FlexibleWidth; set => m_FlexibleWidth = value; }
        public float flexibleHeight { get => m_FlexibleHeight; set => m_FlexibleHeight = value; }

        internal float Get(int axis, int kind) => kind == 0 ? (axis == 0 ? m_MinWidth : m_MinHeight)
            : kind == 1 ? (axis == 0 ? m_PreferredWidth : m_PreferredHeight) : (axis == 0 ? m_FlexibleWidth : m_FlexibleHeight);
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        [SerializeField] private FitMode m_HorizontalFit = FitMode.Unconstrained;
        [SerializeField] private FitMode m_VerticalFit = FitMode.Unconstrained;
        public FitMode horizontalFit { get => m_HorizontalFit; set => m_HorizontalFit = value; }
        public FitMode verticalFit { get => m_VerticalFit; set => m_VerticalFit = value; }

        internal void SetLayout(int axis)
        {
            var fit = axis == 0 ? m_HorizontalFit : m_VerticalFit;
            if (fit == FitMode.Unconstrained) return;
            var rt = (RectTransform)transform;
            float size = fit == FitMode.MinSize ? LayoutRebuilder.MinSize(rt, axis) : LayoutRebuilder.PreferredSize(rt, axis);
            rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => m_ChildAlignment = value; }

        protected RectTransform rectTransform => (RectTransform)transform;

        /// <summary>The children that take part: active, with a RectTransform, not ignoring layout.</summary>
        protected List<RectTransform> RectChildren()
        {
            var list = new List<RectTransform>();
            for (int i = 0; i < transform.childCount; i++)
            {
                if (!(transform.GetChild(i) is RectTransform rt) || !rt.gameObject.activeInHierarchy) continue;
                var le = rt.GetComponent<LayoutElement>();
                if (le == null || !le.isActiveAndEnabled || !le.ignoreLayout) list.Add(rt);
            }
            return list;
        }

        /// <summary>This group's own min (0), preferred (1) or flexible (2) size along axis.</summary>
        internal abstract float Input(int axis, int kind);
        internal abstract void SetChildrenAlongAxis(int axis);

        protected float Padding(int axis) => axis == 0 ? m_Padding.horizontal : m_Padding.vertical;
        protected float AlignmentOnAxis(int axis) => axis == 0 ? (int)m_ChildAlignment % 3 * 0.5f : (int)m_ChildAlignment / 3 * 0.5f;

        protected float StartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float surplus = rectTransform.rect.size[axis] - (requiredSpaceWithoutPadding + Padding(axis));
            return (axis == 0 ? m_Padding.left : m_Padding.top) + surplus * AlignmentOnAxis(axis);
        }

        /// <summary>Anchors the child to the top-left and places it pos from that edge (down for axis 1).</summary>
        protected static void SetChildAlongAxis(RectTransform rect, int axis, float pos, float? size = null)
        {
            rect.anchorMin = Vector2.up;
            rect.anchorMax = Vector2.up;
            Vector2 sd = rect.sizeDelta;
            if (size.HasValue) { sd[axis] = size.Value; rect.sizeDelta = sd; }
            Vector2 ap = rect.anchoredPosition;
            ap[axis] = axis == 0 ? pos + sd[axis] * rect.pivot[axis] : -pos - sd[axis] * (1f - rect.pivot[axis]);
            rect.anchoredPosition = ap;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] private float m_Spacing;
        [SerializeField] private bool m_ChildForceExpandWidth = true, m_ChildForceExpandHeight = true;
        [SerializeField] private bool m_ChildControlWidth = true, m_ChildControlHeight = true;

        public float spacing { get => m_Spacing; set => m_Spacing = value; }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => m_ChildForceExpandWidth = value; }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => m_ChildForceExpandHeight = value; }
        public bool childControlWidth { get => m_ChildControlWidth; set => m_ChildControlWidth = value; }
        public bool childControlHeight { get => m_ChildControlHeight; set => m_ChildControlHeight = value; }

        private bool IsVertical => this is VerticalLayoutGroup;

        private void ChildSizes(RectTransform child, int axis, out float min, out float preferred, out float flexible)
        {
            bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            if (control)
            {
                min = LayoutRebuilder.MinSize(child, axis);
                preferred = LayoutRebuilder.PreferredSize(child, axis);
                flexible = LayoutRebuilder.FlexibleSize(child, axis);
            }
            else { min = preferred = child.sizeDelta[axis]; flexible = 0; }
            if (axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight) flexible = Mathf.Max(flexible, 1);
        }

        internal override float Input(int axis, int kind)
        {
            float pad = Padding(axis), totalMin = pad, totalPreferred = pad, totalFlexible = 0;
            bool alongOtherAxis = IsVertical ^ (axis == 1);
            var children = RectChildren();
            foreach (var child in children)
            {
                ChildSizes(child, axis, out float min, out float preferred, out float flexible);
                if (alongOtherAxis)
                {
                    totalMin = Mathf.Max(min + pad, totalMin);
                    totalPreferred = Mathf.Max(preferred + pad, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + m_Spacing;
                    totalPreferred += preferred + m_Spacing;
                    totalFlexible += flexible;
                }
            }
            if (!alongOtherAxis && children.Count > 0) { totalMin -= m_Spacing; totalPreferred -= m_Spacing; }
            return kind == 0 ? totalMin : kind == 1 ? Mathf.Max(totalMin, totalPreferred) : totalFlexible;
        }

        internal override void SetChildrenAlongAxis(int axis)
        {
            float size = rectTransform.rect.size[axis];
            bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            float alignment = AlignmentOnAxis(axis);
            var children = RectChildren();
            if (IsVertical ^ (axis == 1))
            {
                float innerSize = size - Padding(axis);
                foreach (var child in children)
                {
                    ChildSizes(child, axis, out float min, out float preferred, out float flexible);
                    float required = Mathf.Clamp(innerSize, min, flexible > 0 ? size : preferred);
                    float start = StartOffset(axis, required);
                    if (control) SetChildAlongAxis(child, axis, start, required);
                    else SetChildAlongAxis(child, axis, start + (required - child.sizeDelta[axis]) * alignment);
                }
                return;
            }
            float totalMin = Input(axis, 0), totalPreferred = Input(axis, 1), totalFlexible = Input(axis, 2);
            float pos = axis == 0 ? m_Padding.left : m_Padding.top;
            float flexMultiplier = 0;
            float surplus = size - totalPreferred;
            if (surplus > 0)
            {
                if (totalFlexible == 0) pos = StartOffset(axis, totalPreferred - Padding(axis));
                else flexMultiplier = surplus / totalFlexible;
            }
            float minMaxLerp = totalMin != totalPreferred ? Mathf.Clamp01((size - totalMin) / (totalPreferred - totalMin)) : 0;
            foreach (var child in children)
            {
                ChildSizes(child, axis, out float min, out float preferred, out float flexible);
                float childSize = Mathf.Lerp(min, preferred, minMaxLerp) + flexible * flexMultiplier;
                if (control) SetChildAlongAxis(child, axis, pos, childSize);
                else SetChildAlongAxis(child, axis, pos + (childSize - child.sizeDelta[axis]) * alignment);
                pos += childSize + m_Spacing;
            }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        [SerializeField] private Corner m_StartCorner = Corner.UpperLeft;
        [SerializeField] private Axis m_StartAxis = Axis.Horizontal;
        [SerializeField] private Vector2 m_CellSize = new Vector2(100, 100);
        [SerializeField] private Vector2 m_Spacing = Vector2.zero;
        [SerializeField] private Constraint m_Constraint = Constraint.Flexible;
        [SerializeField] private int m_ConstraintCount = 2;

        public Corner startCorner { get => m_StartCorner; set => m_StartCorner = value; }
        public Axis startAxis { get => m_StartAxis; set => m_StartAxis = value; }
        public Vector2 cellSize { get => m_CellSize; set => m_CellSize = value; }
        public Vector2 spacing { get => m_Spacing; set => m_Spacing = value; }
        public Constraint constraint { get => m_Constraint; set => m_Constraint = value; }
        public int constraintCount { get => m_ConstraintCount; set => m_ConstraintCount = Mathf.Max(1, value); }

        private int CeilDiv(int count, int by) => Mathf.CeilToInt(count / (float)by - 0.001f);

        /// <summary>How many cells fit along axis in this group's rect (at least one).</summary>
        private int CellsThatFit(int axis)
        {
            float step = m_CellSize[axis] + m_Spacing[axis];
            if (step <= 0) return int.MaxValue;
            return Mathf.Max(1, Mathf.FloorToInt((rectTransform.rect.size[axis] - Padding(axis) + m_Spacing[axis] + 0.001f) / step));
        }

        internal override float Input(int axis, int kind)
        {
            if (kind == 2) return -1;
            int count = RectChildren().Count, min, preferred;
            if (axis == 0)
            {
                if (m_Constraint == Constraint.FixedColumnCount) min = preferred = m_ConstraintCount;
                else if (m_Constraint == Constraint.FixedRowCount) min = preferred = CeilDiv(count, m_ConstraintCount);
                else { min = 1; preferred = Mathf.CeilToInt(Mathf.Sqrt(count)); }
            }
            else
            {
                if (m_Constraint == Constraint.FixedColumnCount) min = CeilDiv(count, m_ConstraintCount);
                else if (m_Constraint == Constraint.FixedRowCount) min = m_ConstraintCount;
                else min = Mathf.CeilToInt(count / (float)CellsThatFit(0));
                preferred = min;
            }
            float cells = kind == 0 ? min : preferred;
            return Padding(axis) + (m_CellSize[axis] + m_Spacing[axis]) * cells - m_Spacing[axis];
        }

        internal override void SetChildrenAlongAxis(int axis)
        {
            var children = RectChildren();
            if (axis == 0)
            {
                // Widths first: every cell gets the cell size; positions follow in the vertical pass.
                foreach (var child in children)
                {
                    child.anchorMin = child.anchorMax = Vector2.up;
                    child.sizeDelta = m_CellSize;
                }
                return;
            }
            int count = children.Count, cellsX = 1, cellsY = 1;
            if (m_Constraint == Constraint.FixedColumnCount)
            {
                cellsX = m_ConstraintCount;
                if (count > cellsX) cellsY = count / cellsX + (count % cellsX > 0 ? 1 : 0);
            }
            else if (m_Constraint == Constraint.FixedRowCount)
            {
                cellsY = m_ConstraintCount;
                if (count > cellsY) cellsX = count / cellsY + (count % cellsY > 0 ? 1 : 0);
            }
            else { cellsX = CellsThatFit(0); cellsY = CellsThatFit(1); }

            int cornerX = (int)m_StartCorner % 2, cornerY = (int)m_StartCorner / 2;
            int perMainAxis, actualX, actualY;
            if (m_StartAxis == Axis.Horizontal)
            {
                perMainAxis = cellsX;
                actualX = Mathf.Clamp(cellsX, 1, count);
                actualY = Mathf.Clamp(cellsY, 1, Mathf.CeilToInt(count / (float)perMainAxis));
            }
            else
            {
                perMainAxis = cellsY;
                actualY = Mathf.Clamp(cellsY, 1, count);
                actualX = Mathf.Clamp(cellsX, 1, Mathf.CeilToInt(count / (float)perMainAxis));
            }
            float startX = StartOffset(0, actualX * m_CellSize.x + (actualX - 1) * m_Spacing.x);
            float startY = StartOffset(1, actualY * m_CellSize.y + (actualY - 1) * m_Spacing.y);
            for (int i = 0; i < count; i++)
            {
                int x = m_StartAxis == Axis.Horizontal ? i % perMainAxis : i / perMainAxis;
                int y = m_StartAxis == Axis.Horizontal ? i / perMainAxis : i % perMainAxis;
                if (cornerX == 1) x = actualX - 1 - x;
                if (cornerY == 1) y = actualY - 1 - y;
                SetChildAlongAxis(children[i], 0, startX + (m_CellSize.x + m_Spacing.x) * x, m_CellSize.x);
                SetChildAlongAxis(children[i], 1, startY + (m_CellSize.y + m_Spacing.y) * y, m_CellSize.y);
            }
        }
    }
}
