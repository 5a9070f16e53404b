// Stand-in for Unity's UI auto layout (LayoutGroup, VerticalLayoutGroup, GridLayoutGroup, ContentSizeFitter,
// LayoutElement, LayoutRebuilder): not Unity; only the members src/ calls. The placing and sizing follow Unity's
// rules: min/preferred/flexible sizes from LayoutElement (which wins), layout groups and Image (Text has no metrics
// here); widths are laid out top-down first, then heights, so that heights may depend on the widths just set.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UI
{
    /// <summary>
    /// Lays out UI rects in two passes, widths (axis 0) first and then heights. Rebuild gathers the
    /// active layout groups and content size fitters, orders them parents first and, on one object,
    /// the fitter before the group, and then lets each one set its own size or place its children.
    /// Sizes are read on demand through Property, where the highest priority wins and negative
    /// values are ignored. Each group computes its own input from its children when asked.
    /// </summary>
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
                    default: continue;
                }
                if (priority < best || v < 0) continue;
                if (priority > best) { value = v; best = priority; }
                else if (v > value) value = v;
            }
            return value;
        }
    }

    /// <summary>Negative values (the default) leave the size to the other components.</summary>
    public class LayoutElement : MonoBehaviour
    {
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;

        /// <summary>
        /// Only min height and preferred width and height can be set in this stub, so min width and
        /// both flexible sizes are always -1. The priority is fixed at 1, which is Unity's default
        /// layoutPriority, but Unity lets it be changed.
        /// </summary>
        internal float Get(int axis, int kind) => kind == 0 && axis == 1 ? minHeight : kind == 1 ? (axis == 0 ? preferredWidth : preferredHeight) : -1;
    }

    /// <summary>Sets its own height to its preferred height (the app fits heights only).</summary>
    public class ContentSizeFitter : MonoBehaviour
    {
        /// <summary>
        /// This stub has no MinSize mode and no horizontalFit, unlike Unity's ContentSizeFitter,
        /// which offers both.
        /// </summary>
        public enum FitMode { Unconstrained, PreferredSize = 2 }
        public FitMode verticalFit { get; set; }

        internal void SetLayout(int axis)
        {
            if (axis == 1 && verticalFit == FitMode.PreferredSize)
                ((RectTransform)transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, LayoutRebuilder.PreferredSize((RectTransform)transform, 1));
        }
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }

        protected RectTransform rectTransform => (RectTransform)transform;

        /// <summary>The children that take part: the active ones.</summary>
        protected List<RectTransform> RectChildren()
        {
            var list = new List<RectTransform>();
            for (int i = 0; i < transform.childCount; i++)
                if (transform.GetChild(i) is RectTransform rt && rt.gameObject.activeInHierarchy) list.Add(rt);
            return list;
        }

        /// <summary>This group's own min (0), preferred (1) or flexible (2) size along axis.</summary>
        internal abstract float Input(int axis, int kind);
        internal abstract void SetChildrenAlongAxis(int axis);

        protected float Padding(int axis) => axis == 0 ? padding.horizontal : padding.vertical;
        protected float AlignmentOnAxis(int axis) => axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;

        protected float StartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float surplus = rectTransform.rect.size[axis] - (requiredSpaceWithoutPadding + Padding(axis));
            return (axis == 0 ? padding.left : padding.top) + surplus * AlignmentOnAxis(axis);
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

    /// <summary>Children stacked from the top; across (axis 0) each is sized and aligned on its own.</summary>
    public class VerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        private void ChildSizes(RectTransform child, int axis, out float min, out float preferred, out float flexible)
        {
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            if (control)
            {
                min = LayoutRebuilder.MinSize(child, axis);
                preferred = LayoutRebuilder.PreferredSize(child, axis);
                flexible = LayoutRebuilder.FlexibleSize(child, axis);
            }
            else { min = preferred = child.sizeDelta[axis]; flexible = 0; }
            if (axis == 0 ? childForceExpandWidth : childForceExpandHeight) flexible = Mathf.Max(flexible, 1);
        }

        /// <summary>Across: the widest child; down: the children and spacings summed.</summary>
        internal override float Input(int axis, int kind)
        {
            float pad = Padding(axis), totalMin = pad, totalPreferred = pad, totalFlexible = 0;
            bool alongOtherAxis = axis == 0;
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
                    totalMin += min + spacing;
                    totalPreferred += preferred + spacing;
                    totalFlexible += flexible;
                }
            }
            if (!alongOtherAxis && children.Count > 0) { totalMin -= spacing; totalPreferred -= spacing; }
            return kind == 0 ? totalMin : kind == 1 ? Mathf.Max(totalMin, totalPreferred) : totalFlexible;
        }

        internal override void SetChildrenAlongAxis(int axis)
        {
            float size = rectTransform.rect.size[axis];
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            float alignment = AlignmentOnAxis(axis);
            var children = RectChildren();
            if (axis == 0)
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
            float pos = padding.top;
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
                pos += childSize + spacing;
            }
        }
    }

    public class GridLayoutGroup : LayoutGroup
    {
        /// <summary>
        /// Only the upper-left start corner, the horizontal start axis and the flexible or
        /// fixed-column constraints exist in this stub. Unity also offers the other three corners,
        /// a vertical start axis and a fixed row count.
        /// </summary>
        public enum Corner { UpperLeft }
        public enum Axis { Horizontal }
        public enum Constraint { Flexible, FixedColumnCount }

        private int columns = 2;
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get => columns; set => columns = Mathf.Max(1, value); }

        /// <summary>How many cells fit along axis in this group's rect (at least one).</summary>
        private int CellsThatFit(int axis)
        {
            float step = cellSize[axis] + spacing[axis];
            if (step <= 0) return int.MaxValue;
            return Mathf.Max(1, Mathf.FloorToInt((rectTransform.rect.size[axis] - Padding(axis) + spacing[axis] + 0.001f) / step));
        }

        internal override float Input(int axis, int kind)
        {
            if (kind == 2) return -1;
            int count = RectChildren().Count, min, preferred;
            bool fixedColumns = constraint == Constraint.FixedColumnCount;
            if (axis == 0)
            {
                min = fixedColumns ? constraintCount : 1;
                preferred = fixedColumns ? constraintCount : Mathf.CeilToInt(Mathf.Sqrt(count));
            }
            else preferred = min = fixedColumns ? Mathf.CeilToInt(count / (float)constraintCount - 0.001f) : Mathf.CeilToInt(count / (float)CellsThatFit(0));
            float cells = kind == 0 ? min : preferred;
            return Padding(axis) + (cellSize[axis] + spacing[axis]) * cells - spacing[axis];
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
                    child.sizeDelta = cellSize;
                }
                return;
            }
            int count = children.Count, cellsX = 1, cellsY = 1;
            if (constraint == Constraint.FixedColumnCount)
            {
                cellsX = constraintCount;
                if (count > cellsX) cellsY = count / cellsX + (count % cellsX > 0 ? 1 : 0);
            }
            else { cellsX = CellsThatFit(0); cellsY = CellsThatFit(1); }

            // From the upper left corner, rows first (the only start corner and axis).
            int perMainAxis = cellsX;
            int actualX = Mathf.Clamp(cellsX, 1, count);
            int actualY = Mathf.Clamp(cellsY, 1, Mathf.CeilToInt(count / (float)perMainAxis));
            float startX = StartOffset(0, actualX * cellSize.x + (actualX - 1) * spacing.x);
            float startY = StartOffset(1, actualY * cellSize.y + (actualY - 1) * spacing.y);
            for (int i = 0; i < count; i++)
            {
                int x = i % perMainAxis;
                int y = i / perMainAxis;
                SetChildAlongAxis(children[i], 0, startX + (cellSize.x + spacing.x) * x, cellSize.x);
                SetChildAlongAxis(children[i], 1, startY + (cellSize.y + spacing.y) * y, cellSize.y);
            }
        }
    }
}
