/*
 * Builds the property-editing controls of the node editor and keeps them in step with the NodeData
 * being edited. The dropdowns are filled from document.nodes and document.tags, usually behind a
 * leading placeholder entry, so a dropdown value is one more than the matching list index. Change
 * handlers skip their work while isInitializingDialog is set. Otherwise they write into
 * editingNodeData and call UpdateVisualsForNode, which refreshes the node, layout and play views
 * and then the connection lines. The add-tag dialog is created lazily. The color palette writes to
 * whichever field isSelectingStopButtonColor picks. Pointer input is copied into Touch nodes,
 * playback start and stop go through NodegramStateManager, and an empty document can be seeded
 * with a small example graph.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

namespace Nodegram
{
    public partial class NodegramMain : MonoBehaviour
    {
        private void PopulateGetTargetDropdown(NodeData nodeData)
        {
            // getTargetNodeIds is cleared and refilled in step with the options list, so option
            // i+1 always names getTargetNodeIds[i]; slot 0 is "(none)".
            if (getTargetDropdown == null) return;
            getTargetNodeIds.Clear();
            List<string> options = new List<string> { "(none)" };
            foreach (var otherNode in document.nodes)
            {
                // A node is never offered as its own target, and only Rect, Circle, Text and
                // Button nodes are listed.
                if (otherNode.id == nodeData.id) continue;
                if (otherNode.type == NodeType.Rect || otherNode.type == NodeType.Circle || otherNode.type == NodeType.Text || otherNode.type == NodeType.Button)
                {
                    getTargetNodeIds.Add(otherNode.id);
                    string typeText = otherNode.type.ToString().ToUpper();
                    // The label is the upper-cased type, plus the node's text when that text is
                    // set and is not the placeholder "Text", e.g. "BUTTON: Jump" or plain "RECT".
                    if (!string.IsNullOrEmpty(otherNode.textValue) && otherNode.textValue != "Text") {
                        typeText += ": " + otherNode.textValue;
                    }
                    options.Add(typeText);
                }
            }
            getTargetDropdown.ClearOptions();
            getTargetDropdown.AddOptions(options);
            // If the stored getTargetNodeId is empty or no longer matches any listed node, the
            // value stays 0 and the dropdown shows "(none)".
            int currentIndex = 0;
            for (int i = 0; i < getTargetNodeIds.Count; i++) {
                if (getTargetNodeIds[i] == nodeData.getTargetNodeId) {
                    // The +1 skips the "(none)" entry; e.g. a match at getTargetNodeIds[2] selects
                    // option 3.
                    currentIndex = i + 1;
                    break;
                }
            }
            getTargetDropdown.value = currentIndex;
        }

        private void PopulateObjectTagDropdown(NodeData nodeData)
        {
            if (objectTagDropdown == null) return;
            List<string> options = new List<string> { "(none)" };
            // A null tag list leaves only "(none)"; each tag at document.tags[i] becomes option
            // i+1.
            if (document.tags != null) options.AddRange(document.tags);
            objectTagDropdown.ClearOptions();
            objectTagDropdown.AddOptions(options);
            ResizeDropdownTemplate(objectTagDropdown);
            int currentIndex = 0;
            // An empty objectTag, or a tag that has been removed from document.tags, falls back to
            // value 0 ("(none)").
            if (!string.IsNullOrEmpty(nodeData.objectTag) && document.tags != null) {
                int tIdx = document.tags.IndexOf(nodeData.objectTag);
                if (tIdx >= 0) currentIndex = tIdx + 1;
            }
            objectTagDropdown.value = currentIndex;
            StripArrowText(objectTagDropdown);
        }

        // ドロップダウン値→タグ変換（Shot以外: tags[val-1] / Shotは ALL=1, tags[val-2]）
        private string BreakByValueToTag(NodeData nd, int val)
        {
            if (val <= 0) return "";
            if (nd.type == NodeType.Shot)
            {
                if (val == 1) return NodeData.DestroyedByAll; // ALL
                int tIdx = val - 2;
                // Any value past the end of the tag list, or a null list, gives "" and so means no
                // tag instead of throwing.
                if (document.tags != null && tIdx >= 0 && tIdx < document.tags.Count) return document.tags[tIdx];
                return "";
            }
            else
            {
                int tIdx = val - 1;
                if (document.tags != null && tIdx >= 0 && tIdx < document.tags.Count) return document.tags[tIdx];
                return "";
            }
        }

        // 現在のタグ→ドロップダウン値変換（逆方向）
        private int BreakByTagToValue(NodeData nd, string tag)
        {
            // Empty or null tag selects "(none)".
            if (string.IsNullOrEmpty(tag)) return 0;
            bool isShot = nd.type == NodeType.Shot;
            // DestroyedByAll is recognised only for Shot nodes; on another type it is looked up in
            // the tag list like any other string.
            if (isShot && tag == NodeData.DestroyedByAll) return 1; // ALL
            if (document.tags != null)
            {
                int idx = document.tags.IndexOf(tag);
                if (idx >= 0)
                {
                    // The offset is 1 for the "(none)" entry, plus 1 more for "ALL" on Shot nodes;
                    // e.g. "Wall" at index 1 gives 2, or 3 for a Shot.
                    if (!isShot) return idx + 1;
                    else         return idx + 2;
                }
            }
            // A tag that is not in document.tags maps to "(none)".
            return 0;
        }

        /// <summary>
        /// Builds the option list in the same order that BreakByValueToTag and BreakByTagToValue
        /// assume, so the three must change together.
        /// </summary>
        private void PopulateBreakByDropdown(Dropdown dd, NodeData nd, string currentTag)
        {
            if (dd == null) return;
            List<string> options = new List<string> { "(none)" };
            // ALLはShot専用
            if (nd.type == NodeType.Shot) options.Add("ALL");
            if (document.tags != null) options.AddRange(document.tags);
            dd.ClearOptions();
            dd.AddOptions(options);
            ResizeDropdownTemplate(dd);
            // The selection is set only after the new options exist, so the value indexes the
            // rebuilt list.
            dd.value = BreakByTagToValue(nd, currentTag);
            StripArrowText(dd);
        }

        private void UpdateTouchNodes()
        {
            // Returns early when there are no Touch nodes, so documents without them do no input
            // work.
            bool hasTouchNode = false;
            foreach(var nodeData in document.nodes)
            {
                if (nodeData.type == NodeType.Touch)
                {
                    hasTouchNode = true;
                    break;
                }
            }
            if (!hasTouchNode) return;

            // A missing canvas or a non-positive scaleFactor falls back to 1 so the division below
            // never divides by zero.
            float scale = (mainCanvas != null && mainCanvas.scaleFactor > 0f) ? mainCanvas.scaleFactor : 1f;
            // Coordinates are measured from the screen centre; e.g. on a 1080x1920 screen with
            // scale 2, a pointer at (1080,1920) gives canvas (270,480), and one at the centre
            // gives (0,0).
            Vector2 origin = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            
            bool isAnyTouchActive = false;
            Vector2 activePointerPos = Vector2.zero;

            if (Input.touchCount > 0) 
            {
                // Only the first touch is read. Its last reported position is still used during
                // Ended and Canceled phases, but the signal is then treated as released.
                Touch touch = Input.GetTouch(0);
                isAnyTouchActive = (touch.phase != TouchPhase.Ended && touch.phase != TouchPhase.Canceled);
                activePointerPos = touch.position;
            } 
            else if (Input.GetMouseButton(0)) 
            {
                isAnyTouchActive = true;
                activePointerPos = Input.mousePosition;
            }
            
            // These are computed even with no pointer held, but they are only stored while a touch
            // or click is active.
            float canvasX = (activePointerPos.x - origin.x) / scale;
            float canvasY = (activePointerPos.y - origin.y) / scale;

            foreach(var nodeData in document.nodes)
            {
                if (nodeData.type == NodeType.Touch)
                {
                    if (isAnyTouchActive)
                    {
                        nodeData.touchScreenX = canvasX;
                        nodeData.touchScreenY = canvasY;
                        nodeData.touchSignal = 1f;
                    }
                    else
                    {
                        nodeData.touchSignal = 0f;
                    }
                }
            }
        }

        public UnityEngine.Vector2 GetScreenSizeGameUnits()
        {
            // Converts pixel size into canvas units with the same scale fallback as
            // UpdateTouchNodes; e.g. 1920x1080 at scale 2 gives 960x540.
            float scale = (mainCanvas != null && mainCanvas.scaleFactor > 0f) ? mainCanvas.scaleFactor : 1f;
            return new UnityEngine.Vector2(UnityEngine.Screen.width / scale, UnityEngine.Screen.height / scale);
        }

        private bool IsPCPlatform()
        {
            RuntimePlatform platform = Application.platform;
            // Desktop players and their editors count as PC.
            if (platform == RuntimePlatform.WindowsPlayer || platform == RuntimePlatform.WindowsEditor ||
                platform == RuntimePlatform.OSXPlayer || platform == RuntimePlatform.OSXEditor ||
                platform == RuntimePlatform.LinuxPlayer || platform == RuntimePlatform.LinuxEditor)
            {
                return true;
            }
            // WebGLでタッチ非対応かつ非モバイルの場合もPC扱い
            if (platform == RuntimePlatform.WebGLPlayer && !Input.touchSupported && !Application.isMobilePlatform)
            {
                return true;
            }
            return false;
        }

        private void PopulateArrayValues(NodeData nodeData)
        {
            if (arrayValuesInputField == null) return;

            // Trailing zeros are not written out: with values [1,0,2.5,0,0] the field shows
            // "1,0,2.5", and an all-zero or null array gives an empty field.
            float[] vals = nodeData.arrayInitValues;
            int lastNonZeroIndex = -1;
            if (vals != null)
            {
                for (int i = 0; i < vals.Length; i++)
                {
                    if (vals[i] != 0f)
                    {
                        lastNonZeroIndex = i;
                    }
                }
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // lastNonZeroIndex is -1 when vals is null, so the loop never touches a null array.
            for (int i = 0; i <= lastNonZeroIndex; i++)
            {
                if (i > 0) sb.Append(",");
                // Invariant culture keeps the decimal point apart from the separating commas.
                sb.Append(vals[i].ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            arrayValuesInputField.text = sb.ToString();
        }

        private void PopulateDestroyedByDropdown(NodeData nodeData)
        {
            // The first destroyed-by slot is filled for every type; the second and third are
            // filled only for Shot nodes.
            PopulateBreakByDropdown(destroyedByDropdown, nodeData, nodeData.destroyedByTag);
            if (nodeData.type == NodeType.Shot)
            {
                PopulateBreakByDropdown(destroyedByDropdown2, nodeData, nodeData.destroyedByTag2);
                PopulateBreakByDropdown(destroyedByDropdown3, nodeData, nodeData.destroyedByTag3);
            }
        }

        private void PopulateBreakTargetTagDropdown(NodeData nodeData)
        {
            if (breakTargetTagDropdown == null) return;
            // Here slot 0 is "(ALL)", so an empty breakTargetTag means every tag rather than none.
            List<string> options = new List<string> { "(ALL)" };
            if (document.tags != null) options.AddRange(document.tags);
            breakTargetTagDropdown.ClearOptions();
            breakTargetTagDropdown.AddOptions(options);
            ResizeDropdownTemplate(breakTargetTagDropdown);
            int currentIndex = 0;
            // An unknown or empty tag shows "(ALL)"; a known tag at index i shows as value i+1.
            if (!string.IsNullOrEmpty(nodeData.breakTargetTag) && document.tags != null) {
                int tIdx = document.tags.IndexOf(nodeData.breakTargetTag);
                if (tIdx >= 0) currentIndex = tIdx + 1;
            }
            breakTargetTagDropdown.value = currentIndex;
            StripArrowText(breakTargetTagDropdown);
        }

        private void PopulateContactTargetDropdown(NodeData nodeData)
        {
            if (contactTargetDropdown == null) return;
            // The first five entries are fixed types at values 0 to 4; tags follow from value 5
            // on.
            List<string> options = new List<string> { "ALL", "RECT", "CIRCLE", "CHARA", "SHOT" };
            if (document.tags != null) options.AddRange(document.tags);
            contactTargetDropdown.ClearOptions();
            contactTargetDropdown.AddOptions(options);
            ResizeDropdownTemplate(contactTargetDropdown);
            // contactTargetType 0 to 4 is used directly as the dropdown value; 5 means "match by
            // tag", and the tag's position is then added, e.g. "Wall" at index 1 gives 6.
            int currentIndex = nodeData.contactTargetType;
            if (nodeData.contactTargetType == 5 && document.tags != null) {
                int tIdx = document.tags.IndexOf(nodeData.contactTargetTag);
                // A tag that is no longer in the list falls back to 0 ("ALL").
                currentIndex = tIdx >= 0 ? (5 + tIdx) : 0;
            }
            // Clamping keeps an out-of-range stored type, or a tag-based value when the list has
            // since shrunk, inside the rebuilt options.
            contactTargetDropdown.value = Mathf.Clamp(currentIndex, 0, options.Count - 1);
            StripArrowText(contactTargetDropdown);
        }

        private void OpenAddTagDialog()
        {
            // The dialog is built once on first use and reused afterwards; only the input text is
            // reset on each opening.
            if (addTagDialog == null)
            {
                addTagDialog = CreateFullScreenPanel("AddTagDialog", mainCanvas != null ? mainCanvas.transform : transform);
                // The semi-transparent full-screen backdrop sits behind the panel.
                addTagDialog.GetComponent<Image>().color = new Color(0, 0, 0, 0.7f);
                GameObject panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
                panel.transform.SetParent(addTagDialog.transform, false);
                RectTransform pRect = panel.GetComponent<RectTransform>();
                pRect.anchorMin = pRect.anchorMax = new Vector2(0.5f, 0.5f);
                pRect.pivot = new Vector2(0.5f, 0.5f);
                pRect.sizeDelta = new Vector2(820f, 340f);
                panel.GetComponent<Image>().color = new Color(0.16f, 0.16f, 0.2f);

                GameObject title = CreateTextObject("Title", "新しいタグ名", 34, Color.white, TextAnchor.MiddleCenter);
                title.transform.SetParent(panel.transform, false);
                title.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 120);

                GameObject fieldGo = new GameObject("TagField", typeof(RectTransform), typeof(Image), typeof(InputField));
                fieldGo.transform.SetParent(panel.transform, false);
                RectTransform fRect = fieldGo.GetComponent<RectTransform>();
                fRect.anchoredPosition = new Vector2(0, 30);
                fRect.sizeDelta = new Vector2(720f, 80f);
                fieldGo.GetComponent<Image>().color = Color.white;
                GameObject fieldText = CreateTextObject("Text", "", 30, Color.black, TextAnchor.MiddleLeft);
                fieldText.transform.SetParent(fieldGo.transform, false);
                StretchToParent(fieldText.GetComponent<RectTransform>(), new RectOffset(16, 16, 0, 0));
                addTagInput = fieldGo.GetComponent<InputField>();
                addTagInput.textComponent = fieldText.GetComponent<Text>();
                // New tag names are capped at 24 characters by the input field.
                addTagInput.characterLimit = 24;
                ConfigureInputCaret(addTagInput);

                GameObject okGo = new GameObject("OK", typeof(RectTransform), typeof(Image), typeof(Button));
                okGo.transform.SetParent(panel.transform, false);
                RectTransform okRect = okGo.GetComponent<RectTransform>();
                okRect.anchoredPosition = new Vector2(-150f, -110f);
                okRect.sizeDelta = new Vector2(260f, 80f);
                okGo.GetComponent<Image>().color = new Color(0.2f, 0.6f, 0.4f);
                GameObject okLg = CreateTextObject("Label", "ADD", 32, Color.white, TextAnchor.MiddleCenter);
                okLg.transform.SetParent(okGo.transform, false);
                StretchToParent(okLg.GetComponent<RectTransform>());
                // ADD goes through ConfirmAddTag, which also closes the dialog.
                okGo.GetComponent<Button>().onClick.AddListener(() => ConfirmAddTag());

                GameObject canGo = new GameObject("Cancel", typeof(RectTransform), typeof(Image), typeof(Button));
                canGo.transform.SetParent(panel.transform, false);
                RectTransform canRect = canGo.GetComponent<RectTransform>();
                canRect.anchoredPosition = new Vector2(150f, -110f);
                canRect.sizeDelta = new Vector2(260f, 80f);
                canGo.GetComponent<Image>().color = new Color(0.45f, 0.45f, 0.5f);
                GameObject canLg = CreateTextObject("Label", "CANCEL", 32, Color.white, TextAnchor.MiddleCenter);
                canLg.transform.SetParent(canGo.transform, false);
                StretchToParent(canLg.GetComponent<RectTransform>());
                // CANCEL only hides the dialog; the document and tags are left unchanged.
                canGo.GetComponent<Button>().onClick.AddListener(() => { if (addTagDialog != null) addTagDialog.SetActive(false); });
            }
            if (addTagInput != null) addTagInput.text = "";
            // Moving the dialog to the last sibling draws it above the other children of the same
            // parent.
            addTagDialog.transform.SetAsLastSibling();
            addTagDialog.SetActive(true);
        }

        private void ConfirmAddTag()
        {
            if (addTagInput == null || editingNodeData == null)
            {
                if (addTagDialog != null) addTagDialog.SetActive(false);
                return;
            }
            // Whitespace around the name is trimmed, so a name of only spaces is treated as empty
            // and closes the dialog without adding anything.
            string newTag = addTagInput.text.Trim();
            if (string.IsNullOrEmpty(newTag))
            {
                if (addTagDialog != null) addTagDialog.SetActive(false);
                return;
            }
            if (document.tags == null) document.tags = new List<string>();
            // Duplicates are not added again, but the existing tag is still assigned to the node.
            if (!document.tags.Contains(newTag)) document.tags.Add(newTag);
            editingNodeData.objectTag = newTag;
            // Both dropdowns are rebuilt so the new tag appears as an option and shows as the
            // current object tag.
            PopulateObjectTagDropdown(editingNodeData);
            PopulateDestroyedByDropdown(editingNodeData);
            if (addTagDialog != null) addTagDialog.SetActive(false);
        }

        private void UpdateVisualsForNode(string nodeId)
        {
            // A node may have none, some or all of these three views; each one found is refreshed,
            // and the rest are skipped.
            if (activeNodes.TryGetValue(nodeId, out NodeUI nodeUI)) { nodeUI.UpdateValueDisplay(); }
            if (activeLayoutObjects.TryGetValue(nodeId, out LayoutObjectUI layoutObjUI)) { layoutObjUI.UpdateVisuals(); }
            if (activePlayObjects.TryGetValue(nodeId, out LayoutObjectUI playObjUI)) { playObjUI.UpdateVisuals(); }
            // All lines are redrawn, not just this node's, since any view change can move port
            // positions.
            UpdateAllConnectionLines();
        }

        public void OnWidthRatioSliderChanged(float val)
        {
            // While the dialog is filling its controls, slider callbacks would write the values
            // being loaded back into the node, so they are ignored.
            if (isInitializingDialog) return;
            if (widthRatioLabel != null)
            {
                // The same slider is an absolute integer width for Rect nodes and a one-decimal
                // ratio for other types; both are stored in layoutWidthRatio.
                if (editingNodeData != null && editingNodeData.type == NodeType.Rect)
                {
                    widthRatioLabel.text = string.Format("Width (W): {0}", Mathf.RoundToInt(val));
                }
                else
                {
                    widthRatioLabel.text = string.Format("Width Ratio: {0:F1}", val);
                }
            }
            if (editingNodeData != null)
            {
                editingNodeData.layoutWidthRatio = val;
                UpdateVisualsForNode(editingNodeData.id);
            }
        }

        public void OnFontSizeSliderChanged(float val)
        {
            if (isInitializingDialog) return;
            // The value is rounded so the label and the stored fontSize always agree, e.g. 23.6
            // becomes 24.
            int iVal = Mathf.RoundToInt(val);
            if (fontSizeLabel != null && editingNodeData != null)
            {
                // fontSize doubles as the overall size for Stick, Circle and Button nodes and as
                // the height for Rect nodes.
                if (editingNodeData.type == NodeType.Stick || editingNodeData.type == NodeType.Circle || editingNodeData.type == NodeType.Button)
                {
                    fontSizeLabel.text = string.Format("Size: {0}", iVal);
                }
                else if (editingNodeData.type == NodeType.Rect)
                {
                    fontSizeLabel.text = string.Format("Height (H): {0}", iVal);
                }
                else
                {
                    fontSizeLabel.text = string.Format("Font Size: {0}", iVal);
                }
            }
            if (editingNodeData != null)
            {
                editingNodeData.fontSize = iVal;
                UpdateVisualsForNode(editingNodeData.id);
            }
        }

        private void OnPropertyInputFieldChanged(string text)
        {
            if (isInitializingDialog) return;
            if (editingNodeData != null)
            {
                if (editingNodeData.type == NodeType.Const || editingNodeData.type == NodeType.Random)
                {
                    // float.TryParse sets the output to 0 when the text is not a number, so
                    // partial input such as "-" stores 0 until it parses.
                    float.TryParse(text, out editingNodeData.constValue);
                }
                else if (editingNodeData.type == NodeType.Var)
                {
                    float.TryParse(text, out editingNodeData.varInitValue);
                }
                else if (editingNodeData.type == NodeType.Text)
                {
                    // Text nodes take the raw string; node types not handled here change nothing
                    // but are still redrawn.
                    editingNodeData.textValue = text;
                }
                UpdateVisualsForNode(editingNodeData.id);
            }
        }

        public void SubmitPropertyDialog()
        {
            // An undo snapshot is recorded before the dialog closes and editingNodeData is
            // cleared.
            RecordStateForUndo();

            if (propertyDialog != null)
            {
                propertyDialog.SetActive(false);
            }
            
            if (colorPaletteDialog != null)
            {
                colorPaletteDialog.SetActive(false);
            }

            // If the view was shifted to keep the dialog's node visible, the saved offset is
            // restored.
            if (isTemporarilyOffsettingView)
            {
                viewOffset = originalViewOffset;
                isTemporarilyOffsettingView = false;
            }

            // Clearing the edited node makes the later handlers ignore further control events
            // until a node is edited again.
            editingNodeData = null;
            UpdateSelectionOutlines();
            UpdateAllConnectionLines();
        }

        private void OpenColorPalette()
        {
            // The flag tells SelectPaletteColor where the chosen color goes; it must be set before
            // the palette can report a pick.
            isSelectingStopButtonColor = false;
            if (colorPaletteDialog != null)
            {
                colorPaletteDialog.SetActive(true);
                colorPaletteDialog.transform.SetAsLastSibling();
            }
            int currentIndex = 0;
            if (editingNodeData != null)
            {
                // OnBreak nodes keep their color in breakColorIndex; every other type uses
                // textColorIndex.
                currentIndex = editingNodeData.type == NodeType.OnBreak ? editingNodeData.breakColorIndex : editingNodeData.textColorIndex;
            }
            UpdateColorCursor(currentIndex);
        }

        private void OpenStopButtonColorPalette()
        {
            isSelectingStopButtonColor = true;
            if (colorPaletteDialog != null)
            {
                colorPaletteDialog.SetActive(true);
                colorPaletteDialog.transform.SetAsLastSibling();
            }
            int currentIndex = editingNodeData != null ? editingNodeData.stopButtonColorIndex : 0;
            UpdateColorCursor(currentIndex);
        }

        private void UpdateColorCursor(int index)
        {
            if (colorCursorFrame == null) return;
            // A missing swatch array, a null swatch or an index outside it hides the cursor
            // instead of throwing.
            if (colorSwatchGos == null || index < 0 || index >= colorSwatchGos.Length || colorSwatchGos[index] == null)
            {
                colorCursorFrame.SetActive(false);
                return;
            }
            // The frame is reparented onto the chosen swatch and stretched to it with 5 units of
            // overhang on every side, so it outlines that swatch.
            colorCursorFrame.transform.SetParent(colorSwatchGos[index].transform, false);
            RectTransform rt = colorCursorFrame.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(-5, -5);
            rt.offsetMax = new Vector2(5, 5);
            // Last sibling so the frame is drawn over the swatch it now belongs to.
            colorCursorFrame.transform.SetAsLastSibling();
            colorCursorFrame.SetActive(true);
        }

        /// <summary>
        /// Draws one edge of the cursor frame from the anchors and offsets given.
        /// </summary>
        private void CreateColorCursorLine(Transform parent, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
        {
            GameObject lineGo = new GameObject("Line", typeof(RectTransform), typeof(Image));
            lineGo.transform.SetParent(parent, false);
            RectTransform rt = lineGo.GetComponent<RectTransform>();
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.offsetMin = oMin;
            rt.offsetMax = oMax;
            Image img = lineGo.GetComponent<Image>();
            img.sprite = null;
            img.color = Color.white;
            // Not a raycast target, so clicks on the frame reach the swatch beneath it.
            img.raycastTarget = false;
        }

        private void SelectPaletteColor(int index)
        {
            if (editingNodeData != null)
            {
                // The stop-button color updates only its preview; the node views are not refreshed
                // on that branch.
                if (isSelectingStopButtonColor)
                {
                    editingNodeData.stopButtonColorIndex = index;
                    if (stopButtonColorPreview != null)
                    {
                        stopButtonColorPreview.color = NodeData.RGB8Colors[index];
                    }
                }
                else
                {
                    if (editingNodeData.type == NodeType.OnBreak)
                    {
                        editingNodeData.breakColorIndex = index;
                    }
                    else
                    {
                        editingNodeData.textColorIndex = index;
                    }
                    if (colorSettingButtonPreview != null)
                    {
                        colorSettingButtonPreview.color = NodeData.RGB8Colors[index];
                    }
                    UpdateVisualsForNode(editingNodeData.id);
                }
            }
            // The palette closes after every pick, and also when no node is being edited.
            if (colorPaletteDialog != null)
            {
                colorPaletteDialog.SetActive(false);
            }
        }

        private void TogglePlayOutline()
        {
            if (editingNodeData != null)
            {
                // The checkmark and the views are both refreshed right after the toggle so they
                // show the new value.
                editingNodeData.showOutlineInPlay = !editingNodeData.showOutlineInPlay;
                UpdateOutlineCheckMark();
                UpdateVisualsForNode(editingNodeData.id);
            }
        }

        private void UpdateOutlineCheckMark()
        {
            if (outlineCheckMark != null && editingNodeData != null)
            {
                outlineCheckMark.SetActive(editingNodeData.showOutlineInPlay);
            }
        }

        /// <summary>
        /// Dropdown order and stored mode differ in the middle: dropdown 2 stores mode 3 and
        /// dropdown 3 stores mode 2. Unknown indices store 0.
        /// </summary>
        private int DropdownIndexToRigidbodyMode(int index)
        {
            switch(index)
            {
                case 0: return 0;
                case 1: return 1;
                case 2: return 3;
                case 3: return 2;
                default: return 0;
            }
        }

        /// <summary>
        /// Exact inverse of DropdownIndexToRigidbodyMode for modes 0 to 3; any other stored mode
        /// shows as dropdown 0.
        /// </summary>
        private int RigidbodyModeToDropdownIndex(int mode)
        {
            switch(mode)
            {
                case 0: return 0;
                case 1: return 1;
                case 3: return 2;
                case 2: return 3;
                default: return 0;
            }
        }

        private void OnRigidbodyModeDropdownChanged(int index)
        {
            if (isInitializingDialog) return;
            if (editingNodeData != null)
            {
                editingNodeData.rigidbodyMode = DropdownIndexToRigidbodyMode(index);
                UpdateVisualsForNode(editingNodeData.id);
            }
        }

        private void UpdateRigidbodyModeDropdown()
        {
            if (rigidbodyModeDropdown != null && editingNodeData != null)
            {
                rigidbodyModeDropdown.value = RigidbodyModeToDropdownIndex(editingNodeData.rigidbodyMode);
            }
        }

        public void StartPlayback()
        {
            if (NodegramStateManager.Instance != null)
            {
                NodegramStateManager.Instance.ChangeMode(AppMode.Play);
            }
        }

        public void StopPlayback()
        {
            if (NodegramStateManager.Instance != null)
            {
                // Play returns to whichever mode was active before it, rather than to a fixed
                // mode.
                NodegramStateManager.Instance.ChangeMode(NodegramStateManager.Instance.PreviousMode);
            }
            
            // リセット
            foreach(var nodeData in document.nodes)
            {
                nodeData.triggerLastInput = 0f;
                nodeData.counterValue = 0f;
                nodeData.triggerCountdown = -1;
                if (nodeData.type == NodeType.Button)
                {
                    nodeData.buttonValue = 0f;
                }
                if (nodeData.type == NodeType.Contact)
                {
                    nodeData.contactValue = 0f;
                }
            }
        }

        private void CreateDefaultNodes()
        {
            // Seeds only an empty document, so loaded work is never overwritten.
            if (document.nodes.Count > 0) return; 

            // The sample graph wires both constants, 10 and 5, into input port 0 of plus_1, and
            // wires the sum into the Text node.
            NodeData c1 = new NodeData { id = "const_1", type = NodeType.Const, position = new Vector2(-560f, 280f), constValue = 10f };
            NodeData c2 = new NodeData { id = "const_2", type = NodeType.Const, position = new Vector2(-560f, -70f), constValue = 5f };
            NodeData plus = new NodeData { id = "plus_1", type = NodeType.Plus, position = new Vector2(-140f, 105f) };
            NodeData print = new NodeData { id = "print_1", type = NodeType.Text, position = new Vector2(350f, 105f), textValue = "Result", fontSize = 100, layoutPosition = new Vector2(0f, 0f) };

            document.nodes.Add(c1); document.nodes.Add(c2); document.nodes.Add(plus); document.nodes.Add(print);
            document.connections.Add(new ConnectionData { outputNodeId = "const_1", outputPortIndex = 0, inputNodeId = "plus_1", inputPortIndex = 0 });
            document.connections.Add(new ConnectionData { outputNodeId = "const_2", outputPortIndex = 0, inputNodeId = "plus_1", inputPortIndex = 0 });
            document.connections.Add(new ConnectionData { outputNodeId = "plus_1", outputPortIndex = 0, inputNodeId = "print_1", inputPortIndex = 0 });
        }
    }
}
