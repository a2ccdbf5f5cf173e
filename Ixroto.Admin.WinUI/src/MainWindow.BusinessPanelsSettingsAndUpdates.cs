/*
 * Fills the admin window's web-statistics, business, subscription and store-cashier panels from
 * admin API GET requests, stores the connection settings, and checks for, downloads, verifies and
 * installs updates of the admin app. LoadBusinessAsync keeps the fetched overview in
 * selectedOverview and the pharmacy list in pharmacies, rebinds both store selectors, then hands
 * off to ApplySubscription and LoadSelectedStoreOperationsAsync, so the store panels always follow
 * the business reload. ClearBusinessPanels and ClearCashierDashboard are the empty-state
 * counterparts of those loaders. The update path runs check, download with a SHA-256 comparison,
 * signature check, extraction to staging, and finally a swap helper that exits the app.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixroto.Application.Admin;
using Ixroto.Application.Billing;
using Ixroto.Application.Erp;
using Ixroto.Application.Sessions;
using Ixroto.Domain.Billing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace Ixroto.Admin.WinUI;

public sealed partial class MainWindow
{
    private async Task RefreshWebStatsAsync()
    {
        // Whatever ParseInt returns is clamped to 1..90 before it goes into the query, so 500
        // becomes 90 and 0 or a negative becomes 1; the same clamped value is echoed in the
        // summary text below.
        var days = Math.Clamp(ParseInt(WebStatsDaysBox.Text, 14), 1, 90);
        var stats = await GetAsync<WebStatsDto>($"/api/admin/web-stats?days={days}");
        WebTotalVisitsText.Text = stats.TotalPageViews.ToString("N0", CultureInfo.CurrentCulture);
        WebTodayVisitsText.Text = stats.PageViewsToday.ToString("N0", CultureInfo.CurrentCulture);
        WebTotalDownloadsText.Text = stats.TotalDownloads.ToString("N0", CultureInfo.CurrentCulture);
        WebTodayDownloadsText.Text = stats.DownloadsToday.ToString("N0", CultureInfo.CurrentCulture);
        WebStatsList.ItemsSource = stats.Daily.Select(WebStatsDayView.From).ToList();
        // The latest visit and download timestamps are converted to local time and shown in the
        // short general "g" format; a null timestamp yields a "none yet" phrase instead.
        var lastVisit = stats.LatestVisitAtUtc is null ? "просмотров еще нет" : $"последний просмотр: {stats.LatestVisitAtUtc.Value.LocalDateTime:g}";
        var lastDownload = stats.LatestDownloadAtUtc is null ? "скачиваний еще нет" : $"последнее скачивание: {stats.LatestDownloadAtUtc.Value.LocalDateTime:g}";
        WebLatestText.Text = $"{lastVisit}\n{lastDownload}\nПериод графика: {days} дней.";
    }

    /// <summary>
    /// Fetches one overview for the business and spreads it over every business panel, then
    /// restores the store selection and loads that store's cashier data.
    /// </summary>
    private async Task LoadBusinessAsync(Guid businessId)
    {
        selectedOverview = await GetAsync<AdminBusinessOverviewDto>($"/api/admin/businesses/{businessId}/overview");
        var business = BusinessView.From(selectedOverview.Business);
        SelectedBusinessText.Text = $"{business.Name}\n{selectedOverview.Business.OwnerName} · {business.OwnerEmail}\n" +
                                    $"Статус: {(business.IsSuspended ? "заблокирован" : "активен")}";
        TotalPharmaciesText.Text = selectedOverview.Dashboard.TotalPharmacies.ToString(CultureInfo.CurrentCulture);
        TotalEmployeesText.Text = selectedOverview.Dashboard.TotalEmployees.ToString(CultureInfo.CurrentCulture);
        UnsyncedPharmaciesText.Text = selectedOverview.Dashboard.UnsyncedPharmacies.ToString(CultureInfo.CurrentCulture);
        RevenueText.Text = ViewFormat.Money(selectedOverview.Dashboard.Revenue);
        NotificationsList.ItemsSource = selectedOverview.Dashboard.Notifications;
        // The same pharmacies list backs both PharmaciesList and StoreSelectorBox, so both show
        // the same items.
        pharmacies = selectedOverview.Pharmacies.Select(PharmacyView.From).ToList();
        // Both suppress flags stay set across the rebinding and reselection below and are cleared
        // only after both selectors hold their new item, so any code that checks them sees these
        // as programmatic changes.
        suppressPharmacySelection = true;
        PharmaciesList.ItemsSource = pharmacies;
        SyncHealthList.ItemsSource = selectedOverview.SyncHealth.Select(SyncHealthView.From).ToList();
        TransfersList.ItemsSource = selectedOverview.Transfers.Select(TransferView.From).ToList();
        // The previously selected store id is read before ItemsSource is replaced, because
        // rebinding can reset the selection.
        var currentStoreId = (StoreSelectorBox.SelectedItem as PharmacyView)?.Id;
        suppressStoreSelection = true;
        StoreSelectorBox.ItemsSource = pharmacies;
        // Prefers the same store as before, then the first enabled pharmacy, then any pharmacy;
        // with stores A (disabled) and B (enabled) and no prior selection, B is chosen; an empty
        // list gives null.
        var preferredStore = currentStoreId is { } storeId
            ? pharmacies.FirstOrDefault(x => x.Id == storeId) ?? pharmacies.FirstOrDefault(x => x.IsEnabled) ?? pharmacies.FirstOrDefault()
            : pharmacies.FirstOrDefault(x => x.IsEnabled) ?? pharmacies.FirstOrDefault();
        StoreSelectorBox.SelectedItem = preferredStore;
        PharmaciesList.SelectedItem = preferredStore;
        suppressPharmacySelection = false;
        suppressStoreSelection = false;

        ApplySubscription(selectedOverview);
        // Called explicitly after the flags are cleared, so the store panels are loaded once for
        // the chosen store.
        await LoadSelectedStoreOperationsAsync();
    }

    /// <summary>
    /// Copies the overview's subscription into the editing controls and the two summary texts; plan
    /// matching uses the plans field.
    /// </summary>
    private void ApplySubscription(AdminBusinessOverviewDto overview)
    {
        if (overview.Subscription is null)
        {
            SubscriptionCurrentText.Text = "Текущая подписка: отсутствует — назначьте тариф, статус и срок.";
            SubscriptionInfoText.Text = "У бизнеса пока нет подписки.";
            // Defaults offered for a new subscription: ends one month from now, status Active,
            // first plan in the list.
            SubscriptionEndsPicker.Date = DateTimeOffset.UtcNow.AddMonths(1);
            SelectEnum(SubscriptionStatusBox, subscriptionStatusOptions, SubscriptionStatus.Active);
            SubscriptionPlanBox.SelectedItem = plans.FirstOrDefault();
            return;
        }

        var subscription = overview.Subscription;
        // If the subscription's PlanId is not in plans, plan is null and the plan box ends up with
        // no selection.
        var plan = plans.FirstOrDefault(x => x.Id == subscription.PlanId);
        SubscriptionPlanBox.SelectedItem = plan;
        SelectEnum(SubscriptionStatusBox, subscriptionStatusOptions, subscription.Status);
        SubscriptionEndsPicker.Date = subscription.CurrentPeriodEndsAtUtc;
        // The time box shows the end time in UTC as HH:mm, matching the UTC label in the summary
        // texts.
        SubscriptionTimeBox.Text = subscription.CurrentPeriodEndsAtUtc.UtcDateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
        // The plan name falls back to the subscription's PlanCode when the overview carries no
        // Plan.
        SubscriptionCurrentText.Text = $"Сейчас: {overview.Plan?.Name ?? subscription.PlanCode} · {ViewFormat.SubscriptionStatus(subscription.Status)} · доступ до {subscription.CurrentPeriodEndsAtUtc:dd.MM.yyyy HH:mm} UTC";
        SubscriptionInfoText.Text = $"Тариф: {overview.Plan?.Name ?? subscription.PlanCode}; " +
                                    $"статус: {ViewFormat.SubscriptionStatus(subscription.Status)}; " +
                                    $"trial до {subscription.TrialEndsAtUtc:dd.MM.yyyy}; доступ до {subscription.CurrentPeriodEndsAtUtc:dd.MM.yyyy HH:mm} UTC.";
    }

    /// <summary>
    /// Loads users, sessions, analytics and special operations of the store chosen in
    /// StoreSelectorBox; with no store selected every cashier list and the dashboard are cleared
    /// instead.
    /// </summary>
    private async Task LoadSelectedStoreOperationsAsync()
    {
        if (StoreSelectorBox.SelectedItem is not PharmacyView store)
        {
            ClearCashierDashboard();
            CashierUsersList.ItemsSource = null;
            CashierSessionsList.ItemsSource = null;
            CashierAnalyticsList.ItemsSource = null;
            SpecialOperationsList.ItemsSource = null;
            return;
        }

        // The period only has a lower bound of 1 day; no upper bound is applied here, unlike the
        // web-stats period.
        var days = Math.Max(1, ParseInt(CashierDaysBox.Text, 30));
        // The four requests are awaited one after another, so a failure in any of them stops the
        // method before any list is rebound.
        var users = await GetAsync<List<UserManagementDto>>($"/api/admin/stores/{store.Id}/users");
        var sessions = await GetAsync<List<CashierSessionDto>>($"/api/admin/stores/{store.Id}/cashier-sessions?days={days}");
        var analytics = await GetAsync<List<CashierAnalyticsDto>>($"/api/admin/stores/{store.Id}/cashier-analytics?days={days}");
        var operations = await GetAsync<List<SpecialOperationDto>>($"/api/admin/stores/{store.Id}/special-operations?days={days}");

        // The selected user is remembered by id and re-found in the new list; if that user is
        // gone, the selection becomes null.
        var selectedUserId = (CashierUsersList.SelectedItem as UserManagementView)?.Id;
        currentStoreUsers = users.Select(UserManagementView.From).ToList();
        CashierUsersList.ItemsSource = currentStoreUsers;
        CashierUsersList.SelectedItem = selectedUserId is { } userId
            ? currentStoreUsers.FirstOrDefault(x => x.Id == userId)
            : null;
        CashierSessionsList.ItemsSource = sessions.Select(CashierSessionView.From).ToList();
        CashierAnalyticsList.ItemsSource = analytics.Select(CashierAnalyticsView.From).ToList();
        SpecialOperationsList.ItemsSource = operations.Select(SpecialOperationView.From).ToList();

        UpdateCashierDashboard(store, users, sessions, analytics, operations);
    }

    /// <summary>
    /// Computes the store's dashboard figures from the already fetched lists without further
    /// requests.
    /// </summary>
    private void UpdateCashierDashboard(
        PharmacyView store,
        IReadOnlyList<UserManagementDto> users,
        IReadOnlyList<CashierSessionDto> sessions,
        IReadOnlyList<CashierAnalyticsDto> analytics,
        IReadOnlyList<SpecialOperationDto> operations)
    {
        var activeSessions = sessions.Count(x => x.Status == CashierSessionStatus.Active);
        // A session counts as stuck once if any condition holds: pending or failed close, a
        // non-blank close error, or queued events; a FailedClose session with 3 pending events
        // still adds 1.
        var stuckSessions = sessions.Count(x =>
            x.Status is CashierSessionStatus.PendingClose or CashierSessionStatus.FailedClose ||
            !string.IsNullOrWhiteSpace(x.CloseError) ||
            x.PendingEventCount > 0);
        var revenue = analytics.Sum(x => x.Revenue);
        var failed = analytics.Sum(x => x.FailedSyncCount);
        var activeUsers = users.Count(x => x.IsActive);
        // Operation names are compared ignoring case, so "discount" and "DISCOUNT" both count as
        // discounts.
        var discounts = operations.Count(x => x.Operation.Equals("Discount", StringComparison.OrdinalIgnoreCase));
        var ownerWithdrawals = operations.Count(x => x.Operation.Equals("OwnerWithdrawal", StringComparison.OrdinalIgnoreCase));

        SelectedStoreSummaryText.Text = $"{store.Name} · {store.KindLabel} · пользователей {activeUsers}/{users.Count} · операций {operations.Count}";
        ActiveCashiersText.Text = activeSessions.ToString(CultureInfo.CurrentCulture);
        StuckSessionsText.Text = stuckSessions.ToString(CultureInfo.CurrentCulture);
        CashierRevenueText.Text = ViewFormat.Money(revenue);
        FailedSyncText.Text = failed.ToString(CultureInfo.CurrentCulture);
        // The period is recomputed from CashierDaysBox with the same expression as in
        // LoadSelectedStoreOperationsAsync.
        SpecialOperationSummaryText.Text = $"Скидки: {discounts}; взято администратором: {ownerWithdrawals}; период: {Math.Max(1, ParseInt(CashierDaysBox.Text, 30))} дней.";
    }

    private void ClearCashierDashboard()
    {
        // Resetting currentStoreUsers here keeps it in step with the emptied user list.
        currentStoreUsers = Array.Empty<UserManagementView>();
        SelectedStoreSummaryText.Text = "Выберите аптеку, чтобы увидеть кассиров и смены.";
        SelectedCashierInfoText.Text = "Выберите пользователя, чтобы управлять доступом и паролем.";
        ActiveCashiersText.Text = "0";
        StuckSessionsText.Text = "0";
        CashierRevenueText.Text = "0 TJS";
        FailedSyncText.Text = "0";
        SpecialOperationSummaryText.Text = "Нет выбранной аптеки.";
    }

    private async Task ReloadSelectedBusinessIfAnyAsync()
    {
        if (BusinessesList.SelectedItem is BusinessView business)
            await LoadBusinessAsync(business.Id);
    }

    /// <summary>
    /// Returns every business panel to its no-selection state; the closing ClearCashierDashboard
    /// also resets the store summary texts and currentStoreUsers.
    /// </summary>
    private void ClearBusinessPanels()
    {
        selectedOverview = null;
        pharmacies = [];
        SelectedBusinessText.Text = "Аккаунт не выбран.";
        TotalPharmaciesText.Text = "0";
        TotalEmployeesText.Text = "0";
        UnsyncedPharmaciesText.Text = "0";
        RevenueText.Text = "0 TJS";
        SubscriptionCurrentText.Text = "Текущая подписка: аккаунт не выбран.";
        SubscriptionInfoText.Text = "Подписка не загружена.";
        NotificationsList.ItemsSource = null;
        PharmaciesList.ItemsSource = null;
        StoreSelectorBox.ItemsSource = null;
        SyncHealthList.ItemsSource = null;
        TransfersList.ItemsSource = null;
        CashierUsersList.ItemsSource = null;
        CashierSessionsList.ItemsSource = null;
        CashierAnalyticsList.ItemsSource = null;
        SpecialOperationsList.ItemsSource = null;
        ClearCashierDashboard();
    }

    /// <summary>
    /// Throws InvalidOperationException when nothing is selected or the selection is not a
    /// BusinessView.
    /// </summary>
    private BusinessView RequireBusiness() =>
        BusinessesList.SelectedItem as BusinessView ?? throw new InvalidOperationException("Выберите бизнес-аккаунт.");

    private PharmacyView RequireSelectedStore() =>
        StoreSelectorBox.SelectedItem as PharmacyView ?? throw new InvalidOperationException("Выберите аптеку.");

    /// <summary>
    /// Restores the API base and the admin key from the settings file; any exception while reading,
    /// parsing or unprotecting is ignored and leaves the boxes unchanged.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return;
            var settings = JsonSerializer.Deserialize<AdminSettings>(File.ReadAllText(SettingsPath), JsonOptions);
            if (settings is null) return;
            // A blank saved ApiBase keeps whatever the box already holds.
            if (!string.IsNullOrWhiteSpace(settings.ApiBase)) ApiBaseBox.Text = settings.ApiBase;
            if (!string.IsNullOrWhiteSpace(settings.AdminKeyProtected))
            {
                // The key was protected with DPAPI in CurrentUser scope, so only the same Windows
                // user can unprotect it here.
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(settings.AdminKeyProtected), null, DataProtectionScope.CurrentUser);
                AdminKeyBox.Password = Encoding.UTF8.GetString(bytes);
            }
        }
        catch { }
    }

    /// <summary>
    /// Writes the settings file as UTF-8 without a BOM; the admin key is stored only as Base64 of
    /// its DPAPI-protected bytes, and a blank key is saved as null.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(AdminDataRoot);
            string? protectedKey = null;
            if (!string.IsNullOrWhiteSpace(AdminKey))
            {
                var bytes = Encoding.UTF8.GetBytes(AdminKey);
                protectedKey = Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
            }
            var json = JsonSerializer.Serialize(new AdminSettings(ApiBase, protectedKey), JsonOptions);
            File.WriteAllText(SettingsPath, json, new UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>
    /// Uses major.minor.build of the assembly version, and the literal "2.0.0" when the assembly
    /// has no version.
    /// </summary>
    private static string CurrentVersion() => typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "2.0.0";

    /// <summary>
    /// Manual check: caches the latest admin-channel release for InstallUpdate_Click and hides the
    /// banner when the installed version is not older.
    /// </summary>
    private async void CheckUpdates_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var release = await GetAnonymousAsync<AppReleaseDto>("/api/launcher/releases/latest?channel=admin");
        latestAdminRelease = release;
        var version = DisplayVersion(release);
        if (!IsNewerVersion(version, CurrentVersion()))
        {
            UpdateBanner.Visibility = Visibility.Collapsed;
            SetStatus("Обновление не требуется: установлена актуальная версия " + CurrentVersion() + ".");
            return;
        }
        ShowUpdateBanner(version, release);
        SetStatus("Доступна версия " + version + ". Нажмите \"Установить\".");
    });

    /// <summary>
    /// Background check: all errors are swallowed, and it can only show the banner, never hide it.
    /// </summary>
    private async Task AutoCheckForUpdatesAsync()
    {
        try
        {
            var release = await GetAnonymousAsync<AppReleaseDto>("/api/launcher/releases/latest?channel=admin");
            latestAdminRelease = release;
            var version = DisplayVersion(release);
            if (IsNewerVersion(version, CurrentVersion()))
            {
                ShowUpdateBanner(version, release);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Also resets the progress bar to 0 and re-enables the install button, so a banner left over
    /// from an earlier attempt starts clean.
    /// </summary>
    private void ShowUpdateBanner(string version, AppReleaseDto release)
    {
        UpdateBanner.Visibility = Visibility.Visible;
        UpdateBannerText.Text = release.IsRequired
            ? "Доступна версия " + version + " (обязательное обновление)."
            : "Доступна версия " + version + ".";
        // Release notes replace the default hint text when they are not blank.
        var notes = (release.ReleaseNotes ?? string.Empty).Trim();
        UpdateProgressText.Text = string.IsNullOrWhiteSpace(notes)
            ? "Нажмите \"Установить\" — DORUADMIN обновится и перезапустится автоматически."
            : notes;
        UpdateProgressBar.IsIndeterminate = false;
        UpdateProgressBar.Value = 0;
        InstallUpdateButton.IsEnabled = true;
    }

    private void SetUpdateProgress(double percent, string message)
    {
        UpdateBanner.Visibility = Visibility.Visible;
        UpdateProgressText.Text = message;
        // A percent of 0 or less switches the bar to indeterminate; values are clamped, so 150
        // shows as 100.
        UpdateProgressBar.IsIndeterminate = percent <= 0;
        UpdateProgressBar.Value = Math.Clamp(percent, 0, 100);
    }

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // Guards against a second click starting another download while one is running.
        if (updateDownloadInProgress)
        {
            SetStatus("Обновление уже скачивается. Дождитесь завершения.");
            return;
        }

        // Reuses the release cached by a previous check and fetches it only when none is cached.
        var release = latestAdminRelease ?? await GetAnonymousAsync<AppReleaseDto>("/api/launcher/releases/latest?channel=admin");
        latestAdminRelease = release;
        var version = DisplayVersion(release);
        if (!IsNewerVersion(version, CurrentVersion()))
        {
            UpdateBanner.Visibility = Visibility.Collapsed;
            SetStatus("Обновление не требуется: установлена актуальная версия " + CurrentVersion() + ".");
            return;
        }

        EnsureUpdatableInstallLocation();
        Directory.CreateDirectory(AdminUpdatesDir);
        var target = Path.Combine(AdminUpdatesDir, "DORUADMIN-" + SafeFileName(version, "update") + ".zip");
        // An existing package is reused only when its SHA-256 matches the release's hash, ignoring
        // case; otherwise it is downloaded again over the same path.
        if (!File.Exists(target) || !(await Sha256Async(target)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            updateDownloadInProgress = true;
            InstallUpdateButton.IsEnabled = false;
            try
            {
                SetUpdateProgress(0, "Скачиваем версию " + version + "...");
                await DownloadUpdateAsync(release.DownloadUrl, target);
            }
            finally
            {
                // Reset in finally so a failed download does not leave the guard set or the button
                // disabled.
                updateDownloadInProgress = false;
                InstallUpdateButton.IsEnabled = true;
            }
            SetUpdateProgress(100, "Проверяем файл обновления...");
            var hash = await Sha256Async(target);
            if (!hash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // The mismatching file is deleted so the next attempt downloads it fresh instead
                // of reusing it.
                File.Delete(target);
                SetUpdateProgress(0, "Файл обновления поврежден. Попробуйте еще раз.");
                throw new InvalidOperationException("Checksum обновления не совпадает. Установка остановлена.");
            }
        }

        // The signature check runs for both a reused and a freshly downloaded package.
        SetUpdateProgress(100, "Проверяем подпись обновления...");
        // Refuse unsigned or tampered packages — never install them or restart into them.
        if (!await VerifyUpdateSignatureAsync(target, release.DownloadUrl))
        {
            RefuseUnsignedUpdate(target);
            return;
        }

        SetUpdateProgress(100, "Распаковываем пакет обновления...");
        var packageRoot = ResolvePackageRoot(await ExtractToStagingAsync(target, version));
        // The package must contain the admin executable before the swap is started; otherwise
        // installation stops with an exception.
        if (FindFirstExecutable(packageRoot, "Ixroto.Admin.WinUI.exe") is null)
            throw new InvalidOperationException("В пакете обновления не найден Ixroto.Admin.WinUI.exe.");

        SetUpdateProgress(100, "Версия " + version + " готова. Применяем обновление и перезапускаем...");
        // Last step; it follows only after the hash, signature and executable checks have all
        // passed.
        LaunchSwapHelperAndExit(packageRoot, version);
    });
}
