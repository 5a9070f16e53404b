/*
 * Runs the app's per-frame loop and its mode switches. Update handles pan and zoom for the editor
 * and layout views and sizes the play area to the document's orientation. In play mode it
 * throttles engine ticks to the document FPS, then pushes the engine's values into nodes,
 * visibility, textures, bullets, sounds and the Screen node's view of the play container.
 * NotifyObjectDestroyed fills per-tag destruction counts that the next tick copies into OnBreak
 * nodes and then clears. HandleModeChanged swaps panels and starts or tears down play state. Undo
 * and Redo move cloned document snapshots between two stacks and rebuild the engine and UI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Nodegram
{
    public partial class NodegramMain : MonoBehaviour
    {
        /// <summary>
        /// Runs once per rendered frame. The view input for the editor and layout modes runs every
        /// frame. The engine runs every frame outside play mode, and only on throttled ticks in
        /// play mode. The Screen node's offset and zoom of the play container are applied on every
        /// play-mode frame, whether or not a tick ran.
        /// </summary>
        void Update()
        {
            // デバイス向きの自己補正
            CheckDeviceOrientation();
    
            // Clears the texture-painting flag on the first frame the primary button is up, so a
            // painting stroke cannot outlast the press.
            if (isTexturePainting && !Input.GetMouseButton(0))
            {
                isTexturePainting = false;
            }

            if (playAreaBg != null && document != null)
            {
                // Runs once, on the first frame where both the play area and a document exist. The
                // frame rate is applied at that point because GetSettingFps reads the document's
                // Setting node.
                if (!startupSizeCaptured)
                {
                    startupScreenSize = new Vector2(Screen.width, Screen.height);
                    startupSizeCaptured = true;
                    ApplyTargetFrameRate();
                }

                // Uses the canvas rect size when one is assigned, and falls back to raw screen
                // pixels otherwise.
                float physW = canvasRect != null ? canvasRect.rect.width : Screen.width;
                float physH = canvasRect != null ? canvasRect.rect.height : Screen.height;

                NodeData settingNode = document.nodes.Find(n => n.type == NodeType.Setting);
                bool isPortraitFixed = (settingNode != null && settingNode.orientationMode == 1);

                // A portrait-fixed document (orientationMode 1) takes the short side as width. Any
                // other mode takes the long side. Example: a 1080x1920 canvas with no portrait
                // lock gives a 1920x1080 play area.
                float layoutW = isPortraitFixed ? Mathf.Min(physW, physH) : Mathf.Max(physW, physH);
                float layoutH = isPortraitFixed ? Mathf.Max(physW, physH) : Mathf.Min(physW, physH);

                RectTransform bgRect = playAreaBg.GetComponent<RectTransform>();
                bgRect.sizeDelta = new Vector2(layoutW, layoutH);
            }

            // Relayouts the open property dialog only when the screen size moves by more than 0.1
            // pixel, not on every frame.
            if (propertyDialog != null && propertyDialog.activeSelf)
            {
                float currentW = Screen.width;
                float currentH = Screen.height;
                if (Mathf.Abs(currentW - lastScreenWidth) > 0.1f || Mathf.Abs(currentH - lastScreenHeight) > 0.1f)
                {
                    lastScreenWidth = currentW;
                    lastScreenHeight = currentH;
                    UpdatePropertyDialogLayout();
                }
            }

            // Pointer deltas are screen pixels; the view offsets are canvas units.
            float canvasScale = (mainCanvas != null && mainCanvas.scaleFactor > 0f) ? mainCanvas.scaleFactor : 1f;
            // Editor view input also runs when no state manager instance exists.
            if (NodegramStateManager.Instance == null || NodegramStateManager.Instance.CurrentMode == AppMode.Editor)
            {
                // While the view is temporarily offset, pan and zoom input and the container
                // transform writes are all skipped.
                if (viewContainer != null && !isTemporarilyOffsettingView)
                {
                    // Single-pointer panning continues while the primary button is held and ends
                    // on release. A second touch hands control to the pinch code below.
                    if (isPanning && Input.touchCount < 2)
                    {
                        if (Input.GetMouseButton(0))
                        {
                            Vector2 currentMousePos = Input.mousePosition;
                            Vector2 delta = currentMousePos - lastMousePos;
                            // A drag of more than half a pixel cancels the pending background
                            // press, so the long-press context menu cannot open after a pan.
                            if (delta.magnitude > 0.5f)
                            {
                                isPointerDownOnBackground = false;
                            }
                            // Divides by the canvas scale to turn screen pixels into canvas units.
                            // Example: a 10 px drag at scaleFactor 2 moves the view 5 units.
                            viewOffset += delta / canvasScale;
                            lastMousePos = currentMousePos;
                        }
                        else
                        {
                            isPanning = false;
                        }
                    }

                    float scroll = Input.GetAxis("Mouse ScrollWheel");
                    if (scroll != 0)
                    {
                        // Each unit of scroll axis adds 1.35 to the zoom, clamped to 0.2–3.
                        // Example: a scroll of 0.1 at scale 1 gives 1.135.
                        viewScale = Mathf.Clamp(viewScale + scroll * 1.35f, 0.2f, 3.0f);
                    }

                    // Pinch zoom is driven by this frame's change in finger distance. Example:
                    // fingers spreading 100 px add 0.166 to the scale.
                    if (Input.touchCount == 2)
                    {
                        Touch t1 = Input.GetTouch(0);
                        Touch t2 = Input.GetTouch(1);

                        Vector2 t1Prev = t1.position - t1.deltaPosition;
                        Vector2 t2Prev = t2.position - t2.deltaPosition;
                        Vector2 prevCenter = (t1Prev + t2Prev) / 2f;
                        Vector2 currentCenter = (t1.position + t2.position) / 2f;

                        float prevDist = (t1Prev - t2Prev).magnitude;
                        float currDist = (t1.position - t2.position).magnitude;
                        float distDiff = currDist - prevDist;
                        float oldScale = viewScale;
                        float newScale = Mathf.Clamp(viewScale + distDiff * 0.00166f, 0.2f, 3.0f);
                        RectTransform parentRect = viewContainer.parent as RectTransform;
                        // Zooms about the pinch centre so the content under the fingers stays put.
                        // Example: centre (100,0), offset 0, scale 1→2 gives offset 100 − 100·2 =
                        // −100, and content point 100 still maps to −100 + 2·100 = 100. The
                        // oldScale guard avoids dividing by zero. The null camera suits an overlay
                        // canvas.
                        if (parentRect != null && oldScale > 0.0001f && RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, currentCenter, null, out Vector2 localCenter))
                        {
                            viewOffset = localCenter - (localCenter - viewOffset) * (newScale / oldScale);
                        }
                        viewScale = newScale;
                        // Applied after the rescale so the two-finger drag also pans the view.
                        viewOffset += (currentCenter - prevCenter) / canvasScale;
                        // Resyncs the single-pointer anchor so that lifting one finger does not
                        // make the next pan frame jump by the whole pinch distance.
                        lastMousePos = Input.mousePosition;
                    }

                    // The container transform is rewritten every frame from viewScale and
                    // viewOffset, so those fields are the state to change, not the transform.
                    viewContainer.localScale = new Vector3(viewScale, viewScale, 1f);
                    viewContainer.anchoredPosition = viewOffset;
                }
            }

            // Layout mode runs the same pan and pinch scheme on its own fields. It needs a state
            // manager instance and does not cancel the background long-press.
            if (NodegramStateManager.Instance != null && NodegramStateManager.Instance.CurrentMode == AppMode.Layout && layoutViewContainer != null)
            {
                if (layoutIsPanning && Input.touchCount < 2)
                {
                    if (Input.GetMouseButton(0))
                    {
                        Vector2 currentMousePos = Input.mousePosition;
                        Vector2 delta = currentMousePos - layoutLastMousePos;
                        layoutViewOffset += delta / canvasScale;
                        layoutLastMousePos = currentMousePos;
                    }
                    else
                    {
                        layoutIsPanning = false;
                    }
                }

                float scroll = Input.GetAxis("Mouse ScrollWheel");
                if (scroll != 0)
                {
                    layoutViewScale = Mathf.Clamp(layoutViewScale + scroll * 1.35f, 0.2f, 3.0f);
                }

                if (Input.touchCount == 2)
                {
                    Touch t1 = Input.GetTouch(0);
                    Touch t2 = Input.GetTouch(1);

                    Vector2 t1Prev = t1.position - t1.deltaPosition;
                    Vector2 t2Prev = t2.position - t2.deltaPosition;

                    float prevDist = (t1Prev - t2Prev).magnitude;
                    float currDist = (t1.position - t2.position).magnitude;
                    float distDiff = currDist - prevDist;

                    Vector2 prevCenter = (t1Prev + t2Prev) / 2f;
                    Vector2 currentCenter = (t1.position + t2.position) / 2f;

                    float oldScale = layoutViewScale;
                    float newScale = Mathf.Clamp(layoutViewScale + distDiff * 0.00166f, 0.2f, 3.0f);
                    RectTransform parentRect = layoutViewContainer.parent as RectTransform;
                    if (parentRect != null && oldScale > 0.0001f && RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, currentCenter, null, out Vector2 localCenter))
                    {
                        layoutViewOffset = localCenter - (localCenter - layoutViewOffset) * (newScale / oldScale);
                    }
                    layoutViewScale = newScale;
                    layoutViewOffset += (currentCenter - prevCenter) / canvasScale;
                    layoutLastMousePos = Input.mousePosition;
                }

                layoutViewContainer.localScale = new Vector3(layoutViewScale, layoutViewScale, 1f);
                layoutViewContainer.anchoredPosition = layoutViewOffset;
            }

            // Long-press detection for the background. Moving more than 10 px cancels it. Holding
            // still for LongPressDuration opens the context menu at the original press point and
            // stops panning. longPressTriggered stops the menu from reopening on later frames of
            // the same press.
            if (isPointerDownOnBackground && !longPressTriggered)
            {
                float dist = Vector2.Distance(pointerDownPos, Input.mousePosition);
                if (dist > 10f)
                {
                    isPointerDownOnBackground = false;
                }
                else if ((Time.time - pointerDownTime) >= LongPressDuration)
                {
                    longPressTriggered = true;
                    ShowContextMenu(pointerDownPos);
                    isPanning = false;
                }
            }
            
            HandleEdgeAutoPan();
            
            // Auto-save check
            if (Time.time - lastAutoSaveTime >= AutoSaveInterval)
            {
                // The timer restarts even when auto-save is off for this file, so the flag is
                // checked once per interval, not every frame.
                lastAutoSaveTime = Time.time;
                if (GetAutoSaveFlag(currentFileName))
                {
                    SaveToPlayerPrefs(currentFileName);
                }
            }

            bool isPlayModeActive = (NodegramStateManager.Instance != null && NodegramStateManager.Instance.CurrentMode == AppMode.Play);

            if (isPlayModeActive && orientationWarningOverlay != null)
            {
                NodeData settingNode = document.nodes.Find(n => n.type == NodeType.Setting);
                bool isPortraitFixed = (settingNode != null && settingNode.orientationMode == 1);
                // A square screen counts as portrait. The warning shows whenever the device shape
                // disagrees with the document's orientation lock.
                bool isDeviceLandscape = (Screen.width > Screen.height);

                if ((!isPortraitFixed && !isDeviceLandscape) || (isPortraitFixed && isDeviceLandscape))
                {
                    orientationWarningOverlay.SetActive(true);
                    if (orientationWarningText != null)
                        orientationWarningText.text = isPortraitFixed ? "縦に向けてください" : "横に向けてください";
                }
                else
                {
                    orientationWarningOverlay.SetActive(false);
                }
            }

            if (toastOverlay != null && toastOverlay.activeSelf)
            {
                // Uses real time since startup, so the toast hides on schedule regardless of
                // Time.timeScale.
                if (Time.realtimeSinceStartup >= toastHideTime)
                {
                    toastOverlay.SetActive(false);
                }
            }

            // The selection box follows the pointer while the button is held. The first frame with
            // the button up ends the selection.
            if (isBgDragSelecting && Input.GetMouseButton(0))
            {
                UpdateDragSelectionBox(Input.mousePosition);
            }
            else if (isBgDragSelecting && !Input.GetMouseButton(0))
            {
                EndDragSelection();
            }

            bool executeNow = false;
            if (isPlayModeActive)
            {
                int playFps = GetSettingFps();
                // Play logic is throttled to the document FPS (30 or 60) and runs only while
                // isRunning. Outside play mode the engine runs every frame. A small tolerance lets a
                // frame of one tick run the engine despite float rounding of the clock.
                if (isRunning && (Time.time - lastPlayExecuteTime) >= (1f / playFps) - 0.001f)
                {
                    // Stores the current time rather than adding one period, so a late frame does
                    // not trigger catch-up ticks. Example: at 60 fps the threshold is about
                    // 0.01567 s, so a frame 0.017 s after the last tick runs the engine.
                    executeNow = true;
                    lastPlayExecuteTime = Time.time;
                }
            }
            else
            {
                executeNow = true;
            }

            if (executeNow && engine != null && document != null)
            {
                if (isPlayModeActive)
                {
                    // Touch nodes are refreshed before engine.Execute in the same tick.
                    UpdateTouchNodes();
                }
                
                // Hide delay label during playback
                if (isPlayModeActive && playDelayText != null && playDelayText.gameObject.activeSelf)
                {
                    playDelayText.gameObject.SetActive(false);
                }

                if (isPlayModeActive)
                {
                    // Builds each OnBreak node's signal from the destructions tallied since the
                    // last tick. An empty target tag sums every tag. A parent destroyed in that
                    // time adds 1. Example: tag "a" with 2 destructions and a broken parent gives
                    // 3.
                    foreach (NodeData node in document.nodes)
                    {
                        if (node.type == NodeType.OnBreak)
                        {
                            string tag = node.breakTargetTag ?? "";
                            int destroyedCount = 0;
                            if (string.IsNullOrEmpty(tag))
                            {
                                // 任意ならすべてのタグ合計を参照
                                foreach (var kvp in destroyedCountByTag)
                                {
                                    destroyedCount += kvp.Value;
                                }
                            }
                            else
                            {
                                destroyedCountByTag.TryGetValue(tag, out destroyedCount);
                            }

                            int parentBreakBonus = 0;
                            if (!string.IsNullOrEmpty(node.parentNodeId) && brokenParentNodeIds.Contains(node.parentNodeId))
                            {
                                parentBreakBonus = 1;
                            }
                            node.breakSignalValue = destroyedCount + parentBreakBonus;
                        }
                    }
                }

                // For each value the engine reports, stores it as the node's textValue and
                // refreshes whichever of the editor node, layout object and play object exist for
                // that id. Missing entries are skipped.
                engine.Execute((nodeId, value) => 
                {
                    NodeData node = document.nodes.Find(n => n.id == nodeId);
                    if (node != null)
                    {
                        node.textValue = value;
                    }
                    
                    if (activeNodes.TryGetValue(nodeId, out NodeUI nodeUI))
                    {
                        nodeUI.UpdateValueDisplay();
                    }

                    if (activeLayoutObjects.TryGetValue(nodeId, out LayoutObjectUI layoutObj))
                    {
                        layoutObj.UpdateVisuals();
                    }

                    if (activePlayObjects.TryGetValue(nodeId, out LayoutObjectUI playObj))
                    {
                        playObj.SetRunValue(value);
                    }
                });

                if (isPlayModeActive)
                {
                    // Per-frame visibility for play objects. Rect and Circle read input port 2,
                    // Text reads port 1, and Stick and Button read port 0. An unwired port means
                    // visible. A wired port hides the object when its value is approximately zero.
                    // Sticks and Buttons with hideOnPC are always hidden on PC.
                    foreach (var node in document.nodes)
                    {
                        if (node.type == NodeType.Text || node.type == NodeType.Stick || node.type == NodeType.Rect || node.type == NodeType.Circle || node.type == NodeType.Button)
                        {
                            if (activePlayObjects.TryGetValue(node.id, out LayoutObjectUI playObj))
                            {
                                if (playObj == null) continue;

                                if ((node.type == NodeType.Stick || node.type == NodeType.Button) && node.hideOnPC && IsPCPlatform())
                                {
                                    playObj.SetVisible(false);
                                    continue;
                                }

                                int visPort = 0;
                                if (node.type == NodeType.Rect || node.type == NodeType.Circle) visPort = 2;
                                else if (node.type == NodeType.Text) visPort = 1;
                                else if (node.type == NodeType.Stick || node.type == NodeType.Button) visPort = 0;

                                bool hasCableOnPort = document.connections.Exists(c => c.inputNodeId == node.id && c.inputPortIndex == visPort);

                                if (hasCableOnPort)
                                {
                                    float val = engine.GetInputValue(node.id, visPort);
                                    bool isVisible = !Mathf.Approximately(val, 0f);
                                    playObj.SetVisible(isVisible);
                                }
                                else
                                {
                                    playObj.SetVisible(true);
                                }
                            }
                        }
                    }

                    // Collects every parent of a Texture node, through parentNodeId and
                    // textureParentIds, into a set. Each parent then refreshes once per tick even
                    // when several textures share it. The set is only allocated if a Texture node
                    // exists.
                    HashSet<string> processedParentsForTexture = null;
                    foreach (var node in document.nodes)
                    {
                        if (node.type == NodeType.Texture)
                        {
                            if (processedParentsForTexture == null) processedParentsForTexture = new HashSet<string>();
                            if (!string.IsNullOrEmpty(node.parentNodeId))
                            {
                                processedParentsForTexture.Add(node.parentNodeId);
                            }
                            if (node.textureParentIds != null)
                            {
                                foreach (string pId in node.textureParentIds)
                                {
                                    processedParentsForTexture.Add(pId);
                                }
                            }
                        }
                    }

                    if (processedParentsForTexture != null)
                    {
                        foreach (string pId in processedParentsForTexture)
                        {
                            if (activePlayObjects.TryGetValue(pId, out LayoutObjectUI parentPlayObj) && parentPlayObj != null)
                            {
                                parentPlayObj.RefreshChildTexture();
                            }
                        }
                    }

                    // Bullets and sounds advance only while running. shotFrameCount counts play
                    // ticks and is the clock for shot intervals.
                    if (isRunning)
                    {
                        shotFrameCount++;
                        UpdateShotBullets();
                        UpdateSoundNodes();
                    }
                }

                // Reset break signal tags
                if (isPlayModeActive)
                {
                    // Cleared only on ticks where the engine ran. Destructions reported between
                    // throttled ticks therefore accumulate into the next tick's OnBreak signals
                    // and are counted once.
                    destroyedCountByTag.Clear();
                    brokenParentNodeIds.Clear();
                }
            }

            if (isPlayModeActive && engine != null && document != null)
            {
                // The Screen node acts as a camera on the play container. The container is shifted
                // so the target point sits at the anchor, then scaled. Example: target (100,50) at
                // zoom 2 gives anchoredPosition (−200,−100).
                NodeData screenNode = document.nodes.Find(n => n.type == NodeType.Screen);
                if (screenNode != null)
                {
                    float cx = engine.GetInputValue(screenNode.id, 0);
                    float cy = engine.GetInputValue(screenNode.id, 1);
                    float zoom = 1f;

                    // Zoom is read only when port 2 is wired, and is floored at 0.0001 so the
                    // scale never reaches zero or flips sign. Unwired means zoom 1.
                    bool hasZoomCable = document.connections.Exists(c => c.inputNodeId == screenNode.id && c.inputPortIndex == 2);
                    if (hasZoomCable)
                    {
                        zoom = engine.GetInputValue(screenNode.id, 2);
                        if (zoom <= 0.0001f) zoom = 0.0001f;
                    }

                    Vector2 targetScreenPos = new Vector2(cx, cy);

                    // A parented Screen node with a play object targets its own position in
                    // container space, offset by the port 0 and 1 values.
                    if (!string.IsNullOrEmpty(screenNode.parentNodeId) && activePlayObjects.TryGetValue(screenNode.id, out LayoutObjectUI playScreenObj))
                    {
                        if (playObjectContainer != null)
                        {
                            Vector3 screenWorldPos = playScreenObj.transform.position;
                            Vector2 localScreenPos = playObjectContainer.InverseTransformPoint(screenWorldPos);
                            targetScreenPos = localScreenPos + new Vector2(cx, cy);
                        }
                    }

                    if (playObjectContainer != null)
                    {
                        playObjectContainer.anchoredPosition = -targetScreenPos * zoom;
                        playObjectContainer.localScale = new Vector3(zoom, zoom, 1f);
                    }
                }
                else
                {
                    // With no Screen node, the container returns to its neutral position and
                    // scale.
                    if (playObjectContainer != null)
                    {
                        playObjectContainer.anchoredPosition = Vector2.zero;
                        playObjectContainer.localScale = Vector3.one;
                    }
                }
            }
        }

        /// <summary>
        /// Only a Setting node with settingFps 30 yields 30. Any other value, a missing Setting
        /// node or no document gives 60.
        /// </summary>
        private int GetSettingFps()
        {
            if (document != null)
            {
                NodeData settingNode = document.nodes.Find(n => n.type == NodeType.Setting);
                if (settingNode != null && settingNode.settingFps == 30)
                {
                    return 30;
                }
            }
            return 60;
        }

        private void ApplyTargetFrameRate()
        {
            // vSync is turned off because Unity ignores targetFrameRate while vSyncCount is above
            // zero.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = GetSettingFps();
        }

        /// <summary>
        /// Drives each Sound node's tone player from the engine. Port 0 is a note index rounded to
        /// the nearest integer. Port 1 plays the note when its magnitude exceeds 0.0001. Volume is
        /// soundVolume/20 clamped to 0–1 and then doubled. Example: soundVolume 10 gives 1.0, 20 or
        /// more gives 2.0, and negative gives 0.
        /// </summary>
        private void UpdateSoundNodes()
        {
            if (document == null || engine == null) return;
            
            foreach (var node in document.nodes)
            {
                if (node.type == NodeType.Sound && activeSoundPlayers.TryGetValue(node.id, out EightBitTone player))
                {
                    if (player == null) continue;
                    float noteVal = engine.GetInputValue(node.id, 0);
                    float cntlVal = engine.GetInputValue(node.id, 1);
                    
                    bool isPlaying = Mathf.Abs(cntlVal) > 0.0001f;
                    player.frequency = NoteIndexToFrequency(Mathf.RoundToInt(noteVal));
                    player.on = isPlaying;
                    player.volume = Mathf.Clamp01(node.soundVolume / 20f) * 2f; // Up to 2.0 gain
                }
            }
        }

        /// <summary>
        /// Maps a scale-degree index to a frequency. Seven indices make one octave, using the
        /// major-scale semitone steps. Index 0 is 261.6256 Hz. Example: index 7 gives octave 1,
        /// degree 0, 12 half steps, so 523.25 Hz. Index 2 gives 4 half steps.
        /// </summary>
        private float NoteIndexToFrequency(int index)
        {
            int[] intervals = new int[] { 0, 2, 4, 5, 7, 9, 11 };
            // Floors the division for negative indices, since C# division truncates toward zero.
            // Example: index −1 gives (−7)/7 = −1 and degree 6, so −12 + 11 = −1 half step.
            int octaveOffset = (index >= 0) ? (index / 7) : ((index - 6) / 7);
            int scaleDegree = (index % 7 + 7) % 7;
            int halfSteps = 12 * octaveOffset + intervals[scaleDegree];
            return 261.6256f * Mathf.Pow(2f, halfSteps / 12f);
        }

        private void CreateSoundPlayers()
        {
            // Destroys the old players first so a repeated call does not leave duplicates.
            DestroySoundPlayers();
            if (document == null) return;
            
            foreach (var node in document.nodes)
            {
                if (node.type == NodeType.Sound)
                {
                    // Creates one muted player per Sound node, parented under this object and
                    // keyed by node id. UpdateSoundNodes turns each one on and off.
                    GameObject go = new GameObject("SoundPlayer_" + node.id, typeof(AudioSource), typeof(EightBitTone));
                    go.transform.SetParent(transform, false);
                    EightBitTone tone = go.GetComponent<EightBitTone>();
                    tone.on = false;
                    tone.volume = Mathf.Clamp01(node.soundVolume / 20f) * 2f;
                    activeSoundPlayers[node.id] = tone;
                }
            }
        }

        private void DestroySoundPlayers()
        {
            foreach (var kvp in activeSoundPlayers)
            {
                if (kvp.Value != null)
                {
                    // Destroy is deferred to the end of the frame, while the dictionary is emptied
                    // at once.
                    Destroy(kvp.Value.gameObject);
                }
            }
            activeSoundPlayers.Clear();
        }
        
        private void UpdateShotBullets()
        {
            if (document == null || playObjectContainer == null) return;
            
            // 1. 弾の物理移動と寿命管理
            float dt = 1f / GetSettingFps();
            float bounds = 3000f;
            
            // Iterates backwards so RemoveAt does not skip the next bullet.
            for (int i = activeBullets.Count - 1; i >= 0; i--)
            {
                var bullet = activeBullets[i];
                if (bullet.go == null)
                {
                    activeBullets.RemoveAt(i);
                    continue;
                }
                
                RectTransform rt = bullet.go.GetComponent<RectTransform>();
                // Velocity is in container units per second. Example: 600 at 60 fps moves a bullet
                // 10 units per tick.
                rt.anchoredPosition += bullet.velocity * dt;
                
                // 画面外（画面から大きく逸脱した位置）に出たら消滅
                if (Mathf.Abs(rt.anchoredPosition.x) > bounds || Mathf.Abs(rt.anchoredPosition.y) > bounds)
                {
                    Destroy(bullet.go);
                    activeBullets.RemoveAt(i);
                }
                else
                {
                    // 衝突判定（Break機能）
                    if (bullet.HasAnyBreakTag())
                    {
                        Collider2D bulletCollider = bullet.go.GetComponent<Collider2D>();
                        if (bulletCollider != null)
                        {
                            // Overlaps are gathered into a shared buffer, and hits past its length
                            // are not seen. The bullet's own collider is skipped. The first
                            // overlapping collider whose tag matches a break tag destroys the
                            // bullet.
                            int hitCount = bulletCollider.Overlap(new ContactFilter2D().NoFilter(), bulletOverlapBuffer);
                            bool isDestroyed = false;
                            for (int k = 0; k < hitCount; k++)
                            {
                                Collider2D other = bulletOverlapBuffer[k];
                                if (other == null || other.gameObject == bullet.go) continue;
                                string t = LayoutObjectUI.GetColliderTag(other);
                                if (bullet.MatchesBreak(t))
                                {
                                    isDestroyed = true;
                                    break;
                                }
                            }
                            
                            if (isDestroyed)
                            {
                                Destroy(bullet.go);
                                activeBullets.RemoveAt(i);
                            }
                        }
                    }
                }
            }
            
            // 2. 射撃ノードの発射判定
            foreach (var shotNode in document.nodes)
            {
                if (shotNode.type != NodeType.Shot) continue;
                
                // A Shot node fires only while its port 0 input is above zero and fewer than
                // bulletCount of its own bullets are alive.
                float triggerVal = engine.GetInputValue(shotNode.id, 0);
                if (triggerVal <= 0f) continue;
                
                int currentCount = 0;
                foreach (var bullet in activeBullets)
                {
                    if (bullet.shotNodeId == shotNode.id)
                    {
                        currentCount++;
                    }
                }
                
                if (currentCount < shotNode.bulletCount)
                {
                    // A stored frame count ahead of the clock means the clock was reset. Snapping
                    // it to 0 keeps the interval test from stalling.
                    if (shotNode.shotLastFrameCount > shotFrameCount)
                    {
                        shotNode.shotLastFrameCount = 0;
                    }
                    
                    // The interval is counted in ticks. The clock is already incremented before
                    // this runs, so interval 1 fires on the first tick. Interval 10 fires first on
                    // tick 10 and then every 10 ticks.
                    if ((shotFrameCount - shotNode.shotLastFrameCount) >= shotNode.shootInterval)
                    {
                        shotNode.shotLastFrameCount = shotFrameCount;
                        
                        Vector2 spawnPos;
                        float parentAngle;
                        
                        // Spawns at the play object's position converted into container space and
                        // uses its z rotation. Without a play object, it falls back to the layout
                        // position and rotation.
                        if (activePlayObjects.TryGetValue(shotNode.id, out LayoutObjectUI playObj) && playObj != null)
                        {
                            RectTransform shotRT = playObj.GetComponent<RectTransform>();
                            spawnPos = playObjectContainer.InverseTransformPoint(shotRT.position);
                            parentAngle = shotRT.eulerAngles.z;
                        }
                        else
                        {
                            spawnPos = shotNode.layoutPosition;
                            parentAngle = shotNode.layoutRotation;
                        }
                        
                        float speed = shotNode.shootSpeed;
                        float angleRad = parentAngle * Mathf.Deg2Rad;
                        // Rotation 0 fires straight up (0,1). 90° fires left (−1,0), so positive
                        // angles turn counterclockwise.
                        Vector2 velocity = new Vector2(-Mathf.Sin(angleRad), Mathf.Cos(angleRad)) * speed;
                        
                        // A non-positive bulletSize falls back to 20 units.
                        float size = shotNode.bulletSize > 0 ? shotNode.bulletSize : 20f;
                        
                        GameObject go = new GameObject("Bullet", typeof(RectTransform), typeof(Image));
                        go.transform.SetParent(playObjectContainer, false);
                        
                        RectTransform rt = go.GetComponent<RectTransform>();
                        // Centred anchors and pivot make anchoredPosition match the
                        // container-space coordinates used for spawnPos and the bounds check.
                        rt.anchorMin = new Vector2(0.5f, 0.5f);
                        rt.anchorMax = new Vector2(0.5f, 0.5f);
                        rt.pivot = new Vector2(0.5f, 0.5f);
                        rt.sizeDelta = new Vector2(size, size);
                        rt.anchoredPosition = spawnPos;
                        
                        Image img = go.GetComponent<Image>();
                        // An out-of-range colour index gives white.
                        Color bulletColor = (shotNode.bulletColorIndex >= 0 && shotNode.bulletColorIndex < NodeData.RGB8Colors.Length)
                            ? NodeData.RGB8Colors[shotNode.bulletColorIndex]
                            : Color.white;
                        
                        // Shape 0 is a circle. Any other shape is a square, where a null sprite
                        // draws the plain filled rectangle of an Image. objectStyle 1 picks the
                        // wire outline sprites.
                        if (shotNode.shotShapeType == 0)
                        {
                            img.sprite = shotNode.objectStyle == 1
                                ? LayoutObjectUI.GetCircleWireSprite()
                                : GetCircleSprite();
                        }
                        else
                        {
                            img.sprite = shotNode.objectStyle == 1
                                ? LayoutObjectUI.GetSquareWireSprite()
                                : null;
                        }
                        img.color = bulletColor;

                        // Every bullet, square or round, collides as a trigger circle of half its
                        // size.
                        CircleCollider2D col = go.AddComponent<CircleCollider2D>();
                        col.isTrigger = true;
                        col.radius = size * 0.5f;

                        // Bullets from an untagged Shot node carry no BulletTag component.
                        if (!string.IsNullOrEmpty(shotNode.objectTag))
                        {
                            BulletTag tag = go.AddComponent<BulletTag>();
                            tag.bulletTag = shotNode.objectTag;
                        }
                        
                        BulletData bData = new BulletData
                        {
                            go = go,
                            velocity = velocity,
                            shotNodeId = shotNode.id,
                            destroyedByTag = shotNode.destroyedByTag,
                            destroyedByTag2 = shotNode.destroyedByTag2,
                            destroyedByTag3 = shotNode.destroyedByTag3,
                            ownTag = shotNode.objectTag
                        };
                        activeBullets.Add(bData);
                    }
                }
            }
        }
        
        /// <summary>
        /// The position of a node's play object in play-container space, as SetRunValue places it:
        /// coordMode 0 absolute, 1 relative to the object's start (its layout position). Zero when
        /// the object is not in play.
        /// </summary>
        public Vector2 GetPlayObjectPosition(string nodeId, int coordMode)
        {
            if (playObjectContainer == null || !activePlayObjects.TryGetValue(nodeId, out LayoutObjectUI playObj) || playObj == null) return Vector2.zero;
            // Converting the world position into container space removes the Screen node's offset
            // and zoom of the container. Example: with coordMode 1, a position of (150,0) and a
            // layout position of (100,0) give (50,0).
            Vector2 pos = playObjectContainer.InverseTransformPoint(playObj.transform.position);
            return coordMode == 1 ? pos - playObj.nodeData.layoutPosition : pos;
        }

        /// <summary>
        /// The rotation of a node's play object in degrees from -180 to 180, like Arctan:
        /// coordMode 0 absolute, 1 relative to its layout rotation. Zero when not in play.
        /// </summary>
        public float GetPlayObjectRotation(string nodeId, int coordMode)
        {
            if (!activePlayObjects.TryGetValue(nodeId, out LayoutObjectUI playObj) || playObj == null) return 0f;
            float start = coordMode == 1 ? playObj.nodeData.layoutRotation : 0f;
            // Wraps into [−180,180). Example: eulerAngles 270 with start 0 gives Repeat(450,360) −
            // 180 = −90.
            return Mathf.Repeat(playObj.transform.eulerAngles.z - start + 180f, 360f) - 180f;
        }

        /// <summary>
        /// A Texture node's one input is its visibility: unwired means visible, a wired value of
        /// zero hides it.
        /// </summary>
        public bool IsTextureVisible(string textureNodeId)
        {
            // With no engine, or nothing wired to port 0, the texture counts as visible.
            if (engine == null || !document.connections.Exists(c => c.inputNodeId == textureNodeId && c.inputPortIndex == 0)) return true;
            return !Mathf.Approximately(engine.GetInputValue(textureNodeId, 0), 0f);
        }

        /// <summary>
        /// Tallies a destroyed play object for the OnBreak nodes (read and cleared by Update on the
        /// next play tick) and shows the break effect of the first OnBreak node that reads it.
        /// </summary>
        public void NotifyObjectDestroyed(LayoutObjectUI obj)
        {
            // A null tag is counted under the empty key. An OnBreak with an empty target tag sums
            // every key, so it also counts untagged objects.
            string tag = obj.nodeData.objectTag ?? "";
            destroyedCountByTag.TryGetValue(tag, out int count);
            destroyedCountByTag[tag] = count + 1;
            brokenParentNodeIds.Add(obj.nodeData.id);

            // Same match as the OnBreak reading in Update: its parent is this object, or its tag is
            // empty (any) or this object's tag.
            NodeData onBreak = document.nodes.Find(n => n.type == NodeType.OnBreak && (n.parentNodeId == obj.nodeData.id || string.IsNullOrEmpty(n.breakTargetTag) || n.breakTargetTag == tag));
            // The first matching OnBreak in document order sets the effect's type and colour. If
            // none matches, no effect is made, but the tally above still stands.
            if (onBreak == null || playObjectContainer == null) return;
            GameObject effectGo = new GameObject("BreakEffect", typeof(RectTransform), typeof(BreakEffectUI));
            effectGo.transform.SetParent(playObjectContainer, false);
            RectTransform effectRt = effectGo.GetComponent<RectTransform>();
            // The world position is set after parenting, so the effect lands on the object
            // whatever the container's offset and zoom. The size is copied from the object's
            // sizeDelta.
            effectRt.position = obj.transform.position;
            effectRt.sizeDelta = obj.rectTransform.sizeDelta;
            Color effectColor = (onBreak.breakColorIndex >= 0 && onBreak.breakColorIndex < NodeData.RGB8Colors.Length)
                ? NodeData.RGB8Colors[onBreak.breakColorIndex]
                : Color.white;
            effectGo.GetComponent<BreakEffectUI>().Initialize(onBreak.breakEffectType, effectRt.sizeDelta, effectColor);
        }

        private void HandleModeChanged(AppMode oldMode, AppMode newMode)
        {
            // Shows exactly the one panel that matches the new mode.
            editorPanel.SetActive(newMode == AppMode.Editor);
            layoutPanel.SetActive(newMode == AppMode.Layout);
            playPanel.SetActive(newMode == AppMode.Play);

            if (createNodePanel != null)
            {
                createNodePanel.SetActive(newMode == AppMode.CreateNode);
                if (newMode == AppMode.CreateNode)
                {
                    // The create-node panel's buttons are repopulated each time that mode is
                    // entered.
                    PopulateCreateNodeButtons();
                }
            }

            // Play and menu are hidden during play, and stop is shown only then.
            if (playButton != null) playButton.SetActive(newMode != AppMode.Play);
            if (menuButton != null) menuButton.SetActive(newMode != AppMode.Play);
            if (stopButton != null) stopButton.SetActive(newMode == AppMode.Play);

            if (playButtonImage != null)
            {
                if (newMode == AppMode.Layout)
                {
                    playButtonImage.color = new Color(0.15f, 0.75f, 0.95f);
                }
                else
                {
                    playButtonImage.color = new Color(0.2f, 0.8f, 0.4f);
                }
            }

            // Play画面への切り替え時にBGノードの色をPlayPanel全体に適用する
            if (newMode == AppMode.Play)
            {
                // A Bg node with an in-range colour index tints the play panel. An out-of-range
                // index leaves the current colour. With no Bg node, the panel falls back to a
                // fixed dark colour.
                var bgNode = document.nodes.Find(n => n.type == NodeType.Bg);
                if (bgNode != null && playPanel != null)
                {
                    var playPanelImg = playPanel.GetComponent<Image>();
                    if (playPanelImg != null)
                    {
                        int fIdx = bgNode.textColorIndex;
                        if (fIdx >= 0 && fIdx < NodeData.RGB8Colors.Length)
                        {
                            playPanelImg.color = NodeData.RGB8Colors[fIdx];
                        }
                    }
                }
                else if (playPanel != null)
                {
                    var playPanelImg = playPanel.GetComponent<Image>();
                    if (playPanelImg != null)
                    {
                        playPanelImg.color = new Color(0.03f, 0.03f, 0.05f, 1f);
                    }
                }

                // The STOP border takes the Setting node's colour here, at each Play start: when
                // SetupTopRightController runs in Awake no document has a Setting node yet.
                var stopColorNode = document.nodes.Find(n => n.type == NodeType.Setting);
                // A missing Setting node uses colour index 0.
                int stopColorIndex = stopColorNode != null ? stopColorNode.stopButtonColorIndex : 0;
                if (stopButton != null && stopColorIndex >= 0 && stopColorIndex < NodeData.RGB8Colors.Length)
                {
                    // Recolours every child image of the stop button but leaves the button's own
                    // image unchanged.
                    foreach (Image border in stopButton.GetComponentsInChildren<Image>())
                        if (border.gameObject != stopButton) border.color = NodeData.RGB8Colors[stopColorIndex];
                }
            }

            if (newMode == AppMode.Play)
            {
                // Entering play runs the setup routine. Leaving any mode for a non-play mode stops
                // running and all of this behaviour's coroutines, destroys bullets and sound
                // players, and resets the shot clock.
                StartCoroutine(PlayModeSetupRoutine());
            }
            else
            {
                isRunning = false;
                StopAllCoroutines();
                
                if (playDelayText != null) playDelayText.gameObject.SetActive(false);
                if (orientationWarningOverlay != null)
                {
                    orientationWarningOverlay.SetActive(false);
                }
                
                // Clean up bullets
                foreach (var bullet in activeBullets)
                {
                    if (bullet.go != null) Destroy(bullet.go);
                }
                activeBullets.Clear();
                shotFrameCount = 0;
                DestroySoundPlayers();
            }

            // Every layout object gets the new mode and redraws, and then the whole UI is rebuilt.
            foreach (var obj in activeLayoutObjects.Values)
            {
                obj.UpdateModeState(newMode);
                obj.UpdateVisuals();
            }

            RebuildUI();
        }

        /// <summary>
        /// Has no yield before its end, so StartCoroutine runs the whole body at once. All reset
        /// work is done before HandleModeChanged reaches RebuildUI.
        /// </summary>
        private IEnumerator PlayModeSetupRoutine()
        {
            isRunning = true;
            
            Debug.Log("Playback started.");

            // 初期値にリセット（フラグや状態）
            foreach (var node in document.nodes)
            {
                // Resets each node's runtime state to its starting values so every play session
                // begins fresh.
                node.triggerLastInput = 0f;
                node.counterValue = 0f;
                node.triggerCountdown = -1;
                if (node.type == NodeType.Button) node.buttonValue = 0f;
                if (node.type == NodeType.Contact) node.contactValue = 0f;
                if (node.type == NodeType.Shot) node.shotLastFrameCount = 0;
                if (node.type == NodeType.Var)
                {
                    node.varStoredValue = node.varInitValue;
                }
                if (node.type == NodeType.Array)
                {
                    // Gives each Array node a fresh runtime array of MaxSaveSlots entries, leaving
                    // arrayInitValues untouched. Init values beyond the slot count are dropped,
                    // and missing ones stay zero. Example: 3 init values fill slots 0–2 and leave
                    // the rest 0.
                    float[] savedArray = node.arrayInitValues;
                    float[] newRuntimeArray = new float[MaxSaveSlots];
                    if (savedArray != null)
                    {
                        int copyLength = Math.Min(savedArray.Length, MaxSaveSlots);
                        System.Array.Copy(savedArray, newRuntimeArray, copyLength);
                    }
                    node.arrayValues = newRuntimeArray;
                }
            }
            shotFrameCount = 0;
            if (engine != null)
            {
                engine.ClearVelocityCache();
            }

            foreach (var bullet in activeBullets)
            {
                if (bullet.go != null) Destroy(bullet.go);
            }
            activeBullets.Clear();
            // Sound players are rebuilt for the current Sound nodes, and the frame rate is
            // reapplied in case the Setting FPS changed.
            CreateSoundPlayers();
            ApplyTargetFrameRate();

            yield break;
        }

        /// <summary>
        /// Pushes a snapshot of the current document and drops the redo history, since a new edit
        /// starts a new branch. The top of the undo stack is the current state.
        /// </summary>
        public void RecordStateForUndo()
        {
            undoStack.Push(document.Clone());
            redoStack.Clear();
        }

        public void Undo()
        {
            // Needs at least two entries because the top is the current state. The state to
            // restore is the one beneath it, which stays on the stack.
            if (undoStack.Count > 1)
            {
                NodegramDocument current = undoStack.Pop();
                redoStack.Push(current);
                
                NodegramDocument previous = undoStack.Peek();
                // The document becomes a clone, so later edits never alter the stored snapshot. A
                // new engine is then built over it.
                document = previous.Clone();
                
                engine = new NodegramEngine(document);
                
                RebuildUI();
                Debug.Log("Undo executed.");
            }
        }

        public void Redo()
        {
            if (redoStack.Count > 0)
            {
                // The snapshot returns to the undo stack as the new current state, and a clone of
                // it becomes the live document.
                NodegramDocument next = redoStack.Pop();
                undoStack.Push(next);
                
                document = next.Clone();
                
                engine = new NodegramEngine(document);
                
                RebuildUI();
                Debug.Log("Redo executed.");
            }
        }
    }
}
