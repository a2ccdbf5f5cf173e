/*
 * Holds every control the main window uses as a private field and builds them in code.
 * InitializeLayoutElements creates one fresh instance per field and subscribes the click, key,
 * text and selection handlers the rest of the window uses. It sets no properties and adds nothing
 * to a parent, so the layout code must still arrange these objects into the visual tree. Until
 * this method runs, every field here is null, so it must run before any code reads or arranges
 * them. Several handlers are shared between controls, so one action can start from more than one
 * place in the window.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// These fields are not readonly and start as null. Each is assigned exactly once by
    /// InitializeLayoutElements, and any earlier access would throw a NullReferenceException.
    /// </summary>
    private Grid RootGrid;
    private Grid AppShell;
    private Grid SessionGatePanel;
    private Grid LoginShellPanel;
    private Border SuccessOverlay;
    /// <summary>
    /// This scale transform is its own field, separate from SuccessOverlay. Nothing in this file
    /// attaches it to the overlay, so whatever scales the overlay has to connect them.
    /// </summary>
    private ScaleTransform SuccessOverlayScale;
    private TextBlock SuccessOverlayText;
    private TextBox LoginUserNameBox;
    private Button LoginSubmitButton;
    private ProgressRing LoginBusyRing;
    private TextBlock LoginErrorText;
    private CheckBox RememberMeCheckBox;
    private HyperlinkButton ForgotPasswordLink;
    private PasswordBox LoginPasswordBox;
    /// <summary>
    /// This plain TextBox sits beside LoginPasswordBox as a second password input that shows its
    /// text. Both receive the same key handler.
    /// </summary>
    private TextBox LoginPasswordReveal;
    private Button PasswordRevealButton;
    private FontIcon PasswordRevealIcon;
    private TextBlock LoginRoleHintText;
    private TextBlock SessionGateTitleText;
    private TextBlock SessionGateText;
    private Button LoginGateButton;
    private Button StartSessionGateButton;
    private Border SidebarPanel;
    private Border HeaderBar;
    private Border LicenseGraceBanner;
    private Grid ContentHost;
    private TextBlock StoreContextText;
    private TextBlock FooterUserText;
    private TextBlock ClockText;
    private Grid DashboardPanel;
    private Grid ProductsPanel;
    private Grid SalesPanel;
    private Grid PosPanel;
    private Grid InventoryPanel;
    private Grid SuppliersPanel;
    private Grid PurchasesPanel;
    private Grid AnalyticsPanel;
    private Grid CashiersPanel;
    private Grid AdminPanel;
    private Grid CamerasPanel;
    private Grid RecommendationsPanel;
    private Grid ErpPanel;
    private Grid ChatPanel;
    /// <summary>
    /// Each of these host grids is a separate object from the panel with the matching name.
    /// Creating one does not place the other inside it.
    /// </summary>
    private Grid ChatPanelHost;
    private Grid ErpPanelHost;
    private Grid RecommendationsPanelHost;
    private Grid CamerasPanelHost;
    private Border ErpSettingsCard;
    private Button ResetDatabaseButton;
    private CheckBox DiscountFeatureCheckBox;
    private CheckBox OwnerWithdrawalFeatureCheckBox;
    private CheckBox ReturnFeatureCheckBox;
    private CheckBox LoanSalesFeatureCheckBox;
    private Button ChangeAdminPasswordButton;
    private Button GenerateAiPairingKeyButton;
    private Button OpenErpNetworkButton;
    private Button AddPharmacyFromSettingsButton;
    private Button DiagnosticsButton;
    private Button SettingsBackupRestoreButton;
    private TextBox CashierDaysBox;
    private Button UsersButton;
    private Button CashierAdminRefreshButton;
    private TextBlock ComparisonTitleText;
    private TextBlock ComparisonSummaryText;
    private Button CashierComparisonRefreshButton;
    private ListView CustomerDebtList;
    private Button AcceptCustomerDebtPaymentButton;
    private ListView FinanceList;
    private Button DeleteFinanceEntryButton;
    private TextBlock FinanceNetText;
    private TextBlock FinanceExpenseText;
    private TextBlock FinanceCostText;
    private TextBlock FinanceRevenueText;
    private Button FinanceAddButton;
    private Button CompareProductsButton;
    private Button ExportPdfReportButton;
    private Button ExportExcelReportButton;
    private ListView SupplierPayableList;
    private Button PaySupplierDebtButton;
    private Button PurchaseInvoiceButton;
    private Button PurchaseInvoiceImportButton;
    private TextBlock PurchaseSummaryLabel;
    /// <summary>
    /// This is a ContentPresenter rather than a panel, so it shows a single content object instead
    /// of a list of children.
    /// </summary>
    private ContentPresenter MarketplaceSuggestionsHost;
    private AutoSuggestBox SupplierItemSearchBox;
    private ListView SupplierItemList;
    private Button SupplierItemAddButton;
    private Button SupplierInvoiceImportButton;
    private Button SupplierItemEditButton;
    private Button SupplierItemRemoveButton;
    private ListView SupplierList;
    private Button MarketplaceButton;
    private Button SupplierInfoButton;
    private Button SupplierAddButton;
    private ListView TransferList;
    private ListView InventoryList;
    private ListView StockLocationList;
    private Button MoveToFloorButton;
    private Button EnterStockButton;
    private Button TransferAddButton;
    private Button CsvImportButton;
    private Button InventoryCorrectionButton;
    private Button InventoryMeasurementsButton;
    private Button TransactionSummaryButton;
    private Button PosDebtPaymentButton;
    private Button PosCheckoutButton;
    private TextBlock TotalText;
    private TextBlock SummaryText;
    private TextBlock StatusText;
    private TextBlock ActionFeedbackText;
    private Button CartRemoveButton;
    private Button CartQtyMinusButton;
    private Button CartQtyPlusButton;
    private Button ClearCartButton;
    private GridView CatalogList;
    private Border ExpiryReminderPanel;
    private Button DiscountButton;
    private Button OwnerWithdrawalButton;
    private Button ReturnButton;
    private Button CatalogPrevPageButton;
    private TextBlock CatalogPageText;
    private Button CatalogNextPageButton;
    private Button ExpiryReminderAddButton;
    private Button PosFavoriteButton;
    private AutoSuggestBox ScanBox;
    private Button SearchButton;
    private Button PairPhoneScannerButton;
    private Button PosChatButton;
    private Button NewReceiptButton;
    private TextBlock PosChatButtonText;
    private ListView CategoryList;
    private ListView SalesHistoryList;
    private Button ReturnFromHistoryButton;
    private ListView ProductCatalogList;
    private Button ProductFavoriteButton;
    private Button PickProductImageButton;
    private Button EditProductMeasurementsButton;
    private AutoSuggestBox ProductSearchBox;
    private Button QuickNewSaleButton;
    private Button QuickPurchaseInvoiceButton;
    private Button QuickAddProductButton;
    private Button QuickReportsButton;
    private Button QuickTransfersButton;
    private Button QuickBackupRestoreButton;
    private Button GoToProductsButton;
    private Button GoToSalesButton;
    private TextBlock LicenseGraceBannerText;
    private Border OnlinePill;
    private TextBlock LastSyncText;
    private Button NotificationButton;
    private Button HeaderLoginButton;
    private Button HeaderStartSessionButton;
    private Button HeaderSyncButton;
    private Button HeaderEndSessionButton;
    private Button HeaderCheckoutButton;
    private TextBlock HeaderUserText;
    private TextBlock HeaderRoleText;
    private Border NotificationBadge;
    private TextBlock NotificationBadgeText;
    private TextBlock SessionText;
    private TextBlock PageTitleText;
    private TextBlock PageSubtitleText;
    /// <summary>
    /// NavList is the only list here that changes the visible page, through
    /// NavList_SelectionChanged.
    /// </summary>
    private ListView NavList;
    private Button LogoutButton;
    private TextBlock SidebarRoleText;

    /// <summary>
    /// Constructs every control field and wires its events, grouped roughly as login, shell, page
    /// panels, settings, cashiers, finance, suppliers, inventory, POS, history, products, quick
    /// actions and header. A second call would replace every field with a new, unarranged control.
    /// The handlers would stay attached to the old instances, while the fields would point to the
    /// new ones.
    /// </summary>
    private void InitializeLayoutElements()
    {
        // The shell containers come first and get no events. They only become visible once
        // something adds them to the window content.
        RootGrid = new Grid();
        AppShell = new Grid();
        SessionGatePanel = new Grid();
        LoginShellPanel = new Grid();
        SuccessOverlay = new Border();
        SuccessOverlayScale = new ScaleTransform();
        SuccessOverlayText = new TextBlock();

        // The user name box, the password box and the reveal box all share LoginInput_KeyDown. The
        // same handler therefore gets key presses from whichever login input has focus.
        // RememberMeCheckBox gets no handler, so its state can only be read, not reacted to.
        LoginUserNameBox = new TextBox();
        LoginUserNameBox.KeyDown += LoginInput_KeyDown;
        LoginSubmitButton = new Button();
        LoginSubmitButton.Click += LoginSubmit_Click;
        LoginBusyRing = new ProgressRing();
        LoginErrorText = new TextBlock();
        RememberMeCheckBox = new CheckBox();
        ForgotPasswordLink = new HyperlinkButton();
        ForgotPasswordLink.Click += ForgotPassword_Click;
        LoginPasswordBox = new PasswordBox();
        LoginPasswordBox.KeyDown += LoginInput_KeyDown;
        // Wiring the reveal box like LoginPasswordBox keeps keyboard handling the same after a
        // reveal toggle changes which password input the user types in.
        LoginPasswordReveal = new TextBox();
        LoginPasswordReveal.KeyDown += LoginInput_KeyDown;
        PasswordRevealButton = new Button();
        PasswordRevealButton.Click += TogglePasswordReveal_Click;
        PasswordRevealIcon = new FontIcon();
        LoginRoleHintText = new TextBlock();
        SessionGateTitleText = new TextBlock();
        SessionGateText = new TextBlock();
        // LoginGateButton and StartSessionGateButton use Login_Click and StartSession_Click.
        // HeaderLoginButton and HeaderStartSessionButton use the same handlers, so the gate panel
        // and the header start the same flows.
        LoginGateButton = new Button();
        LoginGateButton.Click += Login_Click;
        StartSessionGateButton = new Button();
        StartSessionGateButton.Click += StartSession_Click;

        // The sidebar, header, banner and content host are created without handlers. The footer
        // and clock text blocks are only display targets.
        SidebarPanel = new Border();
        HeaderBar = new Border();
        LicenseGraceBanner = new Border();
        ContentHost = new Grid();
        StoreContextText = new TextBlock();
        FooterUserText = new TextBlock();
        ClockText = new TextBlock();

        // Each page panel is created empty and gets no event. Which page shows is decided
        // elsewhere, starting from the NavList selection handler.
        DashboardPanel = new Grid();
        ProductsPanel = new Grid();
        SalesPanel = new Grid();
        PosPanel = new Grid();
        InventoryPanel = new Grid();
        SuppliersPanel = new Grid();
        PurchasesPanel = new Grid();
        AnalyticsPanel = new Grid();
        CashiersPanel = new Grid();
        AdminPanel = new Grid();
        CamerasPanel = new Grid();
        RecommendationsPanel = new Grid();
        ErpPanel = new Grid();
        ChatPanel = new Grid();
        ChatPanelHost = new Grid();
        ErpPanelHost = new Grid();
        RecommendationsPanelHost = new Grid();
        CamerasPanelHost = new Grid();
        ErpSettingsCard = new Border();

        // ResetDatabaseButton is a normal button wired only to a Click handler. Nothing here asks
        // for confirmation, so any guard must live in ResetDatabase_Click.
        ResetDatabaseButton = new Button();
        ResetDatabaseButton.Click += ResetDatabase_Click;
        // Each of the four POS feature checkboxes sends both Checked and Unchecked to
        // PosFeatureSetting_Changed. The one handler runs on every toggle in either direction, for
        // all four boxes, and must tell them apart by the sender or by reading their states.
        DiscountFeatureCheckBox = new CheckBox();
        DiscountFeatureCheckBox.Checked += PosFeatureSetting_Changed;
        DiscountFeatureCheckBox.Unchecked += PosFeatureSetting_Changed;
        OwnerWithdrawalFeatureCheckBox = new CheckBox();
        OwnerWithdrawalFeatureCheckBox.Checked += PosFeatureSetting_Changed;
        OwnerWithdrawalFeatureCheckBox.Unchecked += PosFeatureSetting_Changed;
        ReturnFeatureCheckBox = new CheckBox();
        ReturnFeatureCheckBox.Checked += PosFeatureSetting_Changed;
        ReturnFeatureCheckBox.Unchecked += PosFeatureSetting_Changed;
        LoanSalesFeatureCheckBox = new CheckBox();
        LoanSalesFeatureCheckBox.Checked += PosFeatureSetting_Changed;
        LoanSalesFeatureCheckBox.Unchecked += PosFeatureSetting_Changed;
        // SettingsBackupRestoreButton and QuickBackupRestoreButton both call BackupRestore_Click,
        // so backup and restore can start from both the settings area and the quick actions.
        ChangeAdminPasswordButton = new Button();
        ChangeAdminPasswordButton.Click += ChangeAdminPassword_Click;
        GenerateAiPairingKeyButton = new Button();
        GenerateAiPairingKeyButton.Click += GenerateAiPairingKey_Click;
        OpenErpNetworkButton = new Button();
        OpenErpNetworkButton.Click += OpenErpNetwork_Click;
        AddPharmacyFromSettingsButton = new Button();
        AddPharmacyFromSettingsButton.Click += AddPharmacyFromSettings_Click;
        DiagnosticsButton = new Button();
        DiagnosticsButton.Click += Diagnostics_Click;
        SettingsBackupRestoreButton = new Button();
        SettingsBackupRestoreButton.Click += BackupRestore_Click;

        // CashierDaysBox gets no TextChanged handler, so its value is read only when some other
        // action runs, such as the refresh buttons below.
        CashierDaysBox = new TextBox();
        UsersButton = new Button();
        UsersButton.Click += ManageUsersButton_Click;
        CashierAdminRefreshButton = new Button();
        CashierAdminRefreshButton.Click += RefreshCashierAdmin_Click;
        ComparisonTitleText = new TextBlock();
        ComparisonSummaryText = new TextBlock();
        // The comparison refresh button reuses RefreshCashierAdmin_Click. Refreshing the
        // comparison and refreshing the cashier admin view therefore run the same code.
        CashierComparisonRefreshButton = new Button();
        CashierComparisonRefreshButton.Click += RefreshCashierAdmin_Click;

        // CustomerDebtList and FinanceList get no SelectionChanged handler. Their action buttons
        // must read the current selection when clicked rather than track it.
        CustomerDebtList = new ListView();
        AcceptCustomerDebtPaymentButton = new Button();
        AcceptCustomerDebtPaymentButton.Click += AcceptCustomerDebtPayment_Click;
        FinanceList = new ListView();
        DeleteFinanceEntryButton = new Button();
        DeleteFinanceEntryButton.Click += DeleteFinanceEntry_Click;
        FinanceNetText = new TextBlock();
        FinanceExpenseText = new TextBlock();
        FinanceCostText = new TextBlock();
        FinanceRevenueText = new TextBlock();
        FinanceAddButton = new Button();
        FinanceAddButton.Click += AddFinanceEntry_Click;
        CompareProductsButton = new Button();
        CompareProductsButton.Click += OpenComparison_Click;
        ExportPdfReportButton = new Button();
        ExportPdfReportButton.Click += ExportPdfReport_Click;
        ExportExcelReportButton = new Button();
        ExportExcelReportButton.Click += ExportExcelReport_Click;

        // PurchaseInvoiceButton and QuickPurchaseInvoiceButton both use
        // CreatePurchaseInvoice_Click. PurchaseInvoiceImportButton uses a separate import handler,
        // distinct from the supplier invoice import below.
        SupplierPayableList = new ListView();
        PaySupplierDebtButton = new Button();
        PaySupplierDebtButton.Click += PaySupplierDebt_Click;
        PurchaseInvoiceButton = new Button();
        PurchaseInvoiceButton.Click += CreatePurchaseInvoice_Click;
        PurchaseInvoiceImportButton = new Button();
        PurchaseInvoiceImportButton.Click += ImportIncomingPurchaseInvoice_Click;
        PurchaseSummaryLabel = new TextBlock();
        // SupplierItemSearchBox reacts to TextChanged only, with no QuerySubmitted handler.
        // Filtering therefore follows each edit rather than an Enter press.
        MarketplaceSuggestionsHost = new ContentPresenter();
        SupplierItemSearchBox = new AutoSuggestBox();
        SupplierItemSearchBox.TextChanged += SupplierItemSearch_TextChanged;
        SupplierItemList = new ListView();
        SupplierItemAddButton = new Button();
        SupplierItemAddButton.Click += AddSupplierItem_Click;
        SupplierInvoiceImportButton = new Button();
        SupplierInvoiceImportButton.Click += ImportSupplierInvoice_Click;
        SupplierItemEditButton = new Button();
        SupplierItemEditButton.Click += EditSupplierItem_Click;
        SupplierItemRemoveButton = new Button();
        SupplierItemRemoveButton.Click += RemoveSupplierItem_Click;
        // SupplierList is the only supplier list with a selection handler. SupplierItemList and
        // SupplierPayableList are read by their buttons on click.
        SupplierList = new ListView();
        SupplierList.SelectionChanged += SupplierList_SelectionChanged;
        MarketplaceButton = new Button();
        MarketplaceButton.Click += OpenMarketplace_Click;
        SupplierInfoButton = new Button();
        SupplierInfoButton.Click += SupplierInfo_Click;
        SupplierAddButton = new Button();
        SupplierAddButton.Click += AddSupplier_Click;

        // InventoryList has a selection handler, while TransferList and StockLocationList have
        // none. Stock location data presumably follows the inventory selection, and the move and
        // enter buttons act on the current state when clicked.
        TransferList = new ListView();
        InventoryList = new ListView();
        InventoryList.SelectionChanged += InventoryList_SelectionChanged;
        StockLocationList = new ListView();
        MoveToFloorButton = new Button();
        MoveToFloorButton.Click += MoveToFloor_Click;
        EnterStockButton = new Button();
        EnterStockButton.Click += EnterStock_Click;
        TransferAddButton = new Button();
        TransferAddButton.Click += AddTransfer_Click;
        CsvImportButton = new Button();
        CsvImportButton.Click += CsvImport_Click;
        InventoryCorrectionButton = new Button();
        InventoryCorrectionButton.Click += InventoryCorrection_Click;
        InventoryMeasurementsButton = new Button();
        InventoryMeasurementsButton.Click += EditInventoryMeasurements_Click;

        // TransactionSummaryButton maps to ShowTotal_Click. PosCheckoutButton and
        // HeaderCheckoutButton both call Checkout_Click, so checkout runs the same code from the
        // POS page and the header.
        TransactionSummaryButton = new Button();
        TransactionSummaryButton.Click += ShowTotal_Click;
        PosDebtPaymentButton = new Button();
        PosDebtPaymentButton.Click += OpenCustomerDebtPaymentFromPos_Click;
        PosCheckoutButton = new Button();
        PosCheckoutButton.Click += Checkout_Click;
        TotalText = new TextBlock();
        SummaryText = new TextBlock();
        StatusText = new TextBlock();
        ActionFeedbackText = new TextBlock();
        CartRemoveButton = new Button();
        CartRemoveButton.Click += CartRemove_Click;
        CartQtyMinusButton = new Button();
        CartQtyMinusButton.Click += CartQtyMinus_Click;
        CartQtyPlusButton = new Button();
        CartQtyPlusButton.Click += CartQtyPlus_Click;
        ClearCartButton = new Button();
        ClearCartButton.Click += ClearCart_Click;
        // CatalogList is a GridView, not a ListView, and selecting a tile raises
        // CatalogList_SelectionChanged. Paging is driven separately by the previous and next
        // buttons, with CatalogPageText as the display target.
        CatalogList = new GridView();
        CatalogList.SelectionChanged += CatalogList_SelectionChanged;
        ExpiryReminderPanel = new Border();
        DiscountButton = new Button();
        DiscountButton.Click += ApplyDiscount_Click;
        OwnerWithdrawalButton = new Button();
        OwnerWithdrawalButton.Click += OwnerWithdrawal_Click;
        ReturnButton = new Button();
        ReturnButton.Click += ReturnSelected_Click;
        CatalogPrevPageButton = new Button();
        CatalogPrevPageButton.Click += CatalogPrevPage_Click;
        CatalogPageText = new TextBlock();
        CatalogNextPageButton = new Button();
        CatalogNextPageButton.Click += CatalogNextPage_Click;
        ExpiryReminderAddButton = new Button();
        ExpiryReminderAddButton.Click += ExpiryReminderAdd_Click;
        PosFavoriteButton = new Button();
        PosFavoriteButton.Click += ToggleFavorite_Click;
        // ScanBox sends both QuerySubmitted and TextChanged to separate handlers. QuerySubmitted
        // fires when a query is committed, by Enter, the query icon or a chosen suggestion, while
        // TextChanged fires on every text change. SearchButton offers a third way to start a
        // search.
        ScanBox = new AutoSuggestBox();
        ScanBox.QuerySubmitted += ScanBox_QuerySubmitted;
        ScanBox.TextChanged += ScanBox_TextChanged;
        SearchButton = new Button();
        SearchButton.Click += Search_Click;
        PairPhoneScannerButton = new Button();
        PairPhoneScannerButton.Click += PairPhoneScanner_Click;
        PosChatButton = new Button();
        PosChatButton.Click += PosChat_Click;
        NewReceiptButton = new Button();
        NewReceiptButton.Click += NewReceipt_Click;
        PosChatButtonText = new TextBlock();
        CategoryList = new ListView();
        CategoryList.SelectionChanged += CategoryList_SelectionChanged;

        // SalesHistoryList has no selection handler, so ReturnFromHistory_Click must read the
        // selected sale itself.
        SalesHistoryList = new ListView();
        ReturnFromHistoryButton = new Button();
        ReturnFromHistoryButton.Click += ReturnFromHistory_Click;

        // ProductFavoriteButton shares ToggleFavorite_Click with PosFavoriteButton. The handler
        // serves both the products page and the POS page and has to find the product for whichever
        // page sent the click.
        ProductCatalogList = new ListView();
        ProductFavoriteButton = new Button();
        ProductFavoriteButton.Click += ToggleFavorite_Click;
        PickProductImageButton = new Button();
        PickProductImageButton.Click += PickProductImage_Click;
        EditProductMeasurementsButton = new Button();
        EditProductMeasurementsButton.Click += EditProductMeasurements_Click;
        ProductSearchBox = new AutoSuggestBox();
        ProductSearchBox.TextChanged += ProductSearch_TextChanged;

        // The quick action buttons start flows that other controls also start, or jump to pages.
        // QuickNewSaleButton uses NewSale_Click, which is distinct from NewReceipt_Click on the
        // POS page.
        QuickNewSaleButton = new Button();
        QuickNewSaleButton.Click += NewSale_Click;
        QuickPurchaseInvoiceButton = new Button();
        QuickPurchaseInvoiceButton.Click += CreatePurchaseInvoice_Click;
        QuickAddProductButton = new Button();
        QuickAddProductButton.Click += AddProduct_Click;
        QuickReportsButton = new Button();
        QuickReportsButton.Click += GoToReports_Click;
        QuickTransfersButton = new Button();
        QuickTransfersButton.Click += GoToTransfers_Click;
        QuickBackupRestoreButton = new Button();
        QuickBackupRestoreButton.Click += BackupRestore_Click;
        GoToProductsButton = new Button();
        GoToProductsButton.Click += GoToProducts_Click;
        GoToSalesButton = new Button();
        GoToSalesButton.Click += GoToSales_Click;

        // The license banner text, online pill and last sync text are display targets with no
        // events, updated by the code that tracks license and sync state.
        LicenseGraceBannerText = new TextBlock();
        OnlinePill = new Border();
        LastSyncText = new TextBlock();
        NotificationButton = new Button();
        NotificationButton.Click += Notifications_Click;
        // The header buttons for login, start session, sync, end session and checkout reuse the
        // shared handlers named above where they exist. Only Synchronize_Click and
        // EndSession_Click are wired to header controls alone.
        HeaderLoginButton = new Button();
        HeaderLoginButton.Click += Login_Click;
        HeaderStartSessionButton = new Button();
        HeaderStartSessionButton.Click += StartSession_Click;
        HeaderSyncButton = new Button();
        HeaderSyncButton.Click += Synchronize_Click;
        HeaderEndSessionButton = new Button();
        HeaderEndSessionButton.Click += EndSession_Click;
        // NotificationBadge and NotificationBadgeText are created separately from
        // NotificationButton. Showing a count depends on code that fills and places them.
        HeaderCheckoutButton = new Button();
        HeaderCheckoutButton.Click += Checkout_Click;
        HeaderUserText = new TextBlock();
        HeaderRoleText = new TextBlock();
        NotificationBadge = new Border();
        NotificationBadgeText = new TextBlock();
        SessionText = new TextBlock();
        PageTitleText = new TextBlock();
        PageSubtitleText = new TextBlock();
        // NavList and LogoutButton are wired last. SidebarRoleText, like the other role and user
        // text blocks, is only a display target.
        NavList = new ListView();
        NavList.SelectionChanged += NavList_SelectionChanged;
        LogoutButton = new Button();
        LogoutButton.Click += Logout_Click;
        SidebarRoleText = new TextBlock();
    }
}
