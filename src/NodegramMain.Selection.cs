/*
 * Keeps the editor's runtime state for a node document and edits it through a selection. The code
 * fits the editor or layout view to its nodes, shows a modal menu that duplicates or deletes the
 * selected set, moves selected nodes or layout objects by a drag delta, and does rubber-band
 * selection. selectedNodeIds is the shared hub: EndDragSelection fills it from whichever view the
 * current AppMode shows, and the move, duplicate and delete methods read it. Duplicate and delete
 * change document.nodes and document.connections directly, then take an undo snapshot and rebuild
 * the UI. ApplyValue is the single route for a changed value to reach every view of one node.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using System.Collections.Generic;

namespace Nodegram
{
    public partial class NodegramMain : MonoBehaviour
    {
        // ==========================================
        // Runtime Document
        // ==========================================
        [Header("Runtime Document")]
        [SerializeField]
        private NodegramDocument document = new NodegramDocument();
        /// <summary>
        /// Undo and redo hold whole NodegramDocument instances rather than individual edits; the
        /// duplicate and delete paths here only call RecordStateForUndo after they have changed the
        /// document.
        /// </summary>
        private Stack<NodegramDocument> undoStack = new Stack<NodegramDocument>();
        private Stack<NodegramDocument> redoStack = new Stack<NodegramDocument>();
        private List<ConnectionLineUI> layoutActiveLines = new List<ConnectionLineUI>();
        private string draggingParentNodeId = "";
        /// <summary>
        /// Maps node id to its box in the editor view; lookups here tolerate both a missing key and
        /// a destroyed (null) value.
        /// </summary>
        private Dictionary<string, NodeUI> activeNodes = new Dictionary<string, NodeUI>();
        private List<ConnectionLineUI> activeLines = new List<ConnectionLineUI>();
        /// <summary>
        /// Layout-view objects keyed by node id; layout-mode rubber-band selection and
        /// MoveSelectedLayoutObjects go through this map, while ApplyValue also refreshes the
        /// matching play-mode object in activePlayObjects.
        /// </summary>
        private Dictionary<string, LayoutObjectUI> activeLayoutObjects = new Dictionary<string, LayoutObjectUI>();
        private Dictionary<string, LayoutObjectUI> activePlayObjects = new Dictionary<string, LayoutObjectUI>();
        private bool isScreenLandscape = true;
        private float orientationCheckInterval = 0.5f;
        /// <summary>启动时的屏幕尺寸（844×452）</summary>
        private Vector2 startupScreenSize = new Vector2(844f, 452f);
    private string currentFileName = "untitled";
    private bool saveAutoSaveOn = true;
    private List<string> getTargetNodeIds = new List<string>();

    /// <summary>
    /// A set, so adding the same id twice has no effect; it may name ids whose nodes no longer
    /// exist, and the duplicate path skips those.
    /// </summary>
    public HashSet<string> selectedNodeIds = new HashSet<string>();

    // ── Toast 提示（默认3秒）──
    private void ShowToastMessage(string message, float duration = 3f)
    {
        // Without an overlay nothing is shown; a missing text component still lets the overlay
        // appear, with whatever text it last held.
        if (toastOverlay == null) return;
        if (toastText != null)
            toastText.text = message;
        toastOverlay.SetActive(true);
        // The hide time is an absolute realtime stamp, so Time.timeScale does not affect it; at
        // realtime 10 with the default duration the toast is due to hide at 13.
        toastHideTime = Time.realtimeSinceStartup + duration;
    }

    // TEXT 根 / LIST 根 / SCREEN 根统一行模型
    private struct UIRow
    {
        /// <summary>
        /// Each row keeps its GameObject together with the height and spacing used to stack it,
        /// plus flags for the two-cell group variants and the outline.
        /// </summary>
        public GameObject go;
        public float height;
        public float spacing;
        public bool isSizeGroup;       // TEXT px 两格组
        public bool isWidthRatioGroup; // LIST/SCREEN % 两格组
        public bool showOutline;       // 是否带边框（正常行 true）
    }
    private List<UIRow> currentActiveRows = new List<UIRow>();
    private Dictionary<string, int> destroyedCountByTag = new Dictionary<string, int>();

    // ── BREAK / 父物体手动拖动 标记系统 ──
    // 某些 NODE 的父子关系被 BREAK 等条件逻辑断开。之后若用户手动拖动该 node，
    // HandleNodeDragContinue 不应再把它的位置同步到父节点（否则父节点会一起被拖走）。
    private HashSet<string> brokenParentNodeIds = new HashSet<string>();

    /// <summary>
    /// Editor and layout views keep separate offsets and scales; the fit methods below set each
    /// offset to minus the fitted centre times the scale.
    /// </summary>
    private Vector2 viewOffset = Vector2.zero;
    private Vector2 layoutViewOffset = Vector2.zero;
    /// <summary>
    /// Per-bullet runtime record: its object, its velocity, the Shot node that fired it and up to
    /// three tag slots that decide which contacts destroy it.
    /// </summary>
    private class BulletData
    {
        public GameObject go;
        public Vector2 velocity;
        public string shotNodeId; // 发射此子弹的 Shot 节点 ID
        public string destroyedByTag;
        public string destroyedByTag2;
        public string destroyedByTag3;
        public string ownTag;

        // 是否配置了至少一个摧毁标签
        public bool HasAnyBreakTag() =>
            !string.IsNullOrEmpty(destroyedByTag) ||
            !string.IsNullOrEmpty(destroyedByTag2) ||
            !string.IsNullOrEmpty(destroyedByTag3);

        // 检查子弹的任一摧毁槽位是否生效（包含 ALL 语义）
        // ALL：除 ownTag 之外的所有碰撞都生效
        public bool MatchesBreak(string otherTag)
        {
            // A bullet is destroyed by a contact if any one of the three slots matches; for
            // example slot 1 set to ALL with ownTag "A" gives false for otherTag "A" and true for
            // otherTag "B".
            return SlotMatches(destroyedByTag, otherTag)
                || SlotMatches(destroyedByTag2, otherTag)
                || SlotMatches(destroyedByTag3, otherTag);
        }

        private bool SlotMatches(string slot, string otherTag)
        {
            // An empty slot never matches, so bullets with fewer than three tags leave the spare
            // slots blank.
            if (string.IsNullOrEmpty(slot)) return false;
            if (slot == NodeData.DestroyedByAll)
            {
                // ALL = 除 ownTag 之外任意碰撞都生效
                if (!string.IsNullOrEmpty(ownTag) && otherTag == ownTag) return false;
                return true;
            }
            // A plain ordinal string comparison, so tags must match exactly, including case.
            return otherTag == slot;
        }
    }

    /// <summary>
    /// Marked serializable so Unity's serializers write its public fields; the document travels as
    /// a nested JSON string rather than as an object graph.
    /// </summary>
    [System.Serializable]
    private class SaveData
    {
        public string fileName;
        public string documentJson;
    }

    /// <summary>
    /// One reusable buffer of 16 colliders for 2D overlap queries, so a query has room for at most
    /// 16 results and allocates no new array.
    /// </summary>
    private readonly Collider2D[] bulletOverlapBuffer = new Collider2D[16];
    private List<BulletData> activeBullets = new List<BulletData>();
    private Dictionary<string, EightBitTone> activeSoundPlayers = new Dictionary<string, EightBitTone>();
    private Dictionary<string, Sprite> textureSpriteCache = new Dictionary<string, Sprite>();
    /// <summary>
    /// 256 cells, one Image for each pixel of a 16×16 texture grid.
    /// </summary>
    private Image[] textureEditCells = new Image[16 * 16];
    private bool textureDrawMode = true;
    private int selectedTextureColorIndex = 1;

    // 值修改统一入口：写入 NodeData 并刷新所有可见视图（节点框、布局对象、play 对象）。
    private void ApplyValue(string nodeId, string value)
    {
        // A linear search by id; if no node matches, the data write is skipped but the visible
        // views are still refreshed with the given value.
        NodeData nd = document.nodes.Find(n => n.id == nodeId);
        if (nd != null) nd.textValue = value;

        // Each view is refreshed only if it currently exists, so the call works in any mode with
        // only some of the three views built.
        if (activeNodes.TryGetValue(nodeId, out NodeUI nUi)) nUi.UpdateValueDisplay();
        if (activeLayoutObjects.TryGetValue(nodeId, out LayoutObjectUI loUi)) loUi.UpdateVisuals();
        if (activePlayObjects.TryGetValue(nodeId, out LayoutObjectUI poUi)) poUi.SetRunValue(value);
    }
        // 应用当前屏幕状态下的缩放与偏移到视图容器
        public void FitViewToAllNodes()
        {
            // Without a state manager the editor mode is assumed; modes other than Editor and
            // Layout leave the view untouched.
            AppMode mode = NodegramStateManager.Instance != null ? NodegramStateManager.Instance.CurrentMode : AppMode.Editor;
            if (mode == AppMode.Editor)
            {
                // An empty document resets the view to scale 1 at the origin, which avoids an
                // inverted bounding box from the float.MaxValue and float.MinValue seeds below.
                if (document == null || document.nodes == null || document.nodes.Count == 0)
                {
                    viewScale = 1f;
                    viewOffset = Vector2.zero;
                    if (viewContainer != null)
                    {
                        viewContainer.localScale = Vector3.one;
                        viewContainer.anchoredPosition = Vector2.zero;
                    }
                    return;
                }

                // 统一按节点中心和预估大小计算 bounding box
                float minX = float.MaxValue, minY = float.MaxValue;
                float maxX = float.MinValue, maxY = float.MinValue;
                foreach (var node in document.nodes)
                {
                    // Every node counts as a 280×280 box centred on its position, whatever its
                    // type or real size; for nodes at (0,0) and (400,0) the box spans x -140 to
                    // 540 and y -140 to 140, so 680 by 280.
                    float halfW = 140f;
                    float halfH = 140f;
                    minX = Mathf.Min(minX, node.position.x - halfW);
                    minY = Mathf.Min(minY, node.position.y - halfH);
                    maxX = Mathf.Max(maxX, node.position.x + halfW);
                    maxY = Mathf.Max(maxY, node.position.y + halfH);
                }

                float bboxW = maxX - minX;
                float bboxH = maxY - minY;
                float canvasW = canvasRect != null ? canvasRect.rect.width : Screen.width;
                float canvasH = canvasRect != null ? canvasRect.rect.height : Screen.height;
                float fitPadding = 80f;

                // 取比例中较小的，保证所有节点都在视口内
                float scaleX = (canvasW - fitPadding) / bboxW;
                float scaleY = (canvasH - fitPadding) / bboxH;
                // Continuing the example on an 844×452 canvas with padding 80: scaleX = 764/680 ≈
                // 1.12 and scaleY = 372/280 ≈ 1.33, so the fit is 1.12; the clamp keeps very
                // sparse or very dense documents between 0.2 and 1.5.
                float fitScale = Mathf.Clamp(Mathf.Min(scaleX, scaleY), 0.2f, 1.5f);

                // 中心点 = bounding box 几何中心
                Vector2 center = new Vector2(minX + bboxW * 0.5f, minY + bboxH * 0.5f);
                viewScale = fitScale;
                // A child at position p appears at p*scale + offset, so this offset puts the box
                // centre at the container's origin; in the example the centre (200,0) gives an
                // offset of about (-225,0).
                viewOffset = (-center) * fitScale;

                if (viewContainer != null)
                {
                    viewContainer.localScale = new Vector3(viewScale, viewScale, 1f);
                    viewContainer.anchoredPosition = viewOffset;
                }
            }
            else if (mode == AppMode.Layout)
            {
                FitLayoutView();
            }
        }

        private void FitLayoutView()
        {
            // Unlike the editor path, a missing document returns without resetting the layout
            // view.
            if (document == null || document.nodes == null) return;
            // 只对绘制功能的节点（TEXT / STICK / RECT / CIRCLE / BUTTON / CHARACTER / CONTACT / ROTATE / SHOT）计算包围盒
            List<NodeData> layoutNodes = document.nodes.FindAll(node =>
                node.type == NodeType.Text ||
                node.type == NodeType.Stick ||
                node.type == NodeType.Rect ||
                node.type == NodeType.Circle ||
                node.type == NodeType.Button ||
                node.type == NodeType.Character ||
                node.type == NodeType.Contact ||
                node.type == NodeType.Rotate ||
                node.type == NodeType.Shot
            );
            if (layoutNodes.Count == 0)
            {
                layoutViewScale = 1f;
                layoutViewOffset = Vector2.zero;
                if (layoutViewContainer != null)
                {
                    layoutViewContainer.localScale = Vector3.one;
                    layoutViewContainer.anchoredPosition = Vector2.zero;
                }
                return;
            }

            float minX = float.MaxValue, minY = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue;
            foreach (var node in layoutNodes)
            {
                // Rotate and Shot match neither branch below and keep this default 100×100 box.
                float w = 100f;
                float h = 100f;
                if (node.type == NodeType.Rect || node.type == NodeType.Character || node.type == NodeType.Button)
                {
                    // These fields serve as width and height here; a Rect at (0,0) with
                    // layoutWidthRatio 300 and fontSize 100 spans x -150 to 150 and y -50 to 50.
                    w = node.layoutWidthRatio;
                    h = node.fontSize;
                }
                else if (node.type == NodeType.Circle || node.type == NodeType.Text || node.type == NodeType.Stick || node.type == NodeType.Contact)
                {
                    w = node.fontSize;
                    h = node.fontSize;
                }

                minX = Mathf.Min(minX, node.layoutPosition.x - (w * 0.5f));
                minY = Mathf.Min(minY, node.layoutPosition.y - (h * 0.5f));
                maxX = Mathf.Max(maxX, node.layoutPosition.x + (w * 0.5f));
                maxY = Mathf.Max(maxY, node.layoutPosition.y + (h * 0.5f));
            }

            // A single node of zero size gives a zero dimension; the division then yields positive
            // infinity and the clamp below turns it into 2.0.
            float bboxW = maxX - minX;
            float bboxH = maxY - minY;
            float canvasW = canvasRect != null ? canvasRect.rect.width : Screen.width;
            float canvasH = canvasRect != null ? canvasRect.rect.height : Screen.height;
            float fitPadding = 100f;

            float scaleX = (canvasW - fitPadding) / bboxW;
            float scaleY = (canvasH - fitPadding) / bboxH;
            // Layout mode uses a wider padding of 100 and lets the view zoom in up to 2.0, unlike
            // the editor's 1.5.
            float fitScale = Mathf.Clamp(Mathf.Min(scaleX, scaleY), 0.2f, 2.0f);

            Vector2 center = new Vector2(minX + bboxW * 0.5f, minY + bboxH * 0.5f);
            layoutViewScale = fitScale;
            layoutViewOffset = (-center) * fitScale;

            if (layoutViewContainer != null)
            {
                layoutViewContainer.localScale = new Vector3(layoutViewScale, layoutViewScale, 1f);
                layoutViewContainer.anchoredPosition = layoutViewOffset;
            }
        }

        /// <summary>
        /// Builds the menu once under the given parent and leaves it hidden; ShowMultiSelectMenu
        /// and HideMultiSelectMenu only toggle it afterwards.
        /// </summary>
        private void SetupMultiSelectMenuUI(Transform parent)
        {
            // The root stretches over the whole parent as a dark translucent layer, and its Button
            // hides the menu when the layer is clicked.
            multiSelectMenu = new GameObject("MultiSelectMenu", typeof(RectTransform), typeof(Image), typeof(Button));
            multiSelectMenu.transform.SetParent(parent, false);
            RectTransform rootRt = multiSelectMenu.GetComponent<RectTransform>();
            rootRt.anchorMin = Vector2.zero; rootRt.anchorMax = Vector2.one;
            rootRt.pivot = new Vector2(0.5f, 0.5f);
            rootRt.offsetMin = Vector2.zero; rootRt.offsetMax = Vector2.zero;
            Image rootImg = multiSelectMenu.GetComponent<Image>();
            rootImg.sprite = null;
            rootImg.color = new Color(0f, 0f, 0f, 0.6f);
            Button rootBtn = multiSelectMenu.GetComponent<Button>();
            rootBtn.onClick.AddListener(() => { multiSelectMenu.SetActive(false); });

            GameObject panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(multiSelectMenu.transform, false);
            RectTransform panelRt = panel.GetComponent<RectTransform>();
            panelRt.anchorMin = new Vector2(0.5f, 0.5f);
            panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            panelRt.pivot = new Vector2(0.5f, 0.5f);
            panelRt.sizeDelta = new Vector2(700, 300);
            panelRt.anchoredPosition = Vector2.zero;
            panel.GetComponent<Image>().color = new Color(0.16f, 0.16f, 0.2f, 0.95f);

            // The title hangs from the top centre of the 700×300 panel, 30 units down.
            GameObject titleObj = CreateTextObject("Title", "Multi Nodes", 34, Color.white, UnityEngine.TextAnchor.MiddleCenter);
            titleObj.transform.SetParent(panel.transform, false);
            RectTransform titleRt = titleObj.GetComponent<RectTransform>();
            titleRt.anchorMin = new Vector2(0.5f, 1f); titleRt.anchorMax = new Vector2(0.5f, 1f); titleRt.pivot = new Vector2(0.5f, 1f);
            titleRt.anchoredPosition = new Vector2(0, -30);
            titleRt.sizeDelta = new Vector2(600, 50);

            GameObject dupBtnObj = new GameObject("DuplicateButton", typeof(RectTransform), typeof(Image), typeof(Button));
            dupBtnObj.transform.SetParent(panel.transform, false);
            RectTransform dupRt = dupBtnObj.GetComponent<RectTransform>();
            dupRt.anchorMin = new Vector2(0.5f, 0f); dupRt.anchorMax = new Vector2(0.5f, 0f);
            // Duplicate is pivoted on its right edge at -20 and Delete on its left edge at +20, so
            // the two 260-wide buttons sit centred with a 40-unit gap.
            dupRt.pivot = new Vector2(1f, 0f);
            dupRt.anchoredPosition = new Vector2(-20, 40);
            dupRt.sizeDelta = new Vector2(260, 80);
            dupBtnObj.GetComponent<Image>().color = new Color(0.2f, 0.55f, 0.85f);
            GameObject dupTxt = CreateTextObject("Text", "DUPLICATE", 32, Color.white, UnityEngine.TextAnchor.MiddleCenter);
            dupTxt.transform.SetParent(dupBtnObj.transform, false);
            StretchToParent(dupTxt.GetComponent<RectTransform>());
            // Each action runs first and then hides the menu, so the menu closes even when the
            // selection is empty and the action returns at once.
            dupBtnObj.GetComponent<Button>().onClick.AddListener(() => { DuplicateSelectedNodes(); multiSelectMenu.SetActive(false); });

            GameObject delBtnObj = new GameObject("DeleteButton", typeof(RectTransform), typeof(Image), typeof(Button));
            delBtnObj.transform.SetParent(panel.transform, false);
            RectTransform delRt = delBtnObj.GetComponent<RectTransform>();
            delRt.anchorMin = new Vector2(0.5f, 0f); delRt.anchorMax = new Vector2(0.5f, 0f);
            delRt.pivot = new Vector2(0f, 0f);
            delRt.anchoredPosition = new Vector2(20, 40);
            delRt.sizeDelta = new Vector2(260, 80);
            delBtnObj.GetComponent<Image>().color = new Color(0.7f, 0.2f, 0.2f);
            GameObject delTxt = CreateTextObject("Text", "DELETE", 32, Color.white, UnityEngine.TextAnchor.MiddleCenter);
            delTxt.transform.SetParent(delBtnObj.transform, false);
            StretchToParent(delTxt.GetComponent<RectTransform>());
            delBtnObj.GetComponent<Button>().onClick.AddListener(() => { DeleteSelectedNodes(); multiSelectMenu.SetActive(false); });

            GameObject closeBtnObj = new GameObject("CloseButton", typeof(RectTransform), typeof(Image), typeof(Button));
            closeBtnObj.transform.SetParent(panel.transform, false);
            RectTransform closeRt = closeBtnObj.GetComponent<RectTransform>();
            closeRt.anchorMin = new Vector2(1f, 1f); closeRt.anchorMax = new Vector2(1f, 1f);
            closeRt.pivot = new Vector2(1f, 1f);
            closeRt.anchoredPosition = new Vector2(-10, -10);
            closeRt.sizeDelta = new Vector2(80, 80);
            closeBtnObj.GetComponent<Image>().sprite = null; // No textures
            closeBtnObj.GetComponent<Image>().color = new Color(0.75f, 0.15f, 0.15f);
            GameObject closeTxtObj = CreateTextObject("CloseText", "×", 60, Color.white, UnityEngine.TextAnchor.MiddleCenter);
            closeTxtObj.transform.SetParent(closeBtnObj.transform, false);
            StretchToParent(closeTxtObj.GetComponent<RectTransform>());
            UnityEngine.UI.Text closeTxt = closeTxtObj.GetComponent<UnityEngine.UI.Text>();
            // The font is overridden only when BlackFont is assigned; otherwise the text keeps the
            // font CreateTextObject gave it.
            if (closeTxt != null && BlackFont != null) closeTxt.font = BlackFont;
            closeBtnObj.GetComponent<Button>().onClick.AddListener(() => { multiSelectMenu.SetActive(false); });

            // Hidden at the end so the finished menu starts closed.
            multiSelectMenu.SetActive(false);
        }

        public void ShowMultiSelectMenu(Vector2 screenPos)
        {
            if (multiSelectMenu == null) return;
            multiSelectMenu.SetActive(true);
            // Moving it to the last sibling draws it above everything else under the same parent.
            multiSelectMenu.transform.SetAsLastSibling();
        }

        public void HideMultiSelectMenu()
        {
            // Checking activeSelf first keeps calls made while the menu is already hidden from
            // doing anything.
            if (multiSelectMenu != null && multiSelectMenu.activeSelf)
            {
                multiSelectMenu.SetActive(false);
            }
        }

        private void DuplicateSelectedNodes()
        {
            if (selectedNodeIds.Count == 0) return;
            Dictionary<string, string> oldIdToNewId = new Dictionary<string, string>();
            List<NodeData> newNodes = new List<NodeData>();
            // The offset is divided by the view scale so copies land a similar on-screen distance
            // away at any zoom: scale 0.5 gives (80,-80), and the 0.1 floor turns a near-zero
            // scale into (400,-400) and avoids dividing by zero.
            float safeScale = Mathf.Max(0.1f, viewScale);
            Vector2 offset = new Vector2(40f / safeScale, -40f / safeScale);
            foreach (string oldId in selectedNodeIds)
            {
                NodeData orig = document.nodes.Find(n => n.id == oldId);
                if (orig == null) continue;
                NodeData copy = orig.Clone();
                copy.id = System.Guid.NewGuid().ToString();
                // Both the editor position and the layout position are shifted, so the copy is
                // offset in either view.
                copy.position += offset;
                copy.layoutPosition += offset;
                // Old-to-new ids are recorded so that parent links, texture parents and
                // connections can be retargeted once every copy exists.
                oldIdToNewId[oldId] = copy.id;
                newNodes.Add(copy);
            }
            // A second pass is needed because set order is arbitrary, and a child may be cloned
            // before its parent's new id is known.
            foreach (var node in newNodes)
            {
                if (!string.IsNullOrEmpty(node.parentNodeId))
                {
                    // A parent inside the selection is swapped for its copy; a parent outside it
                    // is cleared, so a copied child never stays attached to the original parent.
                    if (oldIdToNewId.TryGetValue(node.parentNodeId, out string newParentId))
                        node.parentNodeId = newParentId;
                    else
                        node.parentNodeId = "";
                }
                if (node.textureParentIds != null && node.textureParentIds.Count > 0)
                {
                    for (int i = 0; i < node.textureParentIds.Count; i++)
                    {
                        // Unlike parentNodeId, texture parents outside the selection keep their
                        // original ids, so a copy can still point at uncopied nodes.
                        if (oldIdToNewId.TryGetValue(node.textureParentIds[i], out string newPid))
                            node.textureParentIds[i] = newPid;
                    }
                }
            }
            foreach (var node in newNodes) document.nodes.Add(node);
            List<ConnectionData> newConns = new List<ConnectionData>();
            foreach (var conn in document.connections)
            {
                // Only connections with both ends selected are copied; links that cross to
                // unselected nodes are not duplicated.
                if (selectedNodeIds.Contains(conn.outputNodeId) && selectedNodeIds.Contains(conn.inputNodeId))
                {
                    ConnectionData cCopy = conn.Clone();
                    // The indexer relies on both ends having been cloned in the first loop, which
                    // holds for every selected id that has a node in the document.
                    cCopy.outputNodeId = oldIdToNewId[conn.outputNodeId];
                    cCopy.inputNodeId = oldIdToNewId[conn.inputNodeId];
                    newConns.Add(cCopy);
                }
            }
            foreach (var conn in newConns) document.connections.Add(conn);
            // The selection moves to the copies, so a following drag or menu action acts on the
            // new nodes.
            selectedNodeIds.Clear();
            foreach (var node in newNodes)
            {
                selectedNodeIds.Add(node.id);
            }
            // The undo snapshot is taken once after the whole duplication, so one undo takes all
            // the copies away.
            RecordStateForUndo();
            RebuildUI();
        }

        private void DeleteSelectedNodes()
        {
            if (selectedNodeIds.Count == 0) return;
            // Removes every node whose id is selected; ids with no matching node are ignored.
            document.nodes.RemoveAll(n => selectedNodeIds.Contains(n.id));
            // Any connection touching a deleted node on either end goes with it, so no connection
            // points at a missing node.
            document.connections.RemoveAll(c => selectedNodeIds.Contains(c.outputNodeId) || selectedNodeIds.Contains(c.inputNodeId));
            // 清理所有残留的父子引用
            foreach (var node in document.nodes)
            {
                // Children of deleted nodes become roots instead of keeping a dangling parent id.
                if (selectedNodeIds.Contains(node.parentNodeId))
                    node.parentNodeId = "";
                if (node.textureParentIds != null)
                    node.textureParentIds.RemoveAll(pid => selectedNodeIds.Contains(pid));
            }
            // The selection is emptied because every id in it now names a removed node.
            selectedNodeIds.Clear();
            // The snapshot is taken after the removal, so undo brings back the nodes, their
            // connections and their child links together.
            RecordStateForUndo();
            RebuildUI();
        }

        /// <summary>
        /// The delta is in the view container's local units; each moved node writes its new
        /// anchoredPosition back to nodeData so the data and the view agree.
        /// </summary>
        public void MoveSelectedNodes(Vector2 delta)
        {
            foreach (string id in selectedNodeIds)
            {
                if (activeNodes.TryGetValue(id, out NodeUI ui))
                {
                    if (ui != null)
                    {
                        RectTransform rt = ui.GetComponent<RectTransform>();
                        rt.anchoredPosition += delta;
                        ui.nodeData.position = rt.anchoredPosition;
                    }
                }
            }
            // Lines are redrawn once after all nodes have moved rather than once per node.
            UpdateAllConnectionLines();
        }

        public void MoveSelectedLayoutObjects(Vector2 delta)
        {
            foreach (string id in selectedNodeIds)
            {
                if (activeLayoutObjects.TryGetValue(id, out LayoutObjectUI ui))
                {
                    if (ui != null)
                    {
                        // A selected object with a selected ancestor already moves with that
                        // ancestor's subtree, so it is not moved a second time.
                        string ancestorId = ui.nodeData.parentNodeId;
                        // Walks up the parent chain until it finds a selected ancestor or a root;
                        // a missing ancestor gives null through ?. and ends the walk. With A the
                        // parent of B and both selected, B is skipped, and A's move carries B
                        // along.
                        while (!string.IsNullOrEmpty(ancestorId) && !selectedNodeIds.Contains(ancestorId))
                            ancestorId = document.nodes.Find(n => n.id == ancestorId)?.parentNodeId;
                        if (!string.IsNullOrEmpty(ancestorId)) continue;
                        RectTransform rt = ui.GetComponent<RectTransform>();
                        rt.anchoredPosition += delta;
                        ui.nodeData.layoutPosition = rt.anchoredPosition;
                        // MoveChildrenRecursive gets the same delta so the subtree under this
                        // object follows it.
                        ui.MoveChildrenRecursive(delta);
                        // 拖动后重算父子偏移
                        if (!string.IsNullOrEmpty(ui.nodeData.parentNodeId))
                        {
                            // For a child at (120,50) under a parent at (100,0) the stored offset
                            // becomes (20,50); without a live parent view the old offset stays.
                            LayoutObjectUI parentUI = GetLayoutObjectUIById(ui.nodeData.parentNodeId);
                            if (parentUI != null)
                                ui.nodeData.parentOffset = ui.nodeData.layoutPosition - parentUI.nodeData.layoutPosition;
                        }
                    }
                }
            }
        }

        private void UpdateDragSelectionBox(Vector2 currentMousePos)
        {
            AppMode mode = NodegramStateManager.Instance != null ? NodegramStateManager.Instance.CurrentMode : AppMode.Editor;
            // Layout mode and editor mode each have their own selection box, chosen by the current
            // mode as everywhere else here.
            GameObject box = mode == AppMode.Layout ? layoutSelectionBox : editorSelectionBox;
            if (box == null) return;

            float dist = Vector2.Distance(dragSelectStartPos, currentMousePos);
            // Movements under 10 units count as a click, so the box stays hidden until the pointer
            // has really travelled.
            if (dist < 10f)
            {
                box.SetActive(false);
                return;
            }
            box.SetActive(true);

            // The box is placed in its parent's space, with the canvas as the fallback when the
            // parent is not a RectTransform.
            RectTransform boundaryRt = box.transform.parent as RectTransform;
            if (boundaryRt == null) boundaryRt = canvasRect;

            // A null camera is the Screen Space Overlay case, where screen points map to the
            // rectangle without a camera.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(boundaryRt, dragSelectStartPos, null, out Vector2 p1);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(boundaryRt, currentMousePos, null, out Vector2 p2);

            Vector2 minPos = Vector2.Min(p1, p2);
            Vector2 maxPos = Vector2.Max(p1, p2);

            RectTransform selRt = box.GetComponent<RectTransform>();
            // Local points are pivot-relative; subtracting rect.position measures them from the
            // parent's bottom-left corner instead. With an 844×452 parent pivoted at its centre,
            // local (-100,-50) becomes (322,176), which matches a box anchored and pivoted at that
            // corner.
            Vector2 parentPivotOffset = -boundaryRt.rect.position;
            selRt.anchoredPosition = minPos + parentPivotOffset;
            selRt.sizeDelta = maxPos - minPos;
        }

        private void EndDragSelection()
        {
            // The drag flag is cleared first, so the selection below runs as the end of the drag.
            isBgDragSelecting = false;
            AppMode mode = NodegramStateManager.Instance != null ? NodegramStateManager.Instance.CurrentMode : AppMode.Editor;
            GameObject box = mode == AppMode.Layout ? layoutSelectionBox : editorSelectionBox;
            if (box != null) box.SetActive(false);

            RectTransform boundaryRt = box != null ? box.transform.parent as RectTransform : canvasRect;
            if (boundaryRt == null) boundaryRt = canvasRect;

            RectTransformUtility.ScreenPointToLocalPointInRectangle(boundaryRt, dragSelectStartPos, null, out Vector2 p1);
            // The end point is the pointer position at release, read straight from Input rather
            // than from the last value passed to UpdateDragSelectionBox.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(boundaryRt, Input.mousePosition, null, out Vector2 p2);

            Vector2 minPos = Vector2.Min(p1, p2);
            Vector2 maxPos = Vector2.Max(p1, p2);

            // The rectangle replaces the old selection instead of adding to it; there is no
            // 10-unit check here, so a plain background click tests an almost empty rectangle and
            // usually leaves nothing selected.
            selectedNodeIds.Clear();
            if (mode == AppMode.Editor)
            {
                foreach (var kv in activeNodes)
                {
                    NodeUI ui = kv.Value;
                    if (ui == null) continue;
                    RectTransform rt = ui.GetComponent<RectTransform>();
                    // Only each object's pivot point is tested, inclusively against the rectangle
                    // edges, so an object that is partly covered but whose pivot lies outside is
                    // not selected.
                    Vector2 localPos = boundaryRt.InverseTransformPoint(rt.position);
                    if (localPos.x >= minPos.x && localPos.x <= maxPos.x && localPos.y >= minPos.y && localPos.y <= maxPos.y)
                    {
                        selectedNodeIds.Add(kv.Key);
                    }
                }
            }
            else if (mode == AppMode.Layout)
            {
                foreach (var kv in activeLayoutObjects)
                {
                    LayoutObjectUI ui = kv.Value;
                    if (ui == null) continue;
                    RectTransform rt = ui.GetComponent<RectTransform>();
                    Vector2 localPos = boundaryRt.InverseTransformPoint(rt.position);
                    if (localPos.x >= minPos.x && localPos.x <= maxPos.x && localPos.y >= minPos.y && localPos.y <= maxPos.y)
                    {
                        selectedNodeIds.Add(kv.Key);
                    }
                }
            }
            // Outlines are refreshed once, after the whole selection set has been rebuilt.
            UpdateSelectionOutlines();
        }
    }
}
