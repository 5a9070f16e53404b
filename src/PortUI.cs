/*
 * Handles one connection port on a node: it reports where its circle sits, shows a caption created
 * on first use, forwards wire dragging to NodegramMain, and turns a long press on an input port
 * into a request to delete that port's connection. Dragging and the long press share
 * isPointerDown, and starting a drag clears it, so a drag does not also count as a long press.
 * When a drag begins, the owning node's port descriptions are shown, and those of the node
 * previously held in the static NodeUI.activeDescriptionNode are hidden.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Nodegram {
    public class PortUI : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// nodeId and portIndex identify this port; isInput decides whether a long press looks for
        /// a connection ending here.
        /// </summary>
        public string nodeId; public int portIndex; public bool isInput; 
        [Header("UI References")]
        public Image visualCircle; public GameObject highlightCircle;
        /// <summary>
        /// Falls back to the port's own transform when visualCircle is not assigned.
        /// </summary>
        public Vector2 ScreenPosition { get { return visualCircle != null ? (Vector2)visualCircle.transform.position : (Vector2)transform.position; } }
        void Awake() { if (highlightCircle != null) highlightCircle.SetActive(false); }
        public void SetHighlight(bool active) { if (highlightCircle != null) highlightCircle.SetActive(active); }
        Text descText;
        public void ShowDescription(string desc) {
            // An empty description is ignored and leaves any current caption as it was; the Text
            // child is created once and reused by later calls.
            if (string.IsNullOrEmpty(desc)) return;
            if (descText == null) 
            {
                var go = new GameObject("DescText", typeof(RectTransform), typeof(Text));
                go.transform.SetParent(transform, false);
                var rt = go.GetComponent<RectTransform>();
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = new Vector2(120, 120);
                descText = go.GetComponent<Text>();
                descText.font = NodegramMain.BlackFont;
                descText.fontSize = 72;
                descText.color = Color.white;
                descText.alignment = TextAnchor.MiddleCenter;
                descText.horizontalOverflow = HorizontalWrapMode.Overflow;
                descText.verticalOverflow = VerticalWrapMode.Overflow;
                
                var o = go.AddComponent<Outline>();
                o.effectColor = Color.black;
                o.effectDistance = new Vector2(1f, 1f);
            }
            descText.text = desc;
            descText.gameObject.SetActive(true);
        }
        public void HideDescription() {
            if (descText != null) descText.gameObject.SetActive(false);
        }
        public void OnBeginDrag(PointerEventData eventData) { 
            isPointerDown = false; // ドラッグ(配線)はデタッチ長押しを取り消す
            var node = GetComponentInParent<NodeUI>();
            if (node != null) {
                // Only one node shows port descriptions at a time, so the previous node's are
                // hidden before this one takes over.
                if (NodeUI.activeDescriptionNode != null && NodeUI.activeDescriptionNode != node) {
                    NodeUI.activeDescriptionNode.HideAllPortDescriptionsExternally();
                }
                NodeUI.activeDescriptionNode = node;
                node.ShowAllPortDescriptionsExternally();
            }
            NodegramMain.Instance.OnPortDragBegin(this); 
        }
        public void OnDrag(PointerEventData eventData) { NodegramMain.Instance.OnPortDragUpdate(eventData.position); }
        public void OnEndDrag(PointerEventData eventData) { NodegramMain.Instance.OnPortDragEnd(); }
        float pointerDownTime; bool isPointerDown;
        Vector2 pointerDownPos; const float LongPressDuration = 0.8f;
        bool longPressTriggered; const float MaxMoveDistance = 25f;
        /// <summary>
        /// Only the left button arms the long press; the press time and position are recorded and
        /// the one-shot flag is reset.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) { isPointerDown = true; pointerDownTime = Time.unscaledTime; pointerDownPos = eventData.position; longPressTriggered = false; } }
        public void OnPointerUp(PointerEventData eventData) { isPointerDown = false; }
        void Update()
        {
            if (isPointerDown && !longPressTriggered)
            {
                // Moving the pointer more than 25 pixels from where it went down cancels the
                // press.
                if (Vector2.Distance(Input.mousePosition, pointerDownPos) > MaxMoveDistance) { isPointerDown = false; return; }
                // Unscaled time keeps the 0.8 second wait working when the time scale is changed.
                if (Time.unscaledTime - pointerDownTime >= LongPressDuration)
                {
                    longPressTriggered = true;
                    isPointerDown = false;
                    // 入力ポート長押しで接続の削除ダイアログを表示
                    if (isInput && NodegramMain.Instance != null && NodegramMain.Instance.Document != null)
                    {
                        // Only the first connection that ends at this input port is found; on
                        // output ports a long press does nothing.
                        var conn = NodegramMain.Instance.Document.connections.Find(
                            c => c.inputNodeId == nodeId && c.inputPortIndex == portIndex);
                        if (conn != null) NodegramMain.Instance.ShowDeleteConnectionDialog(conn);
                    }
                }
            }
        }
    }
}
