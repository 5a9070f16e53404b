/*
 * Builds and wires the node editor's UI from the shared document. RebuildUI destroys every node,
 * line and layout/play object, then recreates only what the current AppMode shows: node panels in
 * Editor, layout objects in Layout, and nested play objects in Play. ApplySortLayerOrder turns
 * each node's layer value into sibling order, which is Unity UI's draw order. The port and
 * parent-port drag handlers must run in Begin, Update/Drag, End order because they share fields
 * such as dragStartPort, currentNearestPort, draggingConnection, dragStartParentNode and
 * draggingParentNodeId. They edit document.connections or the parent ids, record undo steps and
 * redraw through UpdateAllConnectionLines. OnBackgroundPointerDown decides whether a background
 * press starts panning or a range selection.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using Nodegram;

namespace Nodegram
{
    public partial class NodegramMain : MonoBehaviour
    {
        /// <summary>
        /// Throws away all UI built from the document and rebuilds the set for the current mode;
        /// DuplicateNode and DeleteNode call it after changing document.nodes. Unity's Destroy only
        /// takes effect at the end of the frame, so the old objects still exist briefly. Each
        /// collection is therefore cleared at once, so later lookups find only the new objects.
        /// </summary>
        public void RebuildUI()
        {
            foreach (var pair in activeNodes)
            {
                Destroy(pair.Value.gameObject);
            }
            activeNodes.Clear();

            foreach (ConnectionLineUI line in activeLines)
            {
                Destroy(line.gameObject);
            }
            activeLines.Clear();

            foreach (var pair in activeLayoutObjects)
            {
                Destroy(pair.Value.gameObject);
            }
            activeLayoutObjects.Clear();

            foreach (var pair in activePlayObjects)
            {
                Destroy(pair.Value.gameObject);
            }
            activePlayObjects.Clear();

            // With no NodegramStateManager instance the view falls back to Editor mode, as
            // ReapplySortLayer and OnBackgroundPointerDown also do.
            AppMode currentMode = NodegramStateManager.Instance != null ? NodegramStateManager.Instance.CurrentMode : AppMode.Editor;
            if (currentMode == AppMode.Editor)
            {
                foreach (NodeData nodeData in document.nodes)
                {
                    GameObject nodeGo = Instantiate(nodePrefab, nodeContainer);
                    nodeGo.SetActive(true);
                    NodeUI nodeUI = nodeGo.GetComponent<NodeUI>();

                    nodeUI.Initialize(nodeData, portPrefab.GetComponent<PortUI>());
                    // Keyed by node id; FindPortUI, the line builders and the parent-port drag
                    // handlers all find node panels through this dictionary.
                    activeNodes[nodeData.id] = nodeUI;

                    // 設定ノード(Type.Setting)の場合はアイコン(Setting.pngベースのスプライト)を追加
                    if (nodeData.type == NodeType.Setting)
                    {
                        // When no sprite asset of that name loads, the Setting node is simply left
                        // without an icon.
                        Sprite spr = Resources.Load<Sprite>("Setting");
                        if (spr != null)
                        {
                            // The filter mode is set on the sprite's texture, which is shared, so
                            // every use of that texture is drawn without smoothing.
                            spr.texture.filterMode = FilterMode.Point;
                            var go = new GameObject("SettingIcon", typeof(RectTransform), typeof(UnityEngine.UI.Image));
                            go.transform.SetParent(nodeGo.transform, false);
                            var rt = go.GetComponent<RectTransform>();
                            // Anchors at 10% and 90% with zero offsets make the icon fill the
                            // middle 80% of the node each way, e.g. 10 px margins on a 100 px
                            // node.
                            rt.anchorMin = new Vector2(0.1f, 0.1f);
                            rt.anchorMax = new Vector2(0.9f, 0.9f);
                            rt.offsetMin = rt.offsetMax = Vector2.zero;
                            var img = go.GetComponent<UnityEngine.UI.Image>();
                            img.sprite = spr;
                            img.color = Color.white;
                            img.type = UnityEngine.UI.Image.Type.Simple;
                            img.preserveAspect = true;
                            // Not a raycast target, so clicks on the icon reach the node
                            // underneath.
                            img.raycastTarget = false;
                        }
                    }
                }

                // Line endpoints are read from the ports' ScreenPosition, so pending layout of the
                // freshly made nodes is forced first, before any line is placed.
                Canvas.ForceUpdateCanvases();
                UpdateAllConnectionLines();
            }
            else if (currentMode == AppMode.Layout)
            {
                foreach (NodeData nodeData in document.nodes)
                {
                    // Only these node types get an object in Layout mode; Bg, which Play mode does
                    // build, is absent here.
                    if (nodeData.type == NodeType.Text || nodeData.type == NodeType.Stick || nodeData.type == NodeType.Rect || nodeData.type == NodeType.Circle || nodeData.type == NodeType.Button || nodeData.type == NodeType.Rotate || nodeData.type == NodeType.Shot || nodeData.type == NodeType.Character || nodeData.type == NodeType.Contact || nodeData.type == NodeType.Screen)
                    {
                        GameObject layoutGo = Instantiate(layoutObjectPrefab, layoutObjectContainer);
                        layoutGo.SetActive(true);
                        // すべて LayoutObjectUI（SpriteAnimeUI を含む）で統一的に処理
                        LayoutObjectUI layoutUI = layoutGo.GetComponent<LayoutObjectUI>();
                        layoutUI.Initialize(nodeData);
                        activeLayoutObjects[nodeData.id] = layoutUI;
                    }
                }
                // 全オブジェクトが登録済みになってからソートと配線を適用する
                // （Instantiate 直後は同一フレームで列がまだ 0 のため列ベースのソートが正しく機能しない）
                ApplySortLayerOrder(activeLayoutObjects);
                UpdateLayoutConnectionLines();
                UpdateSelectionOutlines();
            }
            else if (currentMode == AppMode.Play)
            {
                foreach (NodeData nodeData in document.nodes)
                {
                    // Play mode builds the Layout set plus Bg nodes.
                    if (nodeData.type == NodeType.Text || nodeData.type == NodeType.Stick || nodeData.type == NodeType.Rect || nodeData.type == NodeType.Circle || nodeData.type == NodeType.Button || nodeData.type == NodeType.Bg || nodeData.type == NodeType.Shot || nodeData.type == NodeType.Character || nodeData.type == NodeType.Contact || nodeData.type == NodeType.Screen || nodeData.type == NodeType.Rotate)
                    {
                        // Stick とタッチ入力用の透明パネル（Button type）は画面最前面の overlay に配置する。
                        // それ以外は通常の play container（同じ layer のソート順で決まる）に配置する。
                        Transform containerParent = (nodeData.type == NodeType.Stick || nodeData.type == NodeType.Button)
                            ? playOverlayContainer
                            : playObjectContainer;
                        // Stick and Button fall back to the normal play container when no overlay
                        // container is assigned.
                        if (containerParent == null) containerParent = playObjectContainer;

                        GameObject layoutGo = Instantiate(layoutObjectPrefab, containerParent);
                        layoutGo.SetActive(true);
                        // すべて LayoutObjectUI（SpriteAnimeUI を含む）で統一的に処理
                        LayoutObjectUI layoutUI = layoutGo.GetComponent<LayoutObjectUI>();
                        layoutUI.Initialize(nodeData);
                        // Play objects live in their own dictionary, separate from
                        // activeLayoutObjects, so each mode can be sorted and looked up on its
                        // own.
                        activePlayObjects[nodeData.id] = layoutUI;

                        // 非表示状態の Character は最初から自身のグラフィックの表示を抑止する
                        if (nodeData.type == NodeType.Character && !nodeData.visible)
                        {
                            layoutUI.SetOwnGraphicVisible(false);
                        }

                        // Rotate レイヤーは見えない制御点のため、自身のグラフィックは非表示にする
                        if (nodeData.type == NodeType.Rotate)
                        {
                            layoutUI.SetOwnGraphicVisible(false);
                        }
                    }
                }

                // Re-parent Play objects so their hierarchy matches the viewing tree
                foreach (NodeData node in document.nodes)
                {
                    // Nesting happens only when both child and parent got a Play object; a child
                    // whose parent type is not built here stays in its container at its own
                    // absolute position.
                    if (!string.IsNullOrEmpty(node.parentNodeId) && activePlayObjects.TryGetValue(node.id, out LayoutObjectUI childUI) && activePlayObjects.TryGetValue(node.parentNodeId, out LayoutObjectUI parentUI))
                    {
                        NodeData parentNode = document.nodes.Find(n => n.id == node.parentNodeId);
                        if (parentNode != null)
                        {
                            // Reparent child to parent's transform
                            childUI.transform.SetParent(parentUI.transform, false);

                            // Calculate relative rotation
                            float relRot = node.layoutRotation - parentNode.layoutRotation;

                            // Calculate relative position (unrotated offset in parent's local space)
                            Vector2 relPos = node.layoutPosition - parentNode.layoutPosition;
                            // Rotating the offset by the negative parent angle expresses it in the
                            // parent's unrotated frame. Example: parent at (100,0) rotated 90°,
                            // child at (100,50): relPos (0,50), cos 0, sin −1, so localRelPos is
                            // (50,0), which the parent's 90° turns back into (0,50).
                            float relRad = -parentNode.layoutRotation * Mathf.Deg2Rad;
                            float cosR = Mathf.Cos(relRad);
                            float sinR = Mathf.Sin(relRad);
                            Vector2 localRelPos = new Vector2(
                                relPos.x * cosR - relPos.y * sinR,
                                relPos.x * sinR + relPos.y * cosR
                            );

                            // Apply to RectTransform
                            RectTransform childRT = childUI.GetComponent<RectTransform>();
                            // SetParent with worldPositionStays false kept the child's old local
                            // values; these two lines replace them with the offset and angle
                            // relative to the parent, e.g. child 30° under parent 90° gives −60°.
                            childRT.anchoredPosition = localRelPos;
                            childRT.localEulerAngles = new Vector3(0, 0, relRot);

                            // Capture the start layout position after reparenting
                            childUI.CaptureStartLayoutPosition();
                        }
                    }
                }
            }

            // 全 play container に対して一度だけソート（全オブジェクト登録後）
            ApplySortLayerOrder(activePlayObjects);

            // プレイモード側の配線線を表示状態に合わせる
            UpdateSelectionOutlines();
        }
        /// <summary>
        /// layer の値に基づき、LayoutObjectUI の Transform 階層で
        /// 配置前後関係を再整列する。指定した objs にのみ作用するため、Layout / Play を独立に制御できる。
        /// Unity の描画順は兄弟の Transform 階層順で決まるため、
        /// オブジェクトを layer の昇順でソートし、Bg ノードは同一親内の最背面に置く。
        /// </summary>
        private void ApplySortLayerOrder(Dictionary<string, LayoutObjectUI> objs)
        {
            // A null dictionary is a no-op, so callers can pass either mode's dictionary without
            // checking it.
            if (objs == null) return;
            // Sibling order only exists within one parent, so objects are grouped by their current
            // Transform parent; after Play-mode nesting, each parent object's children form a
            // separate group.
            var byParent = new Dictionary<Transform, List<LayoutObjectUI>>();
            foreach (var uiObj in objs.Values)
            {
                // Destroyed Unity objects compare equal to null, so entries whose objects were
                // destroyed are skipped along with those missing nodeData.
                if (uiObj == null || uiObj.nodeData == null) continue;
                Transform parent = uiObj.transform.parent;
                // An object without a parent has no siblings to reorder.
                if (parent == null) continue;
                List<LayoutObjectUI> list;
                if (!byParent.TryGetValue(parent, out list))
                {
                    list = new List<LayoutObjectUI>();
                    byParent[parent] = list;
                }
                list.Add(uiObj);
            }

            foreach (var pair in byParent)
            {
                var siblings = pair.Value;
                // List.Sort is not stable, so objects with equal layer values fall back to their
                // current sibling index and keep their existing relative order.
                siblings.Sort((a, b) =>
                {
                    int orderCompare = a.nodeData.layer.CompareTo(b.nodeData.layer);
                    if (orderCompare != 0) return orderCompare;
                    // layer の値が同じ場合は、現在の兄弟順をタイブレーカーにする
                    return a.transform.GetSiblingIndex().CompareTo(b.transform.GetSiblingIndex());
                });


                // Moving each object to the end in sorted order leaves the group at the end of its
                // parent in ascending layer order, after any siblings not in objs. Example: layers
                // 3,1,2 end as 1,2,3, with layer 3 drawn last, on top.
                foreach (var uiObj in siblings)
                {
                    uiObj.transform.SetAsLastSibling();
                }

                // Bg objects are pulled to the front only after the whole group is placed. Each Bg
                // visited later is moved before the earlier ones, so several Bg objects end up at
                // the start in descending layer order.
                foreach (var uiObj in siblings)
                {
                    if (uiObj.nodeData.type == NodeType.Bg)
                    {
                        uiObj.transform.SetAsFirstSibling();
                    }
                }
            }
        }
        /// <summary>
        /// layer の値を正として、現在のモード（Layout/Play）のオブジェクト群に対し、
        /// 表示順（Transform.SetAsLastSibling）を再構成する。
        /// </summary>
        public void ReapplySortLayer()
        {
            AppMode mode = NodegramStateManager.Instance != null
                ? NodegramStateManager.Instance.CurrentMode
                : AppMode.Editor;
            // In Editor mode neither dictionary is sorted, since that mode builds no layout or
            // play objects.
            if (mode == AppMode.Layout)
                ApplySortLayerOrder(activeLayoutObjects);
            else if (mode == AppMode.Play)
                ApplySortLayerOrder(activePlayObjects);
        }

        /// <summary>
        /// Keeps the Layout mode Rotate objects above every other sibling, the one being dragged
        /// included, in their layer order.
        /// </summary>
        public void BringRotateObjectsToFront()
        {
            // Only the Rotate objects are passed, so ApplySortLayerOrder moves just them to the
            // end of each parent's children, above everything else, while the others keep their
            // relative order. None of them is a Bg node, so the Bg pass does nothing.
            var rotateObjects = new Dictionary<string, LayoutObjectUI>();
            foreach (var pair in activeLayoutObjects)
            {
                if (pair.Value != null && pair.Value.nodeData != null && pair.Value.nodeData.type == NodeType.Rotate) rotateObjects[pair.Key] = pair.Value;
            }
            ApplySortLayerOrder(rotateObjects);
        }

        private void UpdateEditingNodePosition()
        {
        }

        /// <summary>
        /// Copies one node, offset on screen, and rebuilds the view; an empty or unknown id returns
        /// without change.
        /// </summary>
        private void DuplicateNode(string nodeId)
        {
            if (string.IsNullOrEmpty(nodeId)) return;
            NodeData original = document.nodes.Find(n => n.id == nodeId);
            if (original == null) return;

            NodeData newNode = original.Clone();
            // A fresh GUID makes the copy a separate key in activeNodes and in connections; the
            // original's connections are not duplicated.
            newNode.id = System.Guid.NewGuid().ToString();

            // ズーム率に関わらず画面上のズレが40ピクセルになるようオフセットを調整
            float scaleVal = Mathf.Max(0.1f, viewScale);
            // Dividing by the view scale keeps the shift at 40 screen pixels: viewScale 2 gives
            // (20,−20) units. The 0.1 floor caps it at (400,−400) when zoomed far out.
            Vector2 offset = new Vector2(40f / scaleVal, -40f / scaleVal);
            newNode.position += offset;
            // Both the Editor-mode position and the Layout-mode layoutPosition move, so the copy
            // is offset in both views.
            newNode.layoutPosition += offset;

            document.nodes.Add(newNode);
            SubmitPropertyDialog();
            RebuildUI();
        }

        /// <summary>
        /// References to the node are cleared first so no remaining node points at a missing id.
        /// Its children become unparented with a zero parentOffset.
        /// </summary>
        private void DeleteNode(string nodeId)
        {
            if (string.IsNullOrEmpty(nodeId)) return;

            // 親子関係・UI上のグラフィック（parentNodeId/textureParentIds）をクリア
            foreach (NodeData n in document.nodes)
            {
                if (n.parentNodeId == nodeId)
                {
                    n.parentNodeId = "";
                    n.parentOffset = Vector2.zero;
                }
                if (n.textureParentIds != null)
                {
                    n.textureParentIds.Remove(nodeId);
                }
            }

            // Connections are removed whichever end the node is on.
            document.connections.RemoveAll(c => c.outputNodeId == nodeId || c.inputNodeId == nodeId);
            document.nodes.RemoveAll(n => n.id == nodeId);
            SubmitPropertyDialog();
            RebuildUI();
        }

        /// <summary>
        /// Rebuilds every data and parent-child line from scratch instead of moving the existing
        /// ones; drag handlers call it whenever document.connections or parent ids change.
        /// </summary>
        public void UpdateAllConnectionLines()
        {
            foreach (ConnectionLineUI line in activeLines)
            {
                // The null check skips lines whose objects were already destroyed.
                if (line != null) Destroy(line.gameObject);
            }
            activeLines.Clear();

            // エディットモード以外の場合は、入力受付配線を描画しない
            if (NodegramStateManager.Instance != null && NodegramStateManager.Instance.CurrentMode != AppMode.Editor)
            {
                // The lines were already cleared above, so leaving Editor mode leaves none behind.
                return;
            }

            foreach (ConnectionData conn in document.connections)
            {
                PortUI outPort = FindPortUI(conn.outputNodeId, conn.outputPortIndex, false);
                PortUI inPort = FindPortUI(conn.inputNodeId, conn.inputPortIndex, true);

                // A connection whose node has no panel, or whose port index is out of range, draws
                // nothing but stays in the document.
                if (outPort != null && inPort != null)
                {
                    GameObject lineObj = Instantiate(connectionLinePrefab, lineContainer);
                    lineObj.SetActive(true);
                    ConnectionLineUI lineUI = lineObj.GetComponent<ConnectionLineUI>();

                    // 画面上のポートの絶対座標を線のローカル座標に変換する
                    Vector2 startLocal, endLocal;
                    // A null camera is the form used for a Screen Space Overlay canvas, where
                    // screen and canvas coordinates match.
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(lineUI.rectTransform, outPort.ScreenPosition, null, out startLocal);
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(lineUI.rectTransform, inPort.ScreenPosition, null, out endLocal);
                    lineUI.SetPoints(startLocal, endLocal);
                    lineUI.color = new Color(0.8f, 0.8f, 0.8f, 0.8f);
                    lineUI.connectionData = conn;
                    activeLines.Add(lineUI);
                }
            }

            foreach (NodeData node in document.nodes)
            {
                List<string> parentsToConnect = new List<string>();
                if (node.type == NodeType.Texture)
                {
                    // Texture nodes link to every id in textureParentIds plus any leftover
                    // parentNodeId; other types link to parentNodeId alone.
                    if (node.textureParentIds != null) parentsToConnect.AddRange(node.textureParentIds);
                    if (!string.IsNullOrEmpty(node.parentNodeId)) parentsToConnect.Add(node.parentNodeId);
                }
                else if (!string.IsNullOrEmpty(node.parentNodeId))
                {
                    parentsToConnect.Add(node.parentNodeId);
                }

                foreach (string parentId in parentsToConnect)
                {
                    // A line is drawn only when both child and parent have panels in activeNodes.
                    if (activeNodes.TryGetValue(node.id, out NodeUI childNodeUI) && activeNodes.TryGetValue(parentId, out NodeUI parentNodeUI))
                    {
                        GameObject lineObj = Instantiate(connectionLinePrefab, lineContainer);
                        lineObj.SetActive(true);
                        ConnectionLineUI lineUI = lineObj.GetComponent<ConnectionLineUI>();

                        RectTransform childPort = childNodeUI.parentChildPort;
                        RectTransform parentPort = parentNodeUI.parentPort;

                        // Without a dedicated port, the line ends at the centre of the whole node
                        // panel.
                        Vector3 startWorld = childPort != null ? GetRectWorldCenter(childPort) : GetRectWorldCenter(childNodeUI.GetComponent<RectTransform>());
                        Vector3 endWorld = parentPort != null ? GetRectWorldCenter(parentPort) : GetRectWorldCenter(parentNodeUI.GetComponent<RectTransform>());

                        Vector2 startLocal, endLocal;
                        // The world-space centre is passed as a screen point with a null camera,
                        // which treats world coordinates as pixel coordinates.
                        RectTransformUtility.ScreenPointToLocalPointInRectangle(lineUI.rectTransform, startWorld, null, out startLocal);
                        RectTransformUtility.ScreenPointToLocalPointInRectangle(lineUI.rectTransform, endWorld, null, out endLocal);
                        lineUI.SetPoints(startLocal, endLocal);
                        lineUI.color = new Color(0.75f, 0.15f, 0.15f, 0.9f);
                        // Marked as a parent-child line and tagged with the child's id, unlike
                        // data lines, which carry connectionData.
                        lineUI.isParentChildLine = true;
                        lineUI.childNodeId = node.id;
                        activeLines.Add(lineUI);

                        // 線が生成された時に「linkの右上のポート(parentPort)」を表示状態にする
                        if (parentNodeUI.parentPort != null)
                        {
                            parentNodeUI.parentPort.gameObject.SetActive(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// RectTransform の中央の World Position（親ルートの canvas スケールを含む）を取得
        /// </summary>
        private static Vector3 GetRectWorldCenter(RectTransform rt)
        {
            // Averaging all four world corners gives the centre even for a rotated or scaled rect;
            // corners (0,0),(0,10),(20,10),(20,0) give (10,5).
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            return (corners[0] + corners[1] + corners[2] + corners[3]) * 0.25f;
        }

        private PortUI FindPortUI(string nodeId, int portIndex, bool isInput)
        {
            // Returns null when the node has no panel or the index is outside the port list;
            // callers treat null as "no port" and skip.
            if (activeNodes.TryGetValue(nodeId, out NodeUI nodeUI))
            {
                List<PortUI> ports = isInput ? nodeUI.InputPorts : nodeUI.OutputPorts;
                if (portIndex >= 0 && portIndex < ports.Count)
                {
                    return ports[portIndex];
                }
            }
            return null;
        }

        /// <summary>
        /// Starts a data-connection drag. It always leaves dragStartPort on an output port, or
        /// null, and OnPortDragUpdate and OnPortDragEnd both read it; null makes the rest of the
        /// drag do nothing.
        /// </summary>
        public void OnPortDragBegin(PortUI startPort)
        {
            // 複数選択中は配線操作を無効化
            if (selectedNodeIds != null && selectedNodeIds.Count > 1)
            {
                dragStartPort = null;
                return;
            }

            // Any connection left over from an earlier drag is cleared before this one decides
            // whether it pulls a connection.
            draggingConnection = null;
            if (!startPort.isInput)
            {
                // 出力ポートからのドラッグ開始（通常のプレビュー）
                dragStartPort = startPort;
                if (previewLine != null)
                {
                    previewLine.gameObject.SetActive(true);
                    previewLine.color = new Color(1f, 0.8f, 0f, 0.7f);
                }
            }
            else
            {
                // 入力ポートからのドラッグ開始（再配線・解除プレビュー）
                ConnectionData existingConn = document.connections.Find(c => c.inputNodeId == startPort.nodeId && c.inputPortIndex == startPort.portIndex);
                // Find returns the first connection into this input; on a Plus node's input 0,
                // which can hold several, only that one is pulled off.
                if (existingConn != null)
                {
                    PortUI fromOutPort = FindPortUI(existingConn.outputNodeId, existingConn.outputPortIndex, false);
                    if (fromOutPort != null)
                    {
                        // The connection leaves the document and is kept in draggingConnection, so
                        // its line disappears during the drag. OnPortDragEnd either puts this same
                        // object back or records its removal for undo.
                        document.connections.Remove(existingConn);
                        draggingConnection = existingConn;
                        UpdateAllConnectionLines();

                        dragStartPort = fromOutPort;
                        if (previewLine != null)
                        {
                            previewLine.gameObject.SetActive(true);
                            previewLine.color = new Color(1f, 0.8f, 0f, 0.7f);
                        }
                    }
                    else
                    {
                        // If the output port of the existing connection has no UI, the drag does
                        // nothing and the connection stays in place.
                        dragStartPort = null;
                    }
                }
                else
                {
                    dragStartPort = null;
                }
            }
        }

        /// <summary>
        /// Runs each drag frame: redraws the preview line from the start port to the pointer and
        /// tracks which input port a drop would hit.
        /// </summary>
        public void OnPortDragUpdate(Vector2 screenMousePos)
        {
            if (dragStartPort == null) return;

            Vector2 startLocalPos;
            // Both ends are converted into viewContainer's local space with a null camera, which
            // is the overlay-canvas case.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewContainer, dragStartPort.ScreenPosition, null, out startLocalPos);
            Vector2 endPos;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewContainer, screenMousePos, null, out endPos);

            if (previewLine != null) previewLine.SetPoints(startLocalPos, endPos);

            // ドラッグ元のノード以外で、最も近い入力ポートを検索
            PortUI nearestTargetPort = FindNearestInputPort(screenMousePos);
            // Only the nearest input within 100 screen pixels counts; a nearest port 130 px away
            // leaves no target and turns the line red.
            if (nearestTargetPort != null && Vector2.Distance(screenMousePos, nearestTargetPort.ScreenPosition) > 100f)
            {
                nearestTargetPort = null;
            }

            if (previewLine != null)
            {
                if (nearestTargetPort != null)
                    previewLine.color = new Color(1f, 0.8f, 0f, 0.7f);
                else
                    previewLine.color = new Color(1f, 0.2f, 0.2f, 0.8f);
            }

            // Highlights change only when the target changes, not every frame; the start port is
            // lit together with a target and unlit when there is none.
            if (nearestTargetPort != currentNearestPort)
            {
                if (currentNearestPort != null)
                    currentNearestPort.SetHighlight(false);

                if (dragStartPort != null)
                    dragStartPort.SetHighlight(false);

                currentNearestPort = nearestTargetPort;

                if (currentNearestPort != null)
                {
                    currentNearestPort.SetHighlight(true);
                    dragStartPort.SetHighlight(true);
                }
            }
        }

        /// <summary>
        /// Finishes a data drag: with a target it connects; without one, a pulled connection stays
        /// removed. In both cases it clears the highlights and the drag state.
        /// </summary>
        public void OnPortDragEnd()
        {
            if (dragStartPort != null && currentNearestPort != null)
            {
                // Dropping a pulled connection back on the same ports puts the same object back
                // without an undo record, since the document ends as it began.
                if (draggingConnection != null &&
                    draggingConnection.outputNodeId == dragStartPort.nodeId && draggingConnection.outputPortIndex == dragStartPort.portIndex &&
                    draggingConnection.inputNodeId == currentNearestPort.nodeId && draggingConnection.inputPortIndex == currentNearestPort.portIndex)
                {
                    document.connections.Add(draggingConnection);
                    draggingConnection = null;
                    UpdateAllConnectionLines();
                }
                else
                {
                    // Any other target goes through ConnectNodes, which records undo when it adds
                    // a connection.
                    ConnectNodes(dragStartPort.nodeId, dragStartPort.portIndex, currentNearestPort.nodeId, currentNearestPort.portIndex);
                    draggingConnection = null;
                }
            }
            else
            {
                // Dropping on nothing leaves a pulled connection out of the document, which makes
                // that removal the undo step.
                if (draggingConnection != null)
                {
                    RecordStateForUndo(); // 引き抜きを記録
                    draggingConnection = null;
                }
                UpdateAllConnectionLines();
            }

            if (dragStartPort != null) dragStartPort.SetHighlight(false);
            if (currentNearestPort != null) currentNearestPort.SetHighlight(false);

            // Clearing both fields makes later OnPortDragUpdate calls return early until the next
            // drag begins.
            dragStartPort = null;
            currentNearestPort = null;
            if (previewLine != null) previewLine.gameObject.SetActive(false);
        }

        /// <summary>
        /// Starts a parent-link drag from nui's child port; dragStartParentNode set here drives
        /// OnEditParentPortDrag and OnEditParentPortDragEnd.
        /// </summary>
        public void OnEditParentPortDragBegin(NodeUI nui, UnityEngine.EventSystems.PointerEventData eventData)
        {
            // 複数選択中は配線操作を無効化
            if (selectedNodeIds != null && selectedNodeIds.Count > 1)
            {
                dragStartParentNode = null;
                return;
            }

            dragStartParentNode = nui;
            if (nui.nodeData != null && nui.nodeData.type == NodeType.Texture)
            {
                // Texture nodes keep their links during the drag, because a drop toggles one
                // parent in textureParentIds rather than replacing a single parent.
                draggingParentChildNodeData = null;
                draggingParentNodeId = "";
            }
            else if (nui.nodeData != null)
            {
                // ドラッグ中は検知を防ぐため、一時的に親IDを削除する
                draggingParentChildNodeData = nui.nodeData;
                // The old parent id is saved so OnEditParentPortDragEnd can restore it without an
                // undo record if the link is dropped where it was.
                draggingParentNodeId = nui.nodeData.parentNodeId;
                nui.nodeData.parentNodeId = "";
            }

            // 引き抜き・再配線開始時に親子線の描画を一時解除し、重なりによる排他選択の競合を防止
            UpdateAllConnectionLines();

            // 他のリンクの右上ポート(parentPort)を強制的に表示状態にする
            foreach (var pair in activeNodes)
            {
                NodeUI otherNui = pair.Value;
                if (otherNui != nui)
                {
                    NodeType otherType = otherNui.nodeData.type;
                    // Only nodes of these types get their parent port shown as a drop target;
                    // ports of other types keep their current visibility.
                    if (otherType == NodeType.Text || otherType == NodeType.Rect || otherType == NodeType.Circle || otherType == NodeType.Rotate || otherType == NodeType.Character || otherType == NodeType.Stick || otherType == NodeType.Button || otherType == NodeType.Bg || otherType == NodeType.Shot)
                    {
                        if (otherNui.parentPort != null)
                        {
                            otherNui.parentPort.gameObject.SetActive(true);
                        }
                    }
                }
            }

            if (previewLine != null)
            {
                previewLine.gameObject.SetActive(true);
                previewLine.color = new Color(1f, 0.55f, 0.15f, 0.8f);
            }
        }

        public void OnEditParentPortDrag(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // Does nothing unless a parent drag is active and a preview line exists.
            if (dragStartParentNode == null || previewLine == null) return;

            RectTransform startPort = dragStartParentNode.parentChildPort;
            if (startPort == null) return;

            // スクリーン座標から previewLine のローカル座標に変換して描画
            Vector2 startWorld = (Vector2)GetRectWorldCenter(startPort);
            Vector2 endWorld = eventData.position;
            Vector2 startPosLocal;
            // Unlike the data-line code, this conversion uses the event's press camera.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(previewLine.rectTransform, startWorld, eventData.pressEventCamera, out startPosLocal);
            Vector2 endPosLocal;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(previewLine.rectTransform, endWorld, eventData.pressEventCamera, out endPosLocal);
            previewLine.SetPoints(startPosLocal, endPosLocal);

            // ドラッグ中のターゲット割り当てポート(右上の親ポート)とのスクリーン距離を計算
            NodeUI bestParent = null;
            // Only ports that are currently active count, i.e. those shown in
            // OnEditParentPortDragBegin or already in use; 120 px is the catch radius.
            float bestScrDist = 120f; // 120px 以内

            foreach (var pair in activeNodes)
            {
                NodeUI potentialParent = pair.Value;
                if (potentialParent == dragStartParentNode) continue;

                RectTransform endPort = potentialParent.parentPort;
                if (endPort == null) continue;
                if (!endPort.gameObject.activeSelf) continue;

                Vector2 targetWorld = (Vector2)GetRectWorldCenter(endPort);
                float dist = Vector2.Distance(endWorld, targetWorld);
                // The comparison is strict, so at equal distance the port found first in
                // dictionary order wins.
                if (dist < bestScrDist)
                {
                    bestScrDist = dist;
                    bestParent = potentialParent;
                }
            }

            // ドラッグ中のターゲット親に合わせて線の色を変更する
            if (bestParent != null)
            {
                previewLine.color = new Color(1f, 0.55f, 0.15f, 0.8f);
            }
            else
            {
                previewLine.color = new Color(1f, 0.2f, 0.2f, 0.8f);
            }
        }

        /// <summary>
        /// Ends a parent-link drag: finds the active parent port within 120 px of the release
        /// point, applies the link to the dragged node's data, then restores port visibility and
        /// redraws.
        /// </summary>
        public void OnEditParentPortDragEnd(NodeUI nui, UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (dragStartParentNode == null) return;

            // 指を離した箇所のスクリーン座標から「オレンジポート(parentPort)」を画面上で直読みし、
            // 設定ノードのUI編集により位置が移動していても確実に接続判定を行う
            NodeUI bestParentNode = null;
            float bestDist = 120f; // スクリーン上の検知半径 120px 以内

            foreach (var pair in activeNodes)
            {
                NodeUI potentialParent = pair.Value;
                if (potentialParent == dragStartParentNode) continue;

                RectTransform endPort = potentialParent.parentPort;
                if (endPort == null) continue;
                if (!endPort.gameObject.activeSelf) continue;

                Vector2 targetScreenPos = (Vector2)GetRectWorldCenter(endPort);
                float dist = Vector2.Distance(eventData.position, targetScreenPos);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestParentNode = potentialParent;
                }
            }

            NodeData draggingNodeData = dragStartParentNode.nodeData;
            if (draggingNodeData != null)
            {
                // With no port in range the target is empty, which detaches a non-Texture node.
                string targetParentId = bestParentNode != null ? (bestParentNode.nodeData?.id ?? "") : "";

                // For a Texture node released away from any port, nothing changes and no undo is
                // recorded.
                if (draggingNodeData.type == NodeType.Texture)
                {
                    // Texture の場合、parentNodeId ではなく textureParentIds を置換
                    if (!string.IsNullOrEmpty(targetParentId))
                    {
                        // Example: with textureParentIds [A], dropping on A leaves [] and dropping
                        // on B gives [A, B]; a non-empty legacy parentNodeId is moved into the
                        // list first.
                        if (draggingNodeData.textureParentIds == null)
                            draggingNodeData.textureParentIds = new List<string>();

                        // 旧システムの parentNodeId を textureParentIds に移行
                        if (!string.IsNullOrEmpty(draggingNodeData.parentNodeId) && !draggingNodeData.textureParentIds.Contains(draggingNodeData.parentNodeId))
                        {
                            draggingNodeData.textureParentIds.Add(draggingNodeData.parentNodeId);
                        }
                        draggingNodeData.parentNodeId = ""; // 旧フィールドをクリア

                        // トグル接続
                        if (draggingNodeData.textureParentIds.Contains(targetParentId))
                            draggingNodeData.textureParentIds.Remove(targetParentId);
                        else
                            draggingNodeData.textureParentIds.Add(targetParentId);

                        RecordStateForUndo(); // グラフィックの親入替を記録
                    }
                }
                else
                {
                    // 既存の単一親接続（トグルで自身と同じなら入れ直し、他親なら置換）
                    if (draggingParentChildNodeData == draggingNodeData && this.draggingParentNodeId == targetParentId)
                    {
                        // ★同じポートに繋ぎ直した場合は、Undo記録に残さない
                        draggingNodeData.parentNodeId = this.draggingParentNodeId;
                    }
                    else
                    {
                        // Any other drop, including onto nothing, replaces the parent and records
                        // undo. A node that had no parent and is dropped on nothing matches the
                        // branch above with two empty ids, so it stays unparented with no undo.
                        draggingNodeData.parentNodeId = targetParentId;
                        RecordStateForUndo(); // プロパティ上の親子関係を記録
                    }
                }
            }

            // 一時的な親退避IDの状態をクリア
            draggingParentChildNodeData = null;
            // The saved-parent fields are cleared so the next drag starts from a clean state.
            this.draggingParentNodeId = "";

            dragStartParentNode = null;
            if (previewLine != null) previewLine.gameObject.SetActive(false);

            // Reset the visibility of all right-top parentPorts after drag end (未使用ポートは非表示)
            foreach (var pair in activeNodes)
            {
                NodeUI otherNui = pair.Value;
                if (otherNui.parentPort != null)
                {
                    // A port stays visible only if some node names this node as parent or texture
                    // parent, so ports forced on in OnEditParentPortDragBegin are hidden again.
                    bool isUsed = document.nodes.Exists(nd =>
                        nd.parentNodeId == otherNui.nodeData.id ||
                        (nd.type == NodeType.Texture && nd.textureParentIds != null && nd.textureParentIds.Contains(otherNui.nodeData.id))
                    );
                    otherNui.parentPort.gameObject.SetActive(isUsed);
                }
            }

            // The redraw also reactivates the parent port of every node that now has a line.
            UpdateAllConnectionLines();
        }

        /// <summary>
        /// Plain nearest search over all input ports of nodes other than the drag's source node,
        /// with no distance cap; OnPortDragUpdate applies the 100 px limit. It reads dragStartPort,
        /// so it is only called while a drag is active.
        /// </summary>
        private PortUI FindNearestInputPort(Vector2 screenPos)
        {
            PortUI nearest = null;
            float minDistance = float.MaxValue;

            foreach (var pair in activeNodes)
            {
                if (pair.Key == dragStartPort.nodeId) continue;

                foreach (PortUI inPort in pair.Value.InputPorts)
                {
                    float dist = Vector2.Distance(screenPos, inPort.ScreenPosition);
                    if (dist < minDistance)
                    {
                        minDistance = dist;
                        nearest = inPort;
                    }
                }
            }
            return nearest;
        }

        /// <summary>
        /// Adds one data connection from an output port to an input port, then redraws all lines.
        /// </summary>
        private void ConnectNodes(string outId, int outIdx, string inId, int inIdx)
        {
            // Plus ノードの 0 番入力以外は、既存の接続を上書きする（Plus の 0 番入力は入力数無制限のため除外）
            NodeData inputNodeData = document.nodes.Find(n => n.id == inId);
            // An input node missing from the document is treated like a single-connection input.
            if (inputNodeData == null || inputNodeData.type != NodeType.Plus || inIdx != 0)
            {
                // A regular input keeps at most one connection: connecting B→X:1 after A→X:1
                // removes A→X:1 first.
                document.connections.RemoveAll(c => c.inputNodeId == inId && c.inputPortIndex == inIdx);
            }

            // 重複追加を防止
            bool exists = document.connections.Exists(c => c.outputNodeId == outId && c.outputPortIndex == outIdx && c.inputNodeId == inId && c.inputPortIndex == inIdx);
            // Undo is recorded only when a connection is actually added; a drop matching an
            // existing connection only redraws.
            if (!exists)
            {
                ConnectionData newConn = new ConnectionData
                {
                    outputNodeId = outId,
                    outputPortIndex = outIdx,
                    inputNodeId = inId,
                    inputPortIndex = inIdx
                };
                document.connections.Add(newConn);
                RecordStateForUndo(); // 新規接続を記録
            }

            UpdateAllConnectionLines();
        }

        // 背景 EventTrigger (Pointer Down)
        public void OnBackgroundPointerDown(BaseEventData baseEventData)
        {
            // Any press on the background first hides the open port descriptions, whatever the
            // button or touch count.
            if (NodeUI.activeDescriptionNode != null)
            {
                NodeUI.activeDescriptionNode.HideAllPortDescriptionsExternally();
                NodeUI.activeDescriptionNode = null;
            }

            PointerEventData pointerData = baseEventData as PointerEventData;
            if (pointerData != null && pointerData.button == PointerEventData.InputButton.Left)
            {
                // マルチタッチが2本以上ある場合は背景の押下として扱わない
                if (Input.touchCount >= 2)
                {
                    // With two or more touches the press is neither a pan nor a selection, and the
                    // background press flag is cleared.
                    isPointerDownOnBackground = false;
                    return;
                }

                // ダブルクリック+ドラッグ判定（前回の PointerDown からの経過時間で判定）
                float now = Time.unscaledTime;
                AppMode currentMode = NodegramStateManager.Instance != null
                    ? NodegramStateManager.Instance.CurrentMode
                    : AppMode.Editor;
                // Unscaled time keeps the double-press check working when Time.timeScale is 0. Two
                // presses less than BgDoubleClickThreshold seconds apart count as a double press.
                bool isDoublePress = (now - lastBgPointerDownTime) < BgDoubleClickThreshold;
                // Play mode never starts a range selection, so a double press there falls through
                // to normal panning.
                if ((currentMode == AppMode.Editor || currentMode == AppMode.Layout) && isDoublePress)
                {
                    // 範囲選択モードへ。キャンバスパンは開始しない
                    isBgDragSelecting = true;
                    dragSelectStartPos = pointerData.position;
                    isPanning = false;
                    isPointerDownOnBackground = false;
                    longPressTriggered = true; // 長押し検知は無効化
                    // Resetting the time stops a third quick press from counting as another double
                    // press.
                    lastBgPointerDownTime = 0f;
                    return;
                }

                lastBgPointerDownTime = now;
                isBgDragSelecting = false;
                isPointerDownOnBackground = true;
                // The long-press timer uses scaled Time.time, unlike the unscaled double-press
                // check above.
                pointerDownTime = Time.time;
                pointerDownPos = pointerData.position;
                longPressTriggered = false;

                // 任意のメニューが開いていれば閉じる（クリック閉じ）
                if (contextMenu != null && contextMenu.activeSelf)
                {
                    contextMenu.SetActive(false);
                }
                if (multiSelectMenu != null && multiSelectMenu.activeSelf)
                {
                    multiSelectMenu.SetActive(false);
                }

                // キャンバス移動を開始
                isPanning = true;
                // lastMousePos is the starting point for pan deltas; layoutIsPanning is set only
                // in Layout mode, where that mode's own pan state is started.
                lastMousePos = pointerData.position;
                // Layout mode pans its own view, from its own state.
                layoutIsPanning = currentMode == AppMode.Layout;
                layoutLastMousePos = pointerData.position;
            }
        }
    }
}
