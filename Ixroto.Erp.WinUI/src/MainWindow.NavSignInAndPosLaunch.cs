/*
 * Builds the navigation rail buttons and the section panels, signs a user in as a business account
 * or a supplier, tears the session down on logout, refreshes data and starts the POS program for a
 * chosen store. These steps share one set of window state: sessionKind, businessId, supplyGateway,
 * the nav maps and navSections with their panelsBuilt flag. On sign-in the order matters: session
 * fields are set first, then the nav is built, then EnsurePanelsBuilt runs, then ShowPanel.
 * ShowPanel ignores every call until panels exist. LogoutToLogin clears the same state so the next
 * sign-in rebuilds everything. Most user actions run inside RunAsync, which turns any exception
 * into status-bar text.
 */
using System.Net.Http.Json;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using Ixroto.Application;
using Ixroto.Application.Billing;
using Ixroto.Domain;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Returns a transparent row button with an icon chip and a label, and records the button, the
    /// label and the label text under item.Nav. Building a second button for the same nav
    /// overwrites the earlier entries in all three maps.
    /// </summary>
    private Button BuildNavButton(NavItem item)
    {
        var iconChip = IxrotoErpUi.IconChip(item.Glyph, item.AccentKey, 30);
        var label = new TextBlock
        {
            Text = item.Label,
            FontSize = 15,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
        inner.Children.Add(iconChip);
        inner.Children.Add(label);
        var button = new Button
        {
            Content = inner,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(8, 6, 12, 6),
            MinHeight = 46,
        };
        // The nav value is copied when the button is built, and the click handler passes that
        // value to ShowPanel.
        var target = item.Nav;
        button.Click += (_, _) => ShowPanel(target);
        // ApplyNavActive reads navButtons and navLabels, and LogoutToLogin clears all three maps.
        navButtons[item.Nav] = button;
        navLabels[item.Nav] = label;
        navBaseLabels[item.Nav] = item.Label;
        return button;
    }

    /// <summary>
    /// Highlights only the button whose key equals nav and resets every other button to transparent
    /// with normal text. A button with no entry in navLabels gets only its background changed.
    /// </summary>
    private void ApplyNavActive(ErpNav nav)
    {
        foreach (var (key, btn) in navButtons)
        {
            var active = key == nav;
            btn.Background = active ? IxrotoErpUi.Res("IxrotoAccentTealSoftBrush") : new SolidColorBrush(Colors.Transparent);
            if (navLabels.TryGetValue(key, out var lbl)) lbl.Foreground = active ? IxrotoErpUi.Res("IxrotoAccentDarkBrush") : IxrotoErpUi.Res("IxrotoTextBrush");
        }
    }

    /// <summary>
    /// Any nav value not listed here falls back to the product title, the same text
    /// ShowLoggedOutState writes.
    /// </summary>
    private static string NavTitle(ErpNav nav) => nav switch
    {
        ErpNav.Dashboard => "Главный дашборд",
        ErpNav.Network => "Аптеки и склады",
        ErpNav.Staff => "Сотрудники",
        ErpNav.Replenishment => "Пополнение со склада",
        ErpNav.Search => "Поиск по сети",
        ErpNav.Prices => "Цены по сети",
        ErpNav.Transfers => "Перемещения сети",
        ErpNav.Suppliers => "Поставщики-партнёры",
        ErpNav.SupplyCatalog => "Каталог поставщика",
        ErpNav.SupplyPartners => "Аптеки-партнёры",
        ErpNav.SupplyOrders => "Мои поставки",
        ErpNav.SupplyRequests => "Заявки от аптек",
        ErpNav.Chat => "Чат сотрудников",
        ErpNav.Settings => "Настройки",
        _ => "IXROTO ERP",
    };

    /// <summary>
    /// Runs once per session, guarded by panelsBuilt. A business session gets nine working sections
    /// plus Settings, while any other session kind gets only Settings. Every section is added
    /// collapsed so that ShowPanel can reveal exactly one.
    /// </summary>
    private void EnsurePanelsBuilt()
    {
        if (panelsBuilt) return;
        if (sessionKind == SessionKind.Business)
        {
            navSections[ErpNav.Dashboard] = BuildDashboardSection();
            navSections[ErpNav.Network] = BuildNetworkSection();
            navSections[ErpNav.Staff] = BuildStaffSection();
            navSections[ErpNav.Replenishment] = BuildReplenishSection();
            navSections[ErpNav.Search] = BuildSearchSection();
            navSections[ErpNav.Prices] = BuildPricesSection();
            navSections[ErpNav.Transfers] = BuildTransfersSection();
            navSections[ErpNav.Suppliers] = BuildSuppliersSection();
            navSections[ErpNav.Chat] = BuildChatSection();
        }
        navSections[ErpNav.Settings] = BuildSettingsSection();
        // PanelHost is emptied before the loop, so its children match navSections exactly.
        PanelHost.Children.Clear();
        foreach (var section in navSections.Values)
        {
            section.Visibility = Visibility.Collapsed;
            PanelHost.Children.Add(section);
        }
        panelsBuilt = true;
        // Called after panelsBuilt is set. For a supplier login the gateway already exists at this
        // point, so the supply sections are mounted here.
        EnsureSupplyPanelsBuilt();
    }

    /// <summary>
    /// Adds the four supply sections only when a supply gateway exists. The SupplyCatalog key check
    /// makes a second call a no-op, so badge polling starts only once per build. Mount appends to
    /// PanelHost without clearing it, after the sections added by EnsurePanelsBuilt.
    /// </summary>
    private void EnsureSupplyPanelsBuilt()
    {
        void Mount(ErpNav nav, FrameworkElement section)
        {
            section.Visibility = Visibility.Collapsed;
            navSections[nav] = section;
            PanelHost.Children.Add(section);
        }

        if (supplyGateway is null || navSections.ContainsKey(ErpNav.SupplyCatalog))
        {
            return;
        }

        Mount(ErpNav.SupplyCatalog, BuildSupplierCatalogSection());
        Mount(ErpNav.SupplyPartners, BuildSupplierPartnersSection());
        Mount(ErpNav.SupplyOrders, BuildSupplierOrdersSection());
        Mount(ErpNav.SupplyRequests, BuildSupplyRequestsSection());
        StartSupplyRequestsBadgePolling();
    }

    /// <summary>
    /// Does nothing before panels are built or for a nav that has no section, such as a supply item
    /// in a business session without a gateway. activeNav is recorded here because Refresh_Click
    /// uses it to choose what to reload.
    /// </summary>
    private void ShowPanel(ErpNav nav)
    {
        if (!panelsBuilt || !navSections.ContainsKey(nav))
        {
            return;
        }

        activeNav = nav;
        foreach (var (key, el) in navSections)
        {
            el.Visibility = key == nav ? Visibility.Visible : Visibility.Collapsed;
        }

        ApplyNavActive(nav);
        PanelTitle.Text = NavTitle(nav);

        // Loads are started without being awaited, so ShowPanel returns before they finish.
        // Dashboard and Network load only while their cached data is null; the other sections
        // reload every time they are shown.
        switch (nav)
        {
            // Refresh_Click sets erpDashboardData and erpChain to null, which makes the next visit
            // take these branches again.
            case ErpNav.Dashboard when erpDashboardData is null:
                _ = LoadDashboardAsync();
                break;
            case ErpNav.Network when erpChain is null:
                _ = LoadNetworkAsync();
                break;
            case ErpNav.Staff:
                _ = LoadStaffAsync();
                break;
            case ErpNav.Replenishment:
                PopulateWarehouseCombo();
                break;
            case ErpNav.Prices:
                PopulatePriceStores();
                break;
            case ErpNav.Transfers:
                _ = LoadTransfersAsync();
                break;
            case ErpNav.Suppliers:
                _ = LoadSuppliersPanelAsync();
                break;
            case ErpNav.Chat:
                OnChatPanelShown();
                break;
            case ErpNav.SupplyCatalog:
                _ = LoadSupplierCatalogAsync();
                break;
            case ErpNav.SupplyPartners:
                _ = LoadSupplierOwnLinksAsync();
                break;
            case ErpNav.SupplyOrders:
                _ = LoadSupplyOrdersSectionAsync();
                break;
            case ErpNav.SupplyRequests:
                _ = LoadSupplyRequestsAsync();
                break;
            case ErpNav.Settings:
                RenderSettings();
                break;
        }
    }

    // ---------- Login ----------

    private void BuildLoginCard()
    {
        // The login box is pre-filled from IXROTO_ERP_USER, or left empty when that variable is
        // unset.
        loginUserBox = IxrotoErpUi.InputField("Логин", "Логин владельца или email поставщика");
        loginUserBox.Text = Environment.GetEnvironmentVariable("IXROTO_ERP_USER") ?? string.Empty;
        loginPasswordBox = IxrotoErpUi.PasswordField("Пароль", "Пароль");
        loginError = new TextBlock { Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"), TextWrapping = TextWrapping.Wrap, FontSize = 13, Visibility = Visibility.Collapsed };
        var signIn = IxrotoErpUi.PrimaryButton("Войти");
        signIn.HorizontalAlignment = HorizontalAlignment.Stretch;
        signIn.Click += Login_Click;

        var loginBody = new StackPanel { Spacing = 14, Margin = new Thickness(22, 20, 22, 22) };
        loginBody.Children.Add(loginUserBox);
        loginBody.Children.Add(loginPasswordBox);
        loginBody.Children.Add(loginError);
        loginBody.Children.Add(signIn);
        loginBody.Children.Add(new TextBlock { Text = "ERP управляет всей сетью. Касса каждой аптеки открывается отдельной программой IXROTO.", Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"), FontSize = 11, TextWrapping = TextWrapping.Wrap });

        var loginStack = new StackPanel { Spacing = 0, Width = 380 };
        loginStack.Children.Add(IxrotoErpUi.GradientHeader("IXROTO ERP", "Единый вход · бизнес и поставщик"));
        loginStack.Children.Add(loginBody);
        var card = IxrotoErpUi.Card(loginStack, 0);
        card.Width = 380;
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;

        LoginOverlay.Children.Clear();
        LoginOverlay.Children.Add(card);
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        if (loginError is not null) loginError.Visibility = Visibility.Collapsed;
        await RunAsync(async () =>
        {
            var login = loginUserBox.Text.Trim();
            var password = loginPasswordBox.Password;
            // The password is not trimmed, but the login is.
            if (login.Length == 0 || password.Length == 0)
            {
                ShowLoginError("Укажите логин и пароль.");
                return;
            }

            try
            {
                await BusinessLoginAsync(login, password);
            }
            catch (Exception businessError) when (login.Contains('@'))
            {
                // Preserve the business failure as the actionable message.
                try
                {
                    await LegacySupplierLoginAsync(login, password);
                }
                catch (Exception)
                {
                    ShowLoginError(businessError.Message);
                    throw;
                }
                return;
            }
        });
    }

    /// <summary>
    /// Requires businessId to be set before sign-in; this method only reads it. A cashier is
    /// rejected after the server accepts the credentials but before any session field changes, so
    /// the window stays logged out.
    /// </summary>
    private async Task BusinessLoginAsync(string login, string password)
    {
        if (businessId is not { } loginBusinessId)
        {
            throw new InvalidOperationException("ERP должен запускаться через IXROTO Launcher или POS, чтобы получить business_id.");
        }

        var result = await syncClient.LoginErpAsync(
            new ErpLoginRequest(loginBusinessId, login, password, Environment.MachineName),
            CancellationToken.None);

        if (result.User.Role == UserRole.Cashier)
        {
            throw new InvalidOperationException("ERP недоступен кассиру. Войдите владельцем, администратором, менеджером или складом.");
        }

        // IssueStoreLicenseAsync posts through launcherHttp, so the license call carries this
        // bearer token.
        launcherHttp.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", result.AccessToken);
        sessionKind = SessionKind.Business;
        currentUserRole = result.User.Role;
        currentUserId = result.User.Id;
        businessId = loginBusinessId;
        // Supplier fields are cleared first, so a failed check below leaves them null and nothing
        // from an earlier session remains.
        supplierModeStatus = null;
        supplyGateway = null;
        supplierProfile = null;

        // Business Mode remains fully usable; never block the whole ERP because this side channel failed.
        try
        {
            supplierModeStatus = await syncClient.GetSupplierModeAsync(CancellationToken.None);
            // A gateway is created only when Supplier Mode is enabled. That gateway is what makes
            // EnsureSupplyPanelsBuilt mount the supply sections.
            if (SupplierModeEnabled)
            {
                supplyGateway = new BusinessSupplyGateway(syncClient);
                supplierProfile = supplierModeStatus.Profile;
            }
        }
        catch
        {
            // Only the Supplier Mode side channel is best-effort; Business Mode login already succeeded
            // and must not be blocked by an optional entitlement check. supplyGateway stays null.
        }

        // ShowPanel must come after EnsurePanelsBuilt, because it returns at once while
        // panelsBuilt is false.
        ShowLoggedInHeader(result.User.DisplayName, RoleLabel(result.User.Role));
        BuildNav();
        EnsurePanelsBuilt();
        ShowPanel(ErpNav.Dashboard);
        // The network is loaded separately here, since ShowPanel(Dashboard) loads only the
        // dashboard.
        _ = LoadNetworkAsync();
        StartChatUnreadPolling();
        if (CanManageSuppliers)
        {
            _ = LoadSuppliersPanelAsync();
        }
        StatusText.Text = $"Вход выполнен: {result.User.DisplayName}. Данные сети загружаются.";
    }

    /// <summary>
    /// Sets sessionKind to LegacySupplier, so EnsurePanelsBuilt builds only Settings plus the
    /// supply sections, and the window opens on the catalog. businessId is left untouched.
    /// </summary>
    private async Task LegacySupplierLoginAsync(string email, string password)
    {
        var supplier = await SupplierClient.LoginAsync(new Ixroto.Application.Suppliers.SupplierLoginRequest(email, password), CancellationToken.None);
        sessionKind = SessionKind.LegacySupplier;
        supplierProfile = supplier.Supplier;
        supplyGateway = new LegacySupplierGateway(SupplierClient);
        ShowLoggedInHeader(supplier.Supplier.Name, "Поставщик");
        BuildNav();
        EnsurePanelsBuilt();
        ShowPanel(ErpNav.SupplyCatalog);
        StatusText.Text = $"Вход выполнен: {supplier.Supplier.Name}. Портал поставщика.";
    }

    /// <summary>
    /// Writes the message both inline under the form and to the status bar; the inline part is
    /// skipped when the login card has not been built.
    /// </summary>
    private void ShowLoginError(string message)
    {
        if (loginError is not null)
        {
            loginError.Text = message;
            loginError.Visibility = Visibility.Visible;
        }

        StatusText.Text = message;
    }

    private void ShowLoggedInHeader(string name, string role)
    {
        loginPasswordBox.Password = string.Empty; // never keep the credential after sign-in
        if (loginError is not null) loginError.Visibility = Visibility.Collapsed;
        LoginOverlay.Visibility = Visibility.Collapsed;
        PanelHost.Visibility = Visibility.Visible;
        SessionBar.Visibility = Visibility.Visible;
        SessionUserText.Text = name;
        SessionRoleText.Text = role;
    }

    /// <summary>
    /// Restores the login overlay, hides the workspace and empties the password box. Session fields
    /// are left alone; LogoutToLogin resets them.
    /// </summary>
    private void ShowLoggedOutState()
    {
        LoginOverlay.Visibility = Visibility.Visible;
        PanelHost.Visibility = Visibility.Collapsed;
        SessionBar.Visibility = Visibility.Collapsed;
        PanelTitle.Text = "IXROTO ERP";
        StatusText.Text = "Войдите в ERP, чтобы загрузить данные сети.";
        if (loginError is not null) loginError.Visibility = Visibility.Collapsed;
        loginPasswordBox.Password = string.Empty;
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        LogoutToLogin();
    }

    /// <summary>
    /// Polling timers are stopped first, then authentication is cleared on both clients and on the
    /// launcher header. Every session field, nav map and section is then reset, so the next sign-in
    /// rebuilds the UI from scratch. The role falls back to Cashier, which CanManageSuppliers
    /// excludes. businessId is kept, so a later business login can still use it.
    /// </summary>
    private void LogoutToLogin()
    {
        chatUnreadTimer?.Stop();
        chatThreadTimer?.Stop();
        StopSupplyRequestsBadgePolling();
        SupplierClient.Logout();
        syncClient.ClearAuth();
        launcherHttp.DefaultRequestHeaders.Authorization = null;
        activeNav = ErpNav.Dashboard;
        chatSelectedThreadId = null;
        chatThreads = [];
        chatSeenSeqs.Clear();
        sessionKind = SessionKind.None;
        supplyGateway = null;
        supplierModeStatus = null;
        supplierProfile = null;
        currentUserRole = UserRole.Cashier;
        currentUserId = Guid.Empty;
        PanelHost.Children.Clear();
        navSections.Clear();
        panelsBuilt = false;
        NavRail.Children.Clear();
        NavPinned.Children.Clear();
        navButtons.Clear();
        navLabels.Clear();
        navBaseLabels.Clear();
        ResetSupplyWorkspaceState();
        erpChain = null;
        erpDashboardData = null;
        ShowLoggedOutState();
    }
    /// <summary>
    /// True only for Owner, Admin and Manager; the Cashier default set at logout gives false.
    /// </summary>
    private bool CanManageSuppliers => currentUserRole is UserRole.Owner or UserRole.Admin or UserRole.Manager;

    /// <summary>
    /// A supplier session refreshes only the supply sections. A business session must be
    /// authenticated; it drops both caches, reloads the network, then reloads the active section. A
    /// dashboard that is not active is left null here and loads on its next ShowPanel visit.
    /// Sections without a case, such as Search, Prices and Replenishment, get only the network
    /// reload.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (sessionKind == SessionKind.LegacySupplier)
        {
            await RunAsync(RefreshSupplyWorkspaceAsync);
            return;
        }

        if (sessionKind != SessionKind.Business || !syncClient.IsAuthenticated)
        {
            return;
        }

        erpChain = null;
        erpDashboardData = null;
        await RunAsync(async () =>
        {
            await LoadNetworkAsync();
            switch (activeNav)
            {
                case ErpNav.Dashboard:
                    await LoadDashboardAsync();
                    break;
                case ErpNav.Staff:
                    await LoadStaffAsync();
                    break;
                case ErpNav.Transfers:
                    await LoadTransfersAsync();
                    break;
                case ErpNav.Suppliers:
                    await LoadSuppliersPanelAsync();
                    break;
                case ErpNav.Chat:
                    await LoadChatThreadsAsync();
                    break;
                case ErpNav.SupplyCatalog:
                    await LoadSupplierCatalogAsync();
                    break;
                case ErpNav.SupplyPartners:
                    await LoadSupplierOwnLinksAsync();
                    break;
                case ErpNav.SupplyOrders:
                    await LoadSupplyOrdersSectionAsync();
                    break;
                case ErpNav.SupplyRequests:
                    await LoadSupplyRequestsAsync();
                    break;
                case ErpNav.Settings:
                    RenderSettings();
                    break;
            }
            StatusText.Text = "Данные обновлены.";
        });
    }

    /// <summary>
    /// Handles only the supply sections and Settings; any other active nav just updates the status
    /// text.
    /// </summary>
    private async Task RefreshSupplyWorkspaceAsync()
    {
        switch (activeNav)
        {
            case ErpNav.SupplyCatalog:
                await LoadSupplierCatalogAsync();
                break;
            case ErpNav.SupplyPartners:
                await LoadSupplierOwnLinksAsync();
                break;
            case ErpNav.SupplyOrders:
                await LoadSupplyOrdersSectionAsync();
                break;
            case ErpNav.SupplyRequests:
                await LoadSupplyRequestsAsync();
                break;
            case ErpNav.Settings:
                RenderSettings();
                break;
        }

        StatusText.Text = "Данные обновлены.";
    }

    /// <summary>
    /// Reports the client's current flag as a completed task and makes no network call.
    /// </summary>
    private Task<bool> EnsureErpAuthAsync()
    {
        return Task.FromResult(syncClient.IsAuthenticated);
    }

    /// <summary>
    /// The thrown message reaches the user through RunAsync, which puts it in the status bar.
    /// </summary>
    private void EnsureLoggedIn()
    {
        if (!syncClient.IsAuthenticated)
        {
            throw new InvalidOperationException("Сначала войдите в ERP.");
        }
    }

    private void ShowAction(string message)
    {
        StatusText.Text = message;
    }

    /// <summary>
    /// Any exception from updating the status text is swallowed, so this method never throws.
    /// </summary>
    internal void ReportNonFatalError(string message)
    {
        try
        {
            ShowAction("Произошла ошибка, но приложение продолжает работу: " + message);
        }
        catch
        {
            // keep the app alive even if the first-chance handler cannot update the UI
        }
    }

    /// <summary>
    /// Shows the busy ring while the action runs and writes the message of any exception to
    /// StatusText, so no exception leaves this method. That lets async void handlers such as
    /// Login_Click await it directly. The finally block hides the ring whether the action succeeds
    /// or fails.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            BusyRing.IsActive = true;
            await action();
        }
        catch (ApiRuleException businessRule)
        {
            StatusText.Text = businessRule.Message;
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
        finally
        {
            BusyRing.IsActive = false;
        }
    }

    /// <summary>
    /// XamlRoot is taken from the window content, which WinUI 3 requires before a ContentDialog can
    /// be shown. The close button always reads "Отмена" and the primary button is the default.
    /// </summary>
    private ContentDialog CreateDialog(string title, object content, string primaryText)
    {
        return new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = primaryText,
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };
    }

    /// <summary>
    /// Issues, saves and launches in that order. If issuing the license fails, nothing is saved or
    /// started. If launching fails, the saved license file stays in place.
    /// </summary>
    private async Task OpenStorePosAsync(Guid storeId, string storeName)
    {
        await RunAsync(async () =>
        {
            EnsureLoggedIn();
            if (businessId is null)
            {
                throw new InvalidOperationException("Нет business_id для выдачи лицензии.");
            }
            // The id is read once, so all three steps below use the same business.
            var launchBusinessId = businessId.Value;

            var license = await IssueStoreLicenseAsync(launchBusinessId, storeId);
            SaveLicense(launchBusinessId, storeId, license);
            LaunchPos(storeId, storeName, launchBusinessId);
            StatusText.Text = $"POS открыт для аптеки «{storeName}».";
        });
    }
    /// <summary>
    /// Posts the business, the store, this window's deviceId and a null fourth field. A failed
    /// status throws with the code and body, for example "License failed: 403 {...}". A body that
    /// deserializes to null also throws.
    /// </summary>
    private async Task<LicenseResponse> IssueStoreLicenseAsync(Guid launchBusinessId, Guid selectedStoreId)
    {
        using var response = await launcherHttp.PostAsJsonAsync("/api/launcher/license", new LicenseRequest(
            launchBusinessId,
            selectedStoreId,
            deviceId,
            null), JsonOptions);
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"License failed: {(int)response.StatusCode} {json}");
        }

        return JsonSerializer.Deserialize<LicenseResponse>(json, JsonOptions)
            ?? throw new InvalidOperationException("License API returned an empty response.");
    }

    /// <summary>
    /// Writes to LocalApplicationData\IXROTO\ixroto-license.json and creates the folder when
    /// needed. The file is overwritten each time, so it holds only the most recently issued store
    /// license, stamped with the current UTC time.
    /// </summary>
    private static void SaveLicense(Guid launchBusinessId, Guid selectedStoreId, LicenseResponse license)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "ixroto-license.json");
        var cached = new CachedLicense(
            launchBusinessId,
            selectedStoreId,
            license.Token,
            license.ValidUntilUtc,
            license.OfflineValidUntilUtc,
            DateTimeOffset.UtcNow);
        File.WriteAllText(path, JsonSerializer.Serialize(cached, JsonOptions));
    }

    /// <summary>
    /// Resolves a launch target or throws. It copies the target into the start info, passes the API
    /// address, device, business and store to the POS, and sets IXROTO_REQUIRE_LICENSE to "true".
    /// </summary>
    private void LaunchPos(Guid launchStoreId, string launchStoreName, Guid launchBusinessId)
    {
        var target = FindIxrotoApp() ?? throw new InvalidOperationException("Ixroto.App.WinUI не найден. Соберите POS приложение или установите обновление.");
        var startInfo = new ProcessStartInfo
        {
            FileName = target.FileName,
            Arguments = target.Arguments,
            UseShellExecute = target.UseShellExecute,
            WorkingDirectory = target.WorkingDirectory,
        };
        // The environment is passed only when the shell is not used. ProcessStartInfo.Environment
        // applies only with UseShellExecute false. Both targets from FindIxrotoApp set false, so
        // both receive these variables.
        if (!startInfo.UseShellExecute)
        {
            startInfo.Environment["IXROTO_API_URL"] = apiBase;
            startInfo.Environment["IXROTO_DEVICE_ID"] = deviceId;
            startInfo.Environment["IXROTO_REQUIRE_LICENSE"] = "true";
            startInfo.Environment["IXROTO_BUSINESS_ID"] = launchBusinessId.ToString();
            startInfo.Environment["IXROTO_STORE_ID"] = launchStoreId.ToString();
            startInfo.Environment["IXROTO_STORE_NAME"] = launchStoreName;
        }
        // Disposing the Process object releases only its handle; the started POS keeps running. A
        // null result is treated as a failed launch.
        using var process = Process.Start(startInfo);
        if (process is null)
        {
            throw new InvalidOperationException("Windows не вернул процесс POS.");
        }
    }

    /// <summary>
    /// The first candidate executable that exists wins, and it runs from its own folder. Otherwise
    /// the POS project is run through dotnet. If neither is found the method returns null, and
    /// LaunchPos throws.
    /// </summary>
    private static IxrotoLaunchTarget? FindIxrotoApp()
    {
        foreach (var candidate in IxrotoAppExecutableCandidates())
        {
            if (File.Exists(candidate))
            {
                return new IxrotoLaunchTarget(candidate, string.Empty, Path.GetDirectoryName(candidate) ?? AppContext.BaseDirectory, UseShellExecute: false);
            }
        }

        var project = FindIxrotoAppProject();
        if (project is not null)
        {
            // The working directory is two levels above the project file's folder. For example,
            // repo/a/b/App.csproj runs from repo.
            return new IxrotoLaunchTarget("dotnet", $"run --project \"{project}\"", Path.GetFullPath(Path.Combine(Path.GetDirectoryName(project)!, "..", "..")), UseShellExecute: false);
        }

        return null;
    }
}
