/*
 * Builds, in code, the cluster of UI controls pinned to the top-right corner of a given parent: a
 * play button, a MENU button below it, a grid of menu actions anchored below that, and a stop
 * button drawn over the play button's square. Every element is a new GameObject with a
 * RectTransform whose anchor and pivot sit at its parent's top-right, so anchoredPosition offsets
 * are measured leftward and downward, mostly in 160-unit cells. The play and MENU buttons each
 * carry a GesturePlayButton; the MENU one is handed the menu container and the Image of each
 * action button. The stop button's outline color comes from the document's Setting node, and a
 * final step shows either play and MENU or stop, depending on the current app mode.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Nodegram
{
    public partial class NodegramMain : MonoBehaviour
    {
        /// <summary>
        /// Reads document and BlackFont when it runs, so both should be assigned before it is
        /// called. It writes the playButton, playButtonImage, gesturePlayButton, menuButton,
        /// gestureMenuButton, stopButton, saveButton, loadButton and quitButton fields. Each call
        /// creates a new controller hierarchy under parent rather than reusing an earlier one.
        /// </summary>
        private void SetupTopRightController(Transform parent)
        {
            GameObject controller = new GameObject("TopRightController", typeof(RectTransform));
            // Passing false for worldPositionStays makes the anchor, pivot and position set below
            // count relative to the parent; with true, Unity would keep the object's world
            // placement and rewrite these local values.
            controller.transform.SetParent(parent, false);
            RectTransform ctrlRt = controller.GetComponent<RectTransform>();
            // Anchor and pivot both at (1,1) pin the controller's top-right corner to the parent's
            // top-right corner, so a zero anchoredPosition puts it flush in the corner and its
            // 160x160 square extends left and down from there.
            ctrlRt.anchorMin = new Vector2(1f, 1f);
            ctrlRt.anchorMax = new Vector2(1f, 1f);
            ctrlRt.pivot = new Vector2(1f, 1f);
            ctrlRt.anchoredPosition = Vector2.zero;
            ctrlRt.sizeDelta = new Vector2(160f, 160f);

            // Play Button
            playButton = new GameObject("PlayButton", typeof(RectTransform), typeof(Image), typeof(GesturePlayButton));
            playButton.transform.SetParent(controller.transform, false);
            RectTransform playRt = playButton.GetComponent<RectTransform>();
            playRt.anchorMin = new Vector2(1f, 1f);
            playRt.anchorMax = new Vector2(1f, 1f);
            playRt.pivot = new Vector2(1f, 1f);
            playRt.anchoredPosition = Vector2.zero;
            // The play square fills the controller exactly: it has the same 160x160 size and the
            // same top-right origin.
            playRt.sizeDelta = new Vector2(160f, 160f);

            playButtonImage = playButton.GetComponent<Image>();
            // A null sprite makes the Image draw a flat rectangle in its color, so the button is a
            // plain green square with the glyph on top.
            playButtonImage.sprite = null;
            playButtonImage.color = new Color(0.2f, 0.8f, 0.4f);

            GameObject playIconGO = new GameObject("Icon", typeof(RectTransform), typeof(Text));
            playIconGO.transform.SetParent(playButton.transform, false);
            RectTransform playIconRt = playIconGO.GetComponent<RectTransform>();
            playIconRt.anchorMin = new Vector2(0.5f, 0.5f);
            playIconRt.anchorMax = new Vector2(0.5f, 0.5f);
            playIconRt.pivot = new Vector2(0.5f, 0.5f);
            playIconRt.anchoredPosition = new Vector2(0f, 10f); // Compensate triangle shift
            playIconRt.sizeDelta = new Vector2(160f, 160f);

            Text playText = playIconGO.GetComponent<Text>();
            playText.text = "▶";
            playText.font = BlackFont;
            // A 128-point glyph sits in a 160-unit box; the Overflow wrap modes below let the
            // glyph draw past the rect instead of being wrapped or cut off if it does not fit.
            playText.fontSize = 128;
            playText.color = Color.white;
            playText.alignment = TextAnchor.MiddleCenter;
            playText.horizontalOverflow = HorizontalWrapMode.Overflow;
            playText.verticalOverflow = VerticalWrapMode.Overflow;

            gesturePlayButton = playButton.GetComponent<GesturePlayButton>();
            // menuMode false marks this GesturePlayButton as the play control. The MENU button's
            // instance gets true, and only that instance receives the menu container and action
            // references further down.
            gesturePlayButton.menuMode = false;

            // Menu Button (for Editor mode)
            menuButton = new GameObject("MenuButton", typeof(RectTransform), typeof(Image), typeof(GesturePlayButton));
            menuButton.transform.SetParent(controller.transform, false);
            RectTransform menuRt = menuButton.GetComponent<RectTransform>();
            menuRt.anchorMin = new Vector2(1f, 1f);
            menuRt.anchorMax = new Vector2(1f, 1f);
            menuRt.pivot = new Vector2(1f, 1f);
            // A y of -160 places the MENU square directly below the play square: its top edge
            // starts where the play button's bottom edge ends.
            menuRt.anchoredPosition = new Vector2(0f, -160f);
            menuRt.sizeDelta = new Vector2(160f, 160f);

            Image menuBg = menuButton.GetComponent<Image>();
            menuBg.sprite = null;
            menuBg.color = new Color(0.6f, 0.66f, 0.74f);

            GameObject menuLabelGO = new GameObject("Label", typeof(RectTransform), typeof(Text));
            menuLabelGO.transform.SetParent(menuButton.transform, false);
            RectTransform menuLabelRt = menuLabelGO.GetComponent<RectTransform>();
            menuLabelRt.anchorMin = new Vector2(0.5f, 0.5f);
            menuLabelRt.anchorMax = new Vector2(0.5f, 0.5f);
            menuLabelRt.pivot = new Vector2(0.5f, 0.5f);
            menuLabelRt.anchoredPosition = Vector2.zero;
            menuLabelRt.sizeDelta = new Vector2(160f, 160f);
            menuLabelRt.localScale = new Vector3(1f, 1f, 1f);

            Text menuText = menuLabelGO.GetComponent<Text>();
            menuText.text = "MENU";
            menuText.font = BlackFont;
            menuText.fontSize = 56;
            menuText.color = Color.white;
            menuText.alignment = TextAnchor.MiddleCenter;
            menuText.horizontalOverflow = HorizontalWrapMode.Overflow;
            menuText.verticalOverflow = VerticalWrapMode.Overflow;

            gestureMenuButton = menuButton.GetComponent<GesturePlayButton>();
            // Both buttons share the GesturePlayButton type; this flag is the only setting here
            // that tells the two instances apart.
            gestureMenuButton.menuMode = true;

            // Gesture Menu Container (hidden by default)
            GameObject menuContainer = new GameObject("GestureMenu", typeof(RectTransform));
            menuContainer.transform.SetParent(controller.transform, false);
            RectTransform menuContRt = menuContainer.GetComponent<RectTransform>();
            menuContRt.anchorMin = new Vector2(1f, 1f);
            menuContRt.anchorMax = new Vector2(1f, 1f);
            menuContRt.pivot = new Vector2(1f, 1f);
            // The container shares the MENU button's origin, so its cell at offset (0,0) coincides
            // with the MENU square. The action buttons are placed in other 160-unit cells of its
            // 640x640 area; for example, x -160 is one cell left of MENU and y -320 is two cells
            // down.
            menuContRt.anchoredPosition = new Vector2(0f, -160f);
            menuContRt.sizeDelta = new Vector2(640f, 640f);

            // Undo Button
            GameObject undoButton = new GameObject("UndoButton", typeof(RectTransform), typeof(Image));
            undoButton.transform.SetParent(menuContainer.transform, false);
            RectTransform undoRt = undoButton.GetComponent<RectTransform>();
            undoRt.anchorMin = new Vector2(1f, 1f);
            undoRt.anchorMax = new Vector2(1f, 1f);
            undoRt.pivot = new Vector2(1f, 1f);
            // Undo sits one cell left of the container's origin, immediately left of the MENU
            // square.
            undoRt.anchoredPosition = new Vector2(-160f, 0f);
            undoRt.sizeDelta = new Vector2(160f, 160f);
            undoButton.GetComponent<Image>().sprite = null;
            undoButton.GetComponent<Image>().color = new Color(0.8f, 0.8f, 0.8f);

            GameObject undoIconGO = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            undoIconGO.transform.SetParent(undoButton.transform, false);
            RectTransform undoIconRt = undoIconGO.GetComponent<RectTransform>();
            undoIconRt.anchorMin = new Vector2(0.5f, 0.5f);
            undoIconRt.anchorMax = new Vector2(0.5f, 0.5f);
            undoIconRt.pivot = new Vector2(0.5f, 0.5f);
            undoIconRt.anchoredPosition = Vector2.zero;
            // The icon is a centered 128x128 child, which leaves a 16-unit gray margin on each
            // side of the 160 square.
            undoIconRt.sizeDelta = new Vector2(128f, 128f);
            Image undoIconImage = undoIconGO.GetComponent<Image>();
            // Resources.Load looks the sprite up by name under a Resources folder. If nothing is
            // found it returns null, and the icon then draws as a plain white square.
            undoIconImage.sprite = Resources.Load<Sprite>("undo");
            undoIconImage.color = Color.white;

            // Redo Button
            GameObject redoButton = new GameObject("RedoButton", typeof(RectTransform), typeof(Image));
            redoButton.transform.SetParent(menuContainer.transform, false);
            RectTransform redoRt = redoButton.GetComponent<RectTransform>();
            redoRt.anchorMin = new Vector2(1f, 1f);
            redoRt.anchorMax = new Vector2(1f, 1f);
            redoRt.pivot = new Vector2(1f, 1f);
            // Redo sits two cells left of MENU, next to Undo in the top row.
            redoRt.anchoredPosition = new Vector2(-320f, 0f);
            redoRt.sizeDelta = new Vector2(160f, 160f);
            redoButton.GetComponent<Image>().sprite = null;
            redoButton.GetComponent<Image>().color = new Color(0.8f, 0.8f, 0.8f);

            GameObject redoIconGO = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            redoIconGO.transform.SetParent(redoButton.transform, false);
            RectTransform redoIconRt = redoIconGO.GetComponent<RectTransform>();
            redoIconRt.anchorMin = new Vector2(0.5f, 0.5f);
            redoIconRt.anchorMax = new Vector2(0.5f, 0.5f);
            redoIconRt.pivot = new Vector2(0.5f, 0.5f);
            redoIconRt.anchoredPosition = Vector2.zero;
            redoIconRt.sizeDelta = new Vector2(128f, 128f);
            Image redoIconImage = redoIconGO.GetComponent<Image>();
            redoIconImage.sprite = Resources.Load<Sprite>("redo");
            redoIconImage.color = Color.white;

            // Edit Button
            GameObject editButton = new GameObject("EditButton", typeof(RectTransform), typeof(Image));
            editButton.transform.SetParent(menuContainer.transform, false);
            RectTransform editRt = editButton.GetComponent<RectTransform>();
            editRt.anchorMin = new Vector2(1f, 1f);
            editRt.anchorMax = new Vector2(1f, 1f);
            editRt.pivot = new Vector2(1f, 1f);
            // An offset of (0,-160) is the cell directly under the MENU square.
            editRt.anchoredPosition = new Vector2(0f, -160f);
            editRt.sizeDelta = new Vector2(160f, 160f);
            editButton.GetComponent<Image>().sprite = null;
            editButton.GetComponent<Image>().color = new Color(0.8f, 0.8f, 0.8f);

            GameObject editIconGO = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            editIconGO.transform.SetParent(editButton.transform, false);
            RectTransform editIconRt = editIconGO.GetComponent<RectTransform>();
            editIconRt.anchorMin = new Vector2(0.5f, 0.5f);
            editIconRt.anchorMax = new Vector2(0.5f, 0.5f);
            editIconRt.pivot = new Vector2(0.5f, 0.5f);
            editIconRt.anchoredPosition = Vector2.zero;
            // This icon is 140 units square rather than 128, leaving a 10-unit margin instead of
            // 16.
            editIconRt.sizeDelta = new Vector2(140f, 140f);
            Image editIconImage = editIconGO.GetComponent<Image>();
            editIconImage.sprite = Resources.Load<Sprite>("edit");
            editIconImage.color = Color.white;

            // Layout Button
            GameObject layoutButton = new GameObject("LayoutButton", typeof(RectTransform), typeof(Image));
            layoutButton.transform.SetParent(menuContainer.transform, false);
            RectTransform layoutRt = layoutButton.GetComponent<RectTransform>();
            layoutRt.anchorMin = new Vector2(1f, 1f);
            layoutRt.anchorMax = new Vector2(1f, 1f);
            layoutRt.pivot = new Vector2(1f, 1f);
            layoutRt.anchoredPosition = new Vector2(0f, -160f);
            layoutRt.sizeDelta = new Vector2(160f, 160f);
            layoutButton.GetComponent<Image>().sprite = null;
            layoutButton.GetComponent<Image>().color = new Color(0.8f, 0.8f, 0.8f);

            GameObject layoutIconGO = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            layoutIconGO.transform.SetParent(layoutButton.transform, false);
            RectTransform layoutIconRt = layoutIconGO.GetComponent<RectTransform>();
            layoutIconRt.anchorMin = new Vector2(0.5f, 0.5f);
            layoutIconRt.anchorMax = new Vector2(0.5f, 0.5f);
            layoutIconRt.pivot = new Vector2(0.5f, 0.5f);
            layoutIconRt.anchoredPosition = Vector2.zero;
            layoutIconRt.sizeDelta = new Vector2(128f, 128f);
            Image layoutIconImage = layoutIconGO.GetComponent<Image>();
            layoutIconImage.sprite = Resources.Load<Sprite>("layout");
            layoutIconImage.color = Color.white;

            // Undo/Redo/Layout/Edit references
            gestureMenuButton.menuContainer = menuContainer;
            gestureMenuButton.undoButton = undoButton.GetComponent<Image>();
            gestureMenuButton.redoButton = redoButton.GetComponent<Image>();
            gestureMenuButton.layoutButton = layoutButton.GetComponent<Image>();
            gestureMenuButton.editButton = editButton.GetComponent<Image>();

            // Stop Button
            GameObject stopButton = new GameObject("StopButton", typeof(RectTransform), typeof(Image), typeof(Button));
            stopButton.transform.SetParent(controller.transform, false);
            RectTransform stopRt = stopButton.GetComponent<RectTransform>();
            stopRt.anchorMin = new Vector2(1f, 1f);
            stopRt.anchorMax = new Vector2(1f, 1f);
            stopRt.pivot = new Vector2(1f, 1f);
            // It has the same origin and size as the play button. The two occupy one square, and
            // the final step keeps only one of them active.
            stopRt.anchoredPosition = Vector2.zero;
            stopRt.sizeDelta = new Vector2(160f, 160f);

            Image stopImg = stopButton.GetComponent<Image>();
            stopImg.sprite = null;
            // Alpha 0 hides the background, but with raycastTarget true the whole 160x160 square
            // still receives clicks. The outline strips below turn off their own raycasts, so they
            // never catch a click aimed at this Image.
            stopImg.color = new Color(1f, 1f, 1f, 0f);
            stopImg.raycastTarget = true;

            // The outline is four strips centered on the button, each placed sideLength/2 = 65
            // from the center. With a thickness of 5, each side covers 62.5 to 67.5 from the
            // center, giving a square about 135 units across inside the 160 button.
            float borderThickness = 5f;
            float sideLength = 130f;

            // Top border
            GameObject topB = new GameObject("BorderTop", typeof(RectTransform), typeof(Image));
            topB.transform.SetParent(stopButton.transform, false);
            RectTransform topRt = topB.GetComponent<RectTransform>();
            topRt.anchorMin = new Vector2(0.5f, 0.5f);
            topRt.anchorMax = new Vector2(0.5f, 0.5f);
            topRt.pivot = new Vector2(0.5f, 0.5f);
            // The top strip is 130 wide and 5 tall at y +65. Bottom mirrors it at -65, and the
            // left and right strips swap width and height to 5x130 at x ±65.
            topRt.anchoredPosition = new Vector2(0f, sideLength / 2f);
            topRt.sizeDelta = new Vector2(sideLength, borderThickness);
            topB.GetComponent<Image>().color = Color.white;
            topB.GetComponent<Image>().raycastTarget = false;

            // Bottom border
            GameObject bottomB = new GameObject("BorderBottom", typeof(RectTransform), typeof(Image));
            bottomB.transform.SetParent(stopButton.transform, false);
            RectTransform bottomRt = bottomB.GetComponent<RectTransform>();
            bottomRt.anchorMin = new Vector2(0.5f, 0.5f);
            bottomRt.anchorMax = new Vector2(0.5f, 0.5f);
            bottomRt.pivot = new Vector2(0.5f, 0.5f);
            bottomRt.anchoredPosition = new Vector2(0f, -sideLength / 2f);
            bottomRt.sizeDelta = new Vector2(sideLength, borderThickness);
            bottomB.GetComponent<Image>().color = Color.white;
            bottomB.GetComponent<Image>().raycastTarget = false;

            // Left border
            GameObject leftB = new GameObject("BorderLeft", typeof(RectTransform), typeof(Image));
            leftB.transform.SetParent(stopButton.transform, false);
            RectTransform leftRt = leftB.GetComponent<RectTransform>();
            leftRt.anchorMin = new Vector2(0.5f, 0.5f);
            leftRt.anchorMax = new Vector2(0.5f, 0.5f);
            leftRt.pivot = new Vector2(0.5f, 0.5f);
            leftRt.anchoredPosition = new Vector2(-sideLength / 2f, 0f);
            // The vertical strips use borderThickness as width and sideLength as height, the
            // reverse of the horizontal ones.
            leftRt.sizeDelta = new Vector2(borderThickness, sideLength);
            leftB.GetComponent<Image>().color = Color.white;
            leftB.GetComponent<Image>().raycastTarget = false;

            // Right border
            GameObject rightB = new GameObject("BorderRight", typeof(RectTransform), typeof(Image));
            rightB.transform.SetParent(stopButton.transform, false);
            RectTransform rightRt = rightB.GetComponent<RectTransform>();
            rightRt.anchorMin = new Vector2(0.5f, 0.5f);
            rightRt.anchorMax = new Vector2(0.5f, 0.5f);
            rightRt.pivot = new Vector2(0.5f, 0.5f);
            rightRt.anchoredPosition = new Vector2(sideLength / 2f, 0f);
            rightRt.sizeDelta = new Vector2(borderThickness, sideLength);
            rightB.GetComponent<Image>().color = Color.white;
            rightB.GetComponent<Image>().raycastTarget = false;

            // The lambda calls StopPlayback on each click. The listener is attached at creation,
            // so the button responds whenever it is active.
            stopButton.GetComponent<Button>().onClick.AddListener(() => StopPlayback());
            // The local variable shadows the field of the same name, so this. is needed to store
            // the reference on the instance.
            this.stopButton = stopButton;
            
            // Apply stop button color from the document settings
            if (document != null)
            {
                // List.Find returns the first node whose type is Setting, or null if there is
                // none; in that case the outline keeps its default white.
                NodeData settingNode = document.nodes.Find(n => n.type == NodeType.Setting);
                // The index is checked against the RGB8Colors length before use, so a negative or
                // too-large value skips recoloring rather than throwing.
                if (settingNode != null && settingNode.stopButtonColorIndex >= 0 && settingNode.stopButtonColorIndex < NodeData.RGB8Colors.Length)
                {
                    Color borderColor = NodeData.RGB8Colors[settingNode.stopButtonColorIndex];
                    // The strips are found again by their GameObject names, so renaming BorderTop
                    // or the others above would leave them white without error. Each lookup is
                    // null-checked before its color is set.
                    Transform borderTop = stopButton.transform.Find("BorderTop");
                    Transform borderBottom = stopButton.transform.Find("BorderBottom");
                    Transform borderLeft = stopButton.transform.Find("BorderLeft");
                    Transform borderRight = stopButton.transform.Find("BorderRight");
                    
                    if (borderTop != null) borderTop.GetComponent<Image>().color = borderColor;
                    if (borderBottom != null) borderBottom.GetComponent<Image>().color = borderColor;
                    if (borderLeft != null) borderLeft.GetComponent<Image>().color = borderColor;
                    if (borderRight != null) borderRight.GetComponent<Image>().color = borderColor;
                }
            }
            
            // Save Button
            GameObject saveBtn = new GameObject("SaveButton", typeof(RectTransform), typeof(Image));
            saveBtn.transform.SetParent(menuContainer.transform, false);
            RectTransform saveRt = saveBtn.GetComponent<RectTransform>();
            saveRt.anchorMin = new Vector2(1f, 1f);
            saveRt.anchorMax = new Vector2(1f, 1f);
            saveRt.pivot = new Vector2(1f, 1f);
            saveRt.anchoredPosition = new Vector2(-160f, -160f);
            saveRt.sizeDelta = new Vector2(160f, 160f);
            
            Image saveImage = saveBtn.GetComponent<Image>();
            saveImage.sprite = null;
            saveImage.color = new Color(0.8f, 0.8f, 0.8f);
            
            GameObject saveLabel = new GameObject("Label", typeof(RectTransform), typeof(Text));
            saveLabel.transform.SetParent(saveBtn.transform, false);
            RectTransform saveLabelRt = saveLabel.GetComponent<RectTransform>();
            // Anchors from 0 to 1 with a zero sizeDelta stretch the label over its whole button,
            // unlike the fixed-size, centered labels of play and MENU.
            saveLabelRt.anchorMin = Vector2.zero;
            saveLabelRt.anchorMax = Vector2.one;
            saveLabelRt.sizeDelta = Vector2.zero;
            saveLabelRt.anchoredPosition = Vector2.zero;
            
            Text saveText = saveLabel.GetComponent<Text>();
            saveText.text = "SAVE";
            saveText.font = BlackFont;
            saveText.fontSize = 55;
            saveText.color = new Color(0.9f, 0.2f, 0.2f);
            saveText.alignment = TextAnchor.MiddleCenter;
            saveText.horizontalOverflow = HorizontalWrapMode.Overflow;
            saveText.verticalOverflow = VerticalWrapMode.Overflow;
            // The field stores the Image, not the GameObject; this Image is what
            // gestureMenuButton.saveButton receives below.
            saveButton = saveImage;

            // Load Button
            GameObject loadBtn = new GameObject("LoadButton", typeof(RectTransform), typeof(Image));
            loadBtn.transform.SetParent(menuContainer.transform, false);
            RectTransform loadRt = loadBtn.GetComponent<RectTransform>();
            loadRt.anchorMin = new Vector2(1f, 1f);
            loadRt.anchorMax = new Vector2(1f, 1f);
            loadRt.pivot = new Vector2(1f, 1f);
            loadRt.anchoredPosition = new Vector2(-160f, -320f);
            loadRt.sizeDelta = new Vector2(160f, 160f);
            
            Image loadImage = loadBtn.GetComponent<Image>();
            loadImage.sprite = null;
            loadImage.color = new Color(0.8f, 0.8f, 0.8f);
            
            GameObject loadLabel = new GameObject("Label", typeof(RectTransform), typeof(Text));
            loadLabel.transform.SetParent(loadBtn.transform, false);
            RectTransform loadLabelRt = loadLabel.GetComponent<RectTransform>();
            loadLabelRt.anchorMin = Vector2.zero;
            loadLabelRt.anchorMax = Vector2.one;
            loadLabelRt.sizeDelta = Vector2.zero;
            loadLabelRt.anchoredPosition = Vector2.zero;
            
            Text loadText = loadLabel.GetComponent<Text>();
            loadText.text = "LOAD";
            loadText.font = BlackFont;
            loadText.fontSize = 55;
            loadText.color = new Color(0.25f, 0.5f, 0.95f);
            loadText.alignment = TextAnchor.MiddleCenter;
            loadText.horizontalOverflow = HorizontalWrapMode.Overflow;
            loadText.verticalOverflow = VerticalWrapMode.Overflow;
            // Like saveButton, the loadButton field holds the button's Image for the menu
            // hand-off.
            loadButton = loadImage;

            // Quit Button
            GameObject quitBtn = new GameObject("QuitButton", typeof(RectTransform), typeof(Image));
            quitBtn.transform.SetParent(menuContainer.transform, false);
            RectTransform quitRt = quitBtn.GetComponent<RectTransform>();
            quitRt.anchorMin = new Vector2(1f, 1f);
            quitRt.anchorMax = new Vector2(1f, 1f);
            quitRt.pivot = new Vector2(1f, 1f);
            quitRt.anchoredPosition = new Vector2(-160f, -480f);
            quitRt.sizeDelta = new Vector2(160f, 160f);
            
            Image quitImage = quitBtn.GetComponent<Image>();
            quitImage.sprite = null;
            quitImage.color = new Color(0.8f, 0.8f, 0.8f);
            
            GameObject quitLabel = new GameObject("Label", typeof(RectTransform), typeof(Text));
            quitLabel.transform.SetParent(quitBtn.transform, false);
            RectTransform quitLabelRt = quitLabel.GetComponent<RectTransform>();
            quitLabelRt.anchorMin = Vector2.zero;
            quitLabelRt.anchorMax = Vector2.one;
            quitLabelRt.sizeDelta = Vector2.zero;
            quitLabelRt.anchoredPosition = Vector2.zero;
            
            Text quitText = quitLabel.GetComponent<Text>();
            quitText.text = "QUIT";
            quitText.font = BlackFont;
            quitText.fontSize = 55;
            quitText.color = new Color(0.55f, 0.1f, 0.6f);
            quitText.alignment = TextAnchor.MiddleCenter;
            quitText.horizontalOverflow = HorizontalWrapMode.Overflow;
            quitText.verticalOverflow = VerticalWrapMode.Overflow;
            // The quitButton field likewise holds the Image, at the bottom of the column at y
            // -480.
            quitButton = quitImage;

            // Fit Button
            GameObject fitButton = new GameObject("FitButton", typeof(RectTransform), typeof(Image));
            fitButton.transform.SetParent(menuContainer.transform, false);
            RectTransform fitRt = fitButton.GetComponent<RectTransform>();
            fitRt.anchorMin = new Vector2(1f, 1f);
            fitRt.anchorMax = new Vector2(1f, 1f);
            fitRt.pivot = new Vector2(1f, 1f);
            // Fit and Refresh sit two cells left of MENU, under Redo, at y -160 and -320.
            fitRt.anchoredPosition = new Vector2(-320f, -160f);
            fitRt.sizeDelta = new Vector2(160f, 160f);
            
            Image fitImage = fitButton.GetComponent<Image>();
            fitImage.sprite = null;
            fitImage.color = new Color(0.8f, 0.8f, 0.8f);
            
            GameObject fitLabel = new GameObject("Label", typeof(RectTransform), typeof(Text));
            fitLabel.transform.SetParent(fitButton.transform, false);
            RectTransform fitLabelRt = fitLabel.GetComponent<RectTransform>();
            fitLabelRt.anchorMin = Vector2.zero;
            fitLabelRt.anchorMax = Vector2.one;
            fitLabelRt.sizeDelta = Vector2.zero;
            fitLabelRt.anchoredPosition = Vector2.zero;
            
            Text fitText = fitLabel.GetComponent<Text>();
            fitText.text = "[FIT]";
            fitText.font = BlackFont;
            fitText.fontSize = 55;
            fitText.color = new Color(0.05f, 0.45f, 0.12f);
            fitText.alignment = TextAnchor.MiddleCenter;
            fitText.horizontalOverflow = HorizontalWrapMode.Overflow;
            fitText.verticalOverflow = VerticalWrapMode.Overflow;

            // Refresh Button
            GameObject refreshButton = new GameObject("RefreshButton", typeof(RectTransform), typeof(Image));
            refreshButton.transform.SetParent(menuContainer.transform, false);
            RectTransform refreshRt = refreshButton.GetComponent<RectTransform>();
            refreshRt.anchorMin = new Vector2(1f, 1f);
            refreshRt.anchorMax = new Vector2(1f, 1f);
            refreshRt.pivot = new Vector2(1f, 1f);
            refreshRt.anchoredPosition = new Vector2(-320f, -320f);
            refreshRt.sizeDelta = new Vector2(160f, 160f);
            refreshButton.GetComponent<Image>().sprite = null;
            refreshButton.GetComponent<Image>().color = new Color(0.8f, 0.8f, 0.8f);

            GameObject refreshIconGO = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            refreshIconGO.transform.SetParent(refreshButton.transform, false);
            RectTransform refreshIconRt = refreshIconGO.GetComponent<RectTransform>();
            refreshIconRt.anchorMin = new Vector2(0.5f, 0.5f);
            refreshIconRt.anchorMax = new Vector2(0.5f, 0.5f);
            refreshIconRt.pivot = new Vector2(0.5f, 0.5f);
            refreshIconRt.anchoredPosition = Vector2.zero;
            refreshIconRt.sizeDelta = new Vector2(128f, 128f);
            Image refreshIconImage = refreshIconGO.GetComponent<Image>();
            // The icon uses the same Resources lookup as undo and redo, here under the name
            // "reload", with the same white-square result if it is missing.
            refreshIconImage.sprite = Resources.Load<Sprite>("reload");
            refreshIconImage.color = Color.white;

            // Assign menu references
            gestureMenuButton.saveButton = saveButton;
            gestureMenuButton.loadButton = loadButton;
            gestureMenuButton.quitButton = quitButton;
            gestureMenuButton.fitButton = fitButton.GetComponent<Image>();
            gestureMenuButton.refreshButton = refreshButton.GetComponent<Image>();

            // Play and MENU buttons are visible unless in Play mode
            bool isPlaying = NodegramStateManager.Instance != null && NodegramStateManager.Instance.CurrentMode == AppMode.Play;
            // Play and MENU get the opposite state to stop, so in Play mode only the stop outline
            // occupies the shared corner square. The menu container's visibility is not changed
            // here.
            playButton.SetActive(!isPlaying);
            if (menuButton != null) menuButton.SetActive(!isPlaying);
            stopButton.SetActive(isPlaying);
        }
    }
}
