/*
 * Runs the app's single main controller and builds its whole Unity UI from code. Awake lets only
 * the first instance claim the static Instance, builds the UI hierarchy, wraps the document in a
 * NodegramEngine and takes a first undo snapshot. Start then adds default nodes, takes a second
 * snapshot, rebuilds the views and follows mode changes from NodegramStateManager.
 * SetupUIHierarchy makes a screen-space canvas with editor, layout and play panels, each holding
 * centred containers whose sibling order decides what draws over what. It then builds inactive
 * prefabs for ports, nodes, layout objects and lines, calls the dialog builders, and adds a toast
 * on top. Fonts and the circle sprite are created on first request and cached for reuse.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Nodegram
{
    /// <summary>
    /// アプリケーションのメインエントリポイント。UIを構築し、ユーザー操作（ノード作成、配線）を管理します。
    /// </summary>
    public partial class NodegramMain : MonoBehaviour
    {
        /// <summary>
        /// Set by the first NodegramMain to run Awake. Any later instance destroys its own
        /// GameObject, so this keeps pointing at that first object. Only this class can assign it.
        /// </summary>
        public static NodegramMain Instance { get; private set; }
        /// <summary>
        /// Zoom factor of the editor view, starting at 1; other classes can read it but not change
        /// it.
        /// </summary>
        public float ViewScale => viewScale;

        /// <summary>
        /// Static cache, so every instance and every caller shares one loaded font.
        /// </summary>
        private static Font blackFont;
        public static Font BlackFont
        {
            get
            {
                // Unity's overloaded == also reports a destroyed Font as null, so the load is
                // tried again if the cached font has been unloaded.
                if (blackFont == null)
                {
                    // Resources.Load returns null when no font of this name is under a Resources
                    // folder. The built-in legacy font is then the fallback, so text keeps
                    // rendering without the custom font.
                    blackFont = Resources.Load<Font>("NotoSansJP-Black");
                    if (blackFont == null)
                    {
                        blackFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                    }
                }
                return blackFont;
            }
        }
        private static Font regularFont;
        public static Font RegularFont
        {
            get
            {
                // Unlike BlackFont, no custom font is tried here; this is the built-in font alone.
                if (regularFont == null)
                {
                    regularFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                }
                return regularFont;
            }
        }

        // 実行中のノード状態（シリアライズされた生状態）
        /// <summary>
        /// Exposes the same document object that Awake hands to the engine, so edits made through
        /// it are the state the engine runs on.
        /// </summary>
        public NodegramDocument Document => document;

        /// <summary>
        /// Screen-space overlay canvas created in SetupUIHierarchy. It sits at the scene root and
        /// is kept across scene loads by its own DontDestroyOnLoad call.
        /// </summary>
        private Canvas mainCanvas;
        /// <summary>
        /// With ScaleWithScreenSize, the canvas rect measures the screen divided by the scaler's
        /// factor, so its size is in reference units, not pixels.
        /// </summary>
        private RectTransform canvasRect;

        // Panels
        private GameObject editorPanel;
        private GameObject layoutPanel;
        private GameObject playPanel;
        private GameObject createNodePanel;
        private GameObject createNodeGrid;
        private GridLayoutGroup createNodeGridLayout;
        private GameObject createNodeTitle;
        private RectTransform createNodeScrollRt;
        private RectTransform createNodeScrollbarRt;

        // One Button Components
        private GameObject playButton;
        private GameObject stopButton;
        private GameObject menuButton;
        private Image playButtonImage;

        // Rogue Buttons
        private Image saveButton, loadButton, quitButton;
        private GameObject quitDialog;

        // Editor Interaction
        private GameObject playAreaBg;
        /// <summary>
        /// Created after lineContainer under the same view container, so nodes draw over lines.
        /// </summary>
        private Transform nodeContainer;
        private Transform lineContainer;
        private Transform layoutObjectContainer;
        public Transform LayoutObjectContainer => layoutObjectContainer;
        /// <summary>
        /// Kept as a RectTransform for use inside this class, while the public property below hands
        /// it out only as a Transform.
        /// </summary>
        private RectTransform playObjectContainer;
        public Transform PlayObjectContainer => playObjectContainer;
        /// <summary>
        /// A later sibling of playObjectContainer under the play panel, so anything parented here
        /// draws over the play objects.
        /// </summary>
        private Transform playOverlayContainer;
        /// <summary>
        /// Created before layoutObjectContainer inside the layout view container, so these lines
        /// draw under the layout objects.
        /// </summary>
        private Transform layoutLineContainer; // D&Dされたコネクションラインの親

        // 親子ライン描画用
        private ConnectionLineUI layoutPreviewLine;      // レイアウトD&Dのプレビュー線
        private LayoutObjectUI dragStartChildObject;      // ドラッグ元の子オブジェクトUI

        // ノードD&D中のキャンセル処理用
        private ConnectionLineUI previewLine;            // ノードD&D中のプレビュー線
        private ConnectionData draggingConnection;        // 現在ドラッグ中の既存コネクション
        private NodeData draggingParentChildNodeData;

        /// <summary>
        /// The four prefabs are built inactive under this object in SetupUIHierarchy, so each clone
        /// has to be activated before it shows.
        /// </summary>
        private GameObject nodePrefab;
        private GameObject portPrefab;
        private GameObject layoutObjectPrefab;
        private GameObject connectionLinePrefab;
        /// <summary>
        /// Sprite caches; circleSprite is filled on the first GetCircleSprite call and reused after
        /// that.
        /// </summary>
        private Sprite circleSprite;
        private Sprite roundedRectSprite;
        private Sprite ringSprite;
        private Sprite octagonWireSprite;

        // D&Dの状態管理
        private PortUI dragStartPort;
        private PortUI currentNearestPort;
        private NodeUI dragStartParentNode;         // 親子線D&D用
        /// <summary>
        /// Read-only views of the drag state, so other components can check which port or node a
        /// drag started from and which port is currently nearest.
        /// </summary>
        public PortUI DragStartPort => dragStartPort;
        public PortUI CurrentNearestPort => currentNearestPort;
        public NodeUI DragStartParentNode => dragStartParentNode;

        // ボタン操作用
        private GesturePlayButton gesturePlayButton;
        private GesturePlayButton gestureMenuButton;

        // ドラッグ選択制御用
        private bool isPointerDownOnBackground = false;
        private float pointerDownTime = 0f;
        private Vector2 pointerDownPos;
        private const float LongPressDuration = 0.8f;
        private bool longPressTriggered = false;
        private float lastBgPointerDownTime = 0f;
        private const float BgDoubleClickThreshold = 0.3f;

        // セーブ・ロード機能用
        private const string SaveKeyPrefix = "NodegramSave_";
        private const int MaxSaveSlots = 64;
        private const string SaveSlotsKey = "NodegramSaveSlots";
        private const string AutoSaveFlagPrefix = "NodegramAutoSave_";
        private GameObject orientationWarningPanel;
        private Text orientationWarningPanelText;
        private bool startupSizeCaptured = false;
        private float orientationCheckElapsed = 0f;
        private float lastAutoSaveTime = 0f;
        private const float AutoSaveInterval = 60f; // 1分
        private GameObject saveDialog;
        private InputField saveNameInput;
        private GameObject saveAutoSaveFill;
        private GameObject loadDialog;
        private Transform loadListContent;
        private string selectedLoadName;
        private int deleteConfirmStep = 0; // 0: none, 1: first confirm, 2: second confirm
        private string pendingDeleteName;
        private GameObject deleteConfirmArea;
        private Text deleteConfirmText;
        private GameObject loadActionButtons;
        private InputField importUrlInput;
        private GameObject editDialog;
        private InputField editInputField;
        private NodeUI editingNode;
        private GameObject editColorButton;
        private Text editColorText;
        private int tempColorIndex;
        private GameObject propertyDialog;
        private Slider fontSizeSlider;
        private Text fontSizeLabel;
        private LayoutObjectUI editingLayoutObject; // 編集対象のレイアウトオブジェクト
        private GameObject widthRatioGroup; // WidthRatio設定グループ
        private Slider widthRatioSlider;
        private Text widthRatioLabel;
        private InputField widthRatioInputField;
        private GameObject outlineCheckMark; // OutlineチェックボックスのCheckMark
        private GameObject rectWidthGroup; // Width（固定値）入力グループ
        private InputField rectWidthInputField;
        private GameObject rectHeightGroup; // Height（固定値）入力グループ
        private InputField rectHeightInputField;
        private GameObject sizeInputGroup; // Size入力グループ
        private InputField sizeInputField;
        private GameObject layerInputGroup; // Layer入力グループ
        private InputField layerInputField;
        private GameObject stickSignalModeGroup; // StickSignalモードグループ
        private Dropdown stickSignalModeDropdown;
        private GameObject stickThresholdGroup; // Threshold設定グループ
        private Slider stickThresholdSlider;
        private Text stickThresholdLabel;
        private InputField stickThresholdInputField;
        private GameObject stickLimitAxisGroup; // LimitAxis設定グループ
        private GameObject stickLimitAxisCheckMark; // LimitAxisチェックボックスのCheckMark
        private GameObject triggerDelayGroup; // TriggerDelay設定グループ
        private InputField triggerDelayInputField;
        private GameObject velocityFramesGroup; // VelocityFrames設定グループ
        private InputField velocityFramesInputField;
        private GameObject counterTypeGroup; // CounterType設定グループ
        private Dropdown counterTypeDropdown;
        private GameObject counterMinGroup; // MinValue設定グループ
        private InputField counterMinInputField;
        private GameObject counterMaxGroup; // MaxValue設定グループ
        private InputField counterMaxInputField;
        private GameObject intTypeGroup; // IntType設定グループ
        private Dropdown intTypeDropdown;
        private GameObject contactTargetGroup; // ContactTarget設定グループ
        private Dropdown contactTargetDropdown;
        private GameObject objectTagGroup; // ObjectTag設定グループ
        private Dropdown objectTagDropdown;
        private GameObject addTagButton;
        private GameObject destroyedByGroup; // DestroyedBy設定グループ (Tag 1)
        private Dropdown destroyedByDropdown;
        private GameObject destroyedByGroup2; // DestroyedBy設定グループ (Tag 2)
        private Dropdown destroyedByDropdown2;
        private GameObject destroyedByGroup3; // DestroyedBy設定グループ (Tag 3)
        private Dropdown destroyedByDropdown3;
        private GameObject contactShapeGroup; // ContactShape設定グループ
        private Dropdown contactShapeDropdown;
        private GameObject breakTargetTagGroup; // BreakTargetTag設定グループ
        private Dropdown breakTargetTagDropdown;
        private GameObject breakEffectGroup; // BreakEffect設定グループ
        private Dropdown breakEffectDropdown;
        private GameObject stickKeyModeGroup; // StickKeyMode設定グループ
        private Dropdown stickKeyModeDropdown;
        private GameObject stickCntlModeGroup; // StickCntlMode設定グループ
        private Dropdown stickCntlModeDropdown;
        private GameObject buttonCntlModeGroup; // ButtonCntlMode設定グループ
        private Dropdown buttonCntlModeDropdown;
        private GameObject objectStyleGroup; // ObjectStyle設定グループ
        private Dropdown objectStyleDropdown;

        // 接触判定詳細設定 (ContactTarget非None または BreakTargetTag/BreakEffect有効時に表示)
        private GameObject contactSizeGroup;
        private Slider contactSizeSlider;
        private Text contactSizeLabel;
        private InputField contactSizeInputField;
        private GameObject layerGroup;
        private Slider layerSlider;
        private Text layerLabel;
        private GameObject orientationModeGroup;
        private Dropdown orientationModeDropdown;
        private GameObject stopButtonColorButton;
        private Image stopButtonColorPreview;
        private GameObject dynamicsGroup;
        private GameObject dynamicsCheckMark;
        private GameObject visibleGroup;
        private GameObject visibleCheckMark;
        private GameObject coordModeGroup; // CoordMode設定グループ
        private Dropdown coordModeDropdown;
        private GameObject bulletCountGroup; // BulletCount設定グループ
        private InputField bulletCountInputField;
        private GameObject shootIntervalGroup; // ShootInterval設定グループ
        private InputField shootIntervalInputField;
        private GameObject shootSpeedGroup; // ShootSpeed設定グループ
        private InputField shootSpeedInputField;
        private GameObject shotShapeGroup; // ShotShape設定グループ
        private Dropdown shotShapeDropdown;
        private GameObject soundVolumeGroup; // SoundVolume設定グループ
        private InputField soundVolumeInputField;

        // Keyboard関連UI
        private GameObject keyboardKeysGroup; // 入力キー設定グループ
        private InputField keyboardKeysInputField;
        private GameObject keyboardHelpGroup; // ヘルプボタン設定グループ

        // Setting/Get/Move/Rotate Property Related UI
        private GameObject settingFpsGroup; // Setting FPS グループ
        private Dropdown settingFpsDropdown;
        private GameObject getTargetGroup; // Get TargetObject グループ
        private Dropdown getTargetDropdown;
        private GameObject getCoordModeGroup; // Get CoordinateMode グループ
        private Dropdown getCoordModeDropdown;


        /// <summary>
        /// Built in SetupUIHierarchy as a full-screen, 90% opaque black child of the play panel. It
        /// is created after the play containers so it covers them, and it starts inactive.
        /// </summary>
        private GameObject orientationWarningOverlay;
        private Text orientationWarningText;
        /// <summary>
        /// Created last on the canvas so it draws over everything; both its Image and its text
        /// ignore raycasts.
        /// </summary>
        private GameObject toastOverlay;
        private Text toastText;
        private float toastHideTime = 0f;

        // Compare関連UI
        private GameObject compareModeGroup; // Compareモードグループ
        private Dropdown compareModeDropdown;

        // Button属性関連UI
        private GameObject buttonVisualGroup; // ButtonVisual設定グループ
        private Dropdown buttonVisualDropdown;
        private GameObject buttonOutputGroup; // ButtonOutput設定グループ
        private Dropdown buttonOutputDropdown;

        // Stick属性関連UI
        private GameObject stickVisualGroup; // StickVisual設定グループ
        private Dropdown stickVisualDropdown;

        // Rigidbody属性関連UI
        private GameObject rigidbodyModeGroup; // RigidbodyMode設定グループ
        private Dropdown rigidbodyModeDropdown;

        // Color/Texture属性関連UI
        private GameObject colorSettingButton; // Color設定ボタン
        private GameObject textureOpenButton; // Texture設定ボタン
        private GameObject textureFlipGroup; // Texture反転設定グループ
        private GameObject textureFlipCheckMark; // 反転チェックマーク
        private GameObject arrayValuesGroup; // 値配列設定グループ
        private InputField arrayValuesInputField;
        private GameObject arrayHelpGroup; // ヘルプボタン設定グループ
        private GameObject hideOnPcGroup; // HideOnPCチェックボックスグループ
        private GameObject hideOnPcCheckMark; // HideOnPCのCheckMark
        private Image colorSettingButtonPreview; // Color設定ボタンのプレビュー
        private GameObject colorPaletteDialog; // カラーパレットダイアログ
        private GameObject[] colorSwatchGos; // カラーバレットの各色のGameObject
        private GameObject colorCursorFrame; // 選んだ色を囲うフレームの枠
        private bool isSelectingStopButtonColor; // 停止ボタン選択中フラグ
        private GameObject textureEditPanel; // テクスチャ編集パネル
        private NodeData currentTextureNode; // 現在編集中のテクスチャノード
        private Image textureDrawButtonImage; // 描画ボタンの画像
        private Image textureEraseButtonImage; // 消しゴムボタンの画像
        private Image textureColorBoxImage; // 前面色ボックスの画像
        private GameObject texturePaletteObj; // パレット
        private bool isTexturePainting; // 連続ドラッグ描画中フラグ
        private GameObject importUrlDialog; // URL入力ダイアログ
        private GameObject editorSelectionBox; // エディタ領域の範囲選択矩形
        private GameObject layoutSelectionBox; // レイアウト領域の範囲選択矩形
        private bool isBgDragSelecting = false;
        private Vector2 dragSelectStartPos;
        private GameObject multiSelectMenu; // 一括更新ウィンドウ
        private GameObject rectNullGroup; // RectNull設定グループ
        private GameObject rectNullCheckMark; // チェックマーク
        private GameObject settingGravityGroup; // 重力編集グループ
        private InputField settingGravityInputField;
        private GameObject settingFrictionGroup; // 摩擦編集グループ
        private InputField settingFrictionInputField;
        private GameObject settingBouncinessGroup; // 反発編集グループ
        private InputField settingBouncinessInputField;
        private GameObject settingDragGroup; // 空気抵抗編集グループ
        private InputField settingDragInputField;
        private GameObject separatorLine; // 仕切り線

        private InputField propertyInputField; // 値入力フィールド（引数付きシグナル用）
        private GameObject propertyInputFieldGroup; // 値入力フィールドグループ

        // Dialog Buttons
        private GameObject closeButton; // ダイアログ右上に配置するXボタン
        private GameObject duplicateButton; // 複製ボタン
        private GameObject deleteButton; // 削除ボタン
        private Transform propertyScrollContent; // ダイアログのスクロール領域のContentマウント先
        private GameObject dupDelGroup; // 複製と削除の配置グループ



        // ダイアログ表示時のビュー衝突回避用
        private Vector2 originalViewOffset;
        private bool isTemporarilyOffsettingView;
        private float lastScreenWidth;
        private float lastScreenHeight;

        // 現在追加分ダイアログで編集中のノードデータ
        private NodeData editingNodeData = null;
        private bool isInitializingDialog = false;

        // 接続削除確認ダイアログ
        private GameObject deleteConnectionDialog;
        private ConnectionData pendingDeleteConnection;
        private string pendingDeleteParentChildNodeId;
        private ConnectionData pendingDisconnectConn;
        private PortUI pendingDisconnectStartPort;
        private PortUI pendingDisconnectOutPort;
        private bool isConnectionSevered = false;
        private string originalParentNodeId = null;

        // パンニング用（コンテナ）
        private RectTransform viewContainer;
        private bool isPanning = false;
        private Vector2 lastMousePos;
        private float viewScale = 1f;

        // レイアウト画面のパンニング用
        private RectTransform layoutViewContainer;
        private bool layoutIsPanning = false;
        private Vector2 layoutLastMousePos;
        /// <summary>
        /// Starts at 1; exposed read-only through LayoutViewScale.
        /// </summary>
        private float layoutViewScale = 1f;
        public float LayoutViewScale => layoutViewScale;

        /// <summary>
        /// Readable by any class, settable only inside this one.
        /// </summary>
        public bool IsParentPortsForcedVisible { get; private set; }

        // コンテキストメニュー用
        private GameObject contextMenu;
        private Vector2 contextMenuSpawnPos;

        // ----- Play対応用ロジックフィールド -----
        private NodegramEngine engine;
        private bool isRunning = false;
        private Text playDelayText;
        private float lastPlayExecuteTime = 0f;
        private int shotFrameCount = 0;

        // Rogue関連の状態
        private GameObject addTagDialog;
        private InputField addTagInput;

        /// <summary>
        /// Awake runs before Start, so the UI and the engine exist before Start fills and draws the
        /// document.
        /// </summary>
        void Awake()
        {
            // The first instance claims the singleton slot. The order inside matters: the UI is
            // built, then the engine is created, then the first undo snapshot is taken with both
            // in place.
            if (Instance == null)
            {
                Instance = this;
                // Keeps this object alive across scene loads, together with its children such as
                // the event system and the prefabs.
                DontDestroyOnLoad(this.gameObject);
                SetupUIHierarchy();
                engine = new NodegramEngine(document);
                // First undo snapshot, taken before Start adds the default nodes.
                RecordStateForUndo();
            }
            else
            {
                // A second instance removes itself, so only one UI and one engine are built.
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Runs after the Awake calls of the scene's objects, so other singletons assigned in their
        /// own Awake can be read here.
        /// </summary>
        void Start()
        {
            CreateDefaultNodes();
            // A second snapshot after the default nodes, so the undo history holds both the state
            // from Awake and the state with the defaults.
            RecordStateForUndo();
            // Builds the node, line and layout views from the document as it now stands.
            RebuildUI();

            // モード変更イベントを購読
            if (NodegramStateManager.Instance != null)
            {
                // Keeps the app in step with later mode switches.
                NodegramStateManager.Instance.OnModeChanged += HandleModeChanged;
                // 現在のモードを反映
                HandleModeChanged(AppMode.Editor, NodegramStateManager.Instance.CurrentMode);
            }
        }

        /// <summary>
        /// Builds the whole UI in code: canvas and event system, the three mode panels with their
        /// view containers, the prefabs, and then every dialog builder. Later siblings draw and
        /// receive the pointer on top, so the dialogs come after the panels and the toast last.
        /// </summary>
        private void SetupUIHierarchy()
        {
            gameObject.AddComponent<iOSTouchFixInitializer>();

            // Screen Space Overlay: world units are screen pixels, so the null cameras passed
            // everywhere are right.
            GameObject canvasObj = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // The canvas is created without a parent, so it is not a child of this object and
            // needs its own DontDestroyOnLoad.
            DontDestroyOnLoad(canvasObj);
            mainCanvas = canvasObj.GetComponent<Canvas>();
            mainCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            CanvasScaler scaler = canvasObj.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // With match 0.5, the scale is the geometric mean of width/1920 and height/1080. A
            // 1080x1920 portrait screen gives sqrt(0.5625 x 1.778) = 1, the same as a 1920x1080
            // landscape screen.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Half way between width and height, so portrait and landscape get the same scale.
            scaler.matchWidthOrHeight = 0.5f;
            canvasRect = canvasObj.GetComponent<RectTransform>();
            Transform canvasTr = canvasObj.transform;

            // InputSystemUIInputModule feeds UI events from the Input System package. Because it
            // is parented to this object, it survives scene loads along with it.
            GameObject eventSystemObj = new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
            eventSystemObj.transform.SetParent(transform, false);

            // A zero-size container at its parent's centre, so anchoredPosition and parent-local
            // points agree (pinch zoom and AddNodeFromMenu rely on it).
            RectTransform CreateCenteredContainer(string name, Transform parent)
            {
                // A new RectTransform has centred anchors and pivot, and the size is set to zero
                // so its origin is the parent's centre point.
                GameObject obj = new GameObject(name, typeof(RectTransform));
                obj.transform.SetParent(parent, false);
                RectTransform rt = obj.GetComponent<RectTransform>();
                rt.sizeDelta = Vector2.zero;
                return rt;
            }
            // The panel's own Image is the background; presses that no node or line takes reach
            // this trigger.
            void AddBackgroundTrigger(GameObject panel)
            {
                // The panel's Image is a raycast target by default, so presses on empty background
                // land here. The down and up handlers receive the event as BaseEventData.
                EventTrigger trigger = panel.AddComponent<EventTrigger>();
                var down = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
                down.callback.AddListener(OnBackgroundPointerDown);
                trigger.triggers.Add(down);
                var up = new EventTrigger.Entry { eventID = EventTriggerType.PointerUp };
                up.callback.AddListener(OnBackgroundPointerUp);
                trigger.triggers.Add(up);
            }
            // Anchor and pivot at (0,0), as UpdateDragSelectionBox expects.
            GameObject CreateSelectionBox(string name, Transform parent)
            {
                GameObject box = new GameObject(name, typeof(RectTransform), typeof(Image));
                box.transform.SetParent(parent, false);
                RectTransform rt = box.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
                Image img = box.GetComponent<Image>();
                // Translucent blue. raycastTarget is off, so the box does not block the release or
                // presses beneath it while it grows under the pointer.
                img.color = new Color(0.3f, 0.6f, 1f, 0.25f);
                img.raycastTarget = false;
                box.SetActive(false);
                return box;
            }
            // A round parent-link port at a top corner (anchorX 0 left, 1 right).
            RectTransform CreateLinkPort(string name, Transform parent, float anchorX, float size, Color color)
            {
                GameObject linkObj = new GameObject(name, typeof(RectTransform), typeof(Image));
                linkObj.transform.SetParent(parent, false);
                RectTransform linkRt = linkObj.GetComponent<RectTransform>();
                // The pivot stays centred, so the circle's centre sits on the corner and half of
                // it lies outside the parent.
                linkRt.anchorMin = linkRt.anchorMax = new Vector2(anchorX, 1f);
                linkRt.sizeDelta = new Vector2(size, size);
                linkObj.GetComponent<Image>().sprite = GetCircleSprite();
                linkObj.GetComponent<Image>().color = color;
                return linkRt;
            }
            // The line's rect is made huge because the raycaster only asks IsRaycastLocationValid
            // for points inside the rect; its pivot stays at the container origin.
            ConnectionLineUI CreateLine(string name, Transform parent)
            {
                GameObject obj = new GameObject(name, typeof(RectTransform), typeof(ConnectionLineUI));
                obj.transform.SetParent(parent, false);
                obj.GetComponent<RectTransform>().sizeDelta = new Vector2(100000f, 100000f);
                return obj.GetComponent<ConnectionLineUI>();
            }

            // Editor: lines under nodes, both inside the panned and zoomed view container.
            editorPanel = CreateFullScreenPanel("EditorPanel", canvasTr);
            editorPanel.GetComponent<Image>().color = new Color(0.12f, 0.12f, 0.14f);
            AddBackgroundTrigger(editorPanel);
            // viewContainer is centred in the editor panel, and the line and node containers are
            // centred in it in turn, so all three share one origin.
            viewContainer = CreateCenteredContainer("ViewContainer", editorPanel.transform);
            lineContainer = CreateCenteredContainer("LineContainer", viewContainer);
            nodeContainer = CreateCenteredContainer("NodeContainer", viewContainer);
            previewLine = CreateLine("PreviewLine", viewContainer);
            // The preview is only for display during a drag. With raycastTarget off, the release
            // falls through to the port or background under it.
            previewLine.raycastTarget = false;
            previewLine.gameObject.SetActive(false);
            // Parented to the panel rather than the view container, so the box is drawn in
            // unscaled panel coordinates whatever the pan and zoom.
            editorSelectionBox = CreateSelectionBox("EditorSelectionBox", editorPanel.transform);

            // Layout: the play area shows the screen the game will fill, behind the objects.
            layoutPanel = CreateFullScreenPanel("LayoutPanel", canvasTr);
            layoutPanel.GetComponent<Image>().color = new Color(0.2f, 0.2f, 0.23f);
            AddBackgroundTrigger(layoutPanel);
            layoutViewContainer = CreateCenteredContainer("LayoutViewContainer", layoutPanel.transform);
            // First child of the layout view container, so it draws behind lines and objects. It
            // ignores raycasts, so background presses still reach the layout panel's trigger.
            playAreaBg = new GameObject("PlayAreaBg", typeof(RectTransform), typeof(Image));
            playAreaBg.transform.SetParent(layoutViewContainer, false);
            playAreaBg.GetComponent<Image>().color = new Color(0.03f, 0.03f, 0.05f, 1f);
            playAreaBg.GetComponent<Image>().raycastTarget = false;
            layoutLineContainer = CreateCenteredContainer("LayoutLineContainer", layoutViewContainer);
            layoutObjectContainer = CreateCenteredContainer("LayoutObjectContainer", layoutViewContainer);
            layoutPreviewLine = CreateLine("LayoutPreviewLine", layoutViewContainer);
            layoutPreviewLine.raycastTarget = false;
            layoutPreviewLine.gameObject.SetActive(false);
            layoutSelectionBox = CreateSelectionBox("LayoutSelectionBox", layoutPanel.transform);

            // Play: Stick and Button objects go to the overlay, above the camera-moved objects.
            playPanel = CreateFullScreenPanel("PlayPanel", canvasTr);
            playPanel.GetComponent<Image>().color = new Color(0.03f, 0.03f, 0.05f, 1f);
            // Both play containers are centred with zero size, so anything placed under them uses
            // the panel centre as its origin.
            playObjectContainer = CreateCenteredContainer("PlayObjectContainer", playPanel.transform);
            playOverlayContainer = CreateCenteredContainer("PlayOverlayContainer", playPanel.transform);
            // Starts hidden and ignores raycasts. The text overflows its default rect, so the
            // 64-point text shows centred on the panel.
            GameObject delayObj = CreateTextObject("PlayDelayText", "", 64, Color.white, TextAnchor.MiddleCenter);
            delayObj.transform.SetParent(playPanel.transform, false);
            playDelayText = delayObj.GetComponent<Text>();
            playDelayText.raycastTarget = false;
            delayObj.SetActive(false);
            // Parented to the play panel after both containers, so while active it covers the play
            // objects. Its Image, a raycast target by default, takes the presses meant for them.
            orientationWarningOverlay = CreateFullScreenPanel("OrientationWarningOverlay", playPanel.transform);
            orientationWarningOverlay.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.9f);
            GameObject warningObj = CreateTextObject("WarningText", "", 64, Color.white, TextAnchor.MiddleCenter);
            warningObj.transform.SetParent(orientationWarningOverlay.transform, false);
            StretchToParent(warningObj.GetComponent<RectTransform>());
            orientationWarningText = warningObj.GetComponent<Text>();
            orientationWarningOverlay.SetActive(false);

            // Prefabs live under this object, inactive; RebuildUI and NodeUI activate each clone.
            // Port: the circle, its highlight ring, and a wider hit area that NodeUI moves
            // outward.
            portPrefab = new GameObject("Port", typeof(RectTransform), typeof(PortUI));
            portPrefab.transform.SetParent(transform, false);
            portPrefab.GetComponent<RectTransform>().sizeDelta = new Vector2(50f, 50f);
            PortUI portUI = portPrefab.GetComponent<PortUI>();
            GameObject highlightObj = new GameObject("Highlight", typeof(RectTransform), typeof(Image));
            highlightObj.transform.SetParent(portPrefab.transform, false);
            highlightObj.GetComponent<RectTransform>().sizeDelta = new Vector2(80f, 80f);
            // The 80x80 ring is an earlier sibling, so it sits behind the circle; it starts
            // hidden.
            highlightObj.GetComponent<Image>().sprite = GetRingSprite();
            highlightObj.GetComponent<Image>().color = new Color(1f, 0.8f, 0f);
            highlightObj.GetComponent<Image>().raycastTarget = false;
            portUI.highlightCircle = highlightObj;
            GameObject circleObj = new GameObject("Circle", typeof(RectTransform), typeof(Image));
            circleObj.transform.SetParent(portPrefab.transform, false);
            circleObj.GetComponent<RectTransform>().sizeDelta = new Vector2(40f, 40f);
            portUI.visualCircle = circleObj.GetComponent<Image>();
            portUI.visualCircle.sprite = GetCircleSprite();
            portUI.visualCircle.raycastTarget = false;
            GameObject hitObj = new GameObject("RaycastTarget", typeof(RectTransform), typeof(Image));
            hitObj.transform.SetParent(portPrefab.transform, false);
            hitObj.GetComponent<RectTransform>().sizeDelta = new Vector2(70f, 70f);
            hitObj.GetComponent<Image>().color = Color.clear;
            highlightObj.SetActive(false);
            portPrefab.SetActive(false);

            // Node: the background Image takes the presses; the header with the title sits above
            // it, ports on the left and right edges, the parent-link ports at the top corners.
            nodePrefab = new GameObject("Node", typeof(RectTransform), typeof(Image), typeof(NodeUI));
            nodePrefab.transform.SetParent(transform, false);
            nodePrefab.GetComponent<RectTransform>().sizeDelta = new Vector2(200f, 200f);
            NodeUI nodeUI = nodePrefab.GetComponent<NodeUI>();
            nodeUI.backgroundImage = nodePrefab.GetComponent<Image>();
            GameObject headerObj = new GameObject("Header", typeof(RectTransform), typeof(Image));
            headerObj.transform.SetParent(nodePrefab.transform, false);
            RectTransform headerRt = headerObj.GetComponent<RectTransform>();
            // Anchored to the node's top edge, with its pivot at its bottom and a height of 56, so
            // the header fills the 56 units just above the node rect, not inside it.
            headerRt.anchorMin = new Vector2(0f, 1f);
            headerRt.anchorMax = Vector2.one;
            headerRt.pivot = new Vector2(0.5f, 0f);
            headerRt.sizeDelta = new Vector2(0f, 56f);
            nodeUI.headerImage = headerObj.GetComponent<Image>();
            nodeUI.headerImage.color = Color.clear;
            nodeUI.headerImage.raycastTarget = false;
            GameObject titleObj = CreateTextObject("Title", "", 40, Color.white, TextAnchor.MiddleCenter);
            titleObj.transform.SetParent(headerObj.transform, false);
            StretchToParent(titleObj.GetComponent<RectTransform>());
            nodeUI.titleText = titleObj.GetComponent<Text>();
            nodeUI.titleText.raycastTarget = false;
            // Large 140-point value text stretched over the whole node body. It ignores raycasts,
            // so presses reach the node background.
            GameObject valueObj = CreateTextObject("Value", "", 140, Color.white, TextAnchor.MiddleCenter);
            valueObj.transform.SetParent(nodePrefab.transform, false);
            StretchToParent(valueObj.GetComponent<RectTransform>());
            nodeUI.valueText = valueObj.GetComponent<Text>();
            nodeUI.valueText.raycastTarget = false;
            // Side 0 builds Inputs anchored to the left edge (x = 0) and side 1 builds Outputs on
            // the right (x = 1). Each strip is 50 wide, full height and centred on the edge by its
            // default pivot, so half of it hangs outside the node.
            for (int side = 0; side < 2; side++)
            {
                GameObject portsObj = new GameObject(side == 0 ? "Inputs" : "Outputs", typeof(RectTransform), typeof(VerticalLayoutGroup));
                portsObj.transform.SetParent(nodePrefab.transform, false);
                RectTransform portsRt = portsObj.GetComponent<RectTransform>();
                portsRt.anchorMin = new Vector2(side, 0f);
                portsRt.anchorMax = new Vector2(side, 1f);
                portsRt.sizeDelta = new Vector2(50f, 0f);
                VerticalLayoutGroup portsLayout = portsObj.GetComponent<VerticalLayoutGroup>();
                // The layout centres the ports vertically with a spacing of 10, but leaves each
                // port's own size alone.
                portsLayout.childAlignment = TextAnchor.MiddleCenter;
                portsLayout.spacing = 10f;
                portsLayout.childControlWidth = portsLayout.childControlHeight = false;
                portsLayout.childForceExpandWidth = portsLayout.childForceExpandHeight = false;
                if (side == 0) nodeUI.inputContainer = portsRt; else nodeUI.outputContainer = portsRt;
            }
            // The child end of a parent link is the top-right corner, the parent end the top-left one.
            nodeUI.parentChildPort = CreateLinkPort("ParentChildPort", nodePrefab.transform, 1f, 44f, new Color(0.75f, 0.15f, 0.15f));
            nodeUI.parentPort = CreateLinkPort("ParentPort", nodePrefab.transform, 0f, 44f, new Color(0.75f, 0.15f, 0.15f));
            nodePrefab.SetActive(false);

            // Layout object: one child per kind of look, switched by UpdateVisuals; the outline
            // is last so it draws over the shape.
            layoutObjectPrefab = new GameObject("LayoutObject", typeof(RectTransform), typeof(LayoutObjectUI));
            layoutObjectPrefab.transform.SetParent(transform, false);
            LayoutObjectUI layoutUI = layoutObjectPrefab.GetComponent<LayoutObjectUI>();
            GameObject shapeObj = new GameObject("Shape", typeof(RectTransform), typeof(Image));
            shapeObj.transform.SetParent(layoutObjectPrefab.transform, false);
            // Shape and text fill the whole object, so their size follows whatever size the
            // clone's RectTransform is given.
            StretchToParent(shapeObj.GetComponent<RectTransform>());
            layoutUI.shapeImage = shapeObj.GetComponent<Image>();
            GameObject displayObj = CreateTextObject("Text", "", 100, Color.white, TextAnchor.MiddleCenter);
            displayObj.transform.SetParent(layoutObjectPrefab.transform, false);
            StretchToParent(displayObj.GetComponent<RectTransform>());
            layoutUI.displayText = displayObj.GetComponent<Text>();
            GameObject outerObj = new GameObject("StickOuter", typeof(RectTransform), typeof(Image));
            outerObj.transform.SetParent(layoutObjectPrefab.transform, false);
            layoutUI.stickOuter = outerObj.GetComponent<RectTransform>();
            // The inner knob is a child of the outer octagon, so moving the outer one moves both;
            // neither gets a size here.
            outerObj.GetComponent<Image>().sprite = GetOctagonWireSprite();
            GameObject innerObj = new GameObject("StickInner", typeof(RectTransform), typeof(Image));
            innerObj.transform.SetParent(outerObj.transform, false);
            layoutUI.stickInner = innerObj.GetComponent<RectTransform>();
            innerObj.GetComponent<Image>().raycastTarget = false;
            // These link ports are 30 across and orange-red, smaller than the 44 red ones on
            // nodes. As on nodes, the child end is on the right and the parent end on the left.
            layoutUI.childPort = CreateLinkPort("ChildPort", layoutObjectPrefab.transform, 1f, 30f, new Color(1f, 0.4f, 0.3f));
            layoutUI.parentPort = CreateLinkPort("ParentPort", layoutObjectPrefab.transform, 0f, 30f, new Color(1f, 0.4f, 0.3f));
            GameObject outlineObj = new GameObject("Outline", typeof(RectTransform), typeof(Image));
            outlineObj.transform.SetParent(layoutObjectPrefab.transform, false);
            StretchToParent(outlineObj.GetComponent<RectTransform>());
            layoutUI.backgroundOutline = outlineObj.GetComponent<Image>();
            layoutUI.backgroundOutline.sprite = LayoutObjectUI.GetSquareWireSprite();
            layoutObjectPrefab.SetActive(false);

            // Existing connections are cloned from this prefab. Here raycastTarget is left at its
            // default, unlike on the two preview lines.
            connectionLinePrefab = CreateLine("ConnectionLine", transform).gameObject;
            connectionLinePrefab.SetActive(false);

            // Builders: the top-right buttons first, so the full-screen panels and dialogs
            // opened from them cover them.
            SetupTopRightController(canvasTr);
            SetupCreateNodePanelUI(canvasTr);
            SetupMultiSelectMenuUI(canvasTr);
            SetupEditDialogUI(canvasTr);
            SetupPropertyDialogUI();
            SetupTextureEditorUI(canvasTr);
            SetupLoadDialogUI(canvasTr);
            SetupSaveDialogUI();
            SetupQuitDialogUI();
            SetupDeleteConnectionDialogUI();

            // The toast draws over everything but lets the pointer through.
            toastOverlay = new GameObject("Toast", typeof(RectTransform), typeof(Image));
            toastOverlay.transform.SetParent(canvasTr, false);
            RectTransform toastRt = toastOverlay.GetComponent<RectTransform>();
            toastRt.anchorMin = toastRt.anchorMax = toastRt.pivot = new Vector2(0.5f, 0f);
            toastRt.anchoredPosition = new Vector2(0f, 120f);
            toastRt.sizeDelta = new Vector2(1100f, 120f);
            Image toastImg = toastOverlay.GetComponent<Image>();
            toastImg.sprite = GetRoundedRectSprite();
            toastImg.type = Image.Type.Sliced;
            toastImg.color = new Color(0f, 0f, 0f, 0.8f);
            toastImg.raycastTarget = false;
            GameObject toastTextObj = CreateTextObject("Text", "", 44, Color.white, TextAnchor.MiddleCenter);
            toastTextObj.transform.SetParent(toastOverlay.transform, false);
            StretchToParent(toastTextObj.GetComponent<RectTransform>());
            toastText = toastTextObj.GetComponent<Text>();
            toastText.raycastTarget = false;
            toastOverlay.SetActive(false);
        }

        /// <summary>
        /// Returns an object with no parent. Every caller in this file sets the parent with
        /// worldPositionStays false. The text uses BlackFont.
        /// </summary>
        private GameObject CreateTextObject(string name, string text, int fontSize, Color color, TextAnchor anchor)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform), typeof(Text));
            Text t = obj.GetComponent<Text>();
            t.font = BlackFont;
            t.text = text;
            t.fontSize = fontSize;
            t.color = color;
            t.alignment = anchor;
            // Many callers only position the label, so the text must not wrap inside the default size.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return obj;
        }

        /// <summary>
        /// With padding, offsetMin takes left and bottom, and offsetMax takes the negated right and
        /// top. RectOffset(16, 16, 0, 0) gives offsetMin (16, 0) and offsetMax (-16, 0), a 16-unit
        /// inset on each side. Null padding means an exact fill.
        /// </summary>
        private void StretchToParent(RectTransform rt, RectOffset padding = null)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = padding != null ? new Vector2(padding.left, padding.bottom) : Vector2.zero;
            rt.offsetMax = padding != null ? new Vector2(-padding.right, -padding.top) : Vector2.zero;
        }

        /// <summary>
        /// The Image starts white; callers set the colour themselves.
        /// </summary>
        private GameObject CreateFullScreenPanel(string name, Transform parent)
        {
            GameObject panel = new GameObject(name, typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(parent, false);
            StretchToParent(panel.GetComponent<RectTransform>());
            return panel;
        }

        /// <summary>
        /// Must run after textComponent is set, otherwise the caret falls back to black.
        /// CreateInputField calls it in that order.
        /// </summary>
        private void ConfigureInputCaret(InputField input)
        {
            // The caret takes the text colour, so it shows on the white fields.
            input.customCaretColor = true;
            input.caretColor = input.textComponent != null ? input.textComponent.color : Color.black;
            input.caretWidth = 3;
        }

        /// <summary>
        /// A white input field with black left-aligned text, inset 16 on each side, and its caret.
        /// </summary>
        private InputField CreateInputField(Transform parent, string name, int fontSize)
        {
            GameObject fieldGo = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(InputField));
            fieldGo.transform.SetParent(parent, false);
            fieldGo.GetComponent<Image>().color = Color.white;
            GameObject textGo = CreateTextObject("Text", "", fontSize, Color.black, TextAnchor.MiddleLeft);
            textGo.transform.SetParent(fieldGo.transform, false);
            StretchToParent(textGo.GetComponent<RectTransform>(), new RectOffset(16, 16, 0, 0));
            InputField field = fieldGo.GetComponent<InputField>();
            field.textComponent = textGo.GetComponent<Text>();
            ConfigureInputCaret(field);
            return field;
        }

        /// <summary>
        /// Estimated width: half-width characters take 0.6 of the font size, others the full size.
        /// </summary>
        private float CalculateTextWidth(string text, int fontSize)
        {
            float width = 0f;
            // Null or empty text returns 0 before the loop.
            if (string.IsNullOrEmpty(text)) return width;
            foreach (char c in text) width += c < 0x80 ? fontSize * 0.6f : fontSize;
            return width;
        }

        /// <summary>
        /// Built once and then cached: a 128x128 RGBA texture without mipmaps, white so that an
        /// Image's color tints it.
        /// </summary>
        public Sprite GetCircleSprite()
        {
            if (circleSprite != null) return circleSprite;
            int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float center = size / 2f;
            // A radius of 63 keeps a one-pixel margin inside the texture.
            float radius = size / 2f - 1f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The edge fades over 1 px so the circle is smooth.
                    float dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(center, center));
                    // Alpha = clamp(radius - dist + 0.5). A pixel centre at distance 62.5 gets 1,
                    // at 63 it gets 0.5, and at 63.5 and beyond it gets 0.
                    tex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(radius - dist + 0.5f)));
                }
            }
            // Apply uploads the SetPixel changes to the GPU. Without it, the sprite would show the
            // texture's initial contents.
            tex.Apply();
            // The sprite covers the whole texture and has a centred pivot.
            circleSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            return circleSprite;
        }
    }
}
