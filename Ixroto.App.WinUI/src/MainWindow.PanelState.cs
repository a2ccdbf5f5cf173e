/*
 * Holds the per-panel state of the main window: tick lengths for the background loops, the
 * controls each code-built panel keeps, and the data and flags that stay between loads. There are
 * no methods here; the panel code reads and writes these fields. Lists that pair a control with
 * its data let a later step go from a ticked box or edited text back to the record behind it. The
 * volatile flags and the lock object mark the state that more than one thread touches.
 */
using System.Diagnostics;
using Ixroto.Application.Chat;
using Ixroto.Application.Erp;
using Ixroto.Application.FaceRecognition;
using Ixroto.Application.Recommendations;
using Ixroto.Infrastructure.Sqlite;
using LibVLCSharp.Shared;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Shapes;
using Windows.Media.Capture;
using Windows.Storage;

namespace Ixroto.App.WinUI;

/// <summary>
/// The state of the code-built panels (chain/ERP, recommendations, chat, cameras, face attendance
/// and the visitor counter): the controls their Build* methods create and the data they keep
/// between loads. The panels are built on first use, so every control field starts null.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>Pause between two frames of the face loop while it has work.</summary>
    private const int FaceTrackingTickMs = 1000;

    /// <summary>Pause of the visitor loop with a counting camera, and without one.</summary>
    private const int CameraAnalyticsTickMs = 250;
    /// <summary>
    /// Two seconds, twice the face loop's tick and eight times the visitor loop's 250 ms.
    /// </summary>
    private const int CameraRelayTickMs = 2000;

    /// <summary>
    /// Limit of 4000 characters for a chat message body.
    /// </summary>
    private const int PosChatMaxBodyLength = 4000;

    // ---- Chain (ERP) panel ----
    private bool erpPanelBuilt;
    /// <summary>
    /// Network is the tab chosen before any tab button is pressed.
    /// </summary>
    private ErpTab erpActiveTab = ErpTab.Network;
    private TextBlock? erpHeaderStats;
    private TextBlock? erpHeaderBest;
    private ToggleButton? erpTabDashboardButton;
    private ToggleButton? erpTabNetworkButton;
    private ToggleButton? erpTabReplenishButton;
    private ToggleButton? erpTabSearchButton;
    private ToggleButton? erpTabPricesButton;
    private ToggleButton? erpTabTransfersButton;
    private StackPanel? erpDashboardSection;
    private StackPanel? erpNetworkSection;
    private StackPanel? erpReplenishSection;
    private StackPanel? erpSearchSection;
    private StackPanel? erpPricesSection;
    private StackPanel? erpTransfersSection;
    private TextBlock? erpNetworkStatus;
    private VariableSizedWrapGrid? erpCardGrid;
    private ChainSummaryDto? erpChain;
    private bool erpChainLoading;
    /// <summary>
    /// Starts empty, not null, so the panel code can enumerate it before the first load.
    /// </summary>
    private IReadOnlyList<PharmacyDto> erpDisabledStores = [];
    private TextBlock? erpDashboardStatus;
    private StackPanel? erpDashboardContent;
    private ErpAnalyticsSummaryDto? erpDashboardData;
    private bool erpDashboardLoading;
    /// <summary>
    /// Starts at seven days; the period buttons below each carry the day count they switch to.
    /// </summary>
    private int erpDashboardDays = 7;
    /// <summary>
    /// Null means no single store is chosen.
    /// </summary>
    private Guid? erpDashboardSelectedStoreId;
    /// <summary>
    /// Each period toggle is kept with its day count, so the buttons can be checked against
    /// erpDashboardDays.
    /// </summary>
    private readonly List<(ToggleButton Button, int Days)> erpDashboardPeriodButtons = [];
    private ComboBox? erpWarehouseCombo;
    private TextBlock? erpReplenishStatus;
    private StackPanel? erpReplenishResults;
    private Button? erpReplenishApplyButton;
    /// <summary>
    /// Each replenishment check box stays paired with its pharmacy and suggested line, so the
    /// ticked rows can be turned back into the lines to apply.
    /// </summary>
    private readonly List<(CheckBox Check, Guid PharmacyId, ReplenishmentLineDto Line)> erpReplenishChecks = [];
    private TextBox? erpSearchBox;
    private TextBlock? erpSearchStatus;
    private StackPanel? erpSearchResults;
    private TextBox? erpPriceSearchBox;
    private TextBlock? erpPriceStatus;
    private StackPanel? erpPriceLinesPanel;
    private StackPanel? erpPriceStoresPanel;
    /// <summary>
    /// Each price row keeps its product id and name next to the box the new price is typed in.
    /// </summary>
    private readonly List<(Guid Id, string Name, TextBox PriceBox)> erpPriceItems = [];
    /// <summary>
    /// Pairs each store check box with the store's id, so the ticked boxes give the stores to
    /// price.
    /// </summary>
    private readonly List<(CheckBox Check, Guid Id)> erpPriceStoreChecks = [];
    private TextBlock? erpTransfersStatus;
    private StackPanel? erpTransfersList;
    private bool erpTransfersLoading;

    // ---- Recommendations panel ----
    private bool recommendationsPanelBuilt;
    private bool recommendationsLoading;
    private bool marketplaceSuggestionsLoading;
    private TextBlock? recoStatusText;
    private ToggleButton? recoOrderTabButton;
    private ToggleButton? recoInsightsTabButton;
    private StackPanel? recoOrderSection;
    private StackPanel? recoInsightsSection;
    private Border? recoOrderSummaryCard;
    private StackPanel? recoOrderGroupsPanel;
    private StackPanel? recoInsightsListPanel;
    private Button? recoCreateDraftButton;
    /// <summary>
    /// Pairs each order check box with its suggestion, so the ticked rows give the suggestions for
    /// a draft order.
    /// </summary>
    private readonly List<(CheckBox Check, ReorderSuggestion Suggestion)> recoOrderChecks = [];

    // ---- Team chat ----
    private List<ChatThreadDto> chatThreads = [];
    private Guid? chatSelectedThreadId;
    /// <summary>
    /// Starts at 0, below any real sequence number.
    /// </summary>
    private long chatMaxSeenSeq;
    /// <summary>
    /// A set, so a sequence number already seen is never counted twice.
    /// </summary>
    private readonly HashSet<long> chatSeenSeqs = [];
    private bool chatMessagesFetching;
    private StackPanel? chatThreadsPanel;
    private TextBlock? chatThreadsStatus;
    private TextBlock? chatHeaderTitle;
    private ScrollViewer? chatMessagesScroll;
    private StackPanel? chatMessagesPanel;
    private TextBox? chatMessageBox;
    private Button? chatSendButton;
    private Button? chatAttachButton;
    private Button? chatMicButton;
    private TextBlock? chatComposeError;
    private readonly List<Button> chatVoiceRatePills = [];
    /// <summary>
    /// Written in full because LibVLCSharp.Shared, imported above, also has a MediaPlayer type.
    /// </summary>
    private Windows.Media.Playback.MediaPlayer? chatVoicePlayer;
    private bool chatAttachmentSending;
    private bool chatRecording;
    /// <summary>
    /// Voice recording state: the capture device, the file being written, the thread it was started
    /// in, and a stopwatch and timer for the elapsed time.
    /// </summary>
    private MediaCapture? chatMediaCapture;
    private StorageFile? chatRecordingFile;
    private Guid? chatRecordingThreadId;
    private Stopwatch? chatRecordingStopwatch;
    private DispatcherQueueTimer? chatRecordingTimer;

    // ---- Cameras ----
    private List<PharmacyCamera> cameras = [];
    private ListView? cameraListView;
    /// <summary>
    /// One status dot per camera, keyed by the camera's id.
    /// </summary>
    private readonly Dictionary<Guid, Ellipse> cameraListDots = [];
    private bool suppressCameraSelection;
    private ToggleButton? cameraGridToggle;
    private bool cameraGridMode;
    private int cameraGridSize = 4;
    private Grid? cameraViewHost;
    private TextBlock? cameraViewHeaderName;
    private Border? cameraHeaderBadge;
    private Ellipse? cameraHeaderDot;
    private TextBlock? cameraHeaderBadgeText;
    private TextBlock? faceCameraStatusLine;
    /// <summary>
    /// Pollers started for the cameras on screen, kept in one list so they can all be reached
    /// together.
    /// </summary>
    private readonly List<CameraPoller> activeCameraPollers = [];

    // ---- Focused camera video (LibVLC) ----
    private LibVLC? libVlc;
    /// <summary>
    /// Written in full to keep it apart from the Windows media player type used for voice messages.
    /// </summary>
    private LibVLCSharp.Shared.MediaPlayer? mediaPlayer;
    private PharmacyCamera? videoCamera;
    private int videoGeneration;
    /// <summary>
    /// A factor of 1 means no zoom.
    /// </summary>
    private double videoZoom = 1d;
    private bool videoIsPlaybackMode;
    private Action<CameraStatus>? videoStatusRender;
    private Border? videoOverlay;
    private ProgressRing? videoOverlayRing;
    private TextBlock? videoOverlayText;
    private ToggleButton? videoLiveToggle;
    private ToggleButton? videoRecordToggle;
    private Border? videoRecordPanel;
    private TextBlock? videoZoomLabel;
    private CalendarDatePicker? videoDatePicker;
    private TimePicker? videoTimePicker;
    private ComboBox? videoDurationBox;

    // ---- Face enrolment and attendance ----
    private PharmacyCamera? faceCamera;
    private CancellationTokenSource? faceTrackingCts;
    private SqliteFaceStore? faceStoreInstance;
    /// <summary>
    /// Volatile, so a flag set on one thread is read fresh by the face loop on another.
    /// </summary>
    private volatile bool faceTrackingReset;
    /// <summary>
    /// Starts true, so the face templates count as stale until the first load.
    /// </summary>
    private volatile bool faceTemplatesDirty = true;
    private FaceEnrollmentCapture? faceEnrollment;
    private IReadOnlyList<FaceTemplateRecord> enrolledFaceRecords = [];
    private IReadOnlyList<PersonTemplates> enrolledFaceTemplates = [];
    /// <summary>
    /// -1 is a value no real count can take, so it stays distinct from zero enrolled faces.
    /// </summary>
    private int faceEnrolledCount = -1;
    private Border? faceAttendanceCard;
    private StackPanel? faceAttendanceList;
    private TextBlock? faceAttendanceEmptyText;
    private ToggleButton? faceDayTodayButton;
    private ToggleButton? faceDayYesterdayButton;
    private bool faceShowYesterday;

    // ---- Visitor counter ----
    private PharmacyCamera? analyticsCamera;
    private CancellationTokenSource? analyticsCts;
    private volatile bool cameraAnalyticsReset;
    /// <summary>
    /// A dedicated object to lock on when reading or changing visitorHourCount.
    /// </summary>
    private readonly object visitorHourGate = new();
    private int visitorHourCount;
}
