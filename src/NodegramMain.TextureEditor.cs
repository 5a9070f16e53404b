/*
 * Builds and drives a full-screen 16×16 pixel editor for a texture node, plus the create-node
 * panel and a newline-separated list of save slots kept in PlayerPrefs. A texture is 256 ints in
 * row-major order, and each int is either an index into NodeData.RGB8Colors or -1 for empty.
 * OpenTextureEditor binds a node and redraws the grid. Pointer events on the cells call
 * PaintTextureCell, which writes one pixel, recolors that cell and invalidates the node's sprite.
 * CloseTextureEditor hides the panel and records one undo step, while the draw/erase mode and the
 * selected color index are shared fields read by the painting path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Nodegram
{
    public partial class NodegramMain : MonoBehaviour
    {
        /// <summary>
        /// Builds every texture editor widget once and leaves the panel hidden until
        /// OpenTextureEditor shows it. textureEditCells must already have at least 256 slots,
        /// because each cell Image is stored into it by index.
        /// </summary>
        private void SetupTextureEditorUI(Transform parent)
        {
            textureEditPanel = CreateFullScreenPanel("TextureEditPanel", parent);
            textureEditPanel.GetComponent<Image>().color = new Color(0.10f, 0.10f, 0.12f, 1f);
            textureEditPanel.GetComponent<Image>().sprite = null;

            // 16x16 grid host
            GameObject gridObj = new GameObject("TexGrid", typeof(RectTransform), typeof(GridLayoutGroup));
            gridObj.transform.SetParent(textureEditPanel.transform, false);
            RectTransform gridRt = gridObj.GetComponent<RectTransform>();
            gridRt.anchorMin = new Vector2(0.5f, 0.5f);
            gridRt.anchorMax = new Vector2(0.5f, 0.5f);
            gridRt.pivot = new Vector2(0.5f, 0.5f);
            // Each cell is 56 units, so the grid is 56 × 16 = 896 units square, centered on the
            // panel and shifted up by 60 units.
            float cell = 56f;
            gridRt.sizeDelta = new Vector2(cell * 16, cell * 16);
            gridRt.anchoredPosition = new Vector2(0f, 60f);

            GridLayoutGroup glg = gridObj.GetComponent<GridLayoutGroup>();
            glg.cellSize = new Vector2(cell, cell);
            glg.spacing = Vector2.zero;
            glg.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // A fixed count of 16 columns wraps the layout after every 16 children, so child i
            // lands at row i / 16 and column i % 16. This matches the row-major order of the pixel
            // array.
            glg.constraintCount = 16;

            for (int i = 0; i < 256; i++)
            {
                // Copies the loop variable so each handler keeps its own cell index. Without the
                // copy, the lambdas would share i and all see its final value, 256.
                int idx = i;
                GameObject cellObj = new GameObject("Cell" + i, typeof(RectTransform), typeof(Image));
                cellObj.transform.SetParent(gridObj.transform, false);
                Image cellImg = cellObj.GetComponent<Image>();
                cellImg.sprite = null;
                // Checkerboard shade for an empty cell, where adding the row number flips the
                // parity on every row. For example, cell 0 gives 0 (darker), cell 1 gives 1
                // (lighter), and cell 16 gives 16 + 1 = 17 (lighter), so row 1 starts with the
                // opposite shade to row 0. RefreshTextureCell repeats this formula.
                cellImg.color = ((i + (i / 16)) % 2 == 0)
                    ? new Color(0.22f, 0.22f, 0.26f)
                    : new Color(0.28f, 0.28f, 0.32f);
                // The cell must be a raycast target for its EventTrigger to receive pointer
                // events.
                cellImg.raycastTarget = true;
                textureEditCells[i] = cellImg;

                EventTrigger trig = cellObj.AddComponent<EventTrigger>();

                var down = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
                down.callback.AddListener((BaseEventData _) =>
                {
                    // A press starts a stroke and paints this cell. While isTexturePainting stays
                    // true, moving the pointer onto other cells paints them through the
                    // PointerEnter handler below. CloseTextureEditor clears the flag.
                    isTexturePainting = true;
                    PaintTextureCell(idx);
                });
                trig.triggers.Add(down);

                var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
                enter.callback.AddListener((BaseEventData _) =>
                {
                    if (isTexturePainting) PaintTextureCell(idx);
                });
                trig.triggers.Add(enter);
            }

            // 좌상단 빅 버튼 "DRAW"
            GameObject drawBtn = new GameObject("TexDrawBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            // The tool buttons share one column at the top-left corner, each 280 by 110, stepped
            // downward: DRAW at -30, ERASE at -150, MIRROR at -270 and the color box at -400.
            drawBtn.transform.SetParent(textureEditPanel.transform, false);
            RectTransform drawBtnRt = drawBtn.GetComponent<RectTransform>();
            drawBtnRt.anchorMin = new Vector2(0f, 1f);
            drawBtnRt.anchorMax = new Vector2(0f, 1f);
            drawBtnRt.pivot = new Vector2(0f, 1f);
            drawBtnRt.anchoredPosition = new Vector2(30f, -30f);
            drawBtnRt.sizeDelta = new Vector2(280f, 110f);
            // Kept so SetTextureMode can recolor DRAW and ERASE to show which mode is active.
            textureDrawButtonImage = drawBtn.GetComponent<Image>();
            GameObject drawTxt = CreateTextObject("Text", "DRAW", 48, Color.white, TextAnchor.MiddleCenter);
            drawTxt.transform.SetParent(drawBtn.transform, false);
            StretchToParent(drawTxt.GetComponent<RectTransform>());
            drawBtn.GetComponent<Button>().onClick.AddListener(() => SetTextureMode(true));

            // 좌상단 빅 버튼 "ERASE"
            GameObject eraseBtn = new GameObject("TexEraseBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            eraseBtn.transform.SetParent(textureEditPanel.transform, false);
            RectTransform eraseBtnRt = eraseBtn.GetComponent<RectTransform>();
            eraseBtnRt.anchorMin = new Vector2(0f, 1f);
            eraseBtnRt.anchorMax = new Vector2(0f, 1f);
            eraseBtnRt.pivot = new Vector2(0f, 1f);
            eraseBtnRt.anchoredPosition = new Vector2(30f, -150f);
            eraseBtnRt.sizeDelta = new Vector2(280f, 110f);
            textureEraseButtonImage = eraseBtn.GetComponent<Image>();
            GameObject eraseTxt = CreateTextObject("Text", "ERASE", 48, Color.white, TextAnchor.MiddleCenter);
            eraseTxt.transform.SetParent(eraseBtn.transform, false);
            StretchToParent(eraseTxt.GetComponent<RectTransform>());
            eraseBtn.GetComponent<Button>().onClick.AddListener(() => SetTextureMode(false));

            // 좌상단 빅 버튼 "MIRROR"
            GameObject mirrorBtn = new GameObject("TexMirrorBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            mirrorBtn.transform.SetParent(textureEditPanel.transform, false);
            RectTransform mirrorBtnRt = mirrorBtn.GetComponent<RectTransform>();
            mirrorBtnRt.anchorMin = new Vector2(0f, 1f);
            mirrorBtnRt.anchorMax = new Vector2(0f, 1f);
            mirrorBtnRt.pivot = new Vector2(0f, 1f);
            mirrorBtnRt.anchoredPosition = new Vector2(30f, -270f);
            mirrorBtnRt.sizeDelta = new Vector2(280f, 110f);
            // MIRROR has no mode of its own, so it keeps the same grey that SetTextureMode gives
            // the inactive button.
            mirrorBtn.GetComponent<Image>().color = new Color(0.3f, 0.3f, 0.35f);
            GameObject mirrorTxt = CreateTextObject("Text", "MIRROR", 44, Color.white, TextAnchor.MiddleCenter);
            mirrorTxt.transform.SetParent(mirrorBtn.transform, false);
            StretchToParent(mirrorTxt.GetComponent<RectTransform>());
            mirrorBtn.GetComponent<Button>().onClick.AddListener(() => MirrorCurrentTexture());

            // 좌상단 빅 버튼 "[COLOR]" - 현재 색상 미리보기 박스 + 클릭 시 팔레트 토글
            GameObject colorBtn = new GameObject("TexColorBox", typeof(RectTransform), typeof(Image), typeof(Button));
            colorBtn.transform.SetParent(textureEditPanel.transform, false);
            RectTransform colorBtnRt = colorBtn.GetComponent<RectTransform>();
            colorBtnRt.anchorMin = new Vector2(0f, 1f);
            colorBtnRt.anchorMax = new Vector2(0f, 1f);
            colorBtnRt.pivot = new Vector2(0f, 1f);
            colorBtnRt.anchoredPosition = new Vector2(30f, -400f);
            colorBtnRt.sizeDelta = new Vector2(280f, 110f);
            // This Image shows the selected palette color, set by UpdateSelectedColorBox. Clicking
            // it shows or hides the palette.
            textureColorBoxImage = colorBtn.GetComponent<Image>();
            colorBtn.GetComponent<Button>().onClick.AddListener(() =>
            {
                if (texturePaletteObj != null) texturePaletteObj.SetActive(!texturePaletteObj.activeSelf);
            });

            // RGB8 팔레트 (숨김, 버튼으로 토글)
            texturePaletteObj = new GameObject("TexPalette", typeof(RectTransform), typeof(Image), typeof(GridLayoutGroup));
            // The palette sits centered over the grid and is sized from the number of colors: at
            // most 13 columns, with enough rows to hold every color.
            texturePaletteObj.transform.SetParent(textureEditPanel.transform, false);
            RectTransform palRt = texturePaletteObj.GetComponent<RectTransform>();
            palRt.anchorMin = new Vector2(0.5f, 0.5f);
            palRt.anchorMax = new Vector2(0.5f, 0.5f);
            palRt.pivot = new Vector2(0.5f, 0.5f);
            palRt.anchoredPosition = new Vector2(0f, 0f);
            int palCols = Mathf.Min(NodeData.RGB8Colors.Length, 13);
            const float palCellSize = 102f;
            // Rounded up so a partial last row still gets space. For example, 20 colors would give
            // 13 columns and ceil(20 / 13) = 2 rows, which makes a box of 1346 by 224 once the
            // 20-unit padding is added.
            int palRows = Mathf.CeilToInt(NodeData.RGB8Colors.Length / (float)palCols);
            palRt.sizeDelta = new Vector2(palCellSize * palCols + 20, palCellSize * palRows + 20);
            texturePaletteObj.GetComponent<Image>().color = new Color(0.12f, 0.12f, 0.15f, 0.96f);
            GridLayoutGroup palG = texturePaletteObj.GetComponent<GridLayoutGroup>();
            // Each swatch is 94 units with 8 units of spacing, so 13 columns take 13 × 94 + 12 × 8
            // = 1318 units, plus 20 of padding. That fits inside the 1346 width set above.
            palG.cellSize = new Vector2(palCellSize - 8, palCellSize - 8);
            palG.spacing = new Vector2(8, 8);
            palG.padding = new RectOffset(10, 10, 10, 10);
            palG.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            palG.constraintCount = palCols;
            for (int c = 0; c < NodeData.RGB8Colors.Length; c++)
            {
                // A per-iteration copy of c, needed for the same capture reason as idx in the cell
                // loop.
                int ci = c;
                GameObject px = new GameObject("Pal" + c, typeof(RectTransform), typeof(Image), typeof(Button));
                px.transform.SetParent(texturePaletteObj.transform, false);
                px.GetComponent<Image>().color = NodeData.RGB8Colors[c];
                px.GetComponent<Button>().onClick.AddListener(() =>
                {
                    // Picking a swatch also switches back to draw mode, so the next stroke paints
                    // with the new color. The palette then closes.
                    selectedTextureColorIndex = ci;
                    SetTextureMode(true);
                    UpdateSelectedColorBox();
                    if (texturePaletteObj != null) texturePaletteObj.SetActive(false);
                });
            }
            texturePaletteObj.SetActive(false);

            // 우상단 닫기 ×
            GameObject closeBtn = new GameObject("TexClose", typeof(RectTransform), typeof(Image), typeof(Button));
            closeBtn.transform.SetParent(textureEditPanel.transform, false);
            RectTransform closeRt = closeBtn.GetComponent<RectTransform>();
            closeRt.anchorMin = new Vector2(1f, 1f);
            closeRt.anchorMax = new Vector2(1f, 1f);
            closeRt.pivot = new Vector2(1f, 1f);
            closeRt.anchoredPosition = Vector2.zero;
            // A 160 by 160 close button pinned to the top-right corner.
            closeRt.sizeDelta = new Vector2(160, 160);
            closeBtn.GetComponent<Image>().color = new Color(0.75f, 0.15f, 0.15f);
            GameObject cTxt = CreateTextObject("Text", "×", 125, Color.white, TextAnchor.MiddleCenter);
            cTxt.transform.SetParent(closeBtn.transform, false);
            StretchToParent(cTxt.GetComponent<RectTransform>());
            Text cText = cTxt.GetComponent<Text>();
            // BlackFont replaces the default font only when it is loaded.
            if (cText != null && BlackFont != null) cText.font = BlackFont;
            closeBtn.GetComponent<Button>().onClick.AddListener(() => CloseTextureEditor());

            textureEditPanel.SetActive(false);
        }

        private void CloseTextureEditor()
        {
            if (textureEditPanel != null) textureEditPanel.SetActive(false);
            // Ends any stroke in progress, so after the editor reopens no cell is painted until a
            // new PointerDown.
            isTexturePainting = false;
            // Restore view offset if it was temporarily changed
            if (isTemporarilyOffsettingView)
            {
                // Puts the view back where it was before the temporary shift and clears the flag,
                // so this restore happens once per shift. The container is moved directly so the
                // change shows at once.
                viewOffset = originalViewOffset;
                isTemporarilyOffsettingView = false;
                if (viewContainer != null)
                    viewContainer.anchoredPosition = viewOffset;
            }
            // Only editingNodeData is cleared here; currentTextureNode keeps pointing at the last
            // edited node.
            editingNodeData = null;
            // One drawing session is one undo step, recorded when the editor closes.
            RecordStateForUndo();
        }

        public void OpenTextureEditor(NodeData texNode)
        {
            // Does nothing without a node, or before SetupTextureEditorUI has created the panel.
            if (texNode == null || textureEditPanel == null) return;
            currentTextureNode = texNode;
            // A missing or short pixel array is replaced before any cell is read, because
            // RefreshTextureCell indexes cells 0 to 255 without checking the length.
            if (texNode.texturePixels == null || texNode.texturePixels.Length < 256)
                texNode.texturePixels = NewEmptyTexture();
            RefreshAllTextureCells();
            // Opening always resets to draw mode, and the palette and property dialog are hidden
            // so they do not cover the grid.
            SetTextureMode(true);
            // Refreshes the color box so it shows the color index kept from the previous session.
            UpdateSelectedColorBox();
            if (texturePaletteObj != null) texturePaletteObj.SetActive(false);
            if (propertyDialog != null) propertyDialog.SetActive(false);
            textureEditPanel.SetActive(true);
        }

        private void SetTextureMode(bool draw)
        {
            // PaintTextureCell reads textureDrawMode to choose between the selected color and -1.
            textureDrawMode = draw;
            Color activeColor = new Color(0.20f, 0.55f, 0.85f);
            Color inactiveColor = new Color(0.3f, 0.3f, 0.35f);
            // Exactly one of DRAW and ERASE shows the blue active color at any time. Each image is
            // null-checked before it is recolored.
            if (textureDrawButtonImage != null) textureDrawButtonImage.color = draw ? activeColor : inactiveColor;
            if (textureEraseButtonImage != null) textureEraseButtonImage.color = draw ? inactiveColor : activeColor;
        }

        private void MirrorCurrentTexture()
        {
            // Mirroring needs a full 256-pixel array; with anything less, nothing changes.
            if (currentTextureNode == null || currentTextureNode.texturePixels == null ||
                currentTextureNode.texturePixels.Length < 256) return;
            int[] pix = currentTextureNode.texturePixels;
            // 모든 행에 대해 좌우 반전
            for (int row = 0; row < 16; row++)
            {
                // Only the left half of each row is walked, and column col swaps with 15 - col,
                // because walking all 16 columns would swap every pair back. For example, row 2,
                // column 0 swaps index 32 with index 47.
                for (int col = 0; col < 8; col++)
                {
                    int left = row * 16 + col;
                    int right = row * 16 + (15 - col);
                    int tmp = pix[left];
                    pix[left] = pix[right];
                    pix[right] = tmp;
                }
            }
            // Mirroring changes every row, so all 256 cells are redrawn and the node's sprite is
            // invalidated once.
            RefreshAllTextureCells();
            InvalidateTextureSprite(currentTextureNode.id);
        }

        private void UpdateSelectedColorBox()
        {
            if (textureColorBoxImage == null) return;
            // An index outside the palette, such as -1, shows white instead.
            if (selectedTextureColorIndex >= 0 && selectedTextureColorIndex < NodeData.RGB8Colors.Length)
                textureColorBoxImage.color = NodeData.RGB8Colors[selectedTextureColorIndex];
            else
                textureColorBoxImage.color = Color.white;
        }

        private void PaintTextureCell(int idx)
        {
            // idx comes from a grid cell, so it is always between 0 and 255.
            if (currentTextureNode == null) return;
            if (currentTextureNode.texturePixels == null || currentTextureNode.texturePixels.Length < 256)
                currentTextureNode.texturePixels = NewEmptyTexture();

            // Draw mode writes the selected index as it is, and erase mode writes -1. A selected
            // index outside the palette is still stored, but it draws as an empty checkerboard
            // cell.
            currentTextureNode.texturePixels[idx] = textureDrawMode ? selectedTextureColorIndex : -1;
            RefreshTextureCell(idx);
            // The node's sprite is invalidated after every single-pixel change, not once per
            // stroke.
            InvalidateTextureSprite(currentTextureNode.id);
        }

        private void RefreshTextureCell(int idx)
        {
            if (textureEditCells[idx] == null) return;
            // With no node or no pixel array, the cell counts as empty (-1).
            int v = (currentTextureNode != null && currentTextureNode.texturePixels != null)
                ? currentTextureNode.texturePixels[idx] : -1;
            // Any value outside the palette, -1 included, falls back to the checkerboard shade
            // used in setup, so erased pixels look the same as untouched ones.
            if (v >= 0 && v < NodeData.RGB8Colors.Length)
                textureEditCells[idx].color = NodeData.RGB8Colors[v];
            else
                textureEditCells[idx].color = ((idx + (idx / 16)) % 2 == 0)
                    ? new Color(0.22f, 0.22f, 0.26f)
                    : new Color(0.28f, 0.28f, 0.32f);
        }

        private void RefreshAllTextureCells()
        {
            // Redraws every cell from the current node, for use when the whole array may have
            // changed.
            for (int i = 0; i < 256; i++) RefreshTextureCell(i);
        }

        private void SetupCreateNodePanelUI(Transform parent)
        {
            // A full-screen panel listing node types to create; it is hidden again at the end of
            // this method.
            createNodePanel = CreateFullScreenPanel("CreateNodePanel", parent);
            createNodePanel.GetComponent<Image>().color = new Color(0.10f, 0.10f, 0.12f, 1f);
            createNodePanel.GetComponent<Image>().sprite = null;

            // Title
            GameObject title = CreateTextObject("Title", "CREATE NEW NODE", 36, Color.white, TextAnchor.MiddleCenter);
            title.transform.SetParent(createNodePanel.transform, false);
            createNodeTitle = title;
            RectTransform titleRt = title.GetComponent<RectTransform>();
            // The title is anchored at 92% of the panel height, just above the scroll area, which
            // ends at 88%.
            titleRt.anchorMin = new Vector2(0.5f, 0.92f);
            titleRt.anchorMax = new Vector2(0.5f, 0.92f);
            titleRt.anchoredPosition = Vector2.zero;
            titleRt.sizeDelta = new Vector2(600, 60);

            // Scroll Container: anchored from y=0 (bottom) to y=0.88 (~88% height)
            GameObject scrollContainer = new GameObject("NodeListScroll", typeof(RectTransform), typeof(ScrollRect), typeof(RectMask2D));
            scrollContainer.transform.SetParent(createNodePanel.transform, false);
            RectTransform scrollRt = scrollContainer.GetComponent<RectTransform>();
            scrollRt.anchorMin = new Vector2(0f, 0f);
            scrollRt.anchorMax = new Vector2(1f, 0.88f);
            // Insets the scroll area 20 units from each side and 60 from the bottom. Its top edge
            // sits exactly on the 88% anchor.
            scrollRt.offsetMin = new Vector2(20, 60);
            scrollRt.offsetMax = new Vector2(-20, 0);
            createNodeScrollRt = scrollRt;

            // Content grid (fixed at top of scroll view)
            GameObject gridContainer = new GameObject("GridContainer", typeof(RectTransform), typeof(GridLayoutGroup), typeof(ContentSizeFitter));
            gridContainer.transform.SetParent(scrollContainer.transform, false);
            RectTransform gridRt = gridContainer.GetComponent<RectTransform>();
            // Anchors and pivot sit at the top center, so the ContentSizeFitter grows the content
            // downward from the top of the view.
            gridRt.anchorMin = new Vector2(0.5f, 1f);
            gridRt.anchorMax = new Vector2(0.5f, 1f);
            gridRt.pivot = new Vector2(0.5f, 1f);
            gridRt.anchoredPosition = Vector2.zero;
            // A width of 760 fits three 240-wide columns and two 20-unit gaps exactly: 3 × 240 + 2
            // × 20 = 760. The height starts at 0 and is set by the fitter.
            gridRt.sizeDelta = new Vector2(760, 0);
            gridContainer.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            GridLayoutGroup grid = gridContainer.GetComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(240, 103);
            grid.spacing = new Vector2(20, 8);
            // The top padding is half a cell height: 103 / 2 = 51.5, which Mathf.RoundToInt rounds
            // to the even integer 52.
            grid.padding = new RectOffset(0, 0, Mathf.RoundToInt(103 / 2f), 0);
            grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
            grid.startAxis = GridLayoutGroup.Axis.Horizontal;
            grid.childAlignment = TextAnchor.UpperCenter;
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 3;

            // Setup ScrollRect component with content at top
            ScrollRect sr = scrollContainer.GetComponent<ScrollRect>();
            // Scrolling is vertical only and clamped, so the content cannot be dragged past either
            // end.
            sr.content = gridRt;
            sr.horizontal = false;
            sr.vertical = true;
            sr.scrollSensitivity = 50f;
            sr.movementType = ScrollRect.MovementType.Clamped;

            // Vertical scrollbar - anchored to the right edge of the panel
            GameObject scrollbarObj = DefaultControls.CreateScrollbar(new DefaultControls.Resources());
            scrollbarObj.name = "NodeListScrollbar";
            // The scrollbar is parented to the panel rather than the scroll view, so the
            // RectMask2D does not clip it. It covers the same vertical band on the right edge and
            // is 160 units wide.
            scrollbarObj.transform.SetParent(createNodePanel.transform, false);
            Scrollbar vScrollbar = scrollbarObj.GetComponent<Scrollbar>();
            // Passing true to SetDirection also flips the scrollbar's child layout to match the
            // bottom-to-top direction.
            vScrollbar.SetDirection(Scrollbar.Direction.BottomToTop, true);
            RectTransform sbRt = scrollbarObj.GetComponent<RectTransform>();
            sbRt.anchorMin = new Vector2(1f, 0f);
            sbRt.anchorMax = new Vector2(1f, 0.88f);
            sbRt.pivot = new Vector2(1f, 1f);
            sbRt.offsetMin = new Vector2(-160, 60);
            sbRt.offsetMax = new Vector2(0, 0);
            Image trackImg = scrollbarObj.GetComponent<Image>();
            if (trackImg != null)
            {
                trackImg.sprite = null;
                trackImg.color = new Color(0.4f, 0.4f, 0.4f, 1f);
            }
            // The handle is looked up by the path DefaultControls builds. Both lookups are
            // null-checked, so a different hierarchy simply keeps the default look.
            Transform sbHandle = scrollbarObj.transform.Find("Sliding Area/Handle");
            if (sbHandle != null)
            {
                Image handleImg = sbHandle.GetComponent<Image>();
                if (handleImg != null)
                {
                    handleImg.sprite = null;
                    handleImg.color = new Color(0.75f, 0.75f, 0.75f, 1f);
                }
            }
            sr.verticalScrollbar = vScrollbar;
            // With AutoHide, the scrollbar is hidden while the content fits inside the view.
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            createNodeScrollbarRt = sbRt;

            // Both fields are assigned before the buttons are populated just below.
            createNodeGrid = gridContainer;
            createNodeGridLayout = grid;

            // Populate buttons
            PopulateCreateNodeButtons();

            // Close Button (X)
            GameObject closeBtn = new GameObject("CloseButton", typeof(RectTransform), typeof(Image), typeof(Button));
            closeBtn.transform.SetParent(createNodePanel.transform, false);
            RectTransform closeRt = closeBtn.GetComponent<RectTransform>();
            closeRt.anchorMin = new Vector2(1f, 1f);
            closeRt.anchorMax = new Vector2(1f, 1f);
            closeRt.pivot = new Vector2(1f, 1f);
            closeRt.anchoredPosition = new Vector2(0f, 0f);
            closeRt.sizeDelta = new Vector2(160, 160);
            closeBtn.GetComponent<Image>().sprite = null;
            closeBtn.GetComponent<Image>().color = new Color(0.75f, 0.15f, 0.15f);
            GameObject closeTxt = CreateTextObject("CloseText", "\u00D7", 125, Color.white, TextAnchor.MiddleCenter);
            closeTxt.transform.SetParent(closeBtn.transform, false);
            StretchToParent(closeTxt.GetComponent<RectTransform>());
            Text closeText = closeTxt.GetComponent<Text>();
            if (closeText != null && BlackFont != null) closeText.font = BlackFont;
            // Leaves this panel by asking NodegramStateManager to switch to editor mode. Nothing
            // happens if no manager instance exists.
            closeBtn.GetComponent<Button>().onClick.AddListener(() =>
            {
                if (NodegramStateManager.Instance != null)
                {
                    NodegramStateManager.Instance.ChangeMode(AppMode.Editor);
                }
            });

            createNodePanel.SetActive(false);
        }

        private List<string> GetSaveSlots()
        {
            // Slot names are stored as one string joined with '\n'. A missing key reads as empty
            // and yields an empty list.
            string raw = PlayerPrefs.GetString(SaveSlotsKey, "");
            Debug.Log($"[Nodegram] GetSaveSlots raw=\"{raw}\"");
            if (string.IsNullOrEmpty(raw)) return new List<string>();
            List<string> slots = new List<string>(raw.Split('\n'));
            // Blank entries left by a trailing or doubled separator are dropped, so "a\n\nb\n"
            // becomes [a, b].
            slots.RemoveAll(string.IsNullOrEmpty);
            Debug.Log($"[Nodegram] GetSaveSlots count={slots.Count} items=[{string.Join(", ", slots)}]");
            return slots;
        }

        private void SetSaveSlots(List<string> slots)
        {
            // An empty list is saved as an empty string, which GetSaveSlots reads back as no
            // slots. A name containing '\n' would come back as two slots.
            string joined = string.Join("\n", slots);
            Debug.Log($"[Nodegram] SetSaveSlots key={SaveSlotsKey} value=\"{joined}\"");
            PlayerPrefs.SetString(SaveSlotsKey, joined);
            // PlayerPrefs.Save writes the value to storage right away, and the next log line reads
            // it back as a check.
            PlayerPrefs.Save();
            Debug.Log($"[Nodegram] SetSaveSlots done. Verify: \"{PlayerPrefs.GetString(SaveSlotsKey, "")}\"");
        }
    }
}
