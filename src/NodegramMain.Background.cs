/*
 * Handles background and canvas interaction for the node editor and the layout view. A short
 * background click clears the selection, and dragging near the screen edge pans the active view
 * while passing the pan on to whatever is being dragged. A context-menu request stores a spawn
 * point and switches to node-creation mode. AddNodeFromMenu places a new node at the view center
 * in both editor and layout coordinates, records undo, rebuilds the UI and returns to the previous
 * view mode.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UIButton = UnityEngine.UI.Button;

namespace Nodegram
{
    public partial class NodegramMain : MonoBehaviour
    {
        public void OnBackgroundPointerUp(BaseEventData baseEventData)
        {
            // The press and pan flags are reset before the event type check, so they are cleared
            // even when the event is not a PointerEventData.
            isPointerDownOnBackground = false;
            isPanning = false;

            PointerEventData eventData = baseEventData as PointerEventData;
            if (eventData != null)
            {
                // 左クリック短処理によるデセレクト解除
                if (!isBgDragSelecting && Vector2.Distance(pointerDownPos, eventData.position) < 10f)
                {
                    // This counts as a click only if the pointer moved less than 10 px and no box
                    // selection ran. For example, down at (100,100) and up at (106,108) is exactly
                    // 10 px, so nothing is cleared.
                    selectedNodeIds.Clear();
                    UpdateSelectionOutlines();
                    LayoutObjectUI.ClearActiveObject();
                }
            }
        }

        // 画面端（余白10%）自動パン
        private void HandleEdgeAutoPan()
        {
            // Edge panning is skipped during multi-touch gestures.
            if (UnityEngine.Input.touchCount >= 2)
            {
                return;
            }
            // Without a state manager the mode is treated as Editor.
            AppMode currentMode = NodegramStateManager.Instance != null ? NodegramStateManager.Instance.CurrentMode : AppMode.Editor;
            bool isEditorMode = (currentMode == AppMode.Editor);
            bool isLayoutMode = (currentMode == AppMode.Layout);

            if (!isEditorMode && !isLayoutMode) return;

            // ドラッグ操作（ポート、ノード、レイアウト部品）中かだけ対象
            bool isActiveNodeDrag = isEditorMode && NodeUI.DraggingNode != null;
            // A port drag counts if either a regular port drag or a parent-port drag has started.
            bool isActiveNodePortDrag = isEditorMode && (dragStartPort != null || dragStartParentNode != null);
            bool isActiveLayoutObjDrag = isLayoutMode && LayoutObjectUI.DraggingObject != null;

            if (!isActiveNodeDrag && !isActiveNodePortDrag && !isActiveLayoutObjDrag)
            {
                return;
            }

            float marginX = Screen.width * 0.1f;
            float marginY = Screen.height * 0.1f;
            // This guards the divisions below against a near-zero margin on a tiny screen.
            if (marginX < 1f || marginY < 1f) return;

            Vector2 mp = Input.mousePosition;
            Vector2 panDir = Vector2.zero;

            // Strength grows linearly into the margin. With width 1000 (margin 100) and x=25, the
            // result is 0.75 and the content moves right. Near the far edge the sign flips.
            if (mp.x < marginX) panDir.x = (marginX - mp.x) / marginX;
            else if (mp.x > Screen.width - marginX) panDir.x = -(mp.x - (Screen.width - marginX)) / marginX;

            if (mp.y < marginY) panDir.y = (marginY - mp.y) / marginY;
            else if (mp.y > Screen.height - marginY) panDir.y = -(mp.y - (Screen.height - marginY)) / marginY;

            // Clamping covers a pointer outside the window; for example, x=-50 would give 1.5.
            panDir.x = Mathf.Clamp(panDir.x, -1f, 1f);
            panDir.y = Mathf.Clamp(panDir.y, -1f, 1f);

            if (panDir == Vector2.zero) return;

            // Full strength is 1100 px per second. Unscaled time keeps panning working when
            // timeScale is 0. At 0.75 and 60 fps the view moves about 13.75 px per frame.
            Vector2 panDelta = panDir * 1100.0f * Time.unscaledDeltaTime;

            if (isEditorMode)
            {
                viewOffset += panDelta;
                if (viewContainer != null) viewContainer.anchoredPosition = viewOffset;

                // ドラッグ中のオブジェクトに拡張作用を伝達
                if (isActiveNodeDrag)
                {
                    // The node is shifted opposite to the pan in content units so it stays under
                    // the pointer. A pan of (13.75,0) at viewScale 0.5 gives (-27.5,0). Max avoids
                    // division by zero.
                    Vector2 compensatedDelta = -panDelta / Mathf.Max(0.0001f, viewScale);
                    NodeUI.DraggingNode.ApplyExternalNodeDrag(compensatedDelta);
                }
                if (dragStartPort != null)
                {
                    // The port drag is re-run with the unchanged mouse position so the wire end
                    // follows the moved content.
                    OnPortDragUpdate(Input.mousePosition);
                }
                if (dragStartParentNode != null)
                {
                    // A synthetic event carrying only the position is built to reuse the
                    // parent-port drag handler.
                    PointerEventData eventData = new PointerEventData(EventSystem.current);
                    eventData.position = Input.mousePosition;
                    OnEditParentPortDrag(eventData);
                }
            }
            else
            {
                // The layout view pans with its own offset and scale, independent of the editor
                // view.
                layoutViewOffset += panDelta;
                if (layoutViewContainer != null) layoutViewContainer.anchoredPosition = layoutViewOffset;

                if (isActiveLayoutObjDrag)
                {
                    Vector2 compensatedDelta = -panDelta / Mathf.Max(0.0001f, layoutViewScale);
                    LayoutObjectUI.DraggingObject.ApplyExternalLayoutDrag(compensatedDelta);
                }
            }
        }

        private void ShowContextMenu(Vector2 screenPos)
        {
            Vector2 localPos;
            // A null camera is what Unity expects for a Screen Space Overlay canvas. The
            // conversion's success result is ignored.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screenPos, null, out localPos);
            contextMenuSpawnPos = localPos;
            
            if (NodegramStateManager.Instance != null)
            {
                NodegramStateManager.Instance.ChangeMode(AppMode.CreateNode);
            }
        }

        public void AddNodeFromMenu(string nodeTypeStr)
        {
            if (contextMenu != null) contextMenu.SetActive(false);
            // Enum.Parse throws for a string that does not match a NodeType name.
            NodeType type = (NodeType)Enum.Parse(typeof(NodeType), nodeTypeStr);

            // 一意性校験
            if (type == NodeType.Bg || type == NodeType.Setting)
            {
                // Bg and Setting are single-instance. When one exists, the view jumps to it and no
                // node is added.
                NodeData existing = document.nodes.Find(n => n.type == type);
                if (existing != null)
                {
                    string nodeName = (type == NodeType.Bg) ? "BG" : "SETTING";
                    ShowToastMessage(nodeName + " ノードはすでに存在します", 3.0f);

                    // ビュー位置を指定ノードにジャンプ
                    if (viewContainer != null)
                    {
                        // Setting offset = -position * scale centers the node; this is the inverse
                        // of the view-center formula used for placement.
                        viewOffset = -existing.position * viewScale;
                        viewContainer.anchoredPosition = viewOffset;
                    }
                    if (NodegramStateManager.Instance != null)
                    {
                        NodegramStateManager.Instance.ChangeMode(AppMode.Editor);
                    }
                    return;
                }
            }

            // Editor view center position
            Vector2 placePos = -viewOffset / viewScale;
            
            // Simple non-overlapping placement
            float placeStep = 80f;
            // Placement starts at the view center (-viewOffset / viewScale). For example, offset
            // (-200,100) at scale 2 gives (100,-50). While any node lies within 50 units, the
            // point moves by (80,-80) and every node is rechecked.
            bool posFound = false;
            while (!posFound)
            {
                posFound = true;
                foreach(var n in document.nodes)
                {
                    if (Vector2.Distance(n.position, placePos) < 50f)
                    {
                        placePos += new Vector2(placeStep, -placeStep);
                        posFound = false;
                        break;
                    }
                }
            }

            // Layout center position calculation
            Vector2 layoutPlacePos = (layoutViewScale > 0.0001f) ? (-layoutViewOffset / layoutViewScale) : Vector2.zero;

            // 3. Simple non-overlapping placement for LayoutPosition
            float layoutPlaceStep = 80f;
            // The same search runs in layout space, but only node types that appear in the layout
            // can block a spot. The center falls back to zero when the layout scale is near zero.
            bool layoutPosFound = false;
            while (!layoutPosFound)
            {
                layoutPosFound = true;
                foreach(var n in document.nodes)
                {
                    bool isAppearing = n.type == NodeType.Text || n.type == NodeType.Stick || n.type == NodeType.Rect || 
                                       n.type == NodeType.Circle || n.type == NodeType.Button || n.type == NodeType.Rotate || 
                                       n.type == NodeType.Shot || n.type == NodeType.Character || n.type == NodeType.Contact || 
                                       n.type == NodeType.Screen;
                    if (isAppearing && Vector2.Distance(n.layoutPosition, layoutPlacePos) < 50f)
                    {
                        layoutPlacePos += new Vector2(layoutPlaceStep, -layoutPlaceStep);
                        layoutPosFound = false;
                        break;
                    }
                }
            }

            // Per-type defaults: width ratio is 200 for Button, 100 for Rect and Character, and 5
            // otherwise. Font size is 500 for Stick, 200 for Button, 100 for several visual types,
            // and 24 otherwise. Bg gets color index 30 and Rect gets rigidbodyMode 1.
            NodeData newNode = new NodeData
            {
                id = System.Guid.NewGuid().ToString(),
                type = type,
                position = placePos,
                layoutPosition = layoutPlacePos,
                layoutWidthRatio = type == NodeType.Button ? 200f : (type == NodeType.Rect || type == NodeType.Character ? 100f : 5f),
                fontSize = type == NodeType.Stick ? 500 : 
                           (type == NodeType.Text ? 100 : 
                           (type == NodeType.Circle ? 100 : 
                           (type == NodeType.Rect ? 100 : 
                           (type == NodeType.Button ? 200 : 
                           (type == NodeType.Character ? 100 : 
                           (type == NodeType.Contact ? 100 : 24)))))),
                textColorIndex = type == NodeType.Bg ? 30 : 0,
                rigidbodyMode = type == NodeType.Rect ? 1 : 0
            };
            document.nodes.Add(newNode);

            // The undo snapshot is taken after the node is added, so it includes the new node.
            // RebuildUI then creates its visuals.
            RecordStateForUndo();
            RebuildUI();

            // Transition
            if (NodegramStateManager.Instance != null)
            {
                // The app returns to Editor or Layout if that was the previous mode; any other
                // previous mode falls back to Editor.
                AppMode prev = NodegramStateManager.Instance.PreviousMode;
                if (prev == AppMode.Editor || prev == AppMode.Layout)
                {
                    NodegramStateManager.Instance.ChangeMode(prev);
                }
                else
                {
                    NodegramStateManager.Instance.ChangeMode(AppMode.Editor);
                }
            }
        }

        /// <summary>
        /// Both overloads forward the underlying NodeData to the shared dialog method.
        /// </summary>
        public void ShowPropertyDialog(NodeUI nodeUI)
        {
            ShowPropertyDialog(nodeUI.nodeData);
        }

        public void ShowPropertyDialog(LayoutObjectUI layoutObj)
        {
            ShowPropertyDialog(layoutObj.nodeData);
        }

        public void UpdateSelectionOutlines()
        {
            // A node is outlined if it is being edited or is in the multi-selection. Entries whose
            // UI object is null are skipped.
            string activeNodeId = (editingNodeData != null) ? editingNodeData.id : null;

            foreach (var kvp in activeNodes)
            {
                if (kvp.Value != null)
                {
                    bool selected = (kvp.Key == activeNodeId) || selectedNodeIds.Contains(kvp.Key);
                    kvp.Value.SetSelectionActive(selected);
                }
            }
            foreach (var kvp in activeLayoutObjects)
            {
                if (kvp.Value != null)
                {
                    bool selected = (kvp.Key == activeNodeId) || selectedNodeIds.Contains(kvp.Key);
                    kvp.Value.SetSelectionActive(selected);
                }
            }
        }
    }
}
