/*
 * Draws and drives one node of the visual graph editor. Initialize copies the position, title,
 * colour, a shared cut-corner background sprite and a value glyph from a NodeData. It then creates
 * one PortUI per input and output port that the engine reports, and wires an EventTrigger onto the
 * parent-child port. Pointer handlers turn presses into selection, double-click or one-second
 * long-press dialogs, and turn drags into moves that are scaled from screen to graph units,
 * written into nodeData.position and handed to NodegramMain for group moves, wire redraws and undo
 * records. A static activeDescriptionNode keeps port hint letters on for at most one pressed or
 * dragged node, hovering shows them only for a while, and a four-bar outline built on first need
 * marks selection.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Nodegram
{
    public class NodeUI : MonoBehaviour, IDragHandler, IPointerClickHandler, IBeginDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// The node's model. Its type chooses every label, colour, sprite and port count, and drags
        /// write the position back into it so the model stays in step with the on-screen
        /// anchoredPosition.
        /// </summary>
        public NodeData nodeData;
        /// <summary>
        /// Shared by every node: the one node whose port hints were turned on by a press or a drag.
        /// Before a node takes this slot it hides the hints of the node holding it, so outside of
        /// hovering only one node keeps its hints up.
        /// </summary>
        public static NodeUI activeDescriptionNode; // 現在説明が表示されているノード

        /// <summary>
        /// Initialize fills both lists in index order, so a list index equals that port's portIndex
        /// and can be passed straight to GetPortDescription.
        /// </summary>
        private List<PortUI> inputPorts = new List<PortUI>();
        private List<PortUI> outputPorts = new List<PortUI>();

        public List<PortUI> InputPorts => inputPorts;
        public List<PortUI> OutputPorts => outputPorts;

        [Header("UI References")]
        public Text titleText;
        public Text valueText;
        public RectTransform inputContainer;
        public RectTransform outputContainer;
        public Image backgroundImage;
        public Image headerImage;
        public RectTransform parentChildPort;
        public RectTransform parentPort;

        /// <summary>
        /// These are static, so each corner shape is built once and shared by every node instance;
        /// GetNodeSprite fills them on first use and they are never rebuilt afterwards.
        /// </summary>
        private static Sprite constNodeSprite;
        private static Sprite printNodeSprite;
        private static Sprite stickNodeSprite;
        private static Sprite buttonNodeSprite;
        private static Sprite contactNodeSprite;
        private static Sprite rotateNodeSprite;

        private RectTransform rectTransform;
        private Canvas canvas;
        /// <summary>
        /// Model position when the node drag began; OnEndDrag measures the move against it to
        /// decide whether an undo record is needed.
        /// </summary>
        private Vector2 dragStartPos;
        /// <summary>
        /// True from begin to end of a drag on the parent-child port. While it is set, the node's
        /// own drag handlers return at once and OnPointerExit keeps the hints visible.
        /// </summary>
        private bool isChildPortDragging = false;
        /// <summary>
        /// Set only when a begin-drag started inside the node rectangle; OnDrag, OnEndDrag and
        /// ApplyExternalNodeDrag do nothing without it.
        /// </summary>
        private bool isDraggingThisNode = false;
        /// <summary>
        /// The node whose own drag is running, or null. At drag end it is cleared only if it still
        /// points at this node, so a value set by another node's drag is left alone.
        /// </summary>
        public static NodeUI DraggingNode;

        // 長押し・ダブルクリック用
        private bool isPointerDown = false;
        /// <summary>
        /// Long-press state for the node body. OnPointerDown stores time and screen position,
        /// Update fires once the press lasts LongPressDuration unless the pointer moved farther
        /// than MaxMoveDistance, and the triggered flags let OnPointerClick swallow the click that
        /// follows.
        /// </summary>
        private float pointerDownTime = 0f;
        private Vector2 pointerDownPos = Vector2.zero;
        /// <summary>
        /// Both limits serve the node-body timer and the child-port timer. Times are read from
        /// Time.unscaledTime, so a paused or slowed Time.timeScale does not stretch a long press;
        /// distances are in screen pixels, the space of both Input.mousePosition and
        /// eventData.position.
        /// </summary>
        private const float LongPressDuration = 1.0f;
        private const float MaxMoveDistance = 25f;
        private bool longPressTriggered = false;
        private bool doubleClickTriggered = false;
        /// <summary>
        /// A second left press less than this many seconds after the first counts as a double
        /// click; presses at 10.00 and 10.25 open the property dialog, presses at 10.00 and 10.40
        /// do not.
        /// </summary>
        private const float DoubleClickThreshold = 0.3f;

        // PC用
        private float pcPointerDownTime = 0f;
        /// <summary>
        /// A separate long-press timer fed by the parent-child port's pointer down and up, so
        /// holding that port never interferes with the body's timer.
        /// </summary>
        private bool pcIsPointerDown = false;
        private Vector2 pcPointerDownPos = Vector2.zero;
        private bool pcLongPressTriggered = false;
        /// <summary>
        /// Time of the last left press on the node body, used only for the double-click check; it
        /// is reset to 0 after a double click so a third quick press starts a new pair instead of
        /// chaining.
        /// </summary>
        private float lastPointerDownTime = 0f;

        private void Awake()
        {
            // Initialize repeats the RectTransform lookup because it can run before Awake, for
            // example on an instance that has not been activated yet; OnDrag likewise retries the
            // Canvas lookup.
            rectTransform = GetComponent<RectTransform>();
            canvas = GetComponentInParent<Canvas>();
        }

        /// <summary>
        /// Sets up the node from its data in a fixed order: position, title, colour and sprite,
        /// value glyph, then input and output ports, then the parent-child port triggers. Ports are
        /// appended to the lists, so the port lists are filled by this call.
        /// </summary>
        public void Initialize(NodeData data, PortUI portPrefab)
        {
            this.nodeData = data;

            if (rectTransform == null)
            {
                rectTransform = GetComponent<RectTransform>();
            }
            // The model position is used directly as the anchored position, so graph coordinates
            // are the node's anchored coordinates inside its parent.
            rectTransform.anchoredPosition = data.position;

            if (titleText != null)
            {
                // Six types get a fixed three-letter title; every other type shows its enum name
                // upper-cased, so Const shows "CONST" and Rect shows "RECT".
                titleText.text = data.type == NodeType.OnBreak ? "BRK" :
                                 (data.type == NodeType.Screen ? "SCR" :
                                 (data.type == NodeType.Touch ? "TOU" :
                                 (data.type == NodeType.Velocity ? "VEL" :
                                 (data.type == NodeType.Contact ? "SEN" :
                                 (data.type == NodeType.Keyboard ? "KEY" :
                                  data.type.ToString().ToUpper())))));
            }

            // The background colour goes on the Image and the sprite is only white or transparent,
            // so the colour tints the sprite's shape. Types without a sprite get null and show a
            // plain tinted rectangle.
            SetNodeColors(data.type);

            // 独自スプライトの適用
            if (backgroundImage != null)
            {
                backgroundImage.sprite = GetNodeSprite(data.type);
            }

            UpdateValueDisplay();

            // ポート生成
            int inputCount = NodegramEngine.GetInputPortCount(data.type);
            // Port counts come from NodegramEngine, so the editor and the evaluator agree on them.
            // Each port carries its node id, index and direction, which is what it uses to name
            // itself in a connection.
            for (int i = 0; i < inputCount; i++)
            {
                PortUI p = Instantiate(portPrefab, inputContainer);
                // The clone is activated explicitly, so an inactive template prefab still yields
                // visible ports.
                p.gameObject.SetActive(true);
                p.nodeId = data.id;
                p.portIndex = i;
                p.isInput = true;

                // The child named "RaycastTarget", if present, is moved 18 units outward: left for
                // inputs here and right for outputs below, away from the node body.
                Transform raycastTarget = p.transform.Find("RaycastTarget");
                if (raycastTarget != null)
                {
                    raycastTarget.GetComponent<RectTransform>().anchoredPosition = new Vector2(-18, 0);
                }
                if (p.visualCircle != null)
                {
                    // Inputs are tinted blue and outputs red so the two directions can be told
                    // apart at a glance.
                    p.visualCircle.color = new Color(0.3f, 0.6f, 1f);
                }
                inputPorts.Add(p);
            }

            int outputCount = NodegramEngine.GetOutputPortCount(data.type);
            for (int i = 0; i < outputCount; i++)
            {
                PortUI p = Instantiate(portPrefab, outputContainer);
                p.gameObject.SetActive(true);
                p.nodeId = data.id;
                p.portIndex = i;
                p.isInput = false;

                Transform raycastTarget = p.transform.Find("RaycastTarget");
                if (raycastTarget != null)
                {
                    raycastTarget.GetComponent<RectTransform>().anchoredPosition = new Vector2(18, 0);
                }
                if (p.visualCircle != null)
                {
                    p.visualCircle.color = new Color(1f, 0.4f, 0.4f);
                }
                outputPorts.Add(p);
            }

            // 【AddParent/親設定ポートの処理】
            bool shouldHaveParentPort = (data.type == NodeType.Text ||
                                       data.type == NodeType.Rect ||
                                       data.type == NodeType.Circle ||
                                       data.type == NodeType.Contact ||
                                       data.type == NodeType.Rotate ||
                                       data.type == NodeType.Shot ||
                                       data.type == NodeType.Sound ||
                                       data.type == NodeType.Character ||
                                       data.type == NodeType.Texture ||
                                       data.type == NodeType.OnBreak ||
                                       data.type == NodeType.GetPos ||
                                       data.type == NodeType.GetRot ||
                                       data.type == NodeType.Velocity ||
                                       data.type == NodeType.Screen);

            // The parent-child port is shown only for the drawable, sensor and query types listed
            // above, but its listeners are attached whether or not it is shown.
            if (parentChildPort != null)
            {
                parentChildPort.gameObject.SetActive(shouldHaveParentPort);
                
                EventTrigger trigger = parentChildPort.GetComponent<EventTrigger>();
                if (trigger == null)
                {
                    trigger = parentChildPort.gameObject.AddComponent<EventTrigger>();
                }
                // Clearing the entries first means a repeated Initialize replaces the five
                // callbacks instead of adding a second set.
                trigger.triggers.Clear();

                // BeginDrag, Drag and EndDrag go to NodegramMain to draw a new parent link;
                // PointerDown and PointerUp drive the separate long-press timer that offers to
                // delete the existing link.
                var entryBeginDrag = new EventTrigger.Entry { eventID = EventTriggerType.BeginDrag };
                entryBeginDrag.callback.AddListener((evData) => OnChildPortBeginDrag((PointerEventData)evData));
                trigger.triggers.Add(entryBeginDrag);

                var entryDrag = new EventTrigger.Entry { eventID = EventTriggerType.Drag };
                entryDrag.callback.AddListener((evData) => OnChildPortDragHandler((PointerEventData)evData));
                trigger.triggers.Add(entryDrag);

                var entryEndDrag = new EventTrigger.Entry { eventID = EventTriggerType.EndDrag };
                entryEndDrag.callback.AddListener((evData) => OnChildPortEndDrag((PointerEventData)evData));
                trigger.triggers.Add(entryEndDrag);

                var entryPointerDown = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
                entryPointerDown.callback.AddListener((evData) => OnChildPortPointerDown((PointerEventData)evData));
                trigger.triggers.Add(entryPointerDown);

                var entryPointerUp = new EventTrigger.Entry { eventID = EventTriggerType.PointerUp };
                entryPointerUp.callback.AddListener((evData) => OnChildPortPointerUp((PointerEventData)evData));
                trigger.triggers.Add(entryPointerUp);
            }

            // 親設定先（左側）は非表示
            if (parentPort != null)
            {
                // The left-side parent target is hidden on every node.
                parentPort.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Three passes driven by nodeData.type: a per-type offset for the glyph, the glyph or text
        /// itself, then a font size. Called by Initialize and OnValidate; it is public, so other
        /// code can refresh a node after its data changes.
        /// </summary>
        public void UpdateValueDisplay()
        {
            if (valueText == null) return;

            // ノードの表示モードタイプごとにテキスト表示マージン（白紙エリア）による左右の座標オフセットを動的に適用して中央に物理配置する
            if (nodeData.type == NodeType.Rect || nodeData.type == NodeType.Circle || nodeData.type == NodeType.Trigger || nodeData.type == NodeType.Counter)
            {
                // Offsets are in the text's anchored units and are grouped by type; a type in none
                // of the groups sits at the centre.
                valueText.rectTransform.anchoredPosition = new Vector2(-1f, 16f);
            }
            else if (nodeData.type == NodeType.Plus || nodeData.type == NodeType.Dev || nodeData.type == NodeType.Mult || nodeData.type == NodeType.Compare || nodeData.type == NodeType.Not ||
                     nodeData.type == NodeType.Arctan || nodeData.type == NodeType.AngleToPos || nodeData.type == NodeType.Random || nodeData.type == NodeType.Int ||
                     nodeData.type == NodeType.Stick || nodeData.type == NodeType.Button || nodeData.type == NodeType.Contact || nodeData.type == NodeType.OnBreak)
            {
                valueText.rectTransform.anchoredPosition = new Vector2(-2f, 10f);
            }
            else if (nodeData.type == NodeType.Minus)
            {
                valueText.rectTransform.anchoredPosition = new Vector2(-5f, 12f);
            }
            else if (nodeData.type == NodeType.Root)
            {
                valueText.rectTransform.anchoredPosition = new Vector2(-15f, 0f);
            }
            else
            {
                valueText.rectTransform.anchoredPosition = Vector2.zero;
            }

            // Const shows its number through ToString and Text shows its raw textValue; types
            // without a case, such as Setting, get an empty string.
            switch (nodeData.type)
            {
                case NodeType.Const:
                    valueText.text = nodeData.constValue.ToString();
                    break;
                case NodeType.Text:
                    valueText.text = nodeData.textValue;
                    break;
                case NodeType.Rect:
                    valueText.text = "■";
                    break;
                case NodeType.Circle:
                    valueText.text = "●";
                    break;
                case NodeType.Plus:
                    valueText.text = "＋";
                    break;
                case NodeType.Minus:
                    valueText.text = "－";
                    break;
                case NodeType.Mult:
                    valueText.text = "×";
                    break;
                case NodeType.Dev:
                    valueText.text = "÷";
                    break;
                case NodeType.Stick:
                    valueText.text = "◎";
                    break;
                case NodeType.Root:
                    valueText.text = "√";
                    break;
                case NodeType.Button:
                    valueText.text = "〇";
                    break;
                case NodeType.Trigger:
                    valueText.text = "TRG";
                    break;
                case NodeType.Counter:
                    valueText.text = "COU";
                    break;
                case NodeType.Compare:
                    // compareMode values 0 to 5 each pick a symbol; any other value falls back to
                    // the equals sign, so an out-of-range mode still draws something.
                    switch(nodeData.compareMode)
                    {
                        case 0: valueText.text = "＝"; break; // A=B
                        case 1: valueText.text = "＞"; break; // A>B
                        case 2: valueText.text = "＜"; break; // A<B
                        case 3: valueText.text = "≠"; break;  // A≠B
                        case 4: valueText.text = "≧"; break;  // A≧B
                        case 5: valueText.text = "≦"; break;  // A≦B
                        default: valueText.text = "＝"; break;
                    }
                    break;
                case NodeType.Not:
                    valueText.text = "！"; // NOT
                    break;
                case NodeType.Arctan:
                    valueText.text = "PtA";
                    break;
                case NodeType.AngleToPos:
                    valueText.text = "AtP";
                    break;
                case NodeType.Random:
                    valueText.text = "RND";
                    break;
                case NodeType.Int:
                    valueText.text = "INT";
                    break;
                case NodeType.Contact:
                    valueText.text = "SEN";
                    break;
                case NodeType.Touch:
                    valueText.text = "TOU";
                    break;
                case NodeType.Velocity:
                    valueText.text = "VEL";
                    break;
                case NodeType.Rotate:
                    valueText.text = "ROT";
                    break;
                case NodeType.Bg:
                    valueText.text = "BG";
                    break;
                case NodeType.Shot:
                    valueText.text = "SHT";
                    break;
                case NodeType.GetPos:
                    valueText.text = "GPos";
                    break;
                case NodeType.GetRot:
                    valueText.text = "GRot";
                    break;
                case NodeType.Sound:
                    valueText.text = "SND";
                    break;
                case NodeType.Keyboard:
                    valueText.text = "KEY";
                    break;
                case NodeType.Character:
                    valueText.text = "CHAR";
                    break;
                case NodeType.Texture:
                    valueText.text = "TEX";
                    break;
                case NodeType.Var:
                    valueText.text = "VAR";
                    break;
                case NodeType.Array:
                    valueText.text = "ARR";
                    break;
                case NodeType.OnBreak:
                    valueText.text = "BRK";
                    break;
                case NodeType.Screen:
                    valueText.text = "SCR";
                    break;
                default:
                    valueText.text = "";
                    break;
            }

            // Type-specific branches come before the length rule. Contact's three-letter "SEN"
            // therefore gets 164 rather than 120, while other long text loses 20 points per
            // character past two, floored at 36: "VAR" gets 120, "GPos" 100, a Const reading
            // "123.45" 60, and eight or more characters 36.
            int textLen = valueText.text.Length;
            // 基本文字サイズは 140。文字数が多い場合は縮小し、最小サイズを 36 に制限 (Mathf.Max 36)
            if (nodeData.type == NodeType.Root)
            {
                // 140 × 1.62 = 226.8, rounded to 227; Plus, Mult, Dev, Compare and Not use the
                // same size below.
                valueText.fontSize = Mathf.RoundToInt(140 * 1.62f);
            }
            else if (nodeData.type == NodeType.Minus)
            {
                // 140 × 1.44 = 201.6, rounded to 202; Stick, Button, Rect and Circle share this
                // size.
                valueText.fontSize = Mathf.RoundToInt(140 * 1.44f);
            }
            else if (nodeData.type == NodeType.Plus || nodeData.type == NodeType.Mult || nodeData.type == NodeType.Dev || nodeData.type == NodeType.Compare || nodeData.type == NodeType.Not)
            {
                valueText.fontSize = Mathf.RoundToInt(140 * 1.62f);
            }
            else if (nodeData.type == NodeType.Stick || nodeData.type == NodeType.Button)
            {
                valueText.fontSize = Mathf.RoundToInt(140 * 1.44f);
            }
            else if (nodeData.type == NodeType.Contact)
            {
                // 140 × 1.17 = 163.8, rounded to 164.
                valueText.fontSize = Mathf.RoundToInt(140 * 1.17f);
            }
            else if (nodeData.type == NodeType.Rect || nodeData.type == NodeType.Circle)
            {
                valueText.fontSize = Mathf.RoundToInt(140 * 1.44f);
            }
            else if (textLen > 2)
            {
                // 3文字以上の場合（KEYやVELなど）は2文字以内に収まるように文字サイズを縮小する
                valueText.fontSize = Mathf.Max(140 - (textLen - 2) * 20, 36);
            }
            else
            {
                // Reached for text of zero to two characters outside the listed types, such as a
                // Const of 7 or an empty Text.
                valueText.fontSize = 140; // 既存のサイズ
            }
        }

        /// <summary>
        /// Only backgroundImage is tinted; types without a case fall back to gray.
        /// </summary>
        private void SetNodeColors(NodeType type)
        {
            Color bgColor;
            switch (type)
            {
                case NodeType.Const:
                    bgColor = new Color(0.18f, 0.65f, 0.43f);
                    break;
                case NodeType.Plus:
                case NodeType.Minus:
                case NodeType.Mult:
                case NodeType.Dev:
                case NodeType.Root:
                case NodeType.Compare:
                case NodeType.Not:
                case NodeType.Arctan:
                case NodeType.AngleToPos:
                case NodeType.Random:
                case NodeType.Int:
                    bgColor = new Color(0.12f, 0.45f, 0.88f);
                    break;
                case NodeType.Trigger:
                case NodeType.Counter:
                case NodeType.GetPos:
                case NodeType.GetRot:
                case NodeType.Var:
                case NodeType.Array:
                    bgColor = new Color(0.0f, 0.75f, 1.0f);
                    break;
                case NodeType.Text:
                case NodeType.Rect:
                case NodeType.Circle:
                case NodeType.Shot:
                case NodeType.Sound:
                case NodeType.Character:
                    bgColor = new Color(0.64f, 0.2f, 0.75f);
                    break;
                case NodeType.Texture:
                    bgColor = new Color(0.9f, 0.75f, 0f);
                    break;
                case NodeType.Stick:
                case NodeType.Button:
                case NodeType.Keyboard:
                case NodeType.Touch:
                    bgColor = new Color(0.85f, 0.45f, 0.1f);
                    break;
                case NodeType.Contact:
                case NodeType.Rotate:
                case NodeType.OnBreak:
                case NodeType.Screen:
                case NodeType.Velocity:
                    bgColor = new Color(0.9f, 0.75f, 0f);
                    break;
                case NodeType.Bg:
                case NodeType.Setting:
                    bgColor = new Color(0.35f, 0.42f, 0.52f);
                    break;
                default:
                    bgColor = Color.gray;
                    break;
            }
            if (backgroundImage != null)
            {
                backgroundImage.color = bgColor;
            }
        }

        /// <summary>
        /// The flag is raised before forwarding, so while the link is being drawn this node's own
        /// drag handlers return early and OnPointerExit keeps the hints up.
        /// </summary>
        private void OnChildPortBeginDrag(PointerEventData eventData)
        {
            isChildPortDragging = true;
            if (NodegramMain.Instance != null)
            {
                NodegramMain.Instance.OnEditParentPortDragBegin(this, eventData);
            }
        }

        private void OnChildPortDragHandler(PointerEventData eventData)
        {
            if (NodegramMain.Instance != null)
            {
                NodegramMain.Instance.OnEditParentPortDrag(eventData);
            }
        }

        private void OnChildPortEndDrag(PointerEventData eventData)
        {
            // Lowered before forwarding the end, so the node's own drag handling works again after
            // the link drag ends.
            isChildPortDragging = false;
            if (NodegramMain.Instance != null)
            {
                NodegramMain.Instance.OnEditParentPortDragEnd(this, eventData);
            }
        }

        /// <summary>
        /// A drag that starts outside the node rectangle is refused, and isDraggingThisNode stays
        /// false for the whole gesture. An accepted drag clears isPointerDown, so a slow drag never
        /// turns into a long-press dialog.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            if (isChildPortDragging) return; // 子ポートドラッグ中は無視
            if (!IsPointInsideNode(eventData.position, eventData.pressEventCamera))
            {
                isDraggingThisNode = false;
                return;
            }
            isDraggingThisNode = true;
            DraggingNode = this;
            isPointerDown = false;
            // The last sibling draws on top, so the dragged node is not hidden behind the others.
            transform.SetAsLastSibling();
            dragStartPos = nodeData.position;

            // ポートの説明表示
            if (activeDescriptionNode != null && activeDescriptionNode != this)
            {
                activeDescriptionNode.HideAllPortDescriptions();
            }
            activeDescriptionNode = this;
            ShowAllPortDescriptions();
        }

        /// <summary>
        /// The pointer delta arrives in screen pixels and is divided by the canvas scale and the
        /// editor zoom so the node stays under the pointer. For example, a delta of (30, 0) with
        /// scaleFactor 1.5 and ViewScale 2 moves the node (10, 0); a missing canvas or main
        /// controller counts as factor 1.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            if (isChildPortDragging) return; // 子ポートドラッグ中は無視
            if (!isDraggingThisNode) return;
            if (canvas == null) canvas = GetComponentInParent<Canvas>();
            float scaleFactor = (canvas != null) ? canvas.scaleFactor : 1f;
            float viewScale = (NodegramMain.Instance != null) ? NodegramMain.Instance.ViewScale : 1f;
            Vector2 worldDelta = eventData.delta / (scaleFactor * viewScale);

            // ドラッグしたノードが選択リストに含まれているなら、選択しているすべてのノードを一括並行移動
            if (NodegramMain.Instance != null && NodegramMain.Instance.selectedNodeIds.Contains(nodeData.id))
            {
                // When this node is part of the selection, the move is left to MoveSelectedNodes
                // and the method returns, so the node is not also moved here.
                NodegramMain.Instance.MoveSelectedNodes(worldDelta);
                return;
            }

            rectTransform.anchoredPosition += worldDelta;
            // The model follows the view so later saves, undo records and the end-of-drag distance
            // check see the new place.
            nodeData.position = rectTransform.anchoredPosition;
            // 移動のたびに配線を即座に更新する
            NodegramMain.Instance.UpdateAllConnectionLines();
        }

        /// <summary>
        /// The hints are left on here; OnPointerExit takes them down once the pointer leaves.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            if (isChildPortDragging) return; // 子ポートドラッグ中は無視
            if (!isDraggingThisNode) return;
            isDraggingThisNode = false;
            if (DraggingNode == this) DraggingNode = null;
            // 移動後も説明を表示し続けるため、ここでは非表示にしない（OnPointerExitで対応）

            // 移動したらUndo記録
            if (Vector2.Distance(dragStartPos, rectTransform.anchoredPosition) > 1f)
            {
                NodegramMain.Instance.RecordStateForUndo();
            }
        }

        /// <summary>外部から渡された移動量を反映（選択済みノードの並行移動対応）</summary>
        public void ApplyExternalNodeDrag(Vector2 worldDelta)
        {
            // Does nothing unless this node's own drag is running. The delta is already in graph
            // units, so unlike OnDrag no canvas or zoom scaling is applied.
            if (!isDraggingThisNode) return;
            if (NodegramMain.Instance != null && NodegramMain.Instance.selectedNodeIds.Contains(nodeData.id))
            {
                NodegramMain.Instance.MoveSelectedNodes(worldDelta);
                return;
            }
            rectTransform.anchoredPosition += worldDelta;
            nodeData.position = rectTransform.anchoredPosition;
            if (NodegramMain.Instance != null)
            {
                NodegramMain.Instance.UpdateAllConnectionLines();
            }
        }

        /// <summary>
        /// A press inside the node makes it the hint-holding node for any button; double-click
        /// detection and selection happen only for the left button.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            // タップや押下開始時のポインタがノードの枠内にあるか判定
            if (!IsPointInsideNode(eventData.position, eventData.pressEventCamera)) return;

            if (activeDescriptionNode != null && activeDescriptionNode != this)
            {
                activeDescriptionNode.HideAllPortDescriptions();
            }
            activeDescriptionNode = this;
            ShowAllPortDescriptions();

            if (eventData.button == PointerEventData.InputButton.Left)
            {
                // ダブルクリック判定（0.3秒以内の2回目クリック）
                float currentTime = Time.unscaledTime;
                // The gap is measured from the previous left press, so presses at 5.00 and 5.20
                // give 0.20 < 0.3 and open the dialog straight away without starting the
                // long-press timer.
                if (currentTime - lastPointerDownTime < DoubleClickThreshold)
                {
                    doubleClickTriggered = true;
                    isPointerDown = false;
                    // Zeroing the stored time makes the next press count as a first press.
                    lastPointerDownTime = 0f;
                    NodegramMain.Instance.ShowPropertyDialog(this);
                    return;
                }

                // A first press starts the long-press timer that Update checks and records this
                // press time for the next double-click check.
                doubleClickTriggered = false;
                isPointerDown = true;
                pointerDownTime = currentTime;
                pointerDownPos = eventData.position;
                longPressTriggered = false;
                lastPointerDownTime = currentTime;

                // ノードをクリックして押下したら、複数選択を解除して単一選択状態を優先する
                if (NodegramMain.Instance != null)
                {
                    NodegramMain.Instance.HideMultiSelectMenu();
                    // Pressing a node outside the selection replaces the selection with this node
                    // alone. Pressing a node already selected keeps the whole group, so a drag
                    // then moves all of them and a long press can open the group menu.
                    if (!NodegramMain.Instance.selectedNodeIds.Contains(nodeData.id))
                    {
                        NodegramMain.Instance.selectedNodeIds.Clear();
                        NodegramMain.Instance.selectedNodeIds.Add(nodeData.id);
                        NodegramMain.Instance.UpdateSelectionOutlines();
                    }
                }
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // Ends only the pending timer; the triggered flags stay set for OnPointerClick to
            // consume.
            isPointerDown = false;
        }

        /// <summary>
        /// Only the left button starts the child-port timer; its start position is kept to check
        /// how far the pointer moves.
        /// </summary>
        public void OnChildPortPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                pcIsPointerDown = true;
                pcPointerDownTime = Time.unscaledTime;
                pcPointerDownPos = eventData.position;
                pcLongPressTriggered = false;
            }
        }

        public void OnChildPortPointerUp(PointerEventData eventData)
        {
            pcIsPointerDown = false;
        }

        /// <summary>
        /// Both long presses are polled here each frame, since no pointer event arrives while the
        /// pointer is simply held still.
        /// </summary>
        private void Update()
        {
            if (isPointerDown && !longPressTriggered)
            {
                // Input.mousePosition is read from the legacy input manager and compared in screen
                // pixels with the press position.
                Vector2 currentMousePos = (Vector2)UnityEngine.Input.mousePosition;
                if (Vector2.Distance(currentMousePos, pointerDownPos) > MaxMoveDistance)
                {
                    isPointerDown = false; // 長押し判定中止
                    // This return also skips the child-port check for the rest of this frame.
                    return;
                }
                if (Time.unscaledTime - pointerDownTime >= LongPressDuration)
                {
                    // The flag is set before opening anything, so the click released after a long
                    // press is swallowed by OnPointerClick.
                    longPressTriggered = true;
                    isPointerDown = false;

                    // 複数選択されたノードなら「一括操作メニュー」を表示
                    if (NodegramMain.Instance != null && NodegramMain.Instance.selectedNodeIds.Count > 1 && NodegramMain.Instance.selectedNodeIds.Contains(nodeData.id))
                    {
                        // The group menu appears only when more than one node is selected and this
                        // node is one of them; otherwise the single-node property dialog opens.
                        NodegramMain.Instance.ShowMultiSelectMenu(UnityEngine.Input.mousePosition);
                    }
                    else
                    {
                        // 単独のまま長押しなら単体設定ダイアログを表示
                        NodegramMain.Instance.ShowPropertyDialog(this);
                    }
                }
            }

            // Same timing and distance rule as the body timer, but it opens the delete dialog only
            // when nodeData.parentNodeId is non-empty, so on a node without a parent it fires and
            // shows nothing.
            if (pcIsPointerDown && !pcLongPressTriggered)
            {
                Vector2 currentMousePos = (Vector2)UnityEngine.Input.mousePosition;
                if (Vector2.Distance(currentMousePos, pcPointerDownPos) > MaxMoveDistance)
                {
                    pcIsPointerDown = false;
                    return;
                }
                if (Time.unscaledTime - pcPointerDownTime >= LongPressDuration)
                {
                    pcLongPressTriggered = true;
                    pcIsPointerDown = false;
                    if (NodegramMain.Instance != null && !string.IsNullOrEmpty(nodeData.parentNodeId))
                    {
                        NodegramMain.Instance.ShowDeleteParentChildConnectionDialog(nodeData.id);
                    }
                }
            }
        }

        /// <summary>
        /// A click on the node body runs no action here; this only clears a double-click or
        /// long-press flag so the click that ends such a gesture is consumed and the flag does not
        /// carry into the next one.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (!IsPointInsideNode(eventData.position, eventData.pressEventCamera)) return; // ノード外は無視

            if (doubleClickTriggered)
            {
                doubleClickTriggered = false;
                return;
            }
            if (longPressTriggered)
            {
                longPressTriggered = false;
                return;
            }

        }

        /// <summary>
        /// Types are grouped onto six shared sprites: Rect, Circle, Sound, Shot and Character use
        /// the shape built for Text, and Keyboard and Touch use the one built for Button. Every
        /// other type returns null and shows a plain rectangle.
        /// </summary>
        private Sprite GetNodeSprite(NodeType type)
        {
            // 切り取りテクスチャは初回に自動生成し、同じ種類のノード間で共有する
            if (type == NodeType.Const)
            {
                if (constNodeSprite != null) return constNodeSprite;
                constNodeSprite = CreateCutSprite(type);
                return constNodeSprite;
            }
            else if (type == NodeType.Text || type == NodeType.Rect || type == NodeType.Circle || type == NodeType.Sound || type == NodeType.Shot || type == NodeType.Character)
            {
                if (printNodeSprite != null) return printNodeSprite;
                printNodeSprite = CreateCutSprite(NodeType.Text);
                return printNodeSprite;
            }
            else if (type == NodeType.Stick)
            {
                if (stickNodeSprite != null) return stickNodeSprite;
                stickNodeSprite = CreateCutSprite(type);
                return stickNodeSprite;
            }
            else if (type == NodeType.Button || type == NodeType.Keyboard || type == NodeType.Touch)
            {
                if (buttonNodeSprite != null) return buttonNodeSprite;
                buttonNodeSprite = CreateCutSprite(NodeType.Button);
                return buttonNodeSprite;
            }
            else if (type == NodeType.Contact)
            {
                if (contactNodeSprite != null) return contactNodeSprite;
                contactNodeSprite = CreateCutSprite(type);
                return contactNodeSprite;
            }
            else if (type == NodeType.Rotate)
            {
                if (rotateNodeSprite != null) return rotateNodeSprite;
                rotateNodeSprite = CreateCutSprite(type);
                return rotateNodeSprite;
            }

            return null;
        }

        private Sprite CreateCutSprite(NodeType type)
        {
            int size = 128;
            // Stick, Button and Contact get the larger 37-pixel cut; Const, Text and Rotate get
            // 24.
            int chamferSize = (type == NodeType.Stick || type == NodeType.Button || type == NodeType.Contact) ? 37 : 24;
            
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool isCut = false;
                    // 切り取り斜辺図形
                    if (type == NodeType.Const || type == NodeType.Stick || type == NodeType.Button || type == NodeType.Contact || type == NodeType.Rotate) // 左側の角を切り取り
                    {
                        // Texture rows start at y = 0 at the bottom, so these two tests cut the
                        // top-left and bottom-left corners wherever x plus the distance to that
                        // edge is below the chamfer. With chamfer 24, (23, 0) is cleared and (24,
                        // 0) stays white.
                        if (x + (size - 1 - y) < chamferSize) isCut = true;
                        if (x + y < chamferSize) isCut = true;
                    }
                    else if (type == NodeType.Text || type == NodeType.Rect || type == NodeType.Circle) // 右側の角を切り取り
                    {
                        // The mirrored tests cut the top-right and bottom-right corners, measuring
                        // x from the right edge.
                        if ((size - 1 - x) + (size - 1 - y) < chamferSize) isCut = true;
                        if ((size - 1 - x) + y < chamferSize) isCut = true;
                    }

                    if (isCut)
                    {
                        tex.SetPixel(x, y, Color.clear);
                    }
                    else
                    {
                        tex.SetPixel(x, y, Color.white);
                    }
                }
            }
            // Apply uploads the pixels written with SetPixel; without it the sprite would not show
            // the cuts. Clamp wrapping and bilinear filtering smooth the diagonal edges when
            // scaled.
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Public wrappers around the private show and hide methods; calling them does not change
        /// activeDescriptionNode.
        /// </summary>
        public void ShowAllPortDescriptionsExternally()
        {
            ShowAllPortDescriptions();
        }

        public void HideAllPortDescriptionsExternally()
        {
            HideAllPortDescriptions();
        }

        /// <summary>
        /// Ports whose description is null or empty are skipped, not hidden, so a hint left on by
        /// earlier code stays as it was.
        /// </summary>
        private void ShowAllPortDescriptions()
        {
            for (int i = 0; i < inputPorts.Count; i++)
            {
                string desc = GetPortDescription(nodeData.type, i, true);
                if (!string.IsNullOrEmpty(desc))
                {
                    inputPorts[i].ShowDescription(desc);
                }
            }

            for (int i = 0; i < outputPorts.Count; i++)
            {
                string desc = GetPortDescription(nodeData.type, i, false);
                if (!string.IsNullOrEmpty(desc))
                {
                    outputPorts[i].ShowDescription(desc);
                }
            }
        }

        private void HideAllPortDescriptions()
        {
            foreach (var p in inputPorts)
            {
                p.HideDescription();
            }
            foreach (var p in outputPorts)
            {
                p.HideDescription();
            }
        }

        /// <summary>
        /// Returns null when the node has fewer than two ports in that direction, so single-port
        /// nodes show no letters. Listed types get meaningful letters, and an index not covered by
        /// its case falls through to the alphabet, so Rect's input 3 would be "D". Unlisted types
        /// such as Plus get "A", "B".
        /// </summary>
        private string GetPortDescription(NodeType type, int portIndex, bool isInput)
        {
            if (isInput)
            {
                int count = NodegramEngine.GetInputPortCount(type);
                if (count < 2) return null;

                switch (type)
                {
                    case NodeType.Rect:
                    case NodeType.Circle:
                        if (portIndex == 0) return "X";
                        if (portIndex == 1) return "Y";
                        if (portIndex == 2) return "V";
                        break;
                    case NodeType.Text:
                        if (portIndex == 0) return "T";
                        if (portIndex == 1) return "V";
                        break;
                    case NodeType.Minus:
                    case NodeType.Mult:
                    case NodeType.Dev:
                    case NodeType.Compare:
                        if (portIndex == 0) return "A";
                        if (portIndex == 1) return "B";
                        break;
                    case NodeType.Arctan:
                        if (portIndex == 0) return "X";
                        if (portIndex == 1) return "Y";
                        break;
                    case NodeType.Sound:
                        if (portIndex == 0) return "T";
                        if (portIndex == 1) return "S";
                        break;
                    case NodeType.Var:
                        if (portIndex == 0) return "V";
                        if (portIndex == 1) return "S";
                        break;
                    case NodeType.Character:
                        if (portIndex == 0) return "X";
                        if (portIndex == 1) return "Y";
                        if (portIndex == 2) return "J";
                        break;
                    case NodeType.Array:
                        if (portIndex == 0) return "V";
                        if (portIndex == 1) return "I";
                        if (portIndex == 2) return "S";
                        break;
                    case NodeType.Screen:
                        if (portIndex == 0) return "X";
                        if (portIndex == 1) return "Y";
                        if (portIndex == 2) return "S";
                        break;
                    default:
                        return DefaultPortLetter(portIndex);
                }
            }
            else
            {
                int count = NodegramEngine.GetOutputPortCount(type);
                if (count < 2) return null;

                switch (type)
                {
                    case NodeType.Stick:
                    case NodeType.AngleToPos:
                    case NodeType.GetPos:
                    case NodeType.Velocity:
                        if (portIndex == 0) return "X";
                        if (portIndex == 1) return "Y";
                        break;
                    case NodeType.Touch:
                        if (portIndex == 0) return "X";
                        if (portIndex == 1) return "Y";
                        if (portIndex == 2) return "S";
                        break;
                    case NodeType.Screen:
                        if (portIndex == 0) return "W";
                        if (portIndex == 1) return "H";
                        break;
                    default:
                        return DefaultPortLetter(portIndex);
                }
            }
            return DefaultPortLetter(portIndex);
        }

        /// <summary>
        /// Maps 0 to "A" and 25 to "Z"; any index outside 0 to 25 gives null and therefore no hint.
        /// </summary>
        private string DefaultPortLetter(int portIndex)
        {
            if (portIndex >= 0 && portIndex <= 25)
            {
                return ((char)('A' + portIndex)).ToString();
            }
            return null;
        }

        /// <summary>
        /// Converts the screen point into the node's local space with the event camera and tests it
        /// against the node's own rectangle. Events can reach this node while the pointer is
        /// outside that rectangle, and such presses are ignored here.
        /// </summary>
        private bool IsPointInsideNode(Vector2 screenPoint, Camera camera)
        {
            if (rectTransform == null) return false;
            Vector2 localPos;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenPoint, camera, out localPos))
            {
                return rectTransform.rect.Contains(localPos);
            }
            return false;
        }

        private void OnValidate()
        {
            // Runs in the editor when inspector values change; both references must be set,
            // because an uninitialized node has no data to show.
            if (valueText != null && nodeData != null)
            {
                UpdateValueDisplay();
            }
        }

        // ==================== 選択枠（縁取り）の動的生成・表示制御 ====================
        private GameObject selectionOutline;
        /// <summary>
        /// isSelected alone decides whether the outline is shown.
        /// </summary>
        private bool isSelected = false;
        private bool isHovered = false;

        /// <summary>
        /// Public entry for selection code to show or hide this node's outline.
        /// </summary>
        public void SetSelectionActive(bool active)
        {
            isSelected = active;
            UpdateSelectionOutlineState();
        }

        /// <summary>
        /// The outline is built only the first time the node is selected and afterwards only turned
        /// on and off.
        /// </summary>
        private void UpdateSelectionOutlineState()
        {
            if (isSelected)
            {
                if (selectionOutline == null)
                {
                    GameObject outlineGo = new GameObject("SelectionOutlineContainer", typeof(RectTransform));
                    outlineGo.transform.SetParent(this.transform, false);

                    RectTransform rt = outlineGo.GetComponent<RectTransform>();
                    // Anchors from -0.2 to 1.2 with a zero sizeDelta make the container 1.4 times
                    // the node in each axis, reaching 20% past every edge; a node 200 wide gets a
                    // container 280 wide starting 40 units to its left.
                    rt.anchorMin = new Vector2(-0.2f, -0.2f);
                    rt.anchorMax = new Vector2(1.2f, 1.2f);
                    rt.sizeDelta = Vector2.zero;
                    rt.anchoredPosition = Vector2.zero;

                    // Each bar is 12 units thick and sits just inside the container edge; the top
                    // bar, for example, spans the full width with its bottom edge pulled 12 units
                    // below the top.
                    float lineThickness = 12f;
                    Color lineColor = Color.white;

                    // 四辺化して配置することで、ノードエリアの内側に侵入する重なりや交差を完全に防ぐ
                    CreateSelectionLine(outlineGo.transform, "Top", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -lineThickness), new Vector2(0, 0), lineColor);
                    CreateSelectionLine(outlineGo.transform, "Bottom", new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(0, lineThickness), lineColor);
                    CreateSelectionLine(outlineGo.transform, "Left", new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, 0), new Vector2(lineThickness, 0), lineColor);
                    CreateSelectionLine(outlineGo.transform, "Right", new Vector2(1, 0), new Vector2(1, 1), new Vector2(-lineThickness, 0), new Vector2(0, 0), lineColor);

                    selectionOutline = outlineGo;
                }
                selectionOutline.SetActive(true);
            }
            else
            {
                if (selectionOutline != null)
                {
                    selectionOutline.SetActive(false);
                }
            }
        }

        // ==================== ポインターが上に乗った時/離した時の説明文表示制御 ====================
        public void OnPointerEnter(PointerEventData eventData)
        {
            // Hovering shows hints without taking over activeDescriptionNode; the outline call
            // only reapplies isSelected.
            isHovered = true;
            ShowAllPortDescriptions();
            UpdateSelectionOutlineState();
        }

        /// <summary>
        /// When another node holds the hint slot, only the hints shown by hovering this node are
        /// removed. When this node holds it and no drag is running, it also gives the slot up.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            isHovered = false;
            // Hints stay up while this node or its child port is being dragged, even when the
            // pointer has left the node. Hints shown only by hovering go with the pointer.
            if (activeDescriptionNode != this)
            {
                HideAllPortDescriptions();
            }
            else if (!isDraggingThisNode && !isChildPortDragging)
            {
                HideAllPortDescriptions();
                activeDescriptionNode = null;
            }
            UpdateSelectionOutlineState();
        }

        private void CreateSelectionLine(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, Color color)
        {
            // A new bar with its own RectTransform and Image is created under the outline
            // container.
            GameObject line = new GameObject(name, typeof(RectTransform), typeof(Image));
            line.transform.SetParent(parent, false);

            RectTransform rt = line.GetComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = offsetMin;
            rt.offsetMax = offsetMax;

            Image img = line.GetComponent<Image>();
            // An Image with no sprite draws a solid rectangle in its colour. raycastTarget is off
            // so the bars never catch presses meant for the node or nearby ports.
            img.sprite = null; // 純白の四角
            img.color = color;
            img.raycastTarget = false;
        }
    }
}
