using UnityEngine;
using UnityEngine.UI;

namespace Nodegram
{
    /// <summary>
    /// アプリケーションのメインエントリポイント。UIを構築し、ユーザー操作（ノード作成、配線）を管理します。
    /// </summary>
    public partial class NodegramMain : MonoBehaviour
    {
        /// <summary>
        /// Single instance per run: Awake keeps the first component and destroys the GameObject of
        /// any later one, so this always refers to the survivor.
        /// </summary>
        public static NodegramMain Instance { get; private set; }
        /// <summary>
        /// Read-only view of the editor pan/zoom scale; the layout screen keeps its own scale in
        /// layoutViewScale.
        /// </summary>
        public float ViewScale => viewScale;

        private static Font blackFont;
        public static Font BlackFont
        {
            get
            {
                // Loaded lazily on first access and cached in a static field, so every later call
                // returns the same Font object.
                if (blackFont == null)
                {
                    blackFont = Resources.Load<Font>("NotoSansJP-Black");
                    // Resources.Load returns null when no font with this name sits in a Resources
                    // folder; the built-in font keeps callers from ever receiving null.
                    if (blackFont == null)
                    {
                        // The built-in legacy font is the shared fallback, so when the bundled
                        // font is absent both BlackFont and RegularFont resolve to the same font.
                        blackFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                    }
                }
                // Because the cache is static, a font loaded here outlives this component and any
                // replacement instance.
                return blackFont;
            }
        }
        private static Font regularFont;
        public static Font RegularFont
        {
            get
            {
                // Only the built-in legacy font is used for regular text; no bundled asset is
                // tried here.
                if (regularFont == null)
                {
                    regularFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                }
                return regularFont;
            }
        }

        [Header("Runtime Document")]
        // 実行中のノード状態（シリアライズされた生状態）
        [SerializeField] private NodegramDocument document;
        /// <summary>
        /// Exposes the same document object that Awake hands to the engine, so edits made through
        /// it are the state the engine runs on.
        /// </summary>
        public NodegramDocument Document => document;

        private Canvas mainCanvas;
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
        private Transform nodeContainer;
        private Transform lineContainer;
        private Transform layoutObjectContainer;
        public Transform LayoutObjectContainer => layoutObjectContainer;
        private Transform playObjectContainer;
        public Transform PlayObjectContainer => playObjectContainer;
        private Transform playOverlayContainer;
        private Transform layoutLineContainer; // D&Dされたコネクションラインの親

        // 親子ライン描画用
        private ConnectionLineUI layoutPreviewLine;      // レイアウトD&Dのプレビュー線
        /// <summary>
        /// Set while dragging from a child layout object; paired with layoutPreviewLine, which
        /// draws the pending parent link.
        /// </summary>
        private LayoutObjectUI dragStartChildObject;      // ドラッグ元の子オブジェクトUI

        // ノードD&D中のキャンセル処理用
        private ConnectionLineUI previewLine;            // ノードD&D中のプレビュー線
        /// <summary>
        /// Holds the existing connection lifted at drag start so it can be restored if the drag is
        /// cancelled.
        /// </summary>
        private ConnectionData draggingConnection;        // 現在ドラッグ中の既存コネクション
        private NodeData draggingParentChildNodeData;

        private GameObject nodePrefab;
        private GameObject portPrefab;
        private GameObject layoutObjectPrefab;
        private GameObject connectionLinePrefab;
        private Sprite circleSprite;
        private Sprite roundedRectSprite;
        private Sprite ringSprite;
        private Sprite octagonWireSprite;

        // D&Dの状態管理
        private PortUI dragStartPort;
        private PortUI currentNearestPort;
        private NodeUI dragStartParentNode;         // 親子線D&D用
        /// <summary>
        /// Read-only accessors let port and node UI read the current drag state without being able
        /// to change it.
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
        /// <summary>
        /// Seconds a background press must be held before it counts as a long press.
        /// </summary>
        private const float LongPressDuration = 0.8f;
        private bool longPressTriggered = false;
        private float lastBgPointerDownTime = 0f;
        /// <summary>
        /// Two background presses closer together than this many seconds are treated as a double
        /// click.
        /// </summary>
        private const float BgDoubleClickThreshold = 0.3f;

        // セーブ・ロード機能用
        private const string SaveKeyPrefix = "NodegramSave_";
        /// <summary>
        /// Upper bound on the number of named save slots.
        /// </summary>
        private const int MaxSaveSlots = 64;
        private const string SaveSlotsKey = "NodegramSaveSlots";
        /// <summary>
        /// Joined with a save name to build a per-save key for the auto-save flag, kept apart from
        /// the save data key built with SaveKeyPrefix.
        /// </summary>
        private const string AutoSaveFlagPrefix = "NodegramAutoSave_";
        private GameObject orientationWarningPanel;
        private Text orientationWarningPanelText;
        private bool startupSizeCaptured = false;
        private float lastOrientationCheckTime = 0f;
        private float lastAutoSaveTime = 0f;
        /// <summary>
        /// Seconds between auto-saves; 60 means at most one auto-save per minute.
        /// </summary>
        private const float AutoSaveInterval = 60f; // 1分
        private GameObject saveDialog;
        private InputField saveNameInput;
        private GameObject saveAutoSaveFill;
        private GameObject loadDialog;
        private Transform loadListContent;
        private string selectedLoadName;
        /// <summary>
        /// Deleting a save takes two confirmations: 0 idle, 1 after the first prompt, 2 after the
        /// second.
        /// </summary>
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
        private GameObject fontSizeDialog;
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


        private GameObject orientationWarningOverlay;
        private Text orientationWarningText;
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
        /// <summary>
        /// One GameObject per palette color; colorCursorFrame is moved onto the selected one.
        /// </summary>
        private GameObject[] colorSwatchGos; // カラーバレットの各色のGameObject
        private GameObject colorCursorFrame; // 選んだ色を囲うフレームの枠
        /// <summary>
        /// When true, the palette sets the stop button color rather than the edited node's color.
        /// </summary>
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
        /// <summary>
        /// True while the view is shifted so an open dialog does not cover the node;
        /// originalViewOffset holds the position to restore afterwards.
        /// </summary>
        private bool isTemporarilyOffsettingView;
        private float lastScreenWidth;
        private float lastScreenHeight;

        // 現在追加分ダイアログで編集中のノードデータ
        private NodeData editingNodeData = null;
        /// <summary>
        /// Set while dialog controls are being filled in, so their change callbacks can tell
        /// programmatic updates apart from user edits.
        /// </summary>
        private bool isInitializingDialog = false;

        // 接続削除確認ダイアログ
        private GameObject deleteConnectionDialog;
        private ConnectionData pendingDeleteConnection;
        private string pendingDeleteParentChildNodeId;
        private ConnectionData pendingDisconnectConn;
        private PortUI pendingDisconnectStartPort;
        private PortUI pendingDisconnectOutPort;
        /// <summary>
        /// Records that a drag has cut an existing connection, so the outcome can be confirmed or
        /// undone through the pending fields above.
        /// </summary>
        private bool isConnectionSevered = false;
        private string originalParentNodeId = null;

        // パンニング用（コンテナ）
        private RectTransform viewContainer;
        private bool isPanning = false;
        private Vector2 lastMousePos;
        /// <summary>
        /// Editor zoom factor; 1 means unscaled. The layout screen uses layoutViewScale instead.
        /// </summary>
        private float viewScale = 1f;

        // レイアウト画面のパンニング用
        private RectTransform layoutViewContainer;
        private bool layoutIsPanning = false;
        private Vector2 layoutLastMousePos;
        private float layoutViewScale = 1f;
        public float LayoutViewScale => layoutViewScale;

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
        /// The order matters: Instance is set before the UI is built, the hierarchy exists before
        /// anything touches it, the engine gets the document before the first undo snapshot, and
        /// that snapshot records the state before any default nodes are added in Start.
        /// </summary>
        void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                // The surviving instance persists across scene loads, so a copy in a newly loaded
                // scene reaches the else branch and destroys itself.
                DontDestroyOnLoad(this.gameObject);
                SetupUIHierachy();
                engine = new NodegramEngine(document);
                RecordStateForUndo();
            }
            else
            {
                // Destroys the whole GameObject, not just this component, so any other components
                // on the duplicate are removed too.
                Destroy(gameObject);
            }
        }

        void Start()
        {
            // Runs after every Awake, so the UI hierarchy and engine already exist; the UI is
            // rebuilt after the defaults are added so they appear on screen.
            CreateDefaultNodes();
            RebuildUI();

            // モード変更イベントを購読
            if (NodegramStateManager.Instance != null)
            {
                // Subscribed only when the state manager exists; if it is missing, no mode changes
                // reach this component and the initial mode is never applied.
                NodegramStateManager.Instance.OnModeChanged += HandleModeChanged;
                // 現在のモードを反映
                HandleModeChanged(AppMode.Editor, NodegramStateManager.Instance.CurrentMode);
            }
        }
    }
}
