using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using Ixroto.Application;
using Ixroto.Application.Reports;
using Ixroto.Application.Security;
using Ixroto.Application.Sessions;
using Ixroto.Application.Sync;
using Ixroto.Domain;
using Ixroto.Domain.Customers;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Network;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Security;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Ixroto.App.WinUI;

/// <summary>
/// The window's core: the constructor, the state the other parts share, the list collections the
/// layout binds, and the helpers every part calls (status line, audit journal, backups, sign-in,
/// shift, sync, section navigation and role access).
/// </summary>
public sealed partial class MainWindow : Window
{
    private const string DefaultApiBase = "https://pos-api.example";
    private const int OutboxBatchSize = 200;
    private static readonly TimeSpan AutoFlushTick = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan AutomaticBackupSpacing = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The user before anyone signs in: no role grants anything to an inactive account.
    /// </summary>
    private static readonly UserAccount SignedOutUser = new(Guid.Empty, Guid.Empty, string.Empty, "Гость", UserRole.Cashier, false, string.Empty);

    private readonly DateTimeOffset? licenseGraceUntilUtc;
    private readonly Guid businessId;
    private readonly string localDbPath;
    private readonly string deviceId;
    private readonly SqliteOperationalStore operationalStore;
    private readonly SalesReportService reportService = new();
    private readonly PosFeatureSettings posFeatures;
    private readonly string posFeaturesPath;
    private readonly DispatcherQueueTimer clockTimer;
    private readonly DispatcherQueueTimer autoFlushTimer;

    // ---- Session ----
    private Guid sessionId = Guid.NewGuid();
    private UserAccount currentUser = SignedOutUser;
    private bool cashierSessionStarted;
    private bool cashierSessionClosed;
    private TimeSpan autoFlushBackoff = TimeSpan.Zero;
    private DateTimeOffset nextAutoFlushUtc = DateTimeOffset.MinValue;
    private string lastActionMessage = string.Empty;
    private string activeSection = "dashboard";
    private bool closeConfirmed;

    // ---- Store data loaded from the local database (products, lots, suppliers, price lists and users: MainWindow.StoreListsInsightsSummary.cs) ----
    private List<PurchaseInvoice> purchaseInvoices = [];
    private List<Customer> customers = [];
    private List<FinanceEntry> financeEntries = [];
    private List<StockTransfer> transfers = [];
    private readonly List<SaleTransaction> completedSales = [];
    private readonly List<AuditEvent> auditEvents = [];
    private readonly List<AuditEvent> unsavedAuditEvents = [];
    private string? previousAuditHash;

    // ---- The receipt being rung up ----
    private readonly List<SaleLine> currentLines = [];
    private readonly List<SaleLine> heldLines = [];
    private readonly Dictionary<Guid, List<InventoryMovement>> currentLineMovements = [];
    private readonly List<AuditEvent> currentCartAuditEvents = [];
    private Discount? currentDiscount;

    // ---- The collections the lists bind to (MainWindow.g.cs BindListSources) ----
    public ObservableCollection<CustomerDebtRow> CustomerDebtRows { get; } = [];
    public ObservableCollection<string> ReportRows { get; } = [];
    public ObservableCollection<FinanceRow> FinanceEntryRows { get; } = [];
    public ObservableCollection<PurchaseRow> PurchaseRows { get; } = [];
    public ObservableCollection<SupplierItemRow> SupplierItemRows { get; } = [];
    public ObservableCollection<SupplierRow> SupplierRows { get; } = [];
    public ObservableCollection<TransferRow> TransferRows { get; } = [];
    public ObservableCollection<InventoryRow> InventoryRows { get; } = [];
    public ObservableCollection<StockLocationRow> StockLocationRows { get; } = [];
    public ObservableCollection<CartRow> CartRows { get; } = [];
    public ObservableCollection<ProductRow> CatalogRows { get; } = [];
    public ObservableCollection<ExpiryReminderRow> ExpiringSoonRows { get; } = [];
    public ObservableCollection<string> ProductCategories { get; } = [];
    public ObservableCollection<SaleSummaryRow> SalesHistoryRows { get; } = [];
    public ObservableCollection<ProductRow> ProductCatalogRows { get; } = [];
    public ObservableCollection<DashboardMetricRow> DashboardMetrics { get; } = [];
    public ObservableCollection<DashboardTableRow> DashboardLowStock { get; } = [];
    public ObservableCollection<DashboardTableRow> DashboardRecentSales { get; } = [];
    public ObservableCollection<NavItemRow> NavItems { get; } = [];

    public MainWindow(DateTimeOffset? licenseGraceUntilUtc)
    {
        this.licenseGraceUntilUtc = licenseGraceUntilUtc;
        var context = RuntimeStoreContext.Load(AppDataPath);
        businessId = context.BusinessId;
        storeId = context.StoreId;
        localDbPath = context.LocalDatabasePath;
        deviceId = DeviceIdentity.GetOrCreate();

        var connectionString = new SqliteConnectionStringBuilder { DataSource = localDbPath }.ToString();
        localStore = new SqliteLocalIxrotoStore(connectionString);
        operationalStore = new SqliteOperationalStore(connectionString);
        syncClient = new HttpCentralSyncClient(new HttpClient
        {
            BaseAddress = new Uri(ApiBase),
            Timeout = TimeSpan.FromSeconds(20)
        });
        posFeaturesPath = Path.Combine(Path.GetDirectoryName(localDbPath)!, "pos-features.json");
        posFeatures = PosFeatureSettings.Load(posFeaturesPath);

        Title = "IXROTO";
        InitializeLayoutElements();
        BuildLayout();
        BindListSources();
        BindLayoutLists();
        JoinListsToButtons();
        ApplyPosFeatureSettings();
        ShowLicenseGraceBanner();
        StoreContextText.Text = $"Бизнес {businessId.ToString("N")[..8]} · аптека {storeId.ToString("N")[..8]}";

        clockTimer = DispatcherQueue.CreateTimer();
        clockTimer.Interval = TimeSpan.FromSeconds(1);
        clockTimer.Tick += (_, _) => ClockText.Text = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        autoFlushTimer = DispatcherQueue.CreateTimer();
        autoFlushTimer.Interval = AutoFlushTick;
        autoFlushTimer.Tick += async (_, _) => await TryAutoFlushPendingAsync();

        ApplyRoleAccess();
        RootGrid.Loaded += RootGrid_Loaded;
        AppWindow.Closing += AppWindow_Closing;
        Closed += (_, _) =>
        {
            clockTimer.Stop();
            autoFlushTimer.Stop();
            StopCameraServices();
        };
    }

    private static string AppDataPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO");

    /// <summary>
    /// The central server: IXROTO_API_URL (the launcher passes it on), else the built-in address.
    /// </summary>
    private static string ApiBase =>
        Environment.GetEnvironmentVariable("IXROTO_API_URL") is { Length: > 0 } url ? url : DefaultApiBase;

    /// <summary>
    /// The special password the local wipe asks for. It is a setting of the machine
    /// (IXROTO_RESET_DATABASE_PASSWORD); without it no password matches and the wipe is refused.
    /// </summary>
    private static string? ResetDatabasePassword =>
        Environment.GetEnvironmentVariable("IXROTO_RESET_DATABASE_PASSWORD") is { Length: > 0 } password ? password : null;

    private async void RootGrid_Loaded(object sender, RoutedEventArgs e)
    {
        RootGrid.Loaded -= RootGrid_Loaded;
        clockTimer.Start();
        try
        {
            await InitializeOfflineStoreAsync();
            await CreateLocalBackupAsync("startup");
            StartScannerBridge();
            StartCameraServices();
        }
        catch (Exception ex)
        {
            ShowAction("Локальная база не открыта: " + ex.Message);
        }

        autoFlushTimer.Start();
        LoginUserNameBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Closing the window while signed in goes through the same pending-sync check as signing out.
    /// </summary>
    private async void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (closeConfirmed || !userLoggedIn)
        {
            return;
        }

        args.Cancel = true;
        if (await ConfirmLogoutBeforeLeavingAsync())
        {
            closeConfirmed = true;
            Close();
        }
    }

    // ---- Local store ----

    /// <summary>
    /// Opens (creating or upgrading) the local database, makes sure the local accounts exist and
    /// loads the store's data into the window.
    /// </summary>
    private async Task InitializeOfflineStoreAsync()
    {
        await localStore.InitializeAsync();
        await EnsureAlphaLocalUsersAsync();
        await LoadLocalDataAsync();
        RefreshAll();
    }

    private async Task LoadLocalDataAsync()
    {
        products = [.. await localStore.ListProductsAsync(storeId)];
        lots = [.. await localStore.ListLotsAsync(storeId)];
        suppliers = [.. await localStore.ListSuppliersAsync(storeId)];
        users = [.. await localStore.ListUsersAsync(storeId)];
        completedSales.Clear();
        completedSales.AddRange(await localStore.ListSalesAsync(storeId));
        auditEvents.Clear();
        auditEvents.AddRange(await localStore.ListAuditEventsAsync(storeId));
        unsavedAuditEvents.Clear();
        previousAuditHash = auditEvents.LastOrDefault()?.Hash;
        var summary = await localStore.GetPendingSyncSummaryAsync(storeId);
        lastKnownPendingSyncCount = summary.PendingCount;
        SetLastSyncIndicator(summary.LastSyncedAtUtc);
        UpdateNotificationBadge(summary);
        await LoadStockAndFinanceDataAsync();
    }

    /// <summary>
    /// In alpha mode the store keeps two local accounts, admin and cashier (with the passwords the
    /// sign-in dialog names), so the till can be used without the server. The users list is read
    /// again in every mode.
    /// </summary>
    private async Task EnsureAlphaLocalUsersAsync()
    {
        var stored = await localStore.ListUsersAsync(storeId);
        if (AlphaMode.IsEnabled)
        {
            foreach (var (userName, displayName, role, password) in new[]
                     {
                         ("admin", "Администратор", UserRole.Administrator, "admin123"),
                         ("cashier", "Кассир", UserRole.Cashier, "cashier123")
                     })
            {
                if (!stored.Any(x => x.UserName.Equals(userName, StringComparison.OrdinalIgnoreCase)))
                {
                    await localStore.UpsertUserAsync(new UserAccount(Guid.NewGuid(), storeId, userName, displayName, role, true, PasswordHasher.Hash(password)));
                }
            }

            stored = await localStore.ListUsersAsync(storeId);
        }

        users = [.. stored];
    }

    private void UpsertLocalUser(UserAccount user)
    {
        var index = users.FindIndex(x => x.Id == user.Id);
        if (index >= 0)
        {
            users[index] = user;
        }
        else
        {
            users.Add(user);
        }
    }

    /// <summary>
    /// Writes the reference data the window changed (its users, and the products, suppliers, price
    /// lists, invoices and lots SaveChangedReferenceDataAsync finds changed) and the audit entries
    /// not yet saved; each audit entry also goes to the sync outbox.
    /// </summary>
    private async Task PersistReferenceDataChangeAsync()
    {
        try
        {
            foreach (var user in users.Where(x => x.StoreId == storeId))
            {
                await localStore.UpsertUserAsync(user);
            }

            await SaveChangedReferenceDataAsync();
            await SaveAuditEventsAsync();
            await RefreshPendingSyncCountAsync();
        }
        catch (Exception ex)
        {
            ShowAction("Изменения не сохранены в локальной базе: " + ex.Message);
        }
    }

    // ---- Audit journal ----

    /// <summary>
    /// Adds an entry to the audit journal in memory, chained to the previous entry's hash. It is
    /// written with the next PersistReferenceDataChangeAsync (or SaveAuditEventsAsync).
    /// </summary>
    private AuditEvent AddAudit(AuditAction action, string entityType, Guid entityId, object payload)
    {
        var occurredAtUtc = DateTimeOffset.UtcNow;
        var payloadJson = JsonSerializer.Serialize(payload);
        var userId = userLoggedIn ? currentUser.Id : (Guid?)null;
        var hash = StableHash.Sha256(new { storeId, userId, sessionId, action = action.ToString(), entityType, entityId, occurredAtUtc, payloadJson }, previousAuditHash);
        var audit = new AuditEvent(Guid.NewGuid(), storeId, userId, sessionId, action, entityType, entityId.ToString(), occurredAtUtc, payloadJson, previousAuditHash, hash);
        previousAuditHash = hash;
        auditEvents.Add(audit);
        unsavedAuditEvents.Add(audit);
        return audit;
    }

    private async Task SaveAuditEventsAsync()
    {
        foreach (var audit in unsavedAuditEvents.ToList())
        {
            await localStore.AddAuditEventAsync(audit);
            await localStore.EnqueueOutboxAsync(new SyncEventEnvelope(
                Guid.NewGuid(),
                storeId,
                sessionId,
                SyncEventType.AuditEvent,
                nameof(AuditEvent),
                audit.Id,
                JsonSerializer.Serialize(audit),
                "audit:" + audit.Id.ToString("N"),
                audit.OccurredAtUtc));
            unsavedAuditEvents.Remove(audit);
        }
    }

    // ---- Backups ----

    private static string BackupFolder => Path.Combine(AppDataPath, "backups");

    /// <summary>
    /// Copies the local database into the backups folder, named by store, time and reason. An
    /// automatic copy (skipIfRecent) is skipped when one was made in the last ten minutes; a
    /// manual one and the copy before a restore are always made.
    /// </summary>
    private async Task CreateLocalBackupAsync(string reason, bool skipIfRecent = true)
    {
        Directory.CreateDirectory(BackupFolder);
        var prefix = $"ixroto-{storeId:N}-";
        if (skipIfRecent && Directory.EnumerateFiles(BackupFolder, prefix + "*.db")
                .Any(path => DateTime.UtcNow - File.GetCreationTimeUtc(path) < AutomaticBackupSpacing))
        {
            return;
        }

        var path = Path.Combine(BackupFolder, $"{prefix}{DateTime.Now:yyyyMMdd-HHmmss}-{reason}.db");
        await localStore.BackupToAsync(path);
    }

    private static string BackupLabel(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var reason = name.Split('-').LastOrDefault() ?? name;
        return $"{File.GetCreationTime(path):dd.MM.yyyy HH:mm} · {reason} · {new FileInfo(path).Length / 1024} КБ";
    }

    // ---- Status line and feedback ----

    private void ShowAction(string message)
    {
        lastActionMessage = message;
        ActionFeedbackText.Text = message;
        StatusText.Text = message;
    }

    /// <summary>
    /// Shows the success overlay with the text, growing it in, and hides it after a moment.
    /// </summary>
    private void PlaySuccessAnimation(string text)
    {
        SuccessOverlayText.Text = text;
        SuccessOverlayScale.ScaleX = SuccessOverlayScale.ScaleY = 0.85;
        SuccessOverlay.Visibility = Visibility.Visible;
        var grow = DispatcherQueue.CreateTimer();
        var steps = 0;
        grow.Interval = TimeSpan.FromMilliseconds(30);
        grow.Tick += (timer, _) =>
        {
            steps++;
            SuccessOverlayScale.ScaleX = SuccessOverlayScale.ScaleY = Math.Min(1.0, 0.85 + steps * 0.03);
            if (steps >= 40)
            {
                timer.Stop();
                SuccessOverlay.Visibility = Visibility.Collapsed;
            }
        };
        grow.Start();
    }

    /// <summary>
    /// Reads a number typed with a comma or a dot ("12,5" and "12.5" both give 12.5).
    /// </summary>
    private static bool TryParseDecimalInput(string? text, out decimal value) =>
        decimal.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    private void SetLastSyncIndicator(DateTimeOffset? lastSyncedAtUtc)
    {
        LastSyncText.Text = lastSyncedAtUtc is { } at
            ? "Синхронизация: " + at.LocalDateTime.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture)
            : "Синхронизации ещё не было";
    }

    private void ShowLicenseGraceBanner()
    {
        if (licenseGraceUntilUtc is { } until)
        {
            LicenseGraceBannerText.Text = $"Нет связи с сервером лицензий: IXROTO работает автономно до {until.LocalDateTime:g}. Подключитесь к интернету и откройте IXROTO Launcher.";
            LicenseGraceBanner.Visibility = Visibility.Visible;
        }
        else
        {
            LicenseGraceBanner.Visibility = Visibility.Collapsed;
        }
    }

    // ---- Units and stock text (the row classes call these) ----

    internal static string UnitLabel(UnitKind unit) => unit switch
    {
        UnitKind.Box => "уп.",
        UnitKind.Blister => "блист.",
        UnitKind.Tablet => "таб.",
        UnitKind.Bottle => "фл.",
        UnitKind.Milliliter => "мл",
        _ => "шт."
    };

    /// <summary>
    /// The product's own name for the unit, else the short label.
    /// </summary>
    internal static string UnitDisplayName(Product product, UnitKind unit) =>
        product.Units.FirstOrDefault(x => x.Unit == unit && !string.IsNullOrWhiteSpace(x.DisplayNameRu))?.DisplayNameRu
        ?? UnitLabel(unit);

    /// <summary>
    /// A base-unit quantity in the product's larger sellable units first: 25 tablets of a product
    /// sold by boxes of 10 give "2 уп. + 5 таб.". Without larger units the base quantity is shown.
    /// </summary>
    internal static string FormatStockBreakdown(Product product, decimal quantityBase)
    {
        var parts = new List<string>();
        var rest = quantityBase;
        foreach (var unit in product.Units.Where(x => x.IsSellable && x.FactorToBase > 1m).OrderByDescending(x => x.FactorToBase))
        {
            var whole = Math.Floor(rest / unit.FactorToBase);
            if (whole > 0m)
            {
                parts.Add($"{whole:0} {UnitDisplayName(product, unit.Unit)}");
                rest -= whole * unit.FactorToBase;
            }
        }

        if (rest != 0m || parts.Count == 0)
        {
            parts.Add($"{rest:0.###} {UnitDisplayName(product, product.BaseUnit)}");
        }

        return string.Join(" + ", parts);
    }

    // ---- Sign-in ----

    private async void LoginSubmit_Click(object sender, RoutedEventArgs e) =>
        await TryLoginWithCredentialsAsync(LoginUserNameBox.Text, CurrentLoginPassword);

    private async void LoginInput_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter)
        {
            return;
        }

        e.Handled = true;
        await TryLoginWithCredentialsAsync(LoginUserNameBox.Text, CurrentLoginPassword);
    }

    private async void Login_Click(object sender, RoutedEventArgs e) => await ShowLoginDialogAsync();

    private void ForgotPassword_Click(object sender, RoutedEventArgs e) => ShowForgotDialogAsync();

    /// <summary>
    /// Signs in with the server (POST /api/auth/login) and keeps a local copy of the account with a
    /// hash of the password, so the same user can sign in while the server is unreachable. A
    /// refusal from the server is final; only a connection failure falls back to the local
    /// accounts. In alpha mode the local accounts are tried first.
    /// </summary>
    private async Task TryLoginWithCredentialsAsync(string userName, string password)
    {
        userName = userName.Trim();
        if (userName.Length == 0 || password.Length == 0)
        {
            ShowLoginError("Укажите логин и пароль.");
            return;
        }

        LoginBusyRing.IsActive = true;
        LoginSubmitButton.IsEnabled = false;
        LoginErrorText.Visibility = Visibility.Collapsed;
        try
        {
            UserAccount? account = AlphaMode.IsEnabled ? FindLocalAccount(userName, password) : null;
            var online = false;
            if (account is null)
            {
                try
                {
                    var result = await syncClient.LoginAsync(new LoginRequest(userName, password, storeId, Environment.MachineName), CancellationToken.None);
                    account = new UserAccount(result.User.Id, storeId, result.User.UserName, result.User.DisplayName, result.User.Role, result.User.IsActive, PasswordHasher.Hash(password));
                    UpsertLocalUser(account);
                    await localStore.UpsertUserAsync(account);
                    online = true;
                    await ApplyServerSnapshotSafelyAsync(result.Snapshot);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    account = FindLocalAccount(userName, password);
                    if (account is null)
                    {
                        ShowLoginError("Сервер недоступен, а на этом компьютере нет сохранённого входа для этого пользователя.");
                        return;
                    }
                }
                catch (CentralSyncException ex)
                {
                    ShowLoginError("Вход не выполнен: неверный логин или пароль, либо доступ запрещён. " + ex.Message);
                    return;
                }
            }

            if (!account.IsActive)
            {
                syncClient.ClearAuth();
                ShowLoginError("Пользователь отключён. Обратитесь к администратору аптеки.");
                return;
            }

            currentUser = account;
            userLoggedIn = true;
            sessionId = Guid.NewGuid();
            cashierSessionStarted = false;
            cashierSessionClosed = false;
            AddAudit(AuditAction.Login, nameof(UserAccount), account.Id, new { account.UserName, Online = online, Device = deviceId });
            await SaveAuditEventsAsync();
            await LoadLocalDataAsync();
            LoginPasswordBox.Password = string.Empty;
            LoginPasswordReveal.Text = string.Empty;
            ApplyRoleAccess();
            ShowSection("dashboard");
            RefreshAll();
            ShowAction(online
                ? $"Вход выполнен: {account.DisplayName} ({RoleLabel(account.Role)})."
                : $"Вход выполнен без сервера: {account.DisplayName} ({RoleLabel(account.Role)}). Данные синхронизируются позже.");
            if (account.Role == UserRole.Cashier)
            {
                await StartCashierSessionIfNeededAsync();
            }
        }
        catch (Exception ex)
        {
            ShowLoginError("Вход не выполнен: " + ex.Message);
        }
        finally
        {
            LoginBusyRing.IsActive = false;
            LoginSubmitButton.IsEnabled = true;
        }
    }

    private UserAccount? FindLocalAccount(string userName, string password) =>
        users.FirstOrDefault(x => x.StoreId == storeId
                                  && x.UserName.Equals(userName, StringComparison.OrdinalIgnoreCase)
                                  && PasswordHasher.Verify(password, x.PasswordHash));

    private void ShowLoginError(string message)
    {
        LoginErrorText.Text = message;
        LoginErrorText.Visibility = Visibility.Visible;
        ShowAction(message);
    }

    /// <summary>
    /// Applies the reference data the server sends with a sign-in or a shift start: its "users"
    /// (store accounts) join the local accounts, keeping the password hashes already saved here.
    /// A snapshot that cannot be read leaves the local data as it is.
    /// </summary>
    private async Task ApplyServerSnapshotSafelyAsync(JsonElement? snapshot)
    {
        if (snapshot is not { ValueKind: JsonValueKind.Object } data || !data.TryGetProperty("users", out var usersElement))
        {
            return;
        }

        try
        {
            var serverUsers = usersElement.Deserialize<List<UserManagementDto>>(new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
            foreach (var serverUser in serverUsers.Where(x => x.StoreId == storeId))
            {
                var hash = users.FirstOrDefault(x => x.Id == serverUser.Id)?.PasswordHash ?? string.Empty;
                var account = new UserAccount(serverUser.Id, storeId, serverUser.UserName, serverUser.DisplayName, serverUser.Role, serverUser.IsActive, hash);
                UpsertLocalUser(account);
                await localStore.UpsertUserAsync(account);
            }
        }
        catch (Exception ex) when (ex is JsonException or SqliteException)
        {
            ShowAction("Данные сервера не применены: " + ex.Message);
        }
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (!userLoggedIn || !await ConfirmLogoutBeforeLeavingAsync())
        {
            return;
        }

        await LogoutAsync();
    }

    /// <summary>
    /// Ends the user's session on this till: closes an open shift on the server, writes the audit
    /// entry and forgets the server sign-in.
    /// </summary>
    private async Task LogoutAsync()
    {
        if (cashierSessionStarted && syncClient.IsAuthenticated)
        {
            try
            {
                await syncClient.EndSessionAsync(new EndCashierSessionRequest(sessionId, lastKnownPendingSyncCount, "logout"), CancellationToken.None);
            }
            catch (Exception ex) when (ex is CentralSyncException or HttpRequestException or TaskCanceledException)
            {
                ShowAction("Смена на сервере не закрыта: " + ex.Message);
            }
        }

        AddAudit(AuditAction.LogoutSync, nameof(UserAccount), currentUser.Id, new { currentUser.UserName, Pending = lastKnownPendingSyncCount });
        await SaveAuditEventsAsync();
        await RefreshPendingSyncCountAsync();
        var name = currentUser.DisplayName;
        syncClient.ClearAuth();
        userLoggedIn = false;
        cashierSessionStarted = false;
        cashierSessionClosed = true;
        currentUser = SignedOutUser;
        ApplyRoleAccess();
        ShowAction($"{name} вышел из IXROTO.");
    }

    // ---- Cashier shift ----

    private async void StartSession_Click(object sender, RoutedEventArgs e)
    {
        if (!userLoggedIn)
        {
            await ShowLoginDialogAsync();
            return;
        }

        if (cashierSessionStarted)
        {
            ShowAction("Смена уже открыта.");
            return;
        }

        await StartCashierSessionIfNeededAsync();
    }

    /// <summary>
    /// Closing a shift sends the device's operations first and then closes the shift on the server.
    /// </summary>
    private async void EndSession_Click(object sender, RoutedEventArgs e)
    {
        if (!cashierSessionStarted)
        {
            ShowAction("Смена не открыта.");
            return;
        }

        await SynchronizePendingEventsAsync(true);
    }

    /// <summary>
    /// A shift opened on this device only (alpha mode without the server).
    /// </summary>
    private void StartLocalCashierSession(int pendingCount, string note)
    {
        cashierSessionStarted = true;
        cashierSessionClosed = false;
        ApplyRoleAccess();
        PlaySuccessAnimation("Смена начата");
        ShowAction($"Смена начата на этом устройстве. {note} Несинхронизированных операций: {pendingCount}.");
    }

    // ---- Sync ----

    private async void Synchronize_Click(object sender, RoutedEventArgs e) => await SynchronizePendingEventsAsync(false);

    /// <summary>
    /// Sends every pending outbox event to the server, with a backup of the database before and
    /// after. With closeCashierSession an open shift is then closed on the server
    /// (POST /api/sessions/end).
    /// </summary>
    private async Task SynchronizePendingEventsAsync(bool closeCashierSession)
    {
        if (!syncClient.IsAuthenticated)
        {
            ShowAction(AlphaMode.IsEnabled
                ? "Синхронизация недоступна: вход выполнен локально. Войдите онлайн, когда сервер доступен."
                : "Синхронизация недоступна: войдите в IXROTO, чтобы подключиться к серверу.");
            return;
        }

        HeaderSyncButton.IsEnabled = false;
        try
        {
            await CreateLocalBackupAsync("before-sync");
            var sent = 0;
            while (true)
            {
                var (_, flushed, error, _) = await PushPendingOutboxAsync();
                if (error is not null)
                {
                    ShowAction("Синхронизация не завершена: " + error);
                    return;
                }

                if (flushed == 0)
                {
                    break;
                }

                sent += flushed;
            }

            var summary = await localStore.GetPendingSyncSummaryAsync(storeId);
            lastKnownPendingSyncCount = summary.PendingCount;
            SetLastSyncIndicator(summary.LastSyncedAtUtc);
            UpdateNotificationBadge(summary);
            if (closeCashierSession && cashierSessionStarted)
            {
                var closed = await syncClient.EndSessionAsync(new EndCashierSessionRequest(sessionId, summary.PendingCount), CancellationToken.None);
                cashierSessionStarted = false;
                cashierSessionClosed = true;
                ApplyRoleAccess();
                ShowAction($"Смена закрыта: {closed.ClosedAtUtc?.LocalDateTime:g}. Отправлено событий: {sent}.");
            }
            else
            {
                ShowAction($"Синхронизация завершена. Отправлено событий: {sent}, ожидает: {summary.PendingCount}.");
            }

            await CreateLocalBackupAsync("after-sync");
            SessionText.Text = summary.PendingCount == 0 ? "Онлайн" : "Онлайн · есть неотправленные";
            PlaySuccessAnimation("Синхронизировано");
        }
        catch (Exception ex) when (ex is CentralSyncException or HttpRequestException or TaskCanceledException or SqliteException)
        {
            SessionText.Text = $"Офлайн · {lastKnownPendingSyncCount} неотправленных";
            ShowAction("Синхронизация не выполнена: " + ex.Message);
        }
        finally
        {
            HeaderSyncButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Pushes one batch of the pending outbox through POST /api/sync/logout, the sync push route of
    /// the server client. Events the server lists as rejected are marked Failed, the rest Synced.
    /// SignedIn is false when there is no server sign-in (nothing is sent); Error carries the
    /// server's refusal of the whole batch; BackedOff is never set here (the caller keeps its own
    /// backoff).
    /// </summary>
    private async Task<(bool SignedIn, int Flushed, string? Error, bool BackedOff)> PushPendingOutboxAsync()
    {
        if (!syncClient.IsAuthenticated)
        {
            return (false, 0, null, false);
        }

        var pending = await localStore.ListPendingOutboxAsync(storeId, OutboxBatchSize);
        if (pending.Count == 0)
        {
            return (true, 0, null, false);
        }

        var result = await syncClient.PushLogoutAsync(new SyncPushRequest(storeId, sessionId, deviceId, pending), CancellationToken.None);
        if (!result.Accepted)
        {
            return (true, 0, string.Join(" ", result.Messages), false);
        }

        var rejected = result.RejectedEventIds.ToHashSet();
        if (rejected.Count > 0)
        {
            await localStore.MarkOutboxFailedAsync(rejected, string.Join(" ", result.Messages));
        }

        var accepted = pending.Where(x => !rejected.Contains(x.Id)).Select(x => x.Id).ToList();
        await localStore.MarkOutboxSyncedAsync(accepted, result.ProcessedAt);
        return (true, pending.Count, null, false);
    }

    private async Task RefreshPendingSyncCountAsync()
    {
        var summary = await localStore.GetPendingSyncSummaryAsync(storeId);
        lastKnownPendingSyncCount = summary.PendingCount;
        UpdateNotificationBadge(summary);
    }

    // ---- Notifications ----

    /// <summary>
    /// The badge counts what needs the user's attention: unsent and refused sync events and a
    /// licence running in its offline grace.
    /// </summary>
    private void UpdateNotificationBadge(PendingSyncSummary summary)
    {
        var count = (summary.PendingCount > 0 ? 1 : 0) + (summary.FailedCount > 0 ? 1 : 0) + (licenseGraceUntilUtc is null ? 0 : 1);
        NotificationBadgeText.Text = count.ToString(CultureInfo.InvariantCulture);
        NotificationBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Notifications_Click(object sender, RoutedEventArgs e)
    {
        var summary = await localStore.GetPendingSyncSummaryAsync(storeId);
        UpdateNotificationBadge(summary);
        var items = new List<string>();
        if (licenseGraceUntilUtc is { } until)
        {
            items.Add($"Лицензия работает автономно до {until.LocalDateTime:g}.");
        }

        if (summary.PendingCount > 0)
        {
            items.Add($"Не отправлено на сервер: {summary.PendingCount}. Нажмите «Синхронизировать».");
        }

        if (summary.FailedCount > 0)
        {
            items.Add($"Сервер отклонил событий: {summary.FailedCount}. Откройте диагностику.");
        }

        await new ContentDialog
        {
            Title = "Уведомления",
            Content = new TextBlock { Text = items.Count == 0 ? "Новых уведомлений нет." : string.Join("\n", items), TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "Закрыть",
            XamlRoot = Content.XamlRoot
        }.ShowAsync();
    }

    // ---- Settings ----

    private void GenerateAiPairingKey_Click(object sender, RoutedEventArgs e) => ShowPairingCodeDialogAsync();

    private void Diagnostics_Click(object sender, RoutedEventArgs e) => ShowDiagnostics_Click(sender, e);

    private void BackupRestore_Click(object sender, RoutedEventArgs e) => RestoreLocalBackup_Click(sender, e);

    private void ResetDatabase_Click(object sender, RoutedEventArgs e) => ResetDatabaseButton_Click(sender, e);

    /// <summary>
    /// The checked state of the four boxes is the till's POS feature set (discount, owner
    /// withdrawal, return, sale on credit); it is saved beside the local database and the POS
    /// buttons follow it. Only an owner or administrator may change it.
    /// </summary>
    private void PosFeatureSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (applyingPosFeatures)
        {
            return;
        }

        if (!IsOwnerOrAdministrator)
        {
            ApplyPosFeatureSettings();
            ShowAction("Функции кассы может менять только владелец или администратор.");
            return;
        }

        posFeatures.DiscountEnabled = DiscountFeatureCheckBox.IsChecked == true;
        posFeatures.OwnerWithdrawalEnabled = OwnerWithdrawalFeatureCheckBox.IsChecked == true;
        posFeatures.ReturnEnabled = ReturnFeatureCheckBox.IsChecked == true;
        posFeatures.LoanSalesEnabled = LoanSalesFeatureCheckBox.IsChecked == true;
        try
        {
            posFeatures.Save(posFeaturesPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowAction("Настройки кассы не сохранены: " + ex.Message);
            return;
        }

        ApplyPosFeatureSettings();
        ShowAction("Настройки кассы сохранены.");
    }

    private bool applyingPosFeatures;

    private void ApplyPosFeatureSettings()
    {
        applyingPosFeatures = true;
        DiscountFeatureCheckBox.IsChecked = posFeatures.DiscountEnabled;
        OwnerWithdrawalFeatureCheckBox.IsChecked = posFeatures.OwnerWithdrawalEnabled;
        ReturnFeatureCheckBox.IsChecked = posFeatures.ReturnEnabled;
        LoanSalesFeatureCheckBox.IsChecked = posFeatures.LoanSalesEnabled;
        applyingPosFeatures = false;
        DiscountButton.Visibility = posFeatures.DiscountEnabled ? Visibility.Visible : Visibility.Collapsed;
        OwnerWithdrawalButton.Visibility = posFeatures.OwnerWithdrawalEnabled ? Visibility.Visible : Visibility.Collapsed;
        ReturnButton.Visibility = posFeatures.ReturnEnabled ? Visibility.Visible : Visibility.Collapsed;
        ReturnFromHistoryButton.Visibility = posFeatures.ReturnEnabled ? Visibility.Visible : Visibility.Collapsed;
        PosDebtPaymentButton.Visibility = posFeatures.LoanSalesEnabled ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The local wipe and other direct edits of stock are for roles that manage inventory.
    /// </summary>
    private bool RequireDirectInventoryEdit()
    {
        if (userLoggedIn && currentUser.Role.Can(Permission.ManageInventory))
        {
            return true;
        }

        ShowAction("Недостаточно прав: изменять склад напрямую может владелец, администратор или склад.");
        return false;
    }

    // ---- Roles and sections ----

    private bool IsOwnerOrAdministrator => userLoggedIn && currentUser.Role is UserRole.Owner or UserRole.Administrator;

    private static string RoleLabel(UserRole role) => role switch
    {
        UserRole.Administrator => "администратор",
        UserRole.Owner => "владелец",
        UserRole.Cashier => "кассир",
        UserRole.Manager => "менеджер",
        UserRole.Warehouse => "склад",
        _ => "дистрибьютор"
    };

    /// <summary>
    /// Whether the signed-in user's role may open a section: staff, ERP and settings are for the
    /// owner and administrator, the others follow the role's permissions (RolePolicy).
    /// </summary>
    private bool CanOpen(AppModule? module) => userLoggedIn && module switch
    {
        null => true,
        AppModule.Products or AppModule.Inventory => currentUser.Role.Can(Permission.ViewInventory),
        AppModule.Sales or AppModule.Pos => currentUser.Role.Can(Permission.RunPos),
        AppModule.Purchases or AppModule.Suppliers => currentUser.Role.Can(Permission.ManageSuppliers),
        AppModule.Staff => IsOwnerOrAdministrator,
        AppModule.Analytics => currentUser.Role.Can(Permission.ViewAnalytics),
        _ => IsOwnerOrAdministrator
    };

    /// <summary>
    /// Shows the sign-in screen until someone signs in, the shift gate while a cashier has no open
    /// shift, and otherwise the sections the role may open. The POS stays hidden from a cashier
    /// until the shift is open.
    /// </summary>
    private void ApplyRoleAccess()
    {
        var cashierWithoutShift = userLoggedIn && currentUser.Role == UserRole.Cashier && !cashierSessionStarted;
        LoginShellPanel.Visibility = userLoggedIn ? Visibility.Collapsed : Visibility.Visible;
        SessionGatePanel.Visibility = cashierWithoutShift ? Visibility.Visible : Visibility.Collapsed;
        AppShell.Visibility = userLoggedIn && !cashierWithoutShift ? Visibility.Visible : Visibility.Collapsed;
        SessionGateTitleText.Text = "Смена не открыта";
        SessionGateText.Text = "Кассир работает только в открытой смене. Начните смену, чтобы открыть кассу.";
        LoginGateButton.Visibility = userLoggedIn ? Visibility.Collapsed : Visibility.Visible;
        StartSessionGateButton.Visibility = cashierWithoutShift ? Visibility.Visible : Visibility.Collapsed;

        NavItems.Clear();
        foreach (var (key, _, title, module) in NavCatalog)
        {
            if (CanOpen(module) && !(key == "pos" && currentUser.Role == UserRole.Cashier && !cashierSessionStarted))
            {
                NavItems.Add(new NavItemRow(key, title));
            }
        }

        var roleText = userLoggedIn ? RoleLabel(currentUser.Role) : "вход не выполнен";
        HeaderUserText.Text = userLoggedIn ? currentUser.DisplayName : "Гость";
        HeaderRoleText.Text = roleText;
        SidebarRoleText.Text = roleText;
        FooterUserText.Text = userLoggedIn ? $"{currentUser.DisplayName} ({currentUser.UserName})" : string.Empty;
        SessionText.Text = cashierSessionStarted ? "Смена открыта" : userLoggedIn ? "Смена не открыта" : "Вход не выполнен";
        HeaderLoginButton.Visibility = userLoggedIn ? Visibility.Collapsed : Visibility.Visible;
        HeaderStartSessionButton.Visibility = userLoggedIn && !cashierSessionStarted ? Visibility.Visible : Visibility.Collapsed;
        HeaderEndSessionButton.Visibility = cashierSessionStarted ? Visibility.Visible : Visibility.Collapsed;
        HeaderSyncButton.Visibility = userLoggedIn ? Visibility.Visible : Visibility.Collapsed;
        HeaderCheckoutButton.Visibility = CanOpen(AppModule.Pos) && (cashierSessionStarted || currentUser.Role != UserRole.Cashier) ? Visibility.Visible : Visibility.Collapsed;
        LogoutButton.Visibility = userLoggedIn ? Visibility.Visible : Visibility.Collapsed;
        ErpSettingsCard.Visibility = IsOwnerOrAdministrator ? Visibility.Visible : Visibility.Collapsed;
        ResetDatabaseButton.IsEnabled = userLoggedIn && currentUser.Role.Can(Permission.ManageInventory);
        UpdateMarketplaceAccess();

        if (!NavItems.Any(x => x.Tag == activeSection))
        {
            activeSection = "dashboard";
        }

        ShowSection(activeSection);
    }

    private void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NavList.SelectedItem is not NavItemRow item || item.Tag == activeSection)
        {
            return;
        }

        ShowSection(item.Tag);
        if (item.Tag == "backups")
        {
            RestoreLocalBackup_Click(NavList, new RoutedEventArgs());
        }
    }

    private void GoToProducts_Click(object sender, RoutedEventArgs e) => ShowSection("products");

    private void GoToSales_Click(object sender, RoutedEventArgs e) => ShowSection("sales");

    private void GoToReports_Click(object sender, RoutedEventArgs e) => ShowSection("analytics");

    private void GoToTransfers_Click(object sender, RoutedEventArgs e) => ShowSection("inventory");

    /// <summary>
    /// Shows one section of NavCatalog in the content area; a section the role may not open leads
    /// to the dashboard. The backups section is the settings panel; choosing it in the list also
    /// opens the backup dialog.
    /// </summary>
    private void ShowSection(string key)
    {
        var entry = NavCatalog.FirstOrDefault(x => x.Key == key);
        if (entry.Key is null || !CanOpen(entry.Module))
        {
            entry = NavCatalog[0];
        }

        var opening = entry.Key != activeSection;
        activeSection = entry.Key;
        var panel = SectionPanel(entry.Key);
        foreach (var child in ContentHost.Children)
        {
            child.Visibility = child == panel ? Visibility.Visible : Visibility.Collapsed;
        }

        PageTitleText.Text = entry.Title;
        PageSubtitleText.Text = userLoggedIn ? $"{currentUser.DisplayName} · {DateTime.Now:dd.MM.yyyy}" : string.Empty;
        var navItem = NavItems.FirstOrDefault(x => x.Tag == entry.Key);
        if (!ReferenceEquals(NavList.SelectedItem, navItem))
        {
            NavList.SelectedItem = navItem;
        }

        if (entry.Key == "dashboard" && userLoggedIn)
        {
            RefreshDashboardRows();
        }

        if (opening)
        {
            OpenSectionContent(entry.Key);
        }
    }

    /// <summary>
    /// When another section opens, the code-built ones fill their host: the chain (ERP) panel, the
    /// recommendations, the chat and the cameras; the analytics section recomputes its reports and
    /// the suppliers section shows the marketplace's suppliers.
    /// </summary>
    private void OpenSectionContent(string key)
    {
        switch (key)
        {
            case "erp":
                InitErpPanel();
                break;
            case "recommendations":
                InitRecommendationsPanel();
                break;
            case "chat":
                InitChatPanel();
                break;
            case "cameras":
                InitCamerasPanel();
                break;
            case "analytics":
                RefreshReportsAndAnalytics();
                break;
            case "suppliers":
                _ = RefreshMarketplaceSuggestionsAsync();
                break;
        }
    }

    private FrameworkElement SectionPanel(string key) => key switch
    {
        "products" => ProductsPanel,
        "sales" => SalesPanel,
        "pos" => PosPanel,
        "purchases" => PurchasesPanel,
        "inventory" => InventoryPanel,
        "suppliers" => SuppliersPanel,
        "staff" => CashiersPanel,
        "chat" => ChatPanel,
        "analytics" => AnalyticsPanel,
        "recommendations" => RecommendationsPanel,
        "erp" => ErpPanel,
        "cameras" => CamerasPanel,
        "settings" or "backups" => AdminPanel,
        _ => DashboardPanel
    };
}
