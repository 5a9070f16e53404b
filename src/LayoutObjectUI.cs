/*
 * Drives one placed object on a UI canvas in two modes, editing and play. In layout mode the
 * pointer handlers move the object and its descendants, open a property dialog or menu on a double
 * click or a one-second press, and select it on click, which shows resize and rotate handles.
 * UpdateVisuals rebuilds the object's look and size from nodeData for its node type and always
 * ends by calling UpdateModeState. In play, UpdateModeState adds or updates Rigidbody2D and
 * collider components; outside play it removes them and restores any position captured when play
 * began. During play, SetRunValue takes values from the running program, FixedUpdate turns stored
 * character input and kinematic targets into physics motion, and Update handles contact sensing
 * and tag-based destruction. Static fields hold the single active object, the dragged object,
 * shared sprites, a shared physics material and reusable hit buffers.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Globalization;

namespace Nodegram
{
    // LayoutObjectUI.cs
    // - 個別のレイアウトオブジェクトのドラッグやサイズ・回転、プレイ中の動作を管理するUIコンポーネント
    using System.Collections.Generic;

    /// <summary>
    /// The EventSystem calls these interface handlers directly. The handlers read the current
    /// AppMode and split their work: layout editing in Layout mode, stick and button input in Play
    /// mode.
    /// </summary>
    public class LayoutObjectUI : MonoBehaviour, IDragHandler, IPointerClickHandler, IBeginDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// The data this object shows and writes back to. Most methods return early or skip work
        /// while it is null. Layout drags, handle drags and play input write positions, sizes and
        /// values straight into it.
        /// </summary>
        public NodeData nodeData;
        /// <summary>
        /// The object being dragged in layout mode, shared by all instances. OnBeginDrag sets it,
        /// and OnEndDrag clears it only when it still points at this object.
        /// </summary>
        public static LayoutObjectUI DraggingObject;

        [Header("UI References")]
        public Text displayText;
        /// <summary>
        /// Enabled in layout mode, and in play only when nodeData.showOutlineInPlay is set;
        /// UpdateModeState and SetVisible both decide this.
        /// </summary>
        public Image backgroundOutline;

        [Header("Parent-Child Ports")]
        public RectTransform childPort;
        public RectTransform parentPort;

        [Header("Stick References")]
        public RectTransform stickOuter;
        public RectTransform stickInner;

        [Header("Shape References")]
        public Image shapeImage;

        /// <summary>
        /// Fetched in Awake, and again in Initialize and CaptureStartLayoutPosition in case those
        /// run first.
        /// </summary>
        public RectTransform rectTransform;
        // キネマティック移動ターゲット
        private Vector2 kinematicMoveTarget = Vector2.zero;
        /// <summary>
        /// Looked up again in the drag handlers when null. Its scaleFactor converts pointer deltas
        /// from screen pixels to canvas units.
        /// </summary>
        private Canvas canvas;
        // キャラクター移動状態
        private float pendingCharMoveX = 0f;
        /// <summary>
        /// SetRunValue stores character input here and FixedUpdate uses it. The move values persist
        /// across physics steps until the next SetRunValue, while the jump flag is cleared after
        /// every step.
        /// </summary>
        private float pendingCharMoveY = 0f;
        private bool pendingCharJump = false;
        private float pendingCharJumpValue = 0f;
        /// <summary>
        /// Keeps the last horizontal direction, so the character goes on facing that way when input
        /// returns to zero.
        /// </summary>
        private bool charFacingLeft = false;


        // 子テクスチャ左右反転フラグ（顔の向きを維持するための個別フラグ）
        private bool childTextureFlip = false;
        /// <summary>
        /// Only one button sprite is cached per instance. The last* fields record the inputs it was
        /// built from, and with the null sprite check they make the first CreateButtonSprite call
        /// build a texture.
        /// </summary>
        private Sprite cachedButtonSprite;
        private float lastCachedWidth = -1f;
        private float lastCachedHeight = -1f;
        private int lastCachedVisualType = -1;
        private Color lastCachedColor = Color.clear;

        // ドラッグ開始時の位置（Undo用）
        private Vector2 dragStartPos;

        // Physics components for Play Mode
        private Rigidbody2D rb;
        /// <summary>
        /// The collider created for play, kept so later calls reuse it. The ground check and both
        /// overlap tests do nothing while it is null.
        /// </summary>
        private Collider2D col;

        // アクティブなオブジェクト（一度に1つのみ）
        private static LayoutObjectUI activeLayoutObject;

        // サイズ・回転ハンドル
        private GameObject widthHandle;
        /// <summary>
        /// Built once by CreateHandles and afterwards only shown or hidden by ShowHandles.
        /// </summary>
        private GameObject heightHandle;
        private GameObject rotationHandle;

        /// <summary>
        /// Values captured when a handle drag starts. Width and height drags read the live pointer
        /// position, and the rotation drag adds the pointer's angle change to dragStartRotation.
        /// </summary>
        private float dragStartWidthRatio;
        private float dragStartFontSize;
        private float dragStartRotation;
        private float dragStartMouseAngle;

        private bool isHandlesCreated = false;
        /// <summary>
        /// Arrow child for shot nodes. It is created the first time UpdateVisuals runs for a shot
        /// node and reused afterwards.
        /// </summary>
        private GameObject shotArrow;

        // Long press detection
        private bool isPointerDown = false;
        /// <summary>
        /// Gesture timing. A second left press within DoubleClickThreshold (0.3 s) of the last
        /// press is a double click. A press held for LongPressDuration (1 s) without the mouse
        /// moving more than MaxMoveDistance (25 pixels) is a long press.
        /// </summary>
        private float pointerDownTime = 0f;
        private Vector2 pointerDownPos = Vector2.zero;
        /// <summary>
        /// These two flags last until OnPointerClick, which uses them to swallow the click that
        /// follows a double click or a long press.
        /// </summary>
        private bool longPressTriggered = false;
        private bool doubleClickTriggered = false;
        private float lastPointerDownTime = 0f;
        private const float LongPressDuration = 1.0f;
        private const float MaxMoveDistance = 25f;
        private const float DoubleClickThreshold = 0.3f;

        // プレイ中のスティック操作中フラグ
        private bool isDraggingStick = false;

        // 子テクスチャを外した際に戻す元の形状
        private Sprite baseShapeSprite;
        /// <summary>
        /// The plain shape's sprite and color, captured in UpdateVisuals before any child texture
        /// is applied. ApplyChildTextureIfAny restores them when no visible texture remains.
        /// </summary>
        private Color baseShapeColor = Color.white;
        private bool baseShapeCaptured = false;

        /// <summary>
        /// Density given to every play collider of rect, circle and character objects. Dynamic
        /// bodies use auto mass, so their mass grows with collider area.
        /// </summary>
        public const float WoodDensity = 0.5f;

        /// <summary>
        /// Each sprite is built on first request, shared by all instances and never rebuilt.
        /// </summary>
        private static Sprite squareWireSprite;
        private static Sprite circleWireSprite;

        /// <summary>
        /// Holder for the green selection frame. SetSelectionActive creates it once and then only
        /// toggles it.
        /// </summary>
        private GameObject selectionOutline;

        /// <summary>
        /// Static result buffers shared by every instance. One query reports at most 32 overlaps or
        /// 8 ray hits, and each caller reads its results before the next query reuses the buffer.
        /// </summary>
        private static Collider2D[] contactOverlapBuffer = new Collider2D[32];
        private static readonly RaycastHit2D[] groundRayHits = new RaycastHit2D[8];

        /// <summary>
        /// Caches the RectTransform and the nearest parent Canvas. OnDrag looks the canvas up again
        /// if it is still null.
        /// </summary>
        private void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
            canvas = GetComponentInParent<Canvas>();
        }

        /// <summary>
        /// Binds the data, places the object at its saved position and rotation, then builds its
        /// visuals. It fetches rectTransform itself because Initialize can run before Awake.
        /// </summary>
        public void Initialize(NodeData data)
        {
            nodeData = data;

            // Awake()が呼ばれていない場合に備えて確実に取得しておく
            if (rectTransform == null)
            {
                rectTransform = GetComponent<RectTransform>();
            }

            rectTransform.anchoredPosition = data.layoutPosition;
            rectTransform.localEulerAngles = new Vector3(0, 0, data.layoutRotation);
            UpdateVisuals();
        }

        // プレイ開始時のレイアウト初期位置
        private Vector2 startLayoutPosition = Vector2.zero;
        // Set once the start position is taken, so an object placed at the origin counts as taken.
        private bool startLayoutCaptured = false;


        /// <summary>
        /// Records the current anchored position. Relative run values measure from it, and leaving
        /// play resets to it. The separate flag lets a position of (0, 0) still count as recorded.
        /// </summary>
        public void CaptureStartLayoutPosition()
        {
            if (rectTransform == null)
            {
                rectTransform = GetComponent<RectTransform>();
            }
            startLayoutPosition = rectTransform.anchoredPosition;
            startLayoutCaptured = true;
        }

        /// <summary>
        /// Rebuilds appearance and size from nodeData, branching on the node type. Rect, character
        /// and button take their width from layoutWidthRatio and their height from fontSize.
        /// Circles and sticks use fontSize as the diameter, shots use bulletSize, and text sizes
        /// itself from its string. It always ends with UpdateModeState, so in play every call also
        /// refreshes the physics components.
        /// </summary>
        public void UpdateVisuals()
        {
            if (nodeData == null) return;

            rectTransform.localEulerAngles = new Vector3(0, 0, nodeData.layoutRotation);

            bool isStick = (nodeData.type == NodeType.Stick);
            bool isRect = (nodeData.type == NodeType.Rect);
            bool isCircle = (nodeData.type == NodeType.Circle);
            bool isButton = (nodeData.type == NodeType.Button);
            bool isCharacter = (nodeData.type == NodeType.Character);
            bool isContact = (nodeData.type == NodeType.Contact);
            bool isRotate = (nodeData.type == NodeType.Rotate);
            bool isBg = (nodeData.type == NodeType.Bg);
            bool isShot = (nodeData.type == NodeType.Shot);
            bool hasShape = isRect || isCircle || isCharacter;

            // コンポーネントの有効化状態の適切な切り替え
            if (displayText != null) displayText.gameObject.SetActive(nodeData.type == NodeType.Text);
            if (stickOuter != null) stickOuter.gameObject.SetActive(isStick);
            // The shape image is shown only for the listed shape-drawing types. Text and stick use
            // their own children, and other types, such as texture or setting nodes, show no shape
            // image.
            if (shapeImage != null) shapeImage.gameObject.SetActive(hasShape || isButton || isContact || isRotate || isBg || isShot);

            if (nodeData.type == NodeType.Text)
            {
                if (displayText != null)
                {
                    displayText.fontSize = nodeData.fontSize;
                    displayText.text = string.IsNullOrEmpty(nodeData.textValue) ? "Text" : nodeData.textValue;
                    // Any color index outside the RGB8Colors palette falls back to white.
                    int ci = nodeData.textColorIndex;
                    if (ci >= 0 && ci < NodeData.RGB8Colors.Length)
                        displayText.color = NodeData.RGB8Colors[ci];
                    else
                        displayText.color = Color.white;

                    // 文字の大きさと文字数からオブジェクトの大きさを計算
                    float actualFontSize = nodeData.fontSize;
                    // Height is at least 60 and otherwise 1.4 times the font size. Font 40 gives
                    // max(60, 56) = 60; font 50 gives 70.
                    float calcHeight = Mathf.Max(60f, actualFontSize * 1.4f);

                    // ContentSizeFitterがpreferredWidthを文字列長で上書きし、初期配置時の幅（例：100）に戻す現象を防止
                    UnityEngine.UI.LayoutElement le = displayText.GetComponent<UnityEngine.UI.LayoutElement>();
                    if (le == null) le = displayText.gameObject.AddComponent<UnityEngine.UI.LayoutElement>();
                    // A preferredWidth of -1 tells the layout system to ignore this element's
                    // preferred width, leaving the rectTransform size set below in charge.
                    le.preferredWidth = -1f;

                    string t = displayText.text;
                    // Width is the larger of an estimate from the character count and the height
                    // times layoutWidthRatio. Font 40, a five-letter string and ratio 2 give
                    // max(40*5*0.6*1.5 = 180, 60*2 = 120) = 180.
                    float calcWidth = Mathf.Max(actualFontSize * t.Length * 0.6f * 1.5f, calcHeight * nodeData.layoutWidthRatio);
                    this.rectTransform.sizeDelta = new Vector2(calcWidth, calcHeight);
                }
            }
            else if (isStick)
            {
                float size = nodeData.fontSize;
                this.rectTransform.sizeDelta = new Vector2(size, size);
                // stickVisualType 2 hides both the ring and the knob by alpha. The ring keeps
                // raycastTarget on, so the invisible stick still receives drags in play.
                bool invisible = (nodeData.stickVisualType == 2);
                if (stickOuter != null)
                {
                    stickOuter.sizeDelta = new Vector2(size, size);
                    // 不可視指定時は枠画像を透明化
                    Image outerImg = stickOuter.GetComponent<Image>();
                    if (outerImg != null)
                    {
                        Color c = outerImg.color;
                        c.a = invisible ? 0f : 1f;
                        outerImg.color = c;
                        outerImg.raycastTarget = true;
                    }
                }
                if (stickInner != null)
                {
                    // The knob is 30% of the stick size. Size 200 gives a 60-unit knob, and OnDrag
                    // lets it travel up to 100 units from the centre.
                    stickInner.sizeDelta = new Vector2(size * 0.3f, size * 0.3f);
                    // プレイ中はドラッグで動かすのでリセットしない（Editモード時のみリセット）
                    if (NodegramStateManager.Instance == null || NodegramStateManager.Instance.CurrentMode != AppMode.Play)
                        stickInner.anchoredPosition = Vector2.zero;

                    // 方角指定に応じてスティックの見た目を更新
                    Image innerImg = stickInner.GetComponent<Image>();
                    if (innerImg != null)
                    {
                        if (invisible)
                        {
                            // 不可視：スプライトなし・完全透明
                            innerImg.sprite = null;
                            innerImg.color = new Color(1f, 1f, 1f, 0f);
                        }
                        else if (nodeData.stickVisualType == 0)
                        {
                            // 四角：白い四角枠スプライトを表示
                            innerImg.sprite = GetSquareWireSprite();
                            innerImg.color = Color.white;
                        }
                        else
                        {
                            // スプライトなしの白表示
                            innerImg.sprite = null;
                            innerImg.color = Color.white;
                        }
                    }
                }
            }
            else if (isButton)
            {
                if (shapeImage != null)
                {
                    // Buttons use layoutWidthRatio as a width in units and fontSize as the height.
                    // An out-of-range color index falls back to a fixed orange.
                    int ci = nodeData.textColorIndex;
                    Color bc = (ci >= 0 && ci < NodeData.RGB8Colors.Length)
                        ? NodeData.RGB8Colors[ci]
                        : new Color(0.85f, 0.45f, 0.1f);

                    float w = nodeData.layoutWidthRatio;
                    float h = nodeData.fontSize;
                    this.rectTransform.sizeDelta = new Vector2(w, h);

                    // Type 4 builds an ordinary outline sprite (type 0) but tints the image fully
                    // transparent. raycastTarget stays on, so the hidden button still takes
                    // presses in play.
                    if (nodeData.buttonVisualType == 4) // 不可視
                    {
                        shapeImage.sprite = CreateButtonSprite(w, h, 0, bc);
                        shapeImage.color = new Color(1f, 1f, 1f, 0f);
                    }
                    else
                    {
                        shapeImage.sprite = CreateButtonSprite(w, h, nodeData.buttonVisualType, bc);
                        shapeImage.color = Color.white;
                    }
                    shapeImage.raycastTarget = true;
                }
            }
            else if (hasShape)
            {
                if (shapeImage != null)
                {
                    int ci = nodeData.textColorIndex;
                    if (ci >= 0 && ci < NodeData.RGB8Colors.Length)
                        shapeImage.color = NodeData.RGB8Colors[ci];
                    else
                        shapeImage.color = new Color(0.12f, 0.45f, 0.88f);

                    // Rect and character use no sprite, so the Image fills its rectangle with the
                    // plain color. Width comes from layoutWidthRatio and height from fontSize,
                    // e.g. 200 and 50 give a 200 x 50 body.
                    if (isRect || isCharacter)
                    {
                        shapeImage.sprite = null;
                        float rwx = nodeData.layoutWidthRatio;
                        float rwy = nodeData.fontSize;
                        this.rectTransform.sizeDelta = new Vector2(rwx, rwy);

                        // The outline style (objectStyle 1) applies only to rects here. The fill
                        // is made clear and four 4-unit frame lines are drawn. Characters always
                        // get a filled body, and any old frame lines are removed.
                        if (nodeData.objectStyle == 1 && isRect) // 線枠
                        {
                            shapeImage.color = Color.clear;
                            Color strokeCol = (ci >= 0 && ci < NodeData.RGB8Colors.Length)
                                ? NodeData.RGB8Colors[ci]
                                : new Color(0.12f, 0.45f, 0.88f);
                            DrawRectFrame(4f, strokeCol);
                        }
                        else
                        {
                            ClearFrameLines();
                        }
                    }
                    else if (isCircle)
                    {
                        // The circle sprite comes from NodegramMain. Without an instance the
                        // previous sprite is kept.
                        if (NodegramMain.Instance != null)
                        {
                            shapeImage.sprite = NodegramMain.Instance.GetCircleSprite();
                        }
                        float sz = nodeData.fontSize;
                        this.rectTransform.sizeDelta = new Vector2(sz, sz);

                        if (nodeData.objectStyle == 1) // 線枠
                        {
                            shapeImage.color = Color.clear;
                            Color strokeCol = (ci >= 0 && ci < NodeData.RGB8Colors.Length)
                                ? NodeData.RGB8Colors[ci]
                                : new Color(0.12f, 0.45f, 0.88f);
                            // A 32-sided polygon of frame lines stands in for the circle outline,
                            // with a radius of half the diameter. Size 100 gives 32 edges on a
                            // radius-50 ring.
                            DrawPolygonFrame(32, sz * 0.5f, sz * 0.5f, 0f, 4f, strokeCol);
                        }
                        else
                        {
                            ClearFrameLines();
                        }
                    }

                    // 子テクスチャ検索＆表示適用
                    baseShapeSprite = shapeImage.sprite;
                    // The shape is captured after the type-specific setup and before a texture can
                    // replace it, so it always holds the plain look that ApplyChildTextureIfAny
                    // falls back to.
                    baseShapeColor = shapeImage.color;
                    baseShapeCaptured = true;
                    ApplyChildTextureIfAny();
                }
            }
            else if (isContact)
            {
                if (shapeImage != null)
                {
                    // Contact zones default to 100 units when fontSize is zero or negative. The
                    // box form uses layoutWidthRatio as its width only when it is at least 20, so
                    // a ratio of 10 with size 100 gives a 100 x 100 box.
                    float contactBaseSize = nodeData.fontSize > 0 ? nodeData.fontSize : 100f;
                    shapeImage.type = Image.Type.Simple;
                    shapeImage.color = new Color(0.9f, 0.75f, 0.0f, 0.9f);

                    if (nodeData.contactShapeType == 1) // 円
                    {
                        shapeImage.sprite = GetCircleWireSprite();
                        this.rectTransform.sizeDelta = new Vector2(contactBaseSize, contactBaseSize);
                    }
                    else // 四角
                    {
                        shapeImage.sprite = GetSquareWireSprite();
                        float contactWidth = nodeData.layoutWidthRatio >= 20f ? nodeData.layoutWidthRatio : contactBaseSize;
                        this.rectTransform.sizeDelta = new Vector2(contactWidth, contactBaseSize);
                    }
                }
            }
            else if (isRotate)
            {
                if (shapeImage != null)
                {
                    shapeImage.sprite = GetSquareWireSprite();
                    shapeImage.color = new Color(0.9f, 0.75f, 0.0f, 0.8f);
                    // The rotate marker is four times fontSize on each side, or 400 when fontSize
                    // is not positive. fontSize 50 gives a 200 x 200 frame.
                    float rotSize = nodeData.fontSize > 0 ? nodeData.fontSize * 4f : 400f;
                    this.rectTransform.sizeDelta = new Vector2(rotSize, rotSize);
                }
            }
            else if (isShot)
            {
                // 発射口ビジュアル（紫色系の円または四角）
                float shotSize = nodeData.bulletSize > 0 ? nodeData.bulletSize : 50f;
                // Shot size comes from bulletSize and defaults to 50 when that is not positive.
                // shotShapeType 1 draws a plain square; any other value uses the shared circle
                // sprite.
                Color shotCol;
                if (shapeImage != null)
                {
                    shotCol = new Color(0.64f, 0.20f, 0.75f, 0.85f);
                    shapeImage.color = shotCol;
                    if (nodeData.shotShapeType == 1) // 四角
                    {
                        shapeImage.sprite = null;
                    }
                    else
                    {
                        if (NodegramMain.Instance != null)
                        {
                            shapeImage.sprite = NodegramMain.Instance.GetCircleSprite();
                        }
                    }
                    this.rectTransform.sizeDelta = new Vector2(shotSize, shotSize);

                    // オブジェクトのスタイル「線枠」指定時の対応
                    if (nodeData.objectStyle == 1)
                    {
                        shapeImage.color = Color.clear; // 中身を塗らない
                        if (nodeData.shotShapeType == 1) // 四角
                        {
                            DrawRectFrame(4f, shotCol);
                        }
                        else // 円（発射口なのでデフォルトは八角形の線枠）
                        {
                            // Outlined non-square shots are drawn as an octagon: 8 sides put
                            // vertices every 45 degrees. The 22.5-degree offset puts a flat edge,
                            // not a vertex, at the top, bottom and sides.
                            DrawPolygonFrame(8, shotSize * 0.5f, shotSize * 0.5f, 22.5f, 4f, shotCol);
                        }
                    }
                    else
                    {
                        ClearFrameLines();
                    }
                }

                // 矢印としてのUI子オブジェクトを構築
                if (shotArrow == null)
                {
                    // The arrow is created once and kept as a child. It does not take raycasts, so
                    // clicks on it reach the object itself.
                    shotArrow = new GameObject("ShotArrow", typeof(RectTransform), typeof(Image));
                    shotArrow.transform.SetParent(transform, false);
                    shotArrow.GetComponent<Image>().raycastTarget = false;
                }
                RectTransform arrowRT = shotArrow.GetComponent<RectTransform>();
                // The arrow is 15% of the shot size wide (at least 4) and 1.2 times the size long.
                // It is pivoted at its bottom so it grows upward from the centre: size 50 gives a
                // 7.5 x 60 arrow that reaches 35 units past the shot's edge.
                float arrowW = Mathf.Max(4f, shotSize * 0.15f);
                float arrowH = shotSize * 1.2f;
                arrowRT.anchorMin = new Vector2(0.5f, 0.5f);
                arrowRT.anchorMax = new Vector2(0.5f, 0.5f);
                arrowRT.pivot = new Vector2(0.5f, 0f); // 底辺（軸）をルートの中心に合わせ、上方向に伸ばす
                arrowRT.anchoredPosition = Vector2.zero;
                arrowRT.sizeDelta = new Vector2(arrowW, arrowH);
                shotArrow.GetComponent<Image>().color = new Color(1f, 0.6f, 1f, 0.9f);
            }
            else if (isBg)
            {
                if (shapeImage != null)
                {
                    // 背景はスプライトを設定せず、色情報だけを保持しておく
                    shapeImage.sprite = null;
                    // Background nodes keep only a color, with a slate fallback for an
                    // out-of-range index, and a fixed 100 x 100 size.
                    shapeImage.color = (nodeData.textColorIndex >= 0 && nodeData.textColorIndex < NodeData.RGB8Colors.Length)
                        ? NodeData.RGB8Colors[nodeData.textColorIndex]
                        : new Color(0.35f, 0.42f, 0.52f); // Deep slate gray
                    this.rectTransform.sizeDelta = new Vector2(100, 100);
                }
            }


            // 子ポートの表示/非表示
            if (childPort != null)
            {
                // Both ports are hidden for every node type on each refresh.
                childPort.gameObject.SetActive(false);
            }

            // 親ポートの表示/非表示
            if (parentPort != null)
            {
                parentPort.gameObject.SetActive(false);
            }

            // 発射口（線枠表示時は本体のShapeImageおよび矢印を非表示にする）
            if (nodeData != null && nodeData.type == NodeType.Shot && nodeData.objectStyle == 1)
            {
                // An outlined shot hides its fill image and arrow, so only the frame lines from
                // above remain.
                if (shapeImage != null) shapeImage.gameObject.SetActive(false);
                if (shotArrow != null) shotArrow.SetActive(false);
            }

            // プレイモードの状態を即時反映
            var mode = (NodegramStateManager.Instance != null ? NodegramStateManager.Instance.CurrentMode : AppMode.Layout);
            UpdateModeState(mode);
        }

        /// <summary>
        /// Looks for a visible texture node attached to this object, either through its
        /// parentNodeId or through textureParentIds. The first match in document order wins. With a
        /// match the image shows that texture tinted white so its own colors appear; without one it
        /// restores the captured plain shape.
        /// </summary>
        private void ApplyChildTextureIfAny()
        {
            if (shapeImage == null || NodegramMain.Instance == null || NodegramMain.Instance.Document == null) return;

            NodeData childTex = null;
            foreach (var n in NodegramMain.Instance.Document.nodes)
            {
                if (n.type == NodeType.Texture && n.texturePixels != null)
                {
                    if (n.parentNodeId == nodeData.id || (n.textureParentIds != null && n.textureParentIds.Contains(nodeData.id)))
                    {
                        if (NodegramMain.Instance.IsTextureVisible(n.id))
                        {
                            childTex = n;
                            break;
                        }
                    }
                }
            }

            // 左右反転フラグを更新（nullでもリセット）
            childTextureFlip = childTex != null && childTex.textureFlip;

            // The flip flag is updated before this early return, so removing the texture also
            // stops mirroring in FixedUpdate.
            if (childTex == null)
            {
                // 絵を外したらオリジナルの形状に戻す
                if (baseShapeCaptured)
                {
                    shapeImage.sprite = baseShapeSprite;
                    shapeImage.color = baseShapeColor;
                }
                return;
            }

            // Building and caching the sprite is left to NodegramMain. If it returns null, the
            // current sprite stays.
            Sprite childSprite = NodegramMain.Instance.GetOrBuildTextureSprite(childTex.id, childTex.texturePixels);
            if (childSprite != null)
            {
                shapeImage.sprite = childSprite;
                shapeImage.color = Color.white; // 色選択の指定を解除して、実際の絵の色を表現
                shapeImage.type = Image.Type.Simple;
            }
        }

        /// <summary>
        /// Re-runs the texture lookup without rebuilding the other visuals. It does not recapture
        /// the base shape, so it relies on an earlier UpdateVisuals for that.
        /// </summary>
        public void RefreshChildTexture()
        {
            ApplyChildTextureIfAny();
        }

        // 実行時の値をオブジェクトに反映する
        public void SetRunValue(string val)
        {
            // Applies a value from the running program. Characters parse up to three
            // comma-separated numbers, text replaces its string, and rects and circles parse "x,y"
            // and route it by body type. Dynamic bodies get a force, kinematic bodies a queued
            // target, and objects without a body are moved directly. Other node types ignore the
            // call.
            if (nodeData == null) return;

            if (nodeData.type == NodeType.Character)
            {
                // val は "moveX,moveY,jumpValue" 形式を想定
                string[] parts = val.Split(',');
                // Parsing uses the invariant culture, so the decimal separator is always a dot. A
                // missing or unparsable part leaves 0, because TryParse sets its output to 0 on
                // failure.
                float mx = 0f, my = 0f, jv = 0f;
                if (parts.Length >= 1) float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out mx);
                if (parts.Length >= 2) float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out my);
                if (parts.Length >= 3) float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out jv);

                // Movement is clamped to -1..1, and the jump value is kept as given. "0.5,-2,1"
                // gives move (0.5, -1) and a jump request of 1; "1,0,0" moves right with no jump.
                pendingCharMoveX = Mathf.Clamp(mx, -1f, 1f);
                pendingCharMoveY = Mathf.Clamp(my, -1f, 1f);
                pendingCharJumpValue = jv;
                pendingCharJump = Mathf.Abs(jv) > 0.0001f;
                return;
            }

            if (nodeData.type == NodeType.Text && displayText != null)
            {
                // Height follows the same rule as in UpdateVisuals, and the width here is height
                // times layoutWidthRatio alone. Font 40 and ratio 2 give 120 x 60.
                displayText.text = val;

                // 文字更新時にもオブジェクトの大きさを再計算
                float actualFontSize = nodeData.fontSize;
                float calcHeight = Mathf.Max(60f, actualFontSize * 1.4f);
                float newLayoutWidth = calcHeight * nodeData.layoutWidthRatio;
                this.rectTransform.sizeDelta = new Vector2(newLayoutWidth, calcHeight);
            }
            else if (nodeData.type == NodeType.Rect || nodeData.type == NodeType.Circle)
            {
                // val は "x,y" 形式を想定
                string[] parts = val.Split(',');

                // 相対指定時の基準となる初期位置を取得
                if (!startLayoutCaptured && this.rectTransform != null)
                {
                    // Captured on the first run value unless UpdateModeState already did so at the
                    // start of play. Relative values then measure from wherever the object stood
                    // at that moment.
                    CaptureStartLayoutPosition();
                }
                float valueX = startLayoutPosition.x;
                float valueY = startLayoutPosition.y;

                // hasX and hasY let one axis change alone. "5," sets only x and ",5" only y; empty
                // or unparsable parts leave that axis as it is.
                bool hasX = false;
                bool hasY = false;

                float x;
                if (parts.Length >= 1 && !string.IsNullOrEmpty(parts[0]) && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x))
                {
                    valueX = x;
                    hasX = true;
                }
                float y;
                if (parts.Length >= 2 && !string.IsNullOrEmpty(parts[1]) && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                {
                    valueY = y;
                    hasY = true;
                }

                // 物理シミュレーション中（Dynamic）は外力を加える
                if (rb != null && rb.simulated && rb.bodyType == RigidbodyType2D.Dynamic)
                {
                    // Dynamic bodies get a force of 500 times each given value on every call. The
                    // values act as a push, not a position, so coordMode plays no part here: "1,"
                    // pushes with (500, 0).
                    float fx = hasX ? valueX * 500f : 0f;
                    float fy = hasY ? valueY * 500f : 0f;
                    rb.AddForce(new Vector2(fx, fy));
                }
                else if (rb != null && rb.simulated && rb.bodyType == RigidbodyType2D.Kinematic)
                {
                    // KinematicはFixedUpdate内でMovePosition()を使って移動する。
                    // 上に乗っているDynamicオブジェクトがプラットフォームに追従できる。
                    // The target is worked out as without a body, in the parent's units, and handed
                    // on in world space, which MovePosition takes.
                    Vector2 target = this.rectTransform.anchoredPosition;
                    // Relative mode (coordMode 1) adds to the captured start position; absolute
                    // mode uses the value itself. With start (100, 50), a relative "20," gives
                    // target x 120 and keeps the current y.
                    if (hasX) target.x = nodeData.coordMode == 1 ? startLayoutPosition.x + valueX : valueX;
                    if (hasY) target.y = nodeData.coordMode == 1 ? startLayoutPosition.y + valueY : valueY;
                    // FixedUpdate reads and clears the target flag. Several calls within one
                    // physics step leave only the last target.
                    kinematicMoveTarget = this.rectTransform.parent.TransformPoint(target);
                    hasKinematicMoveTarget = true;
                }
                else
                {
                    // 物理ボディが無い場合は表示位置を直接更新（相対指定時は初期位置を起点に加算）
                    if (this.rectTransform != null)
                    {
                        // Without a body the view moves at once, with the same relative and
                        // absolute rules as the kinematic path. Missing axes keep the current
                        // position.
                        Vector2 currentPos = this.rectTransform.anchoredPosition;
                        float nx = currentPos.x;
                        float ny = currentPos.y;

                        if (nodeData.coordMode == 1) // 相対
                        {
                            if (hasX) nx = startLayoutPosition.x + valueX;
                            if (hasY) ny = startLayoutPosition.y + valueY;
                        }
                        else // 絶対
                        {
                            if (hasX) nx = valueX;
                            if (hasY) ny = valueY;
                        }

                        this.rectTransform.anchoredPosition = new Vector2(nx, ny);
                    }
                }
            }
        }

        /// <summary>
        /// Switches the object between play and editing. In play it hides editor-only visuals and
        /// builds physics for rects, circles and characters, reading shared settings from the
        /// document's Setting node; contacts get a trigger and a kinematic body instead. Outside
        /// play it removes physics, returns the object to the layout container and restores the
        /// captured start position. It finds and reuses existing components, so it can run many
        /// times.
        /// </summary>
        public void UpdateModeState(AppMode mode)
        {
            // プレイモード以外ではオブジェクトが隠れていても表示を復帰させる
            if (mode != AppMode.Play && !gameObject.activeSelf)
            {
                // Objects deactivated during play, such as background nodes, are turned back on
                // when leaving play.
                gameObject.SetActive(true);
            }

            bool isContact = (nodeData != null && nodeData.type == NodeType.Contact);

            // アウトライン表示制御：編集モードでは常に表示。プレイ中は showOutlineInPlay フラグで切り替え
            if (backgroundOutline != null)
            {
                bool showOutline = (mode == AppMode.Layout) ||
                                   (mode == AppMode.Play && nodeData != null && nodeData.showOutlineInPlay);
                backgroundOutline.enabled = showOutline;
            }

            bool isChar = (nodeData != null && nodeData.type == NodeType.Character);
            // A rect with isNull set acts as a hole. It gets no collider, and its image is hidden
            // during play.
            bool isHoleRect = (nodeData != null && nodeData.type == NodeType.Rect && nodeData.isNull);
            bool shouldHaveCollider = nodeData != null
                && (nodeData.type == NodeType.Rect || nodeData.type == NodeType.Circle || isChar)
                && !isHoleRect;

            if (mode == AppMode.Play)
            {
                // 背景は実行（Play）時は邪魔にならないよう非表示
                if (nodeData != null && nodeData.type == NodeType.Bg)
                {
                    // Deactivating the whole object also stops its Update and FixedUpdate until
                    // leaving play turns it back on.
                    this.gameObject.SetActive(false);
                }

                // 穴（null指定）オブジェクトを非表示
                if (isHoleRect && shapeImage != null)
                {
                    shapeImage.gameObject.SetActive(false);
                }

                if (nodeData != null && (nodeData.type == NodeType.Shot || nodeData.type == NodeType.Screen))
                {
                    if (shapeImage != null) shapeImage.gameObject.SetActive(false);
                    if (shotArrow != null) shotArrow.SetActive(false);
                    // Shot and screen nodes have no visible body in play, and shots also drop
                    // their frame lines.
                    if (nodeData.type == NodeType.Shot) ClearFrameLines();
                }

                if (nodeData != null && nodeData.type == NodeType.Contact && shapeImage != null)
                {
                    shapeImage.gameObject.SetActive(false);
                }

                // 物理コンポーネントの生成・更新
                if (shouldHaveCollider)
                {
                    // プレイ開始時にレイアウトデザイン上の初期位置を保存（リセット用）
                    if (!startLayoutCaptured && this.rectTransform != null)
                    {
                        // Captured at the first play setup so that leaving play can put the object
                        // back. Later calls skip it because of the flag.
                        CaptureStartLayoutPosition();
                    }

                    // 高機能設定（Setting）から物体共通のベース物理物性・力場を取得
                    int effectiveRb = nodeData.rigidbodyMode;  // デフォルトはオブジェクト固有の設定
                    // Defaults apply when there is no Setting node: gravity 1, friction 0.4, no
                    // bounce and no drag. Find returns the first Setting node, so only that one is
                    // read.
                    float effGravity = 1f;
                    float effFriction = 0.4f;
                    float effBounce = 0f;
                    float effDrag = 0f;

                    if (NodegramMain.Instance != null && NodegramMain.Instance.Document != null)
                    {
                        NodeData settingNode = NodegramMain.Instance.Document.nodes.Find(n => n.type == NodeType.Setting);
                        if (settingNode != null)
                        {
                            if (!settingNode.dynamicsEnabled)
                            {
                                // 高機能設定で物理演算がオフの場合は、すべてのオブジェクトを静的（Static）にする
                                effectiveRb = 0;
                            }
                            effGravity = settingNode.gravityValue;
                            effFriction = settingNode.settingFriction;
                            effBounce = settingNode.settingBounciness;
                            effDrag = settingNode.settingDrag;
                        }
                    }

                    // キャラクターは必ず Dynamic で生成
                    if (isChar) effectiveRb = 2;

                    // rigidbodyMode 0 means no body and a trigger collider, 2 dynamic, 3
                    // kinematic, and any other value a static body. Characters are forced to 2
                    // just above, so they stay dynamic even when the Setting node turns dynamics
                    // off.
                    if (effectiveRb == 0)
                    {
                        // Static：Rigidbody2Dは不要
                        if (rb != null) { Destroy(rb); rb = null; }
                    }
                    else
                    {
                        // An existing body is reused, and GetComponent also picks up one already
                        // on the object before rb was set.
                        if (rb == null) rb = gameObject.GetComponent<Rigidbody2D>();
                        if (rb == null) rb = gameObject.AddComponent<Rigidbody2D>();
                        rb.simulated = true;

                        if (effectiveRb == 2)
                        {
                            // Dynamic：通常の物理演算
                            rb.bodyType = RigidbodyType2D.Dynamic;
                            rb.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
                        }
                        else if (effectiveRb == 3)
                        {
                            // Kinematic：スクリプトで動かし、接触はすべて検出
                            rb.bodyType = RigidbodyType2D.Kinematic;
                            rb.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
                            rb.useFullKinematicContacts = true;
                        }
                        else
                        {
                            // その他：静的ボディ
                            rb.bodyType = RigidbodyType2D.Static;
                            rb.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
                        }

                        // The gravity setting is scaled by 100, so gravityValue 1 gives a
                        // gravityScale of 100. FixedUpdate treats a near-zero scale as free
                        // vertical movement for characters.
                        rb.gravityScale = effGravity * 100f;
                        rb.linearDamping = effDrag; // 高機能設定の「空気抵抗」を反映
                        // The body starts at the saved layout angle. Characters then have their
                        // rotation frozen.
                        rb.rotation = nodeData.layoutRotation;
                        // キャラクターを垂直に立たせたままにするため回転を固定
                        if (isChar) rb.freezeRotation = true;
                    }

                    // --- コライダー生成 ---
                    if (nodeData.type == NodeType.Rect || isChar)
                    {
                        // Rect and character share a box collider the size of the current rect,
                        // e.g. 200 x 50 gives a 200 x 50 box centred on the object.
                        if (col == null) col = gameObject.GetComponent<BoxCollider2D>();
                        if (col == null) col = gameObject.AddComponent<BoxCollider2D>();
                        if (col is BoxCollider2D boxCol)
                        {
                            boxCol.size = this.rectTransform.sizeDelta;
                            boxCol.offset = Vector2.zero;
                        }
                    }
                    else if (nodeData.type == NodeType.Circle)
                    {
                        if (col == null) col = gameObject.GetComponent<CircleCollider2D>();
                        if (col == null) col = gameObject.AddComponent<CircleCollider2D>();
                        if (col is CircleCollider2D circleCol)
                        {
                            // The circle radius is 45% of the width, a little inside the drawn
                            // edge: width 100 gives radius 45 against a drawn radius of 50.
                            circleCol.radius = this.rectTransform.sizeDelta.x * 0.45f;
                            circleCol.offset = Vector2.zero;
                        }
                    }


                    if (col != null)
                    {
                        // Staticは剛体相互作用を無効化するためisTrigger=true
                        col.isTrigger = (effectiveRb == 0);
                        // With no body (mode 0) the collider is a trigger, so it reports overlaps
                        // but never pushes other objects.
                        col.enabled = true;
                        // 高機能設定の摩擦・反発を共通マテリアルで反映
                        col.sharedMaterial = GetSharedPhysMaterial(effFriction, effBounce);
                        col.density = WoodDensity;
                        // サイズに応じて質量を自動計算
                        if (rb != null && rb.bodyType == RigidbodyType2D.Dynamic)
                        {
                            rb.useAutoMass = true;
                        }
                    }
                }
                else if (isContact)
                {
                    if (!startLayoutCaptured && this.rectTransform != null)
                    {
                        CaptureStartLayoutPosition();
                    }

                    // Contacts follow the same size rules as UpdateVisuals: 100 when fontSize is
                    // not positive, and the box width taken from layoutWidthRatio only when it is
                    // at least 20.
                    float contactBaseSize = nodeData.fontSize > 0 ? nodeData.fontSize : 100f;

                    // コライダー生成 (Contact)
                    if (nodeData.contactShapeType == 1) // 円
                    {
                        if (col == null) col = gameObject.GetComponent<CircleCollider2D>();
                        if (col == null) col = gameObject.AddComponent<CircleCollider2D>();
                        if (col is CircleCollider2D circleCol)
                        {
                            // The contact circle radius is 45% of the size (100 gives 45). Both
                            // forms are triggers, so contacts sense overlaps and never collide.
                            circleCol.radius = contactBaseSize * 0.45f;
                            circleCol.isTrigger = true;
                            circleCol.offset = Vector2.zero;
                        }
                    }
                    else // 四角 (Rect)
                    {
                        if (col == null) col = gameObject.GetComponent<BoxCollider2D>();
                        if (col == null) col = gameObject.AddComponent<BoxCollider2D>();
                        if (col is BoxCollider2D boxCol)
                        {
                            float contactWidth = nodeData.layoutWidthRatio >= 20f ? nodeData.layoutWidthRatio : contactBaseSize;
                            boxCol.size = new Vector2(contactWidth, contactBaseSize);
                            boxCol.isTrigger = true;
                            boxCol.offset = Vector2.zero;
                        }
                    }
                    if (col != null)
                    {
                        col.enabled = true;
                    }

                    // プレイ時にKinematic物理ボディを付与し、移動を物理に反映
                    if (rb == null) rb = gameObject.GetComponent<Rigidbody2D>();
                    // Contacts get a kinematic body with zero gravity, so physics does not move
                    // them from their place.
                    if (rb == null) rb = gameObject.AddComponent<Rigidbody2D>();
                    rb.bodyType = RigidbodyType2D.Kinematic;
                    rb.gravityScale = 0f;
                    rb.simulated = true;
                }
            }
            else
            {
                // 編集モードに戻った際の物理要素クリーンアップ
                RemovePhysicsComponents();

                // 編集モードに戻った際は、正規のレイアウトオブジェクトレイヤー（LayoutObjectContainer）へ戻してから
                // 配置位置（anchoredPosition）と回転（layoutRotation）を初期状態へ復帰させる
                if (NodegramMain.Instance != null && NodegramMain.Instance.LayoutObjectContainer != null && transform.parent != NodegramMain.Instance.LayoutObjectContainer)
                {
                    // worldPositionStays keeps the on-screen position during the reparent. The
                    // anchored position is then overwritten from the captured start.
                    transform.SetParent(NodegramMain.Instance.LayoutObjectContainer, true);
                }

                // Resets both the view and the saved data to the start position, which drops any
                // movement made during play.
                if (startLayoutCaptured && this.rectTransform != null)
                {
                    this.rectTransform.anchoredPosition = startLayoutPosition;
                    this.nodeData.layoutPosition = startLayoutPosition;
                }

                if (this.rectTransform != null && this.nodeData != null)
                {
                    // Rotation goes back to the saved layoutRotation, which drops play-time spin
                    // such as Rotate angles or physics turning.
                    this.rectTransform.localEulerAngles = new Vector3(0, 0, this.nodeData.layoutRotation);
                }

                // Clearing the capture makes the next play session record a fresh start position.
                startLayoutPosition = Vector2.zero;
                startLayoutCaptured = false;
            }

            // Handles are checked again at the end; ShowHandles keeps them hidden outside Layout.
            ShowHandles(activeLayoutObject == this);
        }

        /// <summary>
        /// Destroys the collider and body this object tracks, then any box collider, circle
        /// collider or Rigidbody2D component still found on the object, including ones not held in
        /// col or rb.
        /// </summary>
        private void RemovePhysicsComponents()
        {
            if (col != null) { Destroy(col); col = null; }
            // 残っている物理コンポーネントも取り外す
            BoxCollider2D bc = GetComponent<BoxCollider2D>();
            if (bc != null) Destroy(bc);
            CircleCollider2D cc = GetComponent<CircleCollider2D>();
            if (cc != null) Destroy(cc);

            if (rb != null) { Destroy(rb); rb = null; }
            Rigidbody2D trb = GetComponent<Rigidbody2D>();
            if (trb != null) Destroy(trb);
        }

        /// <summary>
        /// A drag cancels any pending long press. In layout mode the object moves to the end of its
        /// siblings so it draws on top and is hit first, and its start position is saved for the
        /// undo check in OnEndDrag. In play a drag on a stick node starts stick input.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            isPointerDown = false;

            var mode = (NodegramStateManager.Instance != null ? NodegramStateManager.Instance.CurrentMode : AppMode.Layout);
            if (mode == AppMode.Layout)
            {
                // ドラッグ開始時に最前面に移動（描画順・タップ判定順の上位化）
                transform.SetAsLastSibling();

                dragStartPos = nodeData.layoutPosition;
                DraggingObject = this;
                if (NodegramMain.Instance != null) NodegramMain.Instance.BringRotateObjectsToFront();
            }
            else if (mode == AppMode.Play && nodeData.type == NodeType.Stick)
            {
                isDraggingStick = true;
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            var mode = (NodegramStateManager.Instance != null ? NodegramStateManager.Instance.CurrentMode : AppMode.Layout);
            if (mode == AppMode.Layout)
            {
                if (canvas == null) canvas = GetComponentInParent<Canvas>();
                float scale = canvas != null ? canvas.scaleFactor : 1f;
                float viewScale = NodegramMain.Instance != null ? NodegramMain.Instance.LayoutViewScale : 1f;
                // Pointer deltas are in screen pixels. Dividing by the canvas scale and the layout
                // view zoom gives canvas units: a 20-pixel move with scaleFactor 2 and zoom 2
                // moves the object 5 units.
                Vector2 delta = eventData.delta / (scale * viewScale);

                // 選択集合内のオブジェクトをドラッグした場合は全選択オブジェクトを一括移動
                if (NodegramMain.Instance != null && NodegramMain.Instance.selectedNodeIds.Contains(nodeData.id))
                {
                    // Dragging a selected object moves the whole selection through NodegramMain.
                    // Otherwise only this object and its descendants move.
                    NodegramMain.Instance.MoveSelectedLayoutObjects(delta);
                }
                else
                {
                    rectTransform.anchoredPosition += delta;
                    nodeData.layoutPosition = rectTransform.anchoredPosition;
                    // Descendants move by the same delta, so their offsets from this object stay
                    // the same. Only this object's offset from its own parent is recomputed below.
                    MoveChildrenRecursive(delta);

                    // 子ノードの場合は相対座標も更新
                    if (!string.IsNullOrEmpty(nodeData.parentNodeId) && NodegramMain.Instance != null)
                    {
                        // parentOffset is rebuilt from both layout positions, so the moved child
                        // keeps its new place relative to its parent.
                        LayoutObjectUI parentUI = NodegramMain.Instance.GetLayoutObjectUIById(nodeData.parentNodeId);
                        if (parentUI != null)
                        {
                            nodeData.parentOffset = nodeData.layoutPosition - parentUI.nodeData.layoutPosition;
                        }
                    }
                }

                // 接続線の動的更新
                if (NodegramMain.Instance != null)
                {
                    // Connection lines are redrawn on every drag event so they follow the moving
                    // object.
                    NodegramMain.Instance.UpdateLayoutConnectionLines();
                }
            }
            else if (mode == AppMode.Play && isDraggingStick && stickInner != null)
            {
                if (canvas == null) canvas = GetComponentInParent<Canvas>();
                float scale = canvas != null ? canvas.scaleFactor : 1f;
                Vector2 localPos;
                // The pointer is converted into the outer ring's local space with a null camera,
                // which is the form for a screen-space overlay canvas.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(stickOuter, eventData.position, null, out localPos);

                // Knob travel is limited to half the stick size, and the output is scaled to
                // -1..1. Size 100 with the pointer at (60, 0) clamps to (50, 0), giving stickX 1
                // and stickY 0.
                float maxDist = nodeData.fontSize * 0.5f;
                Vector2 clampedPos = Vector2.ClampMagnitude(localPos, maxDist);
                stickInner.anchoredPosition = clampedPos;

                nodeData.stickX = clampedPos.x / maxDist;
                nodeData.stickY = clampedPos.y / maxDist;
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            var mode = (NodegramStateManager.Instance != null ? NodegramStateManager.Instance.CurrentMode : AppMode.Layout);
            if (mode == AppMode.Layout)
            {
                if (DraggingObject == this) DraggingObject = null;

                // Only a move of more than one unit records an undo state, so a click that barely
                // moves the object adds none.
                if (Vector2.Distance(dragStartPos, rectTransform.anchoredPosition) > 1f)
                {
                    NodegramMain.Instance.RecordStateForUndo();
                }

                // ドラッグ終了時に新しいレイヤー順を再計算して上下位置とタップ判定を最新化
                if (NodegramMain.Instance != null)
                {
                    // Sibling order is recalculated after the drop, since OnBeginDrag moved this
                    // object to the front.
                    NodegramMain.Instance.ReapplySortLayer();
                }
            }
            else if (mode == AppMode.Play && isDraggingStick)
            {
                // Releasing the stick recentres the knob and sets both outputs back to zero.
                isDraggingStick = false;
                if (stickInner != null)
                {
                    stickInner.anchoredPosition = Vector2.zero;
                }
                nodeData.stickX = 0f;
                nodeData.stickY = 0f;
            }
        }

        /// <summary>
        /// 外部から渡された移動量でオブジェクトを動かし、子孫も追従させる
        /// </summary>
        public void ApplyExternalLayoutDrag(Vector2 worldDelta)
        {
            // Takes the same movement path as a layout drag, but the delta is added to
            // anchoredPosition as given, with no screen-to-canvas scaling.
            if (NodegramMain.Instance != null && NodegramMain.Instance.selectedNodeIds.Contains(nodeData.id))
            {
                NodegramMain.Instance.MoveSelectedLayoutObjects(worldDelta);
            }
            else
            {
                rectTransform.anchoredPosition += worldDelta;
                nodeData.layoutPosition = rectTransform.anchoredPosition;
                MoveChildrenRecursive(worldDelta);

                // 子ノードの場合は相対座標も更新
                if (!string.IsNullOrEmpty(nodeData.parentNodeId) && NodegramMain.Instance != null)
                {
                    LayoutObjectUI parentUI = NodegramMain.Instance.GetLayoutObjectUIById(nodeData.parentNodeId);
                    if (parentUI != null)
                    {
                        nodeData.parentOffset = nodeData.layoutPosition - parentUI.nodeData.layoutPosition;
                    }
                }
            }

            if (NodegramMain.Instance != null)
            {
                NodegramMain.Instance.UpdateLayoutConnectionLines();
            }
        }

        /// <summary>
        /// In play, pressing a button node sets buttonValue to 1, and OnPointerUp puts it back to
        /// 0. In layout a left press either completes a double click, when it comes within 0.3 s of
        /// the previous press, or starts long-press timing.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            var mode = (NodegramStateManager.Instance != null ? NodegramStateManager.Instance.CurrentMode : AppMode.Layout);
            if (mode == AppMode.Play)
            {
                if (nodeData != null && nodeData.type == NodeType.Button)
                {
                    nodeData.buttonValue = 1f;
                }
                return;
            }

            if (mode != AppMode.Layout) return;

            // 編集モード：ダブルクリックとロングプレスの判定
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                float now = Time.unscaledTime;
                // lastPointerDownTime is reset to 0 after a double click, so a quick third press
                // starts a new sequence instead of firing again.
                if (now - lastPointerDownTime < DoubleClickThreshold)
                {
                    doubleClickTriggered = true;
                    isPointerDown = false;
                    lastPointerDownTime = 0f;

                    // ダブルクリック：文字の大きさダイアログを表示
                    NodegramMain.Instance.ShowPropertyDialog(this);
                    return;
                }
                else
                {
                    doubleClickTriggered = false;
                    isPointerDown = true;
                    pointerDownTime = now;
                    pointerDownPos = eventData.position;
                    longPressTriggered = false;
                    lastPointerDownTime = now;
                }
            }
        }


        public void OnPointerUp(PointerEventData eventData)
        {
            // Releasing ends long-press timing in any mode.
            isPointerDown = false;

            var mode = (NodegramStateManager.Instance != null ? NodegramStateManager.Instance.CurrentMode : AppMode.Layout);
            if (mode == AppMode.Play)
            {
                if (nodeData != null && nodeData.type == NodeType.Button)
                {
                    nodeData.buttonValue = 0f;
                }
            }
        }

        // プレイ中対応	 共通PhysMaterial（1つ生成してすべてのオブジェクトで共有）
        private static PhysicsMaterial2D sharedPhysMat;
        /// <summary>
        /// Creates the material once and overwrites its friction and bounce on every call. All
        /// callers share the same instance, so the last call's values hold for every collider using
        /// it.
        /// </summary>
        private static PhysicsMaterial2D GetSharedPhysMaterial(float friction, float bounciness)
        {
            if (sharedPhysMat == null) sharedPhysMat = new PhysicsMaterial2D("NodegramShared");
            sharedPhysMat.friction = friction;
            sharedPhysMat.bounciness = bounciness;
            return sharedPhysMat;
        }

        // キネマティック移動ターゲットが設定されているか
        private bool hasKinematicMoveTarget = false;

        /// <summary>
        /// Casts three short rays downward from near the bottom of the collider: at its centre and
        /// 15% in from each side. It reports ground when a ray hits a non-trigger collider other
        /// than this one whose normal has y above 0.5, which means a slope of less than 60 degrees.
        /// </summary>
        private bool IsGroundedForJump()
        {
            if (col == null) return false;

            Bounds b = col.bounds;

            // 足元下端より少し上（4units）からRaycastを飛ばす
            float castDistance = b.size.y * 0.2f; // コライダーの20%の距離をチェック幅にする
            // Rays start 4 units above the bottom and run 4 units plus 20% of the height. A
            // 100-tall collider with its bottom at y 0 casts from y 4 down to y -20.
            float startY = b.min.y + 4f;
            float endDistance = 4f + castDistance;

            float leftX = b.min.x + b.size.x * 0.15f;
            float centerX = b.center.x;
            float rightX = b.max.x - b.size.x * 0.15f;

            Vector2[] rayOrigins = new Vector2[] {
                new Vector2(centerX, startY),
                new Vector2(leftX, startY),
                new Vector2(rightX, startY)
            };

            // Triggers are included in the query only to be skipped in the loop. The filter
            // applies no layer or depth limits.
            ContactFilter2D filter = new ContactFilter2D();
            filter.useTriggers = true;
            filter.useLayerMask = false;
            filter.useDepth = false;

            for (int r = 0; r < rayOrigins.Length; r++)
            {
                // Each ray reuses the shared buffer, so its hits are checked before the next ray
                // is cast.
                int hitCount = Physics2D.Raycast(rayOrigins[r], Vector2.down, filter, groundRayHits, endDistance);
                for (int i = 0; i < hitCount; i++)
                {
                    RaycastHit2D hit = groundRayHits[i];
                    if (hit.collider == null || hit.collider == col) continue;
                    // 地平面（Normal.y > 0.5f：法線が概ね上向き）を接地判定に利用
                    if (!hit.collider.isTrigger && hit.normal.y > 0.5f) return true;
                }
            }
            return false;
        }
        // ============================================================
        // プレイモード動作（FixedUpdate）：キャラクター制御 + kinematic移動
        // ============================================================
        private void FixedUpdate()
        {
            // --- Kinematic オブジェクト移動：MovePositionで移動を実行する ---
            if (hasKinematicMoveTarget && rb != null && rb.bodyType == RigidbodyType2D.Kinematic && rb.simulated)
            {
                // The queued target is applied once and then cleared, so the body moves only after
                // SetRunValue sends a new target.
                rb.MovePosition(kinematicMoveTarget);
                hasKinematicMoveTarget = false;
            }

            // キャラクターの移動／ジャンプ物理（Dynamicのみ）
            if (nodeData != null && nodeData.type == NodeType.Character &&
                rb != null && rb.simulated &&
                rb.bodyType == RigidbodyType2D.Dynamic)
            {
                // Horizontal speed is replaced every step by input times characterMoveSpeed, so
                // the character stops as soon as the input is zero. Vertical speed keeps the
                // effect of gravity unless it is set below.
                Vector2 vel = rb.linearVelocity;

                // 水平方向：スティック値 × 移動速度
                vel.x = pendingCharMoveX * nodeData.characterMoveSpeed;

                // 垂直方向：重力が0の場合、または上下入力がある場合は入力値で速度を決める
                if (UnityEngine.Mathf.Approximately(rb.gravityScale, 0f) || UnityEngine.Mathf.Abs(pendingCharMoveY) > 0.01f)
                {
                    // With gravity off, or with vertical input, vertical speed comes straight from
                    // the input. Otherwise falling is left to physics.
                    vel.y = pendingCharMoveY * nodeData.characterMoveSpeed;
                }

                bool isGrounded = IsGroundedForJump();

                // 接地しているときのみジャンプ
                if (pendingCharJump && isGrounded)
                {
                    // A jump sets upward speed to 600 times the jump value and replaces any
                    // vertical speed set above; a jump value of 1 gives 600.
                    vel.y = pendingCharJumpValue * 600.0f;
                }

                rb.linearVelocity = vel;
                // The jump request is cleared every step, grounded or not, so a request made in
                // the air is dropped and not held until landing.
                pendingCharJump = false;

                // 左右の見た目の向き変化
                if (pendingCharMoveX > 0.01f) { charFacingLeft = false; }
                else if (pendingCharMoveX < -0.01f) { charFacingLeft = true; }
                if (shapeImage != null)
                {
                    Vector3 imgScale = shapeImage.rectTransform.localScale;
                    // The image is mirrored to face left only when the attached texture allows
                    // flipping. Otherwise scale x is forced positive.
                    if (childTextureFlip)
                    {
                        // テクスチャ反転ありの場合は移動方向に合わせて左右反転
                        imgScale.x = charFacingLeft ? -Mathf.Abs(imgScale.x) : Mathf.Abs(imgScale.x);
                    }
                    else
                    {
                        // 反転なしの場合は常に元の向き
                        imgScale.x = Mathf.Abs(imgScale.x);
                    }
                    shapeImage.rectTransform.localScale = imgScale;
                }
            }
        }

        /// <summary>
        /// Runs every frame. It times long presses, applies Rotate angles, senses overlaps for
        /// Contact nodes and destroys objects whose destroyedByTag matches something they touch.
        /// The play-only parts check the mode themselves.
        /// </summary>
        private void Update()
        {
            // ロングプレスの検出と発火
            if (isPointerDown && !longPressTriggered)
            {
                // ポインタが大きく動いたらロングプレスを取り消す
                if (Vector2.Distance((Vector2)Input.mousePosition, pointerDownPos) > MaxMoveDistance)
                {
                    // Moving more than 25 pixels from the press point, measured by the mouse
                    // position, cancels the long press.
                    isPointerDown = false;
                    return;
                }

                // 一定時間押し続けたら発火
                if (Time.unscaledTime - pointerDownTime >= LongPressDuration)
                {
                    longPressTriggered = true;
                    isPointerDown = false; // 発火したのでリセット

                    // 複数選択状態（2つ以上）かつ対象オブジェクトが選択集合に含まれている場合は右クリック風メニューを表示
                    if (NodegramMain.Instance != null
                        && NodegramMain.Instance.selectedNodeIds.Count > 1
                        && NodegramMain.Instance.selectedNodeIds.Contains(nodeData.id))
                    {
                        // With more than one object selected and this one among them, a long press
                        // opens the multi-select menu at the mouse. Otherwise it opens this
                        // object's property dialog.
                        NodegramMain.Instance.ShowMultiSelectMenu(Input.mousePosition);
                    }
                    else
                    {
                        NodegramMain.Instance.ShowPropertyDialog(this);
                    }
                }
            }

            // --- Rotateオブジェクトの回転角を見た目に反映（プレイ中） ---
            if (nodeData != null && nodeData.type == NodeType.Rotate)
            {
                // During play the view angle follows nodeData.rotateAngle every frame. Outside
                // play the angle set from layoutRotation stays.
                bool isPlayMode = (NodegramStateManager.Instance != null ? NodegramStateManager.Instance.CurrentMode : AppMode.Layout) == AppMode.Play;
                if (isPlayMode && this.rectTransform != null)
                {
                    this.rectTransform.localEulerAngles = new Vector3(0, 0, nodeData.rotateAngle);
                }
            }

            // --- Contactオブジェクトのプレイ中の衝突判定 ---
            if (nodeData != null && nodeData.type == NodeType.Contact && col != null)
            {
                bool isPlayMode = (NodegramStateManager.Instance != null ? NodegramStateManager.Instance.CurrentMode : AppMode.Layout) == AppMode.Play;
                if (isPlayMode)
                {
                    ContactFilter2D filter = new ContactFilter2D();
                    filter.useTriggers = true;
                    // Collects up to 32 overlapping colliders, triggers included, into the shared
                    // buffer.
                    int hitCount = col.Overlap(filter, contactOverlapBuffer);

                    bool isHit = false;
                    for (int i = 0; i < hitCount; i++)
                    {
                        Collider2D other = contactOverlapBuffer[i];
                        // Skips this object and any collider in the same line of the hierarchy,
                        // whether it is a parent or a child of this object.
                        if (other == null || other.gameObject == gameObject || transform.IsChildOf(other.transform) || other.transform.IsChildOf(transform)) continue;

                        // 発射口から生成された Bullet (弾) と判定される対象を特定
                        bool isBullet = (other.gameObject.name == "Bullet");
                        LayoutObjectUI otherLayout = other.GetComponent<LayoutObjectUI>();
                        NodeData otherData = otherLayout != null ? otherLayout.nodeData : null;

                        // Other contacts never count. Everything else is checked against
                        // contactTargetType; bullets are found by the object name "Bullet", and
                        // their tag comes from BulletTag.
                        if (otherData == null || otherData.type != NodeType.Contact)
                        {
                            // オブジェクトのタイプが一致するか、タグが対象かをチェック
                            bool typeMatch = false;
                            bool isRect = otherData != null && otherData.type == NodeType.Rect;
                            bool isCircle = otherData != null && otherData.type == NodeType.Circle;
                            bool isChar = otherData != null && otherData.type == NodeType.Character;
                            
                            // オブジェクトに設定されたタグを取得
                            string currentTag = otherData != null ? otherData.objectTag : "";
                            if (isBullet)
                            {
                                BulletTag bt = other.GetComponent<BulletTag>();
                                currentTag = bt != null ? bt.bulletTag : "";
                            }
                            
                            // Target type 0 matches any rect, circle or character, and 1, 2 and 3
                            // each match one of those kinds. Type 4 matches bullets, and type 5
                            // matches anything whose tag equals a non-empty contactTargetTag.
                            // Other values match nothing.
                            switch (nodeData.contactTargetType)
                            {
                                case 0: // All: 囲われた四角、円、キャラ
                                    typeMatch = isRect || isCircle || isChar;
                                    break;
                                case 1: // 囲われた四角
                                    typeMatch = isRect;
                                    break;
                                case 2: // 囲われた丸
                                    typeMatch = isCircle;
                                    break;
                                case 3: // 囲われたキャラ
                                    typeMatch = isChar;
                                    break;
                                case 4: // Layout にある Bullet
                                    typeMatch = isBullet;
                                    break;
                                case 5: // Layout にいる tag で指定された対象
                                    typeMatch = !string.IsNullOrEmpty(nodeData.contactTargetTag) && currentTag == nodeData.contactTargetTag;
                                    break;
                            }
                            if (typeMatch)
                            {
                                isHit = true;
                                break;
                            }
                        }
                    }

                    // contactValue is rewritten every frame, so it reads 1 only while a matching
                    // object overlaps.
                    nodeData.contactValue = isHit ? 1f : 0f;
                }
            }

            // --- キャラクター・四角・円の「destroyedBy」による衝突破壊処理 ---
            if (nodeData != null && col != null && (nodeData.type == NodeType.Rect || nodeData.type == NodeType.Circle || nodeData.type == NodeType.Character))
            {
                // Only rects, circles and characters with a non-empty destroyedByTag and a
                // collider are checked, and only during play.
                if (!string.IsNullOrEmpty(nodeData.destroyedByTag))
                {
                    bool isPlayMode = (NodegramStateManager.Instance != null ? NodegramStateManager.Instance.CurrentMode : AppMode.Layout) == AppMode.Play;
                    if (isPlayMode)
                    {
                        ContactFilter2D dFilter = new ContactFilter2D();
                        dFilter.useTriggers = true;
                        int hitCount = col.Overlap(dFilter, contactOverlapBuffer);
                        for (int i = 0; i < hitCount; i++)
                        {
                            Collider2D other = contactOverlapBuffer[i];
                            if (other == null || other.gameObject == gameObject) continue;
                            
                            // GetColliderTag returns null for colliders with no tagged data, and
                            // null never equals the non-empty destroyedByTag.
                            string targetTag = GetColliderTag(other);
                            if (targetTag == nodeData.destroyedByTag)
                            {
                                // 指定タグに触れたので破壊し、破壊を通知する
                                if (NodegramMain.Instance != null)
                                {
                                    // Listeners hear of the destruction before the object is
                                    // deactivated and destroyed. Returning at once stops further
                                    // work on an object that is going away.
                                    NodegramMain.Instance.NotifyObjectDestroyed(this);
                                }
                                
                                gameObject.SetActive(false);
                                Destroy(gameObject);
                                return;
                            }
                        }
                    }
                }
            }
        }

        // オブジェクト・弾等から統一してタグを取得するユーティリティ
        public static string GetColliderTag(Collider2D c)
        {
            // A LayoutObjectUI with data gives its objectTag first. Only colliders without one
            // fall back to BulletTag, and anything else yields null.
            if (c == null) return null;
            LayoutObjectUI ui = c.GetComponent<LayoutObjectUI>();
            if (ui != null && ui.nodeData != null)
            {
                return ui.nodeData.objectTag;
            }
            BulletTag bt = c.GetComponent<BulletTag>();
            if (bt != null)
            {
                return bt.bulletTag;
            }
            return null;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Clicks select only in layout mode. The click that ends a double click or a long
            // press is swallowed once, which also clears its flag.
            if (NodegramStateManager.Instance == null || NodegramStateManager.Instance.CurrentMode != AppMode.Layout) return;

            // ダブルクリック時の誤作動防止
            if (doubleClickTriggered)
            {
                doubleClickTriggered = false;
                return;
            }

            // ロングプレスの誤作動防止
            if (longPressTriggered)
            {
                longPressTriggered = false;
                return;
            }

            SetActiveObject(true);
        }

        void OnDestroy()
        {
            // Clears the static active reference so it does not keep pointing at this destroyed
            // object, then frees the generated button texture and sprite.
            if (activeLayoutObject == this)
            {
                activeLayoutObject = null;
            }
            if (cachedButtonSprite != null && cachedButtonSprite.texture != null)
            {
                Destroy(cachedButtonSprite.texture);
                Destroy(cachedButtonSprite);
            }
        }

        // 子孫をすべて追従させる再帰処理
        public void MoveChildrenRecursive(Vector2 delta)
        {
            // Scans all document nodes for those whose parentNodeId is this node and shifts each
            // one's view and layoutPosition by the delta, then recurses. Grandchildren therefore
            // move once, through their own parent. A node without a view is skipped together with
            // its descendants.
            if (nodeData == null || NodegramMain.Instance == null) return;
            foreach (var node in NodegramMain.Instance.Document.nodes)
            {
                if (node.parentNodeId == nodeData.id)
                {
                    LayoutObjectUI childUI = NodegramMain.Instance.GetLayoutObjectUIById(node.id);
                    if (childUI != null)
                    {
                        childUI.rectTransform.anchoredPosition += delta;
                        childUI.nodeData.layoutPosition = childUI.rectTransform.anchoredPosition;
                        childUI.MoveChildrenRecursive(delta);
                    }
                }
            }
        }

        // --- 親子紐付けライン構築用ドラッグ処理 ---

        public void OnChildPortBeginDrag(PointerEventData eventData)
        {
            // The three port handlers act only in layout mode and hand the drag to NodegramMain
            // together with this object.
            if (NodegramStateManager.Instance == null || NodegramStateManager.Instance.CurrentMode != AppMode.Layout) return;
            if (NodegramMain.Instance != null)
            {
                NodegramMain.Instance.OnChildPortDragBegin(this, eventData);
            }
        }

        public void OnChildPortDrag(PointerEventData eventData)
        {
            if (NodegramStateManager.Instance == null || NodegramStateManager.Instance.CurrentMode != AppMode.Layout) return;
            if (NodegramMain.Instance != null)
            {
                NodegramMain.Instance.OnChildPortDrag(this, eventData);
            }
        }

        public void OnChildPortEndDrag(PointerEventData eventData)
        {
            if (NodegramStateManager.Instance == null || NodegramStateManager.Instance.CurrentMode != AppMode.Layout) return;
            if (NodegramMain.Instance != null)
            {
                NodegramMain.Instance.OnChildPortDragEnd(this, eventData);
            }
        }

        // 寸法・角度ハンドルの構築と表示
        private void CreateHandles()
        {
            // Builds the handles this type supports, once. Width and rotation handles go to rect,
            // text, button, character, circle, stick, shot and contact. Height handles go to rect,
            // text, button, character and box-shaped contacts. Other types, such as rotate or
            // background, get none, and new handles start hidden.
            if (isHandlesCreated) return;
            if (nodeData == null) return;

            bool supportsWidth = (nodeData.type == NodeType.Rect || nodeData.type == NodeType.Text || nodeData.type == NodeType.Button || nodeData.type == NodeType.Character);
            bool isCircle = (nodeData.type == NodeType.Circle);
            bool supportsStick = (nodeData.type == NodeType.Stick || nodeData.type == NodeType.Shot || nodeData.type == NodeType.Contact);

            // Contactの場合は、円以外の指定のみHeightHandle出し
            bool isContact = (nodeData.type == NodeType.Contact);
            bool supportsContactHeight = isContact && nodeData.contactShapeType != 1;

            bool supportsRotate = (supportsWidth || isCircle || supportsStick || isContact);

            if (supportsWidth || isCircle || supportsStick || nodeData.type == NodeType.Shot || isContact)
            {
                // The width handle sits at the middle of the right edge and the height handle at
                // the middle of the bottom edge. The rotation handle sits 50 units outside the
                // top-left corner.
                widthHandle = CreateHandle("WidthHandle", new Vector2(1f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero);
            }
            if (supportsWidth || supportsContactHeight)
            {
                heightHandle = CreateHandle("HeightHandle", new Vector2(0.5f, 0f), new Vector2(0.5f, 0.5f), Vector2.zero);
            }
            if (supportsRotate)
            {
                rotationHandle = CreateHandle("RotationHandle", new Vector2(0f, 1f), new Vector2(0.5f, 0.5f), new Vector2(-50f, 50f));
            }

            isHandlesCreated = true;
            ShowHandles(false);
        }

        private GameObject CreateHandle(string name, Vector2 anchor, Vector2 pivot, Vector2 offset)
        {
            // Builds an 80 x 80 clear image that receives raycasts, outlined by four 6-unit yellow
            // lines. Its drag events go to the handle methods, with the handle name as the key
            // that picks the behaviour.
            GameObject handleObj = new GameObject(name, typeof(RectTransform), typeof(Image));
            handleObj.transform.SetParent(transform, false);

            RectTransform rt = handleObj.GetComponent<RectTransform>();
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = offset;
            rt.sizeDelta = new Vector2(80, 80);

            // 外枠透明化
            handleObj.GetComponent<Image>().color = Color.clear;
            handleObj.GetComponent<Image>().raycastTarget = true;

            // 四辺の線で枠を作る
            float lineThickness = 6f;
            // Each line is inset by half its thickness from the 80-unit edge, so the four lines
            // meet exactly at the handle's border.
            float handleSize = 80f;
            // 横線
            CreateLine(handleObj.transform, new Vector2(0, handleSize / 2 - lineThickness / 2), new Vector2(handleSize, lineThickness));
            CreateLine(handleObj.transform, new Vector2(0, -handleSize / 2 + lineThickness / 2), new Vector2(handleSize, lineThickness));
            // 縦線
            CreateLine(handleObj.transform, new Vector2(-handleSize / 2 + lineThickness / 2, 0), new Vector2(lineThickness, handleSize));
            CreateLine(handleObj.transform, new Vector2(handleSize / 2 - lineThickness / 2, 0), new Vector2(lineThickness, handleSize));

            // ドラッグイベント登録
            EventTrigger trigger = handleObj.AddComponent<EventTrigger>();

            EventTrigger.Entry beginEntry = new EventTrigger.Entry();
            beginEntry.eventID = EventTriggerType.BeginDrag;
            // Each lambda captures name, which is how the handle methods tell the three handles
            // apart. A renamed handle must match the string checks there.
            beginEntry.callback.AddListener((data) => { OnHandleBeginDrag(name, (PointerEventData)data); });
            trigger.triggers.Add(beginEntry);

            EventTrigger.Entry dragEntry = new EventTrigger.Entry();
            dragEntry.eventID = EventTriggerType.Drag;
            dragEntry.callback.AddListener((data) => { OnHandleDrag(name, (PointerEventData)data); });
            trigger.triggers.Add(dragEntry);

            EventTrigger.Entry endEntry = new EventTrigger.Entry();
            endEntry.eventID = EventTriggerType.EndDrag;
            endEntry.callback.AddListener((data) => { OnHandleEndDrag(name, (PointerEventData)data); });
            trigger.triggers.Add(endEntry);

            return handleObj;
        }

        private void CreateLine(Transform parent, Vector2 pos, Vector2 size)
        {
            GameObject lineObj = new GameObject("Line", typeof(RectTransform), typeof(Image));
            lineObj.transform.SetParent(parent, false);

            RectTransform rt = lineObj.GetComponent<RectTransform>();
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;

            Image img = lineObj.GetComponent<Image>();
            img.color = Color.yellow; // 見やすい黄色
        }

        private void ShowHandles(bool show)
        {
            var mode = (NodegramStateManager.Instance != null ? NodegramStateManager.Instance.CurrentMode : AppMode.Layout);
            // Handles show only when asked and only in layout mode.
            bool actualShow = show && (mode == AppMode.Layout);

            if (widthHandle != null) widthHandle.SetActive(actualShow);
            if (heightHandle != null) heightHandle.SetActive(actualShow);
            if (rotationHandle != null) rotationHandle.SetActive(actualShow);
        }

        /// <summary>
        /// Keeps at most one active object. Activating deactivates the previous one, builds and
        /// shows handles, and makes this the only selected id. Deactivating hides the handles and
        /// removes the id only when it is the sole selection, so a multi-selection stays as it is.
        /// </summary>
        public void SetActiveObject(bool active)
        {
            if (active)
            {
                if (activeLayoutObject != null && activeLayoutObject != this)
                {
                    activeLayoutObject.SetActiveObject(false);
                }

                activeLayoutObject = this;
                CreateHandles();
                ShowHandles(true);

                if (NodegramMain.Instance != null && nodeData != null)
                {
                    // Selecting by click replaces any multi-selection with this single id.
                    NodegramMain.Instance.selectedNodeIds.Clear();
                    NodegramMain.Instance.selectedNodeIds.Add(nodeData.id);
                    NodegramMain.Instance.UpdateSelectionOutlines();
                }
            }
            else
            {
                if (activeLayoutObject == this)
                {
                    activeLayoutObject = null;
                }
                ShowHandles(false);

                if (NodegramMain.Instance != null && nodeData != null && NodegramMain.Instance.selectedNodeIds.Count == 1 && NodegramMain.Instance.selectedNodeIds.Contains(nodeData.id))
                {
                    NodegramMain.Instance.selectedNodeIds.Remove(nodeData.id);
                    NodegramMain.Instance.UpdateSelectionOutlines();
                }
            }
        }

        public static void ClearActiveObject()
        {
            // Deactivates whichever object is active. With none active it does nothing.
            if (activeLayoutObject != null)
            {
                activeLayoutObject.SetActiveObject(false);
            }
        }

        // ==========================================
        // 回転ハンドルによる子孫の連動回転
        // ==========================================
        // 子孫のオフセット・初期角度記録用辞書
        private Dictionary<string, Vector2> rotChildInitialOffsets = new Dictionary<string, Vector2>();
        private Dictionary<string, float> rotChildInitialRotations = new Dictionary<string, float>();

        // 保存：子孫をすべて走査して記録
        private void CollectDescendantsForRotation(string parentId, Vector2 parentPos)
        {
            // Walks descendants through parentNodeId links and stores, by node id, each one's
            // offset from its parent and its rotation at drag start. OnHandleBeginDrag clears the
            // dictionaries before this runs.
            if (NodegramMain.Instance?.Document == null) return;
            foreach (var node in NodegramMain.Instance.Document.nodes)
            {
                if (node.parentNodeId == parentId)
                {
                    rotChildInitialOffsets[node.id] = node.layoutPosition - parentPos;
                    rotChildInitialRotations[node.id] = node.layoutRotation;
                    CollectDescendantsForRotation(node.id, node.layoutPosition);
                }
            }
        }

        // 子孫に回転を再帰的に適用（記録した初期位置・角度を基準にする）
        private void ApplyRotationToChildren(string parentId, Vector2 currentParentPos, float totalDelta)
        {
            if (NodegramMain.Instance?.Document == null) return;

            // Each stored offset is rotated by the total angle since drag start, not by the step
            // since the last event, so repeated events do not build up error. Offset (100, 0)
            // turned by 90 degrees becomes (0, 100).
            float rad = totalDelta * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad);
            float sin = Mathf.Sin(rad);

            foreach (var node in NodegramMain.Instance.Document.nodes)
            {
                if (node.parentNodeId == parentId)
                {
                    if (rotChildInitialOffsets.TryGetValue(node.id, out Vector2 initialOffset) &&
                        rotChildInitialRotations.TryGetValue(node.id, out float initialRot))
                    {
                        // オフセットを回転
                        Vector2 newOffset = new Vector2(
                            initialOffset.x * cos - initialOffset.y * sin,
                            initialOffset.x * sin + initialOffset.y * cos
                        );

                        // Positions are rebuilt from the parent's new position, so each level
                        // turns around its own parent while the whole chain turns by the same
                        // angle.
                        node.layoutPosition = currentParentPos + newOffset;
                        node.layoutRotation = initialRot + totalDelta;

                        LayoutObjectUI childUI = NodegramMain.Instance.GetLayoutObjectUIById(node.id);
                        if (childUI != null)
                        {
                            childUI.rectTransform.anchoredPosition = node.layoutPosition;
                            childUI.rectTransform.localEulerAngles = new Vector3(0, 0, node.layoutRotation);
                        }

                        // 再帰的に孫へ
                        ApplyRotationToChildren(node.id, node.layoutPosition, totalDelta);
                    }
                }
            }
        }

        private void OnHandleBeginDrag(string handleName, PointerEventData eventData)
        {
            if (nodeData == null) return;

            // Width and height drags keep their start values. A rotation drag also records the
            // pointer's starting angle and the descendants' start state.
            if (handleName == "WidthHandle")
            {
                dragStartWidthRatio = nodeData.layoutWidthRatio;
                dragStartFontSize = nodeData.fontSize;
            }
            else if (handleName == "HeightHandle")
            {
                dragStartFontSize = nodeData.fontSize;
            }
            else if (handleName == "RotationHandle")
            {
                dragStartRotation = nodeData.layoutRotation;
                // The pointer's starting angle around the object's screen position is the
                // reference for later rotation changes.
                Vector2 screenPos = RectTransformUtility.WorldToScreenPoint(eventData.pressEventCamera, rectTransform.position);
                Vector2 dragPoint = eventData.position - screenPos;
                dragStartMouseAngle = Mathf.Atan2(dragPoint.y, dragPoint.x) * Mathf.Rad2Deg;

                // 子孫の初期位置・角度を記録
                rotChildInitialOffsets.Clear();
                rotChildInitialRotations.Clear();
                CollectDescendantsForRotation(nodeData.id, nodeData.layoutPosition);
            }
        }

        private void OnHandleDrag(string handleName, PointerEventData eventData)
        {
            if (nodeData == null) return;

            if (handleName == "WidthHandle")
            {
                Vector2 localPos;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, eventData.pressEventCamera, out localPos))
                {
                    if (nodeData.type == NodeType.Rect || nodeData.type == NodeType.Button || nodeData.type == NodeType.Character)
                    {
                        // Width is twice the pointer's distance from the pivot and at least 20: a
                        // pointer 70 units to the right gives width 140.
                        nodeData.layoutWidthRatio = Mathf.Max(20f, localPos.x * 2f);
                    }
                    else if (nodeData.type == NodeType.Text)
                    {
                        float baseHeight = Mathf.Max(60f, nodeData.fontSize * 1.4f);
                        // Text stores its width as a multiple of its height. With font 40 (height
                        // 60), a pointer 90 units right gives 180 / 60 = 3, and the ratio never
                        // drops below 1.
                        nodeData.layoutWidthRatio = Mathf.Max(1f, (localPos.x * 2f) / baseHeight);
                    }
                    else if (nodeData.type == NodeType.Circle || nodeData.type == NodeType.Stick) // Stickは丸数値
                    {
                        // 丸（円スプライト等）は fontSize に直径に等しい値を格納して共有する仕組み
                        nodeData.fontSize = Mathf.RoundToInt(Mathf.Max(20f, localPos.x * 2f));
                    }
                    else if (nodeData.type == NodeType.Shot)
                    {
                        // Shot size is twice the pointer distance, rounded and at least 10.
                        nodeData.bulletSize = Mathf.RoundToInt(Mathf.Max(10f, localPos.x * 2f));
                    }
                    else if (nodeData.type == NodeType.Contact)
                    {
                        if (nodeData.contactShapeType == 1) // 円形
                        {
                            nodeData.fontSize = Mathf.RoundToInt(Mathf.Max(20f, localPos.x * 2f));
                        }
                        else // 四角形
                        {
                            nodeData.layoutWidthRatio = Mathf.Max(20f, localPos.x * 2f);
                        }
                    }
                    // UpdateVisuals rebuilds the shape from the new values on every drag event.
                    UpdateVisuals();
                }
            }
            else if (handleName == "HeightHandle")
            {
                Vector2 localPos;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, eventData.pressEventCamera, out localPos))
                {
                    if (nodeData.type == NodeType.Rect || nodeData.type == NodeType.Button || nodeData.type == NodeType.Character || nodeData.type == NodeType.Contact)
                    {
                        // The height handle sits below the centre, so the pointer's y is negated.
                        // Fifty units below gives 100, and the minimum is 20.
                        nodeData.fontSize = Mathf.RoundToInt(Mathf.Max(20f, -localPos.y * 2f));
                    }
                    else if (nodeData.type == NodeType.Text)
                    {
                        // Text height sets the font size so that 1.4 times it matches the dragged
                        // height. A pointer 70 units below gives 140 / 1.4 = 100, with a minimum
                        // of 10.
                        nodeData.fontSize = Mathf.RoundToInt(Mathf.Max(10f, (-localPos.y * 2f) / 1.4f));
                    }
                    UpdateVisuals();
                }
            }
            else if (handleName == "RotationHandle")
            {
                Vector2 screenPos = RectTransformUtility.WorldToScreenPoint(eventData.pressEventCamera, rectTransform.position);
                Vector2 dragPoint = eventData.position - screenPos;
                float currentMouseAngle = Mathf.Atan2(dragPoint.y, dragPoint.x) * Mathf.Rad2Deg;

                // The angle change is measured from the drag's starting pointer angle, added to
                // the starting rotation, then snapped to 5 degrees. A start of 10 and a 17-degree
                // turn give 27, which snaps to 25.
                float deltaAngle = currentMouseAngle - dragStartMouseAngle;
                // 5 度単位にスナップ
                float newAngle = Mathf.Round((dragStartRotation + deltaAngle) / 5f) * 5f;
                nodeData.layoutRotation = newAngle;

                rectTransform.localEulerAngles = new Vector3(0, 0, newAngle);

                // 子孫も一緒に回転させる
                float totalDelta = newAngle - dragStartRotation;
                // The snapped angle minus the start angle is the total turn passed to the
                // descendants, so they stay in step with the snapped parent.
                ApplyRotationToChildren(nodeData.id, nodeData.layoutPosition, totalDelta);
            }
        }

        private void OnHandleEndDrag(string handleName, PointerEventData eventData)
        {
            // Records an undo state after every handle drag, whether or not a value changed.
            if (nodeData == null) return;
            // ドラッグ終了後の状態をUndo用に記録
            NodegramMain.Instance.RecordStateForUndo();
        }

        // ボタンテクスチャの生成
        private Sprite CreateButtonSprite(float width, float height, int visualType, Color color)
        {
            // キャッシュの確認
            if (Mathf.Approximately(width, lastCachedWidth) &&
                Mathf.Approximately(height, lastCachedHeight) &&
                visualType == lastCachedVisualType &&
                color == lastCachedColor &&
                cachedButtonSprite != null)
            {
                // Returns the cached sprite when size, type and color all match the last build.
                return cachedButtonSprite;
            }

            // Texture size is rounded and clamped to 16..2048 pixels per side, so a 10.4 x 3000
            // request builds 16 x 2048. The Image then stretches the sprite to the rect size.
            int w = Mathf.Clamp(Mathf.RoundToInt(width), 16, 2048);
            int h = Mathf.Clamp(Mathf.RoundToInt(height), 16, 2048);

            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            Color[] pixels = new Color[w * h];

            // visualType 0 is an outline, 1 a fill, 2 an outline with cut corners and 3 a fill
            // with cut corners. Any other value draws a plain outline.
            bool isRounded = (visualType == 2 || visualType == 3);
            bool isFilled = (visualType == 1 || visualType == 3);

            int borderThickness = 6;
            // The corner size is 20% of the shorter side: a 200 x 60 texture gets 12.
            float cornerRadius = Mathf.Min(w, h) * 0.2f;

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    bool inShape = true;

                    // 角の切り落とし判定（Rounded / FilledRounded）
                    if (isRounded)
                    {
                        float dx = x;
                        float dx2 = w - 1 - x;
                        float dy = y;
                        float dy2 = h - 1 - y;

                        // A pixel is cut when its x plus y distance to any corner is below the
                        // corner size, which removes a diagonal triangle. With size 12, pixel (5,
                        // 5) sums to 10 and is cleared, while (6, 7) sums to 13 and stays.
                        if (dx + dy < cornerRadius) inShape = false;
                        if (dx2 + dy < cornerRadius) inShape = false;
                        if (dx + dy2 < cornerRadius) inShape = false;
                        if (dx2 + dy2 < cornerRadius) inShape = false;
                    }

                    if (!inShape)
                    {
                        pixels[y * w + x] = Color.clear;
                        continue;
                    }

                    if (isFilled)
                    {
                        pixels[y * w + x] = color;
                    }
                    else
                    {
                        bool isOutline = false;
                        // Outline pixels lie within 6 pixels of an edge.
                        if (x < borderThickness || x >= w - borderThickness ||
                            y < borderThickness || y >= h - borderThickness)
                        {
                            isOutline = true;
                        }

                        if (isRounded)
                        {
                            float d1 = x + y;
                            float d2 = w - 1 - x + y;
                            float d3 = x + (h - 1 - y);
                            float d4 = w - 1 - x + (h - 1 - y);
                            // For cut corners, pixels within 6 past the cut also count as outline,
                            // so the border follows the diagonal. With corner size 12, any sum
                            // under 18 is drawn.
                            if (d1 < cornerRadius + borderThickness ||
                                d2 < cornerRadius + borderThickness ||
                                d3 < cornerRadius + borderThickness ||
                                d4 < cornerRadius + borderThickness)
                            {
                                isOutline = true;
                            }
                        }

                        if (isOutline)
                        {
                            pixels[y * w + x] = color;
                        }
                        else
                        {
                            pixels[y * w + x] = Color.clear;
                        }
                    }
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();

            // The cache keys hold the unrounded inputs, so matching compares the values
            // UpdateVisuals passes, not the pixel size.
            lastCachedWidth = width;
            lastCachedHeight = height;
            lastCachedVisualType = visualType;
            lastCachedColor = color;

            // 古いキャッシュ画像のリソース解放
            if (cachedButtonSprite != null && cachedButtonSprite.texture != null)
            {
                // The previous texture and sprite are destroyed before being replaced, so each
                // instance holds only one generated button texture.
                Destroy(cachedButtonSprite.texture);
                Destroy(cachedButtonSprite);
            }

            cachedButtonSprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
            return cachedButtonSprite;
        }

        // 四角い線枠スプライト（共有キャッシュ）
        public static Sprite GetSquareWireSprite()
        {
            // Builds a 64 x 64 white frame, 4 pixels thick with a clear inside, on first use.
            // After that it returns the same sprite to every caller.
            if (squareWireSprite != null) return squareWireSprite;

            int size = 64;
            int thickness = 4;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool onBorder = (x < thickness || x >= size - thickness ||
                                     y < thickness || y >= size - thickness);
                    pixels[y * size + x] = onBorder ? Color.white : Color.clear;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();

            squareWireSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            return squareWireSprite;
        }

        public static Sprite GetCircleWireSprite()
        {
            // Builds a 128 x 128 ring on first use from a 16-sided polygon. Each pixel's alpha
            // comes from its distance to the nearest polygon edge.
            if (circleWireSprite != null) return circleWireSprite;

            int size = 128;
            float thickness = 3f;

            // 16角形ポリゴン＋距離ベース線描画＋アンチエイリアス
            int segments = 16;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            float cx = (size - 1) * 0.5f;
            float cy = cx;
            // The radius leaves room for the line width plus one pixel: 64 - 3 - 1 = 60.
            float radius = size * 0.5f - thickness - 1f;

            // 16角形の頂点座標を計算
            Vector2[] verts = new Vector2[segments];
            for (int i = 0; i < segments; i++)
            {
                // Starting at -90 degrees puts the first vertex straight below the centre.
                float angle = (2f * Mathf.PI * i / segments) - (Mathf.PI / 2f);
                verts[i] = new Vector2(cx + Mathf.Cos(angle) * radius, cy + Mathf.Sin(angle) * radius);
            }

            Color[] pixels = new Color[size * size];
            for (int py = 0; py < size; py++)
            {
                for (int px = 0; px < size; px++)
                {
                    Vector2 pt = new Vector2(px, py);
                    // 各辺への最小距離
                    float minDist = float.MaxValue;
                    for (int i = 0; i < segments; i++)
                    {
                        float d = DistPointToSegment(pt, verts[i], verts[(i + 1) % segments]);
                        if (d < minDist) minDist = d;
                    }
                    // 線幅内は完全描画、縁はアンチエイリアス
                    float alpha = Mathf.Clamp01(thickness - minDist + 0.5f);
                    // Alpha is 1 within 2.5 pixels of an edge and falls linearly to 0 at 3.5.
                    // Distance 0 gives 3.5, clamped to 1; distance 3 gives 0.5.
                    pixels[py * size + px] = new Color(1f, 1f, 1f, alpha);
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();

            circleWireSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            return circleWireSprite;
        }

        // 点Pから線分ABへの最短距離
        private static float DistPointToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            // Projects the point onto the segment, clamps the projection to the ends and measures
            // to that closest point. A segment of near-zero length is treated as the single point
            // a.
            Vector2 ab = b - a;
            float lenSq = ab.sqrMagnitude;
            if (lenSq < 0.000001f) return Vector2.Distance(p, a);
            // With a at (0, 0), b at (10, 0) and p at (15, 3), t is 1.5 and clamps to 1. The
            // closest point is (10, 0), about 5.83 away.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / lenSq);
            Vector2 closest = a + ab * t;
            return Vector2.Distance(p, closest);
        }


        public void SetObjectActive(bool active)
        {
            // Turns on or off the parts this type uses, along with the play collider. Text and
            // shape are toggled as components, while the stick ring and shot arrow are toggled as
            // GameObjects. Physics bodies are left as they are.
            if (displayText != null)
            {
                displayText.enabled = active && nodeData.type == NodeType.Text;
            }
            if (shapeImage != null)
            {
                bool hasShape = (nodeData.type == NodeType.Rect || nodeData.type == NodeType.Circle || nodeData.type == NodeType.Character);
                bool isButton = (nodeData.type == NodeType.Button);
                bool isContact = nodeData.type == NodeType.Contact;
                bool isRotate = nodeData.type == NodeType.Rotate;
                bool isBgObj = (nodeData.type == NodeType.Bg);
                bool isShotObj = (nodeData.type == NodeType.Shot);
                shapeImage.enabled = active && (hasShape || isButton || isContact || isRotate || isBgObj || isShotObj);
            }
            // Comparing against this object's own GameObject keeps the whole object from being
            // deactivated when a reference points at itself.
            if (stickOuter != null && stickOuter.gameObject != gameObject)
            {
                stickOuter.gameObject.SetActive(active && nodeData.type == NodeType.Stick);
            }
            if (shotArrow != null && shotArrow != gameObject)
            {
                shotArrow.SetActive(active && nodeData.type == NodeType.Shot);
            }
            // The outline here follows showOutlineInPlay in every mode.
            if (backgroundOutline != null) backgroundOutline.enabled = active && nodeData.showOutlineInPlay;

            if (col != null) col.enabled = active;
        }

        /// <summary>
        /// 自身の Image / displayText / Outline のみを個別に制御する。
        /// 子の有無に依存せず、親テクスチャ持ちキャラの元絵を消す／戻す用。
        /// </summary>
        public void SetOwnGraphicVisible(bool visible)
        {
            // Toggles only the graphics on this object and its frame lines, so children, the
            // collider and the handles are not affected.
            if (shapeImage != null) shapeImage.enabled = visible;
            if (displayText != null) displayText.enabled = visible;
            if (backgroundOutline != null) backgroundOutline.enabled = visible;
            // 線枠（frame）の管理
            if (activeFrameLines != null)
            {
                foreach (var line in activeFrameLines)
                {
                    if (line != null)
                    {
                        Image img = line.GetComponent<Image>();
                        if (img != null) img.enabled = visible;
                    }
                }
            }
        }

        /// <summary>
        /// オブジェクトの表示可否を切り替える。
        /// プレイ中の穴（null指定）オブジェクトは常に非表示。
        /// </summary>
        public void SetVisible(bool visible)
        {
            // Shows or hides the parts this node type uses. A hole rect in play is always hidden
            // and its collider disabled, whatever is asked. The shape image is toggled as a
            // component when it sits on this object and as a GameObject when it is a child, so the
            // object itself is never deactivated.
            if (nodeData == null) return;

            // 穴（null指定）オブジェクトはプレイ中には表示に関わらず常に非表示
            if (nodeData.type == NodeType.Rect && nodeData.isNull)
            {
                if ((NodegramStateManager.Instance != null ? NodegramStateManager.Instance.CurrentMode : AppMode.Layout) == AppMode.Play)
                {
                    if (shapeImage != null)
                    {
                        if (shapeImage.gameObject == gameObject)
                        {
                            shapeImage.enabled = false;
                        }
                        else
                        {
                            shapeImage.gameObject.SetActive(false);
                        }
                    }
                    if (col != null) col.enabled = false;
                    return;
                }
            }

            bool isStick = (nodeData.type == NodeType.Stick);
            bool isRect = (nodeData.type == NodeType.Rect);
            bool isCircle = (nodeData.type == NodeType.Circle);
            bool isButton = (nodeData.type == NodeType.Button);
            bool isContact = (nodeData.type == NodeType.Contact);
            bool isRotate = (nodeData.type == NodeType.Rotate);
            bool isBg = (nodeData.type == NodeType.Bg);
            bool isShot = (nodeData.type == NodeType.Shot);
            bool isCharacter = (nodeData.type == NodeType.Character);
            bool hasShape = isRect || isCircle || isCharacter;

            if (displayText != null)
            {
                displayText.gameObject.SetActive(visible && nodeData.type == NodeType.Text);
            }
            if (stickOuter != null && stickOuter.gameObject != gameObject)
            {
                stickOuter.gameObject.SetActive(visible && isStick);
            }
            if (shapeImage != null)
            {
                bool activeShapeImage = visible && (hasShape || isButton || isContact || isRotate || isBg || isShot);
                if (shapeImage.gameObject == gameObject)
                {
                    shapeImage.enabled = activeShapeImage;
                }
                else
                {
                    shapeImage.gameObject.SetActive(activeShapeImage);
                }
            }
            if (shotArrow != null && shotArrow != gameObject)
            {
                shotArrow.SetActive(visible && isShot);
            }
            if (backgroundOutline != null)
            {
                var mode = (NodegramStateManager.Instance != null ? NodegramStateManager.Instance.CurrentMode : AppMode.Layout);
                // When visible, the outline follows showOutlineInPlay in play and is shown in
                // every other mode.
                bool showOutline = visible && (mode == AppMode.Play ? nodeData.showOutlineInPlay : true);
                backgroundOutline.enabled = showOutline;
            }

            // 線枠（frame）の表示制御
            if (activeFrameLines != null)
            {
                foreach (var line in activeFrameLines)
                {
                    if (line != null)
                    {
                        Image img = line.GetComponent<Image>();
                        if (img != null) img.enabled = visible;
                    }
                }
            }

        }

        // 線枠描画（LayoutObjectUIにおける線枠用ヘルパー）
        private List<GameObject> activeFrameLines = new List<GameObject>();

        /// <summary>
        /// Destroys every frame line made by DrawRectFrame or DrawPolygonFrame and empties the
        /// list. Both drawers call this first, so at most one frame exists at a time.
        /// </summary>
        private void ClearFrameLines()
        {
            foreach (var line in activeFrameLines)
            {
                if (line != null) Destroy(line);
            }
            activeFrameLines.Clear();
        }

        /// <summary>
        /// Stretches a plain colored image along one edge with anchors and offsets, so the line
        /// follows the object's size without being redrawn. It ignores raycasts and is tracked so
        /// it can be cleared.
        /// </summary>
        private void CreateFrameLine(string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, Color color)
        {
            GameObject lineObj = new GameObject(name, typeof(RectTransform), typeof(Image));
            lineObj.transform.SetParent(transform, false);
            RectTransform rt = lineObj.GetComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = offsetMin;
            rt.offsetMax = offsetMax;
            Image img = lineObj.GetComponent<Image>();
            img.sprite = null;
            img.color = color;
            img.raycastTarget = false;
            activeFrameLines.Add(lineObj);
        }

        private void DrawRectFrame(float thickness, Color color)
        {
            // Each edge lies along one side of the rect, and its offsets make it the given
            // thickness inward. The top edge uses an offsetMin y of -thickness, and the other
            // three mirror it.
            ClearFrameLines();
            // 上
            CreateFrameLine("Top", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -thickness), new Vector2(0f, 0f), color);
            // 下
            CreateFrameLine("Bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(0f, thickness), color);
            // 左
            CreateFrameLine("Left", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(thickness, 0f), color);
            // 右
            CreateFrameLine("Right", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-thickness, 0f), new Vector2(0f, 0f), color);
        }

        private void DrawPolygonFrame(int numSides, float radiusX, float radiusY, float startAngleOffset, float thickness, Color color)
        {
            ClearFrameLines();

            // 頂点を計算
            Vector2[] verts = new Vector2[numSides + 1];
            // Builds numSides + 1 vertices, so the last one repeats the first angle and closes the
            // loop; 32 sides give a step of 11.25 degrees.
            float angleStep = 360f / numSides;
            for (int i = 0; i <= numSides; i++)
            {
                float ang = (i * angleStep + startAngleOffset) * Mathf.Deg2Rad;
                verts[i] = new Vector2(Mathf.Cos(ang) * radiusX, Mathf.Sin(ang) * radiusY);
            }

            // 線を生成
            for (int i = 0; i < numSides; i++)
            {
                Vector2 p1 = verts[i];
                Vector2 p2 = verts[i + 1];

                Vector2 diff = p2 - p1;
                float dist = diff.magnitude;
                float angle = Mathf.Atan2(diff.y, diff.x) * Mathf.Rad2Deg;
                Vector2 mid = (p1 + p2) * 0.5f;

                GameObject lineObj = new GameObject($"Edge_{i}", typeof(RectTransform), typeof(Image));
                lineObj.transform.SetParent(transform, false);
                RectTransform rt = lineObj.GetComponent<RectTransform>();
                rt.anchorMin = new Vector2(0.5f, 0.5f);
                rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                // Each edge is a rotated rectangle centred on its midpoint and one unit longer
                // than the edge, so neighbouring edges overlap at the corners instead of leaving
                // gaps.
                rt.sizeDelta = new Vector2(dist + 1f, thickness);
                rt.anchoredPosition = mid;
                rt.localEulerAngles = new Vector3(0, 0, angle);

                Image img = lineObj.GetComponent<Image>();
                img.sprite = null;
                img.color = color;
                img.raycastTarget = false;

                activeFrameLines.Add(lineObj);
            }
        }

        public void SetSelectionActive(bool active)
        {
            if (active)
            {
                // Builds the green selection frame the first time it is shown, then only shows or
                // hides it.
                if (selectionOutline == null)
                {
                    GameObject holder = new GameObject("SelectionOutlineContainer", typeof(RectTransform));
                    holder.transform.SetParent(transform, false);
                    RectTransform outlineRtHolder = holder.GetComponent<RectTransform>();
                    outlineRtHolder.anchorMin = Vector2.zero;
                    outlineRtHolder.anchorMax = Vector2.one;
                    // With anchors stretched over the whole rect, a sizeDelta of 8 makes the
                    // holder 8 units larger in total, 4 beyond each side.
                    outlineRtHolder.sizeDelta = new Vector2(8f, 8f); // 本体より少し大きく広げる
                    outlineRtHolder.anchoredPosition = Vector2.zero;

                    // Lines are 12 units thick, measured inward from the holder's edge, so each
                    // covers 4 units outside the object and 8 inside.
                    float thickness = 12f; // 枠線の太さ
                    Color outlineColor = new Color(0.15f, 0.9f, 0.3f, 1.0f); // 明るい緑

                    CreateSelectionLine(holder.transform, "Top", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -thickness), new Vector2(0f, 0f), outlineColor);
                    CreateSelectionLine(holder.transform, "Bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(0f, thickness), outlineColor);
                    CreateSelectionLine(holder.transform, "Left", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(thickness, 0f), outlineColor);
                    CreateSelectionLine(holder.transform, "Right", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-thickness, 0f), new Vector2(0f, 0f), outlineColor);

                    selectionOutline = holder;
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

        private void CreateSelectionLine(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, Color color)
        {
            // Builds an edge the same way as CreateFrameLine, but parents it to the holder and
            // does not add it to activeFrameLines, so ClearFrameLines leaves the selection frame
            // alone.
            GameObject lineObj = new GameObject(name, typeof(RectTransform), typeof(Image));
            lineObj.transform.SetParent(parent, false);
            RectTransform rt = lineObj.GetComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = offsetMin;
            rt.offsetMax = offsetMax;
            Image img = lineObj.GetComponent<Image>();
            img.sprite = null; // 色のはっきりした枠
            img.color = color;
            img.raycastTarget = false;
        }
    }
}
