/*
 * Draws a connection line as a single quad built from startPoint, endPoint and thickness.
 * SetPoints rebuilds the quad by marking the vertices dirty. The pointer handlers record a left
 * press and Update times it on unscaled time. A 0.8 second hold that moves no more than 40 pixels
 * asks NodegramMain to show a delete dialog. IsRaycastLocationValid accepts hits only near the
 * segment, not across the whole rectangle.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Nodegram
{
    [RequireComponent(typeof(CanvasRenderer))]
    public class ConnectionLineUI : Graphic, IPointerDownHandler, IPointerUpHandler, IDragHandler, ICanvasRaycastFilter
    {
        [SerializeField]
        private Vector2 startPoint;
        [SerializeField]
        private Vector2 endPoint;
        [SerializeField]
        public float thickness = 10f;

        public ConnectionData connectionData;
        public bool isParentChildLine = false;
        public string childNodeId;

        private float pointerDownTime;
        private bool isPointerDown;
        private Vector2 pointerDownPos;
        private const float LongPressDuration = 0.8f;
        private bool longPressTriggered;
        private const float MaxMoveDistance = 40f;

        public Vector2 StartPoint => startPoint;
        public Vector2 EndPoint => endPoint;

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = true;
        }

        void Update()
        {
            // longPressTriggered keeps one press from opening the dialog twice.
            if (isPointerDown && !longPressTriggered)
            {
                if (Time.unscaledTime - pointerDownTime >= LongPressDuration)
                {
                    longPressTriggered = true;
                    isPointerDown = false;

                    // A parent-child line with a child id takes precedence. Otherwise
                    // connectionData is used, and with neither the hold does nothing.
                    if (isParentChildLine && !string.IsNullOrEmpty(childNodeId))
                    {
                        NodegramMain.Instance.ShowDeleteParentChildConnectionDialog(childNodeId);
                    }
                    else if (connectionData != null)
                    {
                        NodegramMain.Instance.ShowDeleteConnectionDialog(connectionData);
                    }
                }
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Only the left button starts a press, but releasing any button ends it.
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                isPointerDown = true;
                pointerDownTime = Time.unscaledTime;
                pointerDownPos = eventData.position;
                longPressTriggered = false;
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            isPointerDown = false;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (isPointerDown)
            {
                float dist = Vector2.Distance(eventData.position, pointerDownPos);
                // eventData.position is in screen pixels, so the 40 limit does not change with
                // canvas zoom.
                if (dist > MaxMoveDistance)
                {
                    isPointerDown = false;
                }
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();

            Vector2 dir = (endPoint - startPoint).normalized;
            // A zero-length line has no direction. Falling back to right keeps the normal defined,
            // though the quad then has no area.
            if (dir == Vector2.zero) dir = Vector2.right;
            Vector2 normal = new Vector2(-dir.y, dir.x);

            // For start (0,0), end (100,0) and thickness 10, the corners are (0,-5), (0,5),
            // (100,-5) and (100,5).
            Vector2 v0 = startPoint - normal * (thickness * 0.5f);
            Vector2 v1 = startPoint + normal * (thickness * 0.5f);
            Vector2 v2 = endPoint - normal * (thickness * 0.5f);
            Vector2 v3 = endPoint + normal * (thickness * 0.5f);

            UIVertex vert = UIVertex.simpleVert;
            vert.color = color;

            vert.position = v0;
            vh.AddVert(vert);
            vert.position = v1;
            vh.AddVert(vert);
            vert.position = v2;
            vh.AddVert(vert);
            vert.position = v3;
            vh.AddVert(vert);

            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(1, 3, 2);
        }

        public virtual bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
        {
            Vector2 localPoint;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenPoint, eventCamera, out localPoint);
            
            float dist = DistanceToSegment(localPoint, startPoint, endPoint);
            
            // Calculate lossy scale X to account for zoomed/scaled node canvas
            float scale = rectTransform.lossyScale.x;
            if (scale < 0.0001f) scale = 1f;
            
            // The hit band is at least three times the thickness, and 36/scale widens it as the
            // canvas shrinks. For example, thickness 10 at scale 0.5 gives max(30, 72) = 72 local
            // units.
            float hitThreshold = Mathf.Max(thickness * 3f, 36f / scale);
            return dist <= hitThreshold;
        }

        private float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            Vector2 ap = p - a;
            float sqrLenAB = ab.sqrMagnitude;
            // When the ends coincide, the distance to the start point is returned instead of
            // dividing by nearly zero.
            if (sqrLenAB < 0.0001f) return ap.magnitude;
            float t = Vector2.Dot(ap, ab) / sqrLenAB;
            // Clamping makes points beyond either end measure to that end.
            t = Mathf.Clamp01(t);
            Vector2 closest = a + t * ab;
            return Vector2.Distance(p, closest);
        }

        public void SetPoints(Vector2 start, Vector2 end)
        {
            startPoint = start;
            endPoint = end;
            SetVerticesDirty();
        }
    }
}
