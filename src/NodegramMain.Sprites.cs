/*
 * Builds and caches procedural sprites: 16×16 palette-indexed node textures keyed by node id, plus
 * a ring, an octagon outline and a rounded rectangle, each generated once. It also runs the
 * child-port drag that attaches a layout node to a parent. The drag state in dragStartChildObject
 * is set by OnChildPortDragBegin, read by OnChildPortDrag, and cleared by OnChildPortDragEnd, so
 * the three must be called in that order. Other members check screen orientation on a timer, show
 * or hide a warning panel, and rebuild the create-node button grid in 6 columns for landscape or 3
 * for portrait.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;

namespace Nodegram
{
    public partial class NodegramMain : MonoBehaviour
    {
        /// <summary>
        /// Returns the cached sprite for nodeId if one exists, otherwise converts the palette
        /// indices into a new texture and caches it. On a cache hit, pixels is ignored, so after
        /// editing a node's pixels the caller must call InvalidateTextureSprite first or the old
        /// image comes back.
        /// </summary>
        public Sprite GetOrBuildTextureSprite(string nodeId, int[] pixels)
        {
            // Needs at least 256 indices; entries past 256 are never read.
            if (pixels == null || pixels.Length < 16 * 16) return null;
            // Unity's overloaded != treats a destroyed sprite as null, so a destroyed cache entry
            // gets rebuilt instead of returned.
            if (textureSpriteCache.TryGetValue(nodeId, out Sprite cached) && cached != null)
                return cached;

            // Point filtering keeps each palette cell as a hard-edged square, and clamp stops edge
            // texels from bleeding across the border.
            Texture2D tex = new Texture2D(16, 16, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    // Indices are read row by row, top row first; pixels[y * 16 + x] is column x
                    // of row y.
                    int idx = pixels[y * 16 + x];
                    // Any index outside the palette, such as the -1 that NewEmptyTexture fills in,
                    // becomes fully transparent.
                    Color c = (idx >= 0 && idx < NodeData.RGB8Colors.Length) ? NodeData.RGB8Colors[idx] : new Color(0, 0, 0, 0);
                    // Texture rows count from the bottom, so row y is flipped: pixels[0] lands at
                    // texel (0, 15), the top-left corner.
                    tex.SetPixel(x, 16 - 1 - y, c);
                }
            }
            // SetPixel only writes a CPU-side copy, and Apply uploads it; without it the sprite
            // would not show the written colours.
            tex.Apply();

            // Sprite covers the full texture.
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 16);
            // The cache now owns both the sprite and its texture, and InvalidateTextureSprite
            // destroys both.
            textureSpriteCache[nodeId] = sprite;
            return sprite;
        }

        /// <summary>
        /// Runtime-created textures and sprites stay in memory until destroyed, so both are
        /// destroyed explicitly. The key is removed even when the entry was null or missing, so the
        /// next GetOrBuildTextureSprite rebuilds it.
        /// </summary>
        public void InvalidateTextureSprite(string nodeId)
        {
            if (textureSpriteCache.TryGetValue(nodeId, out Sprite cached) && cached != null)
            {
                if (cached.texture != null) Destroy(cached.texture);
                Destroy(cached);
            }
            textureSpriteCache.Remove(nodeId);
        }

        /// <summary>
        /// Generates a white ring once and reuses it. With size 128, the centre is 64, the outer
        /// radius 57.6 and the inner radius 42.24.
        /// </summary>
        private Sprite GetRingSprite()
        {
            if (ringSprite != null) return ringSprite;
            int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float center = size / 2f;
            float outerRadius = size * 0.45f;
            float innerRadius = size * 0.33f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(center, center));
                    // Pixels whose distance from the centre falls between the two radii form the
                    // ring, and everything else is transparent.
                    if (dist >= innerRadius && dist <= outerRadius)
                    {
                        float alpha = 1f;
                        // Alpha ramps linearly over 2 pixels at each edge for antialiasing. For
                        // example, dist 43.24 gives (43.24 − 42.24) / 2 = 0.5. The band is about
                        // 15 pixels wide, so the two ramps never overlap.
                        if (dist - innerRadius < 2f) alpha = (dist - innerRadius) / 2f;
                        else if (outerRadius - dist < 2f) alpha = (outerRadius - dist) / 2f;
                        tex.SetPixel(x, y, new Color(1, 1, 1, alpha));
                    }
                    else
                    {
                        tex.SetPixel(x, y, Color.clear);
                    }
                }
            }
            tex.Apply();
            ringSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            return ringSprite;
        }

        /// <summary>
        /// Generates a white octagon outline once. A pixel is white when it lies inside the full
        /// octagon but outside the same octagon inset by thickness, which gives a 3-pixel border on
        /// straight and diagonal edges alike.
        /// </summary>
        private Sprite GetOctagonWireSprite()
        {
            if (octagonWireSprite != null) return octagonWireSprite;
            int size = 128;
            int chamfer = 37;
            int thickness = 3;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Example: pixel (20, 20) has x + y = 40, which is at least the outer cut of
                    // 37 but below the inner cut of 37 + 3 × 1.414 ≈ 41.24, so it becomes part of
                    // the border.
                    bool isInsideOuter = IsInsideOctagon(x, y, size, chamfer, 0);
                    bool isInsideInner = IsInsideOctagon(x, y, size, chamfer, thickness);
                    if (isInsideOuter && !isInsideInner)
                    {
                        tex.SetPixel(x, y, Color.white);
                    }
                    else
                    {
                        tex.SetPixel(x, y, Color.clear);
                    }
                }
            }
            tex.Apply();
            octagonWireSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            return octagonWireSprite;
        }

        /// <summary>
        /// Returns the active layout object with this id, or null when none is registered.
        /// </summary>
        public LayoutObjectUI GetLayoutObjectUIById(string id)
        {
            if (activeLayoutObjects.TryGetValue(id, out var obj))
                return obj;
            return null;
        }

        /// <summary>
        /// Same lookup as GetLayoutObjectUIById, but over the objects active in play.
        /// </summary>
        public LayoutObjectUI GetPlayObjectUIById(string id)
        {
            if (activePlayObjects.TryGetValue(id, out var obj))
                return obj;
            return null;
        }

        /// <summary>
        /// Starts a parent-link drag. Forcing parent ports visible and refreshing every layout
        /// object lets the user see the possible drop targets. The preview line is shown in a
        /// reddish tint.
        /// </summary>
        public void OnChildPortDragBegin(LayoutObjectUI childObj, PointerEventData eventData)
        {
            dragStartChildObject = childObj;
            IsParentPortsForcedVisible = true;
            foreach (var obj in activeLayoutObjects.Values) obj.UpdateVisuals();
            if (layoutPreviewLine != null)
            {
                layoutPreviewLine.gameObject.SetActive(true);
                layoutPreviewLine.color = new Color(1f, 0.4f, 0.3f, 0.8f);
            }
        }

        public void OnChildPortDrag(LayoutObjectUI childObj, PointerEventData eventData)
        {
            // Ignores drag events that arrive without a preceding begin or without a preview line.
            if (layoutPreviewLine == null || dragStartChildObject == null) return;
            Vector2 s = dragStartChildObject.childPort.position;
            Vector2 e = eventData.position;
            // Both endpoints are converted into the line's own local space with the press camera,
            // so SetPoints gets a segment running from the child's port to the pointer.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(layoutPreviewLine.rectTransform, s, eventData.pressEventCamera, out Vector2 pA);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(layoutPreviewLine.rectTransform, e, eventData.pressEventCamera, out Vector2 pB);
            layoutPreviewLine.SetPoints(pA, pB);
        }

        /// <summary>
        /// On release, picks the parent port nearest the pointer in screen space within 60 pixels;
        /// the test is strict, so a port exactly 60 pixels away does not snap. If ports lie 25 and
        /// 40 pixels away, the one at 25 wins.
        /// </summary>
        public void OnChildPortDragEnd(LayoutObjectUI childObj, PointerEventData eventData)
        {
            if (dragStartChildObject == null) return;
            LayoutObjectUI bestParentObj = null;
            float bestDist = 60f; // snap range

            foreach (var check in activeLayoutObjects.Values)
            {
                // Skipping the dragged object itself stops a node from becoming its own parent.
                if (check == dragStartChildObject) continue;
                // Objects without a parent port cannot accept a child.
                if (check.parentPort == null) continue;
                float d = Vector2.Distance(eventData.position, RectTransformUtility.WorldToScreenPoint(eventData.pressEventCamera, check.parentPort.position));
                if (d < bestDist)
                {
                    bestDist = d;
                    bestParentObj = check;
                }
            }

            if (bestParentObj != null)
            {
                dragStartChildObject.nodeData.parentNodeId = bestParentObj.nodeData.id;
                // The offset is stored relative to the parent. For example, a child at (300, 200)
                // under a parent at (100, 50) gets (200, 150).
                dragStartChildObject.nodeData.parentOffset = dragStartChildObject.nodeData.layoutPosition - bestParentObj.nodeData.layoutPosition;
            }
            else
            {
                // Releasing away from every port detaches the node and clears any parent it had
                // before.
                dragStartChildObject.nodeData.parentNodeId = "";
                dragStartChildObject.nodeData.parentOffset = Vector2.zero;
            }

            // Drag state is cleared and port visibility restored before the undo snapshot, so
            // nothing is left forced visible.
            dragStartChildObject = null;
            IsParentPortsForcedVisible = false;
            foreach (var obj in activeLayoutObjects.Values) obj.UpdateVisuals();
            if (layoutPreviewLine != null) layoutPreviewLine.gameObject.SetActive(false);

            // Undo is recorded after nodeData changes, so the snapshot includes the new parent
            // link.
            RecordStateForUndo();
            UpdateLayoutConnectionLines();
        }

        /// <summary>
        /// Destroys every tracked line object that still exists, skipping null entries, and then
        /// empties the list.
        /// </summary>
        public void UpdateLayoutConnectionLines()
        {
            foreach (var line in layoutActiveLines)
            {
                if (line != null) Destroy(line.gameObject);
            }
            layoutActiveLines.Clear();
        }

        /// <summary>
        /// Tests whether a texel lies inside a square with its four corners cut diagonally, shrunk
        /// inward by offset. The diagonal cut grows by offset × 1.414 (about √2), which moves each
        /// diagonal edge inward by the same perpendicular distance as the straight edges. The four
        /// sums test the top-left, top-right, bottom-left and bottom-right corners, with y counting
        /// up.
        /// </summary>
        private bool IsInsideOctagon(int x, int y, int size, int cut, int offset)
        {
            // The first two checks trim offset pixels from each straight side.
            if (x < offset || x >= size - offset) return false;
            if (y < offset || y >= size - offset) return false;
            float o = cut + offset * 1.414f;
            if (x + (size - 1 - y) < o) return false;
            if ((size - 1 - x) + (size - 1 - y) < o) return false;
            if (x + y < o) return false;
            if ((size - 1 - x) + y < o) return false;
            return true;
        }

        /// <summary>
        /// Generates a white rounded rectangle once. Each pixel is measured against the nearest
        /// point of the inner square [16, 112], and pixels closer than the radius are filled.
        /// </summary>
        private Sprite GetRoundedRectSprite()
        {
            if (roundedRectSprite != null) return roundedRectSprite;
            int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float radius = 16f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x;
                    float dy = y;
                    // Clamping the coordinates finds that nearest point. Interior pixels map to
                    // themselves, so their distance is 0 and their alpha is 1.
                    float nearestX = dx < radius ? radius : (dx > size - radius ? size - radius : dx);
                    float nearestY = dy < radius ? radius : (dy > size - radius ? size - radius : dy);
                    float dist = Vector2.Distance(new Vector2(dx, dy), new Vector2(nearestX, nearestY));
                    if (dist < radius)
                    {
                        // Alpha fades over the outermost 1.5 pixels. Pixel (1, 50) has distance
                        // 15, giving (16 − 15) / 1.5 ≈ 0.67, and pixel (0, 50) at distance 16 is
                        // left clear.
                        float alpha = Mathf.Clamp01((radius - dist) / 1.5f);
                        tex.SetPixel(x, y, new Color(1, 1, 1, alpha));
                    }
                    else
                    {
                        tex.SetPixel(x, y, Color.clear);
                    }
                }
            }
            tex.Apply();
            // The 16-pixel border on every side marks the corners for 9-slicing, so a sliced Image
            // keeps the corner size when stretched.
            roundedRectSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(radius, radius, radius, radius));
            return roundedRectSprite;
        }

        /// <summary>
        /// Accumulates frame time and only re-reads the screen once per interval instead of every
        /// frame. A square screen counts as portrait because the comparison is strict.
        /// </summary>
        private void CheckDeviceOrientation()
        {
            orientationCheckElapsed += Time.deltaTime;
            if (orientationCheckElapsed >= orientationCheckInterval)
            {
                orientationCheckElapsed = 0f;
                isScreenLandscape = Screen.width > Screen.height;

                // Portrait is allowed; keep the warning panel hidden.
                HideScreenOrientationWarning();
            }
        }

        /// <summary>
        /// Builds the panel lazily the first time it is needed, under mainCanvas, with the text
        /// stretched to fill it; later calls only update the text and show the panel. Without a
        /// canvas and an existing panel, nothing is shown.
        /// </summary>
        private void ShowScreenOrientationWarning(string message)
        {
            if (orientationWarningPanel == null)
            {
                if (mainCanvas == null) return;
                orientationWarningPanel = CreateFullScreenPanel("OrientationWarning", mainCanvas.transform);
                orientationWarningPanel.GetComponent<Image>().color = new Color(0.0f, 0.0f, 0.0f, 0.9f);
                GameObject warningText = CreateTextObject("WarningText", message, 64, Color.white, TextAnchor.MiddleCenter);
                warningText.transform.SetParent(orientationWarningPanel.transform, false);
                StretchToParent(warningText.GetComponent<RectTransform>());
                orientationWarningPanelText = warningText.GetComponent<Text>();
            }
            if (orientationWarningPanelText != null)
            {
                orientationWarningPanelText.text = message;
            }
            orientationWarningPanel.SetActive(true);
        }

        /// <summary>
        /// Safe to call before the panel exists; it then does nothing.
        /// </summary>
        private void HideScreenOrientationWarning()
        {
            if (orientationWarningPanel != null)
            {
                orientationWarningPanel.SetActive(false);
            }
        }

        /// <summary>
        /// Rebuilds the create-node grid from scratch for the current orientation.
        /// </summary>
        private void PopulateCreateNodeButtons()
        {
            if (createNodeGrid == null || createNodeGridLayout == null) return;
            // Children are removed from the last index down so the remaining indices stay valid.
            // DestroyImmediate takes them out at once, whereas Destroy would leave them in the
            // layout beside the new buttons until the end of the frame.
            for (int i = createNodeGrid.transform.childCount - 1; i >= 0; i--)
            {
                DestroyImmediate(createNodeGrid.transform.GetChild(i).gameObject);
            }

            bool isLandscape = Screen.width > Screen.height;
            int cols = isLandscape ? 6 : 3;

            createNodeGridLayout.constraintCount = cols;

            if (createNodeTitle != null)
            {
                createNodeTitle.SetActive(!isLandscape);
            }

            if (createNodeScrollRt != null)
            {
                // In portrait, the scroll area and scrollbar stop at 88% of the height to leave
                // room for the title shown above them.
                createNodeScrollRt.anchorMax = new Vector2(1f, isLandscape ? 1f : 0.88f);
            }
            if (createNodeScrollbarRt != null)
            {
                createNodeScrollbarRt.anchorMax = new Vector2(1f, isLandscape ? 1f : 0.88f);
            }

            // Resize content width to fit columns and center
            float cellWidth = createNodeGridLayout.cellSize.x;
            float spacingX = createNodeGridLayout.spacing.x;
            RectTransform gridRt = createNodeGrid.GetComponent<RectTransform>();
            // The content width is exactly the width of the columns plus their gaps. For example,
            // cells 200 wide with a spacing of 10 in 3 columns give 3 × 200 + 2 × 10 = 620.
            gridRt.sizeDelta = new Vector2(cols * cellWidth + (cols - 1) * spacingX, gridRt.sizeDelta.y);
            gridRt.anchoredPosition = new Vector2(-160f / 2, gridRt.anchoredPosition.y);

            // Ordered list of all node types with their category color.
            // Const and the cyan category share a row group with the math nodes.
            var nodeMenu = new (string type, string label, Color color)[]
            {
                // Constant -------------------------------------------------
                ("Const",      "CONST",    new Color(0.18f, 0.65f, 0.43f)),
                // Math -----------------------------------------------------
                ("Plus",       "+",        new Color(0.12f, 0.45f, 0.88f)),
                ("Minus",      "-",        new Color(0.12f, 0.45f, 0.88f)),
                ("Mult",       "×",        new Color(0.12f, 0.45f, 0.88f)),
                ("Dev",        "÷",        new Color(0.12f, 0.45f, 0.88f)),
                ("Root",       "√",        new Color(0.12f, 0.45f, 0.88f)),
                ("Compare",    "=",        new Color(0.12f, 0.45f, 0.88f)),
                ("Not",        "NOT",      new Color(0.12f, 0.45f, 0.88f)),
                ("Arctan",     "POS ANG",  new Color(0.12f, 0.45f, 0.88f)),
                ("AngleToPos", "ANG POS",  new Color(0.12f, 0.45f, 0.88f)),
                ("Random",     "RANDOM",   new Color(0.12f, 0.45f, 0.88f)),
                ("Int",        "INT",      new Color(0.12f, 0.45f, 0.88f)),
                // Logic & Variables ----------------------------------------
                ("Trigger",    "TRIGGER",  new Color(0f, 0.75f, 1f)),
                ("Counter",    "COUNTER",  new Color(0f, 0.75f, 1f)),
                ("Var",        "VAR",      new Color(0f, 0.75f, 1f)),
                ("Array",      "ARRAY",    new Color(0f, 0.75f, 1f)),
                ("GetPos",     "GET POS",  new Color(0f, 0.75f, 1f)),
                ("GetRot",     "GET ROT",  new Color(0f, 0.75f, 1f)),
                // Shape & Object -------------------------------------------
                ("Rect",       "RECT",     new Color(0.64f, 0.2f, 0.75f)),
                ("Circle",     "CIRCLE",   new Color(0.64f, 0.2f, 0.75f)),
                ("Character",  "CHARA",    new Color(0.64f, 0.2f, 0.75f)),
                ("Text",       "TEXT",     new Color(0.64f, 0.2f, 0.75f)),
                ("Shot",       "SHOT",     new Color(0.64f, 0.2f, 0.75f)),
                ("Sound",      "SOUND",    new Color(0.64f, 0.2f, 0.75f)),
                // Input ----------------------------------------------------
                ("Stick",      "STICK",    new Color(0.85f, 0.45f, 0.1f)),
                ("Button",     "BUTTON",   new Color(0.85f, 0.45f, 0.1f)),
                ("Keyboard",   "KEYBORD",  new Color(0.85f, 0.45f, 0.1f)),
                ("Touch",      "TOUCH",    new Color(0.85f, 0.45f, 0.1f)),
                // Transform ------------------------------------------------
                ("Contact",    "SENSOR",   new Color(0.9f, 0.75f, 0f)),
                ("Rotate",     "ROT",      new Color(0.9f, 0.75f, 0f)),
                ("Velocity",   "VELOCITY", new Color(0.9f, 0.75f, 0f)),
                ("Texture",    "TEXTURE",  new Color(0.9f, 0.75f, 0f)),
                ("OnBreak",    "ON BREAK", new Color(0.9f, 0.75f, 0f)),
                ("Screen",     "SCREEN",   new Color(0.9f, 0.75f, 0f)),
                // Scene ----------------------------------------------------
                ("Bg",         "BG",       new Color(0.3f, 0.5f, 0.6f)),
                ("Setting",    "SETTING",  new Color(0.3f, 0.5f, 0.6f)),
            };

            // lastColor and colCount track the current row group and how many cells of the current
            // row are used, so that each new group starts at column 0.
            Color? lastColor = null;
            int colCount = 0;
            Transform grid = createNodeGrid.transform;

            Color mathColor = new Color(0.12f, 0.45f, 0.88f);
            Color cyanColor = new Color(0f, 0.75f, 1f);

            foreach (var node in nodeMenu)
            {
                // Const and the cyan entries are mapped to the math colour, so constants, math and
                // logic flow as one group without spacer gaps between them.
                Color rowGroupColor = (node.type == "Const" || node.color == cyanColor) ? mathColor : node.color;

                // Category changed → fill row with clear spacers to keep columns aligned
                if (lastColor != null && rowGroupColor != lastColor && colCount != 0)
                {
                    // Fills the rest of the row. For example, with 3 columns the four Input
                    // buttons leave colCount at 1, so two spacers are added before SENSOR starts a
                    // new row.
                    int spacers = (cols - colCount);
                    for (int s = 0; s < spacers; s++)
                    {
                        GameObject sp = new GameObject("Spacer", typeof(RectTransform), typeof(Image));
                        sp.transform.SetParent(grid, false);
                        sp.GetComponent<Image>().color = Color.clear;
                        // Spacers must not catch pointer raycasts, or they would block clicks
                        // aimed at nearby cells.
                        sp.GetComponent<Image>().raycastTarget = false;
                    }
                    colCount = 0;
                }
                lastColor = rowGroupColor;

                GameObject btnObj = new GameObject(node.type + "Btn", typeof(RectTransform), typeof(Image), typeof(Button));
                btnObj.transform.SetParent(grid, false);

                var btnImage = btnObj.GetComponent<Image>();
                btnImage.sprite = null; // Flat colors only

                btnImage.color = node.color;

                // Font size: shrink for long labels to fit in button height
                int fs = node.label.Length > 2 ? 42 : 56;
                GameObject tObj = CreateTextObject("Text", node.label, fs, Color.white, TextAnchor.MiddleCenter);
                tObj.transform.SetParent(btnObj.transform, false);
                StretchToParent(tObj.GetComponent<RectTransform>());
                // The √ label uses BlackFont when one is assigned; otherwise it keeps the default
                // font.
                if (node.type == "Root")
                {
                    Text labelText = tObj.GetComponent<Text>();
                    if (labelText != null && BlackFont != null) labelText.font = BlackFont;
                }

                // Each listener captures its own copy of the type, so every button adds its own
                // node kind.
                string currentType = node.type;
                btnObj.GetComponent<Button>().onClick.AddListener(() => AddNodeFromMenu(currentType));
                // The modulo brings colCount back to 0 when a row fills up, so a group that ends
                // exactly at the end of a row gets no spacers.
                colCount = (colCount + 1) % cols;
            }
        }

        /// <summary>
        /// Returns 256 entries of −1. GetOrBuildTextureSprite treats −1 as out of palette range, so
        /// the result renders fully transparent.
        /// </summary>
        private int[] NewEmptyTexture()
        {
            int[] tex = new int[16 * 16];
            for (int i = 0; i < 256; i++) tex[i] = -1;
            return tex;
        }
    }
}
