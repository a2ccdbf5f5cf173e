/*
 * Runs the mobile point-of-sale screen. The cashier searches for or scans products, picks a unit
 * and quantity in a bottom sheet, and builds a receipt in a cart. At checkout the sale is handed
 * to a paired desktop, or to the offline queue when that hand-off does not happen. The cart, the
 * single held receipt and the manual discount are static, so they outlive any one page instance;
 * all other state belongs to the instance. BuildPos builds the whole view and runs again after a
 * shift opens or closes, because the shift-dependent buttons are fixed at build time. OnAppearing
 * and OnDisappearing pair up event subscriptions and timers, and products scanned while the camera
 * page is open wait in a queue until the page reappears.
 */
using Ixroto.Owner.Android.Pages.Sales;
using Ixroto.Owner.Android.Pages.Finance;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using System.Globalization;
using System.Threading;

namespace Ixroto.Owner.Android.Pages.Pos;

public sealed class PosPage : ContentPage
{
    /// <summary>
    /// Clears the cart, the held cart and the discount. They are static and
    /// outlive page instances, so they need an explicit reset.
    /// </summary>
    public static void ResetSharedState()
    {
        cart.Clear();
        heldCart.Clear();
        // The default decimal is zero, so this drops any discount together with both carts.
        cartDiscount = default;
    }

    /// <summary>
    /// All services are fetched from the app-wide container in the constructor and are only used
    /// here, never disposed by the page.
    /// </summary>
    private readonly SessionState session;
    private readonly ApiClient api;
    private readonly SnapshotStore snapshots;
    private readonly OfflineQueue queue;
    private readonly ScannerBridge scanner;
    /// <summary>
    /// Static, so the receipt being built survives a new PosPage instance. AddCartLine lets other
    /// code append to it, and ResetSharedState clears all three shared values at once.
    /// </summary>
    private static readonly List<CartLine> cart = new();
    /// <summary>
    /// Holds at most one set-aside receipt, because the hold handler refuses to hold while this
    /// list is non-empty.
    /// </summary>
    private static readonly List<CartLine> heldCart = new();
    /// <summary>
    /// The manual discount in TJS for the current cart. It is stored as entered but only takes
    /// effect through EffectiveDiscount, which ignores it unless it is above zero and below the
    /// gross total.
    /// </summary>
    private static decimal cartDiscount;
    /// <summary>
    /// Each UI field from here on is reassigned by every BuildPos call. Handlers that read these
    /// fields at run time therefore reach the controls currently on screen.
    /// </summary>
    private VerticalStackLayout? posBody;
    private Label? statusLabel;
    private Label? syncHintLabel;
    private Label? catalogStampLabel;
    private Label? cartCountLabel;
    private Label? cartTotalLabel;
    private Label? cartDiscountLabel;
    private Button? holdButton;
    private Button? resumeButton;
    private Entry? posSearchEntry;
    private VerticalStackLayout? posQuickList;
    private Button? returnToggleButton;
    private Entry? pcHostEntry;
    private Entry? pcTokenEntry;
    private ContentView? bridgeBadgeHost;
    /// <summary>
    /// An instance field rather than a local, so the PC link panel keeps its open or closed state
    /// when BuildPos rebuilds the page.
    /// </summary>
    private bool pcPanelExpanded;
    private IDispatcherTimer? heartbeatTimer;
    /// <summary>
    /// Scanned products whose unit could not be settled automatically.
    /// ProcessPendingScanProductsAsync drains them in the order they were scanned.
    /// </summary>
    private readonly List<ProductDto> pendingScanSheetQueue = new();
    /// <summary>
    /// Re-entry guard for ProcessPendingScanProductsAsync.
    /// </summary>
    private bool processingPendingSheets;
    /// <summary>
    /// Set for the duration of a checkout, so extra taps on the pay button are ignored until the
    /// first checkout finishes.
    /// </summary>
    private bool checkingOut;

    public PosPage()
    {
        session = AppServices.Get<SessionState>();
        api = AppServices.Get<ApiClient>();
        snapshots = AppServices.Get<SnapshotStore>();
        queue = AppServices.Get<OfflineQueue>();
        scanner = AppServices.Get<ScannerBridge>();
        Title = "IXROTO POS";
        BackgroundColor = Theme.Background;
        NavigationPage.SetHasNavigationBar(this, false);
        // The delegates read the entry fields when they are invoked, so they stay valid after
        // BuildPos swaps in new entries, and they yield null before any entry exists.
        scanner.HostProvider = () => pcHostEntry?.Text;
        scanner.TokenProvider = () => pcTokenEntry?.Text;
        BuildPos();
    }

    /// <summary>
    /// Appends to the shared cart without redrawing. The line shows up the next time RenderCart
    /// runs, for example in OnAppearing.
    /// </summary>
    public static void AddCartLine(CartLine line) => cart.Add(line);

    // ---------- Построение и область видимости ----------

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Each handler is removed before it is added, so repeated appearances never attach it
        // twice. OnDisappearing removes the same set of handlers.
        queue.StatusChanged -= SetStatus;
        queue.StatusChanged += SetStatus;
        queue.StatusChanged -= RefreshSyncHint;
        queue.StatusChanged += RefreshSyncHint;
        // Refreshed on appearing because the handlers were detached while the page was hidden and
        // could have missed changes.
        UpdateSyncHint();
        UpdateCatalogStamp();
        scanner.LinkStatusChanged -= RefreshBridgeBadge;
        scanner.LinkStatusChanged += RefreshBridgeBadge;
        scanner.DesktopRediscovered -= OnDesktopRediscovered;
        scanner.DesktopRediscovered += OnDesktopRediscovered;
        RefreshBridgeBadge();
        // Both timers are stopped in OnDisappearing and restarted here. The heartbeat only starts
        // when a shift is open.
        StartHeartbeatIfActive();
        StartPresenceTimer();
        // Not awaited, so a presence check runs right away instead of waiting for the first
        // 30-second tick. The method swallows its own errors.
        RefreshPresenceAsync();
        // Redrawn because the static cart may have changed while the page was away, for example
        // through AddCartLine or another instance.
        RenderCart();
        // Products scanned while the scanner page was open wait here for their unit sheet.
        if (pendingScanSheetQueue.Count > 0)
            _ = ProcessPendingScanProductsAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        queue.StatusChanged -= SetStatus;
        queue.StatusChanged -= RefreshSyncHint;
        scanner.LinkStatusChanged -= RefreshBridgeBadge;
        scanner.DesktopRediscovered -= OnDesktopRediscovered;
        heartbeatTimer?.Stop();
        presenceTimer?.Stop();
    }

    /// <summary>
    /// Created on the first appearance and reused. OnDisappearing only stops it, and
    /// StartPresenceTimer restarts the same instance later.
    /// </summary>
    private IDispatcherTimer? presenceTimer;

    private void StartPresenceTimer()
    {
        if (presenceTimer is null)
        {
            presenceTimer = Dispatcher.CreateTimer();
            presenceTimer.Interval = TimeSpan.FromSeconds(30);
            // The Tick handler is attached only when the timer is created, so restarting the timer
            // never stacks handlers.
            presenceTimer.Tick += async (_, _) => await RefreshPresenceAsync();
        }
        if (!presenceTimer.IsRunning)
            presenceTimer.Start();
    }

    private async Task RefreshPresenceAsync()
    {
        try
        {
            // No presence check runs without a configured desktop link. Any failure is dropped so
            // that a timer tick cannot throw.
            if (!scanner.IsConfigured) return;
            await scanner.RefreshPresenceAsync();
        }
        catch { }
    }

    private void OnDesktopRediscovered(string host)
    {
        // Posted to the main thread so the entry and the status label are only touched there,
        // whichever thread raises the event.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (pcHostEntry is not null)
                pcHostEntry.Text = host;
            SetStatus($"ПК найден по новой сети: {host}");
        });
    }

    protected override bool OnBackButtonPressed()
    {
        // An open bottom sheet consumes the back press. Default navigation runs only when no sheet
        // was dismissed.
        if (BottomSheet.TryDismissCurrent()) return true;
        return base.OnBackButtonPressed();
    }

    private void StartHeartbeatIfActive()
    {
        // Without an open shift there is nothing to report, so no timer is created or started.
        if (session.CurrentSessionId == Guid.Empty) return;
        if (heartbeatTimer is null)
        {
            heartbeatTimer = Dispatcher.CreateTimer();
            heartbeatTimer.Interval = TimeSpan.FromSeconds(60);
            heartbeatTimer.Tick += async (_, _) => await SendHeartbeatAsync();
        }
        if (!heartbeatTimer.IsRunning)
            heartbeatTimer.Start();
    }

    private async Task SendHeartbeatAsync()
    {
        // The shift may have closed since the timer started. In that case the timer stops itself
        // instead of posting for an empty session.
        if (session.CurrentSessionId == Guid.Empty)
        {
            heartbeatTimer?.Stop();
            return;
        }
        // Offline ticks are skipped, not queued; the next tick tries again.
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet) return;
        try
        {
            // Reports the session and how many sales still wait in the offline queue. The response
            // is only disposed, and any failure is ignored until the next tick.
            using var response = await api.PostAsJsonRawAsync("/api/sessions/heartbeat",
                                                              new { SessionId = session.CurrentSessionId, PendingSales = queue.PendingSales.Count });
        }
        catch { }
    }

    // ---------- Интерфейс ----------

    private void BuildPos()
    {
        // Loads the cached catalog before the product list is built, so products can show offline.
        // A fresher copy is fetched in the background at the end of this method.
        snapshots.TryLoadCached();
        // From here on BuildPos replaces the page Content and every control field. Anything
        // derived from the session, such as shift buttons and role-gated buttons, reflects the
        // session as it was at the last build.
        posBody = new VerticalStackLayout { Spacing = 8 };
        statusLabel = UI.Muted("Готово.");
        catalogStampLabel = new Label { FontSize = 13, TextColor = Theme.TextSecondary, IsVisible = false };
        syncHintLabel = new Label { FontSize = 13, TextColor = Theme.AccentAmber, IsVisible = false };
        cartCountLabel = new Label { Text = "Позиции: 0", FontSize = 13, TextColor = Theme.TextSecondary, LineBreakMode = LineBreakMode.TailTruncation };
        cartTotalLabel = new Label { Text = "Итого: 0 TJS", FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary, LineBreakMode = LineBreakMode.TailTruncation };
        cartDiscountLabel = new Label { Text = string.Empty, FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Theme.AccentAmber, IsVisible = false, LineBreakMode = LineBreakMode.TailTruncation };

        var searchBar = UI.SearchBar("Поиск или штрихкод", out posSearchEntry);
        // Pressing enter adds the matching product through the sheet, while typing only refreshes
        // the quick list below.
        posSearchEntry.Completed += (_, _) => AddProductByQuery(posSearchEntry.Text);
        posSearchEntry.TextChanged += (_, _) => RefreshQuickProducts();
        var cameraButton = UI.IconButton("\uF206", Colors.White, Theme.Primary, 48, 24);
        cameraButton.Clicked += async (_, _) => await ShowCameraScannerAsync();
        var addFromSearchButton = UI.SoftButton("Добавить");
        addFromSearchButton.HeightRequest = 44;
        addFromSearchButton.Clicked += (_, _) => AddProductByQuery(posSearchEntry.Text);

        // The label and colours come from the session's return flag at build time. The click
        // handler and RefreshReturnToggle keep them in step afterwards.
        returnToggleButton = UI.SoftButton(session.ReturnMode ? "Режим: ВОЗВРАТ" : "Режим: продажа");
        returnToggleButton.HeightRequest = 44;
        returnToggleButton.CornerRadius = 22;
        returnToggleButton.FontSize = 14;
        returnToggleButton.BackgroundColor = session.ReturnMode ? Theme.AccentRoseSoft : Theme.AccentTealSoft;
        returnToggleButton.TextColor = session.ReturnMode ? Theme.AccentRose : Theme.Primary;
        returnToggleButton.Clicked += (_, _) =>
        {
            // Flips the session-wide return flag. Lines added afterwards are tagged Return instead
            // of Sale, and a finished checkout switches the flag back to sale.
            session.ReturnMode = !session.ReturnMode;
            returnToggleButton.Text = session.ReturnMode ? "Режим: ВОЗВРАТ" : "Режим: продажа";
            returnToggleButton.BackgroundColor = session.ReturnMode ? Theme.AccentRoseSoft : Theme.AccentTealSoft;
            returnToggleButton.TextColor = session.ReturnMode ? Theme.AccentRose : Theme.Primary;
            SetStatus(session.ReturnMode ? "Режим возврата: добавленные позиции будут возвратами." : "Режим продажи.");
        };

        // ---- Действия: смена, синхронизация, владелец ----
        var startButton = UI.SoftButton(session.CashierSessionStarted ? "Смена открыта" : "Начать смену");
        startButton.Clicked += async (_, _) => await StartMobileSessionAsync();
        var endButton = UI.SoftButton("Завершить смену");
        endButton.BackgroundColor = Theme.AccentRoseSoft;
        endButton.TextColor = Theme.AccentRose;
        // Visible only while a shift is open. BuildPos also places the button in the layout only
        // in that case.
        endButton.IsVisible = session.CurrentSessionId != Guid.Empty;
        endButton.Clicked += async (_, _) => await EndMobileSessionAsync();
        var syncButton = UI.SoftButton("Синхронизировать");
        syncButton.Clicked += async (_, _) => await SyncPendingSalesAsync();
        var ownerButton = UI.SoftButton("Владелец");
        // Shown to every role except Cashier. This is wider than the Owner or Admin check used
        // below for withdrawal and debts.
        ownerButton.IsVisible = session.Role != Ixroto.Domain.UserRole.Cashier;
        ownerButton.Clicked += async (_, _) =>
        {
            // If any page is on the modal stack, the button only pops the top modal page.
            // Otherwise it records owner as the last mode and replaces the app root.
            if (Navigation.ModalStack.Count > 0)
            {
                await Navigation.PopModalAsync();
                return;
            }
            session.LastMode = "owner";
            App.SetRoot(RootKind.Owner);
        };
        var checkoutButton = UI.PrimaryButton("Оплата");
        checkoutButton.ImageSource = new FontImageSource
        {
            FontFamily = "MaterialIcons",
            Glyph = "\uEF63",
            Color = Colors.White,
            Size = 24
        };
        checkoutButton.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 8);
        checkoutButton.FontSize = 18;
        checkoutButton.HeightRequest = 56;
        checkoutButton.WidthRequest = 158;
        checkoutButton.Clicked += async (_, _) => await CheckoutAsync();
        var clearButton = UI.SoftButton("Очистить чек");
        clearButton.Clicked += (_, _) =>
        {
            // Drops the lines and the discount but leaves any held receipt untouched.
            cart.Clear();
            cartDiscount = decimal.Zero;
            RenderCart();
        };
        // A half-finished receipt can be set aside and brought back later; two held
        // receipts at once would be ambiguous, so holding a second one is refused.
        holdButton = UI.SoftButton("Отложить");
        holdButton.Clicked += (_, _) =>
        {
            if (cart.Count == 0)
            {
                SetStatus("Чек пустой.");
                return;
            }
            if (heldCart.Count > 0)
            {
                SetStatus("Уже есть отложенный чек. Сначала верните его.");
                return;
            }
            // The discount is not held with the lines. Resuming also starts from a zero discount.
            heldCart.AddRange(cart);
            cart.Clear();
            cartDiscount = decimal.Zero;
            RenderCart();
            SetStatus("Чек отложен.");
        };
        resumeButton = UI.SoftButton("Вернуть чек (0)");
        resumeButton.BackgroundColor = Theme.AccentAmberSoft;
        resumeButton.TextColor = Theme.AccentAmber;
        resumeButton.Clicked += (_, _) =>
        {
            if (heldCart.Count == 0)
            {
                SetStatus("Нет отложенного чека.");
                return;
            }
            // With an empty current cart, the held receipt simply moves back. Otherwise the
            // current and held receipts trade places.
            if (cart.Count == 0)
            {
                cart.AddRange(heldCart);
                heldCart.Clear();
                SetStatus("Отложенный чек возвращён.");
            }
            else
            {
                // Copied first because heldCart is cleared and refilled with the current lines
                // before the old held lines return to cart.
                var swapped = heldCart.ToList();
                heldCart.Clear();
                heldCart.AddRange(cart);
                cart.Clear();
                cart.AddRange(swapped);
                SetStatus("Чеки поменяны местами: текущий отложен, отложенный возвращён.");
            }
            // The discount belonged to whichever receipt was current, so it is reset after either
            // kind of move.
            cartDiscount = decimal.Zero;
            RenderCart();
        };

        var heroActions = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8 };
        heroActions.Add(holdButton, 0, 0);
        heroActions.Add(resumeButton, 1, 0);
        // Withdrawal and the debts screen are offered only to Owner and Admin.
        var isOwner = session.Role is Ixroto.Domain.UserRole.Owner or Ixroto.Domain.UserRole.Admin;
        var addFundsButton = UI.SoftButton("Изъятие владельца");
        addFundsButton.ImageSource = new FontImageSource { FontFamily = "MaterialIcons", Glyph = "\uE2EB", Color = Theme.Primary, Size = 20 };
        addFundsButton.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 8);
        addFundsButton.IsVisible = isOwner;
        // Opens the owner withdrawal flow. Any exception that escapes it ends up in the status
        // line.
        addFundsButton.Clicked += async (_, _) =>
        {
            try { await OwnerWithdrawAsync(); }
            catch (Exception ex) { SetStatus($"Изъятие не оформлено: {Formats.Friendly(ex)}"); }
        };
        
        var debtsButton = UI.IconButton("\uE7FD", Theme.AccentRose, Theme.AccentRoseSoft, 44, 22);
        debtsButton.IsVisible = isOwner;
        debtsButton.Clicked += async (_, _) =>
        {
            try { await Navigation.PushAsync(new DebtsQuickPage()); }
            catch (Exception ex) { SetStatus($"Долги не открыты: {Formats.Friendly(ex)}"); }
        };
        
        var receiptsButton = UI.IconButton("\uE889", Theme.Primary, Theme.PrimarySoft, 44, 22);
        receiptsButton.Clicked += async (_, _) =>
        {
            try { await Navigation.PushAsync(new ReceiptsPage()); }
            catch (Exception ex) { SetStatus($"Чеки не открыты: {Formats.Friendly(ex)}"); }
        };


        // Prefilled from the bridge's saved values. These entries are what the HostProvider and
        // TokenProvider delegates read.
        pcHostEntry = UI.Entry("IP ПК, например 192.168.43.20:51337", scanner.SavedHost, false);
        pcTokenEntry = UI.Entry("Код связи с ПК", scanner.SavedToken, false);
        var testLink = UI.SoftButton("Проверить связь с ПК");
        testLink.Clicked += async (_, _) =>
        {
            try
            {
                SetStatus("Проверяем связь с ПК...");
                // Only the message is shown; the success flag from the test is discarded.
                var (_, message) = await scanner.TestConnectionAsync();
                SetStatus(message);
            }
            catch (Exception ex)
            {
                SetStatus($"Проверка не удалась: {Formats.Friendly(ex)}");
            }
        };
        var discoverLink = UI.SoftButton("Найти ПК в сети");
        discoverLink.ImageSource = new FontImageSource { FontFamily = "MaterialIcons", Glyph = "\uE8B6", Color = Theme.Primary, Size = 20 };
        discoverLink.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 8);
        discoverLink.Clicked += async (_, _) =>
        {
            try
            {
                SetStatus("Ищем ПК в сети...");
                // Cannot be cancelled from this button. A null host means no desktop was found.
                var host = await scanner.DiscoverDesktopAsync(CancellationToken.None);
                if (host is null)
                {
                    SetStatus("ПК не найден. Убедитесь, что IXROTO открыт на компьютере и оба устройства в одной сети.");
                    return;
                }
                if (pcHostEntry is not null) pcHostEntry.Text = host;
                // The found host is stored under pcScannerHost and then checked with a connection
                // test, whose message is appended to the status.
                Preferences.Default.Set("pcScannerHost", host);
                SetStatus($"ПК найден: {host}. Проверяем связь...");
                var (_, message) = await scanner.TestConnectionAsync();
                SetStatus($"ПК найден: {host}. {message}");
            }
            catch (Exception ex)
            {
                SetStatus($"Поиск не удался: {Formats.Friendly(ex)}");
            }
        };
        var scanQrFromDesktop = UI.SoftButton("Сканировать QR с ПК");
        scanQrFromDesktop.ImageSource = new FontImageSource { FontFamily = "MaterialIcons", Glyph = "\uF206", Color = Theme.Primary, Size = 20 };
        scanQrFromDesktop.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 8);
        scanQrFromDesktop.Clicked += async (_, _) =>
        {
            try
            {
                // Each decoded payload is passed to ApplyPairingQrAsync without awaiting, so the
                // scanner callback returns at once.
                await ScannerPage.ShowAsync(this, payload => _ = ApplyPairingQrAsync(payload), true, false);
            }
            catch (Exception ex)
            {
                SetStatus($"Сканер не открыт: {Formats.Friendly(ex)}");
            }
        };

        // Built after posSearchEntry exists, so the first fill uses the current search text.
        posQuickList = ProductListView();

        var topBar = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
        topBar.Add(searchBar, 0, 0);
        topBar.Add(cameraButton, 1, 0);

        var topActionsRow = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8 };
        topActionsRow.Add(addFromSearchButton, 0, 0);
        topActionsRow.Add(returnToggleButton, 1, 0);

        var headerRow = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
        var titleBlock = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = "IXROTO POS", FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary },
                new Label { Text = $"{session.StoreName ?? "Аптека"} · {Formats.RoleTitle(session.Role)}", FontSize = 13, TextColor = Theme.TextSecondary }
            }
        };
        headerRow.Add(titleBlock, 0, 0);
        headerRow.Add(debtsButton, 1, 0);
        headerRow.Add(receiptsButton, 2, 0);

        // Сверху: шапка и панель ввода. Под ней — прокручиваемая область (чек + товары).
        // Снизу: итог с действиями и статус — всегда на виду.
        var topControls = new VerticalStackLayout
        {
            BackgroundColor = Colors.White,
            Children =
            {
                new VerticalStackLayout
                {
                    Padding = new Thickness(16, 14, 16, 12),
                    Spacing = 10,
                    Children = { headerRow, topBar, topActionsRow }
                },
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") }
            }
        };

        var secondaryActions = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8 };
        secondaryActions.Add(startButton, 0, 0);
        
        // Starts open or closed according to pcPanelExpanded, which survives rebuilds.
        var pcPanel = new VerticalStackLayout
        {
            Spacing = 8,
            IsVisible = pcPanelExpanded,
            Children =
            {
                UI.Muted("На desktop IXROTO откройте кассу. Внизу будет порт 51337 и код связи. Если ПК подключен к hotspot телефона, сканы пойдут локально."),
                scanQrFromDesktop,
                discoverLink,
                pcHostEntry!,
                pcTokenEntry!,
                testLink
            }
        };
        var pcToggle = UI.SoftButton("Связь с ПК");
        pcToggle.ImageSource = ExpandGlyph(pcPanelExpanded);
        pcToggle.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Right, 8);
        pcToggle.Clicked += (_, _) =>
        {
            pcPanelExpanded = !pcPanelExpanded;
            pcPanel.IsVisible = pcPanelExpanded;
            pcToggle.ImageSource = ExpandGlyph(pcPanelExpanded);
        };
        // Wrapped in a ContentView so RefreshBridgeBadge can swap the badge whenever the link
        // status changes.
        bridgeBadgeHost = new ContentView { Content = LinkBadge(scanner.LinkStatus), VerticalOptions = LayoutOptions.Center };
        var pcRow = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
        pcRow.Add(pcToggle, 0, 0);
        pcRow.Add(bridgeBadgeHost, 1, 0);

        var sessionActions = new VerticalStackLayout { Spacing = 8 };
        // The layout depends on the shift. With a shift open, start and end share a row and sync
        // gets its own row; without one, start and sync share the row.
        if (session.CurrentSessionId != Guid.Empty)
        {
            secondaryActions.Add(endButton, 1, 0);
            sessionActions.Children.Add(secondaryActions);
            sessionActions.Children.Add(syncButton);
        }
        else
        {
            secondaryActions.Add(syncButton, 1, 0);
            sessionActions.Children.Add(secondaryActions);
        }

        var bottomScroll = new VerticalStackLayout
        {
            Padding = new Thickness(16, 14, 16, 24),
            Spacing = 14,
            Children =
            {
                sessionActions,
                ownerButton,
                addFundsButton,
                UI.Card(new VerticalStackLayout
                {
                    Spacing = 8,
                    Children = { UI.TitleWithIcon("\uE8CC", Theme.AccentTeal, Theme.AccentTealSoft, "Текущий чек"), posBody, heroActions, clearButton }
                }),
                UI.Card(new VerticalStackLayout
                {
                    Spacing = 8,
                    Children = { UI.TitleWithIcon("\uF033", Theme.AccentIndigo, Theme.AccentIndigoSoft, "Товары"), UI.Muted("Введите название или штрихкод выше, чтобы найти товар по всему каталогу."), catalogStampLabel, posQuickList }
                }),
                UI.Card(new VerticalStackLayout
                {
                    Spacing = 8,
                    Children = { pcRow, pcPanel }
                })
            }
        };

        var checkoutSummaryPanel = new Grid
        {
            Padding = new Thickness(16, 10, 16, 12),
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10
        };
        var cartTotalsBlock = new VerticalStackLayout
        {
            Spacing = 1,
            VerticalOptions = LayoutOptions.Center,
            Children = { cartCountLabel, cartDiscountLabel, cartTotalLabel }
        };
        checkoutSummaryPanel.Add(cartTotalsBlock, 0, 0);
        checkoutSummaryPanel.Add(checkoutButton, 1, 0);
        var fixedCheckout = new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(20, 20, 0, 0) },
            Shadow = Theme.BarShadow(),
            Content = checkoutSummaryPanel
        };

        // Four rows: the header and search stay on top, the middle row scrolls, and the checkout
        // bar and the status line stay pinned at the bottom.
        var screen = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            }
        };
        screen.Add(topControls, 0, 0);
        screen.Add(new ScrollView { Content = bottomScroll }, 0, 1);
        screen.Add(fixedCheckout, 0, 2);
        screen.Add(BottomStatus(), 0, 3);
        Content = screen;
        // Draws the shared cart into the new posBody, then fetches a fresh catalog without waiting
        // for it.
        RenderCart();
        _ = RefreshSnapshotAndRebindAsync();
    }

    private async Task RefreshSnapshotAndRebindAsync()
    {
        // While offline, the cached catalog loaded at the start of BuildPos stays in use.
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet) return;
        var (ok, _) = await snapshots.RefreshAsync();
        // Only a successful refresh rebinds the quick list and the catalog stamp; the refresh
        // message is discarded.
        if (ok)
        {
            RefreshQuickProducts();
            UpdateCatalogStamp();
        }
    }

    /// <summary>
    /// Picks one of two icon glyphs for the PC panel toggle, depending on whether the panel is
    /// open.
    /// </summary>
    private static FontImageSource ExpandGlyph(bool expanded) => new()
    {
        FontFamily = "MaterialIcons",
        Glyph = expanded ? "\uE5CE" : "\uE5CF",
        Color = Theme.Primary,
        Size = 20
    };

    // ---------- Сканер ----------

    private async Task ShowCameraScannerAsync()
    {
        // Each decoded barcode is passed to HandleContinuousScanAsync while the scanner page is
        // shown.
        await ScannerPage.ShowAsync(this, barcode => HandleContinuousScanAsync(barcode), false, true);
    }

    private async Task HandleContinuousScanAsync(string barcode)
    {
        try
        {
            // Every scan is also sent to the paired desktop.
            ForwardScanToDesktop(barcode);
            // The lookup uses only the local catalog snapshot, so scanning works offline. An
            // unknown barcode only sets the status.
            var product = snapshots.FindOne(barcode);
            if (product is null)
            {
                SetStatus($"Товар не найден: {barcode}");
                return;
            }

            var activeUnits = product.Units.Where(x => x.IsSellable).ToList();
            // The fast path adds one unit immediately only when there is exactly one sellable unit
            // and no prescription is required. Every other product waits for the unit sheet, which
            // is opened after the scanner page closes.
            if (activeUnits.Count == 1 && !product.PrescriptionRequired)
            {
                var unit = activeUnits[0];
                // A non-positive factor counts as 1. The line's base quantity is the quantity
                // times the factor, so one unit with factor 10 makes a line of 1 unit and 10 base
                // units.
                var factor = unit.FactorToBase > 0 ? unit.FactorToBase : 1m;
                var kind = session.ReturnMode ? "Return" : "Sale";
                cart.Add(new CartLine(product.Id, product.NameRu, unit.DisplayNameRu, 1, unit.Price.Amount, 1 * factor, kind));
                try { HapticFeedback.Default.Perform(HapticFeedbackType.LongPress); } catch { /* нет вибро — не критично */ }
                RenderCart();
                SetStatus($"{(session.ReturnMode ? "Возврат" : "Добавлено")}: {product.NameRu} · 1 {unit.DisplayNameRu}.");
                return; // не включается pendingScanSheetQueue — обработка сразу
            }

            // Queued for ProcessPendingScanProductsAsync, which OnAppearing starts once this page
            // shows again.
            pendingScanSheetQueue.Add(product);
            SetStatus($"{product.NameRu}: уточним единицу после закрытия сканера.");
        }
        catch (Exception ex)
        {
            SetStatus($"Скан не обработан: {Formats.Friendly(ex)}");
        }
    }

    /// <summary>
    /// Fire-and-forget, so the local cart update is not held up by the network call.
    /// ForwardScanCoreAsync drops any failure.
    /// </summary>
    private void ForwardScanToDesktop(string barcode) => _ = ForwardScanCoreAsync(barcode);

    private async Task ForwardScanCoreAsync(string barcode)
    {
        try { await scanner.SendScanAsync(barcode, false); }
        catch { }
    }

    /// <summary>
    /// Opens the unit sheet, one after another, for each product queued while the
    /// scanner was open. The short delay lets the closing page settle first.
    /// </summary>
    private async Task ProcessPendingScanProductsAsync()
    {
        // A call made while the loop is still running returns at once. The running loop still
        // picks up products added in the meantime, because it checks the count on each pass.
        if (processingPendingSheets) return;
        processingPendingSheets = true;
        try
        {
            await Task.Delay(250);
            while (pendingScanSheetQueue.Count > 0)
            {
                var product = pendingScanSheetQueue[0];
                // Each product is removed before its sheet opens, so a product whose sheet throws
                // is not retried. An exception stops the loop, and the remaining products stay
                // queued for the next appearance.
                pendingScanSheetQueue.RemoveAt(0);
                await AddProductViaSheetAsync(product); // один штрихкод, но далее ручной ввод в нужной единице
            }
        }
        catch (Exception ex)
        {
            SetStatus($"Не удалось добавить товар: {Formats.Friendly(ex)}");
        }
        finally { processingPendingSheets = false; }
    }

    private async Task ApplyPairingQrAsync(string payload)
    {
        try
        {
            // Any payload that TryParsePairingQr cannot read yields null and only a status
            // message.
            var parsed = ScannerBridge.TryParsePairingQr(payload);
            if (parsed is null)
            {
                SetStatus("Это не QR-код IXROTO.");
                return;
            }
            if (pcTokenEntry is not null) pcTokenEntry.Text = parsed.Token;
            // The first host in the QR fills the entry. The self-test page can report a different
            // working host through the callback below.
            if (pcHostEntry is not null) pcHostEntry.Text = parsed.Hosts[0];
            // Only the token is saved to preferences on this path; the discover button is what
            // saves a host.
            Preferences.Default.Set("pcScannerToken", parsed.Token);
            await Navigation.PushModalAsync(new BridgeSelfTestPage(scanner, parsed, (ok, host, message) =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (host is not null && pcHostEntry is not null) pcHostEntry.Text = host;
                    SetStatus(message);
                });
            }));
        }
        catch (Exception ex)
        {
            SetStatus($"QR не применён: {Formats.Friendly(ex)}");
        }
    }

    // ---------- Товары ----------

    private VerticalStackLayout ProductListView()
    {
        var list = new VerticalStackLayout { Spacing = 8 };
        PopulateQuickProducts(list, posSearchEntry?.Text);
        return list;
    }

    private void RefreshQuickProducts()
    {
        // Nothing is refreshed before BuildPos has created the list.
        if (posQuickList is null) return;
        PopulateQuickProducts(posQuickList, posSearchEntry?.Text);
    }

    private void PopulateQuickProducts(VerticalStackLayout list, string? query)
    {
        list.Children.Clear();
        // An empty catalog snapshot shows a hint instead of search results.
        if (snapshots.Products.Count == 0)
        {
            list.Children.Add(UI.Muted("Товары не загружены. Войдите онлайн или обновите справочник."));
            return;
        }
        var trimmed = query?.Trim();
        // Requests 41 results so that more than 40 matches can be detected while only 40 are
        // shown. With 41 matches, 40 rows appear plus the narrow-your-search hint.
        var matches = snapshots.Search(trimmed, 41);
        // Products on the sales floor are pinned first.
        var display = matches.OrderByDescending(p => snapshots.IsOnSalesFloor(p.Id)).Take(40).ToList();
        if (display.Count == 0)
        {
            list.Children.Add(UI.Muted($"Ничего не найдено: {trimmed}"));
        }
        else foreach (var item in display)
        {
            var priceLabel = new Label
            {
                Text = $"{Formats.PrimaryPrice(item):0.##} TJS",
                TextColor = Theme.Primary,
                FontAttributes = FontAttributes.Bold,
                FontSize = 15,
                VerticalOptions = LayoutOptions.Center
            };
            var badges = new HorizontalStackLayout { Spacing = 6, VerticalOptions = LayoutOptions.Center };
            if (snapshots.IsOnSalesFloor(item.Id))
                badges.Children.Add(Badge.Success("Витрина"));
            if (item.PrescriptionRequired) badges.Children.Add(Badge.Danger("Rx"));
            badges.Children.Add(priceLabel);
            // Tapping a row opens the unit sheet for that product through AddProduct.
            list.Children.Add(new ListRow(
                title: item.NameRu,
                trailing: badges,
                accent: null,
                onTap: () => AddProduct(item),
                leading: new Avatar(item.NameRu)));
        }
        if (matches.Count > 40)
            list.Children.Add(UI.Muted("Показаны первые 40. Уточните поиск."));
    }

    private void AddProductByQuery(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            SetStatus("Введите название или штрихкод.");
            return;
        }
        var text = query.Trim();
        // Unlike the scanner fast path, a match found here always goes through the unit sheet.
        var product = snapshots.FindOne(text);
        if (product is null)
        {
            SetStatus($"Товар не найден: {text}");
            scanner.QueueScan(text); // unmatched text still goes to the desktop's scanner
            return;
        }
        AddProduct(product);
    }

    /// <summary>
    /// async void because it is called from tap handlers. The catch keeps failures here, since
    /// there is no task a caller could observe.
    /// </summary>
    private async void AddProduct(ProductDto product)
    {
        try
        {
            await AddProductViaSheetAsync(product);
        }
        catch (Exception ex)
        {
            SetStatus($"Не удалось добавить товар: {Formats.Friendly(ex)}");
        }
    }

    private async Task AddProductViaSheetAsync(ProductDto product)
    {
        // Falls back to a single Штука name when the product has no sellable units. The sheet
        // therefore always has at least one chip, and unitNames[0] exists.
        var unitNames = product.Units.Where(x => x.IsSellable).Select(x => x.DisplayNameRu).DefaultIfEmpty("Штука").ToArray();
        var result = await ShowAddToCartSheetAsync(product, unitNames);
        // A null result is treated as a cancel, and nothing is added.
        if (result is null) return;

        var (unit, quantityText) = result.Value;

        // The comma is turned into a dot and the text is parsed with the invariant culture, so
        // "1,5" and "1.5" both give 1.5. Empty, non-numeric, zero or negative input is rejected.
        if (!decimal.TryParse(quantityText?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var qty) || qty <= 0)
        {
            SetStatus("Количество не принято.");
            return;
        }

        // Picks the sellable unit with the chosen name, else the first sellable unit, else a
        // synthesized unit with factor 1 priced at the product's base price. The last case covers
        // the fallback name used when no sellable unit exists.
        var selected = product.Units.FirstOrDefault(x => x.DisplayNameRu == unit && x.IsSellable)
                       ?? product.Units.FirstOrDefault(x => x.IsSellable)
                       ?? new ProductUnitDto(Guid.NewGuid(), product.Id, 5, unit, 1m, true, product.BasePrice);
        var factor = selected.FactorToBase > 0 ? selected.FactorToBase : 1m;
        var kind = session.ReturnMode ? "Return" : "Sale";
        // The quantity stays in the chosen unit, while the base amount converts it: 2 of a unit
        // with factor 10 gives 20.
        cart.Add(new CartLine(product.Id, product.NameRu, selected.DisplayNameRu, qty, selected.Price.Amount, qty * factor, kind));
        RenderCart();
        SetStatus($"{(session.ReturnMode ? "Возврат" : "Добавлено")}: {product.NameRu} · {qty:0.###} {selected.DisplayNameRu}.");
    }

    /// <summary>
    /// Sheet for adding a product: unit chips, a quantity stepper and an explicit confirm.
    /// </summary>
    private Task<(string Unit, string Quantity)?> ShowAddToCartSheetAsync(ProductDto product, string[] unitNames)
    {
        // Handed to BottomSheet.ShowAsync together with the content. Within this method only the
        // confirm button sets a result.
        var completion = new TaskCompletionSource<(string, string)?>();
        // unitNames is never empty here (see AddProductViaSheetAsync), so the first unit is
        // preselected.
        var selectedUnit = unitNames[0];

        var chips = new FlexLayout { Wrap = FlexWrap.Wrap, Direction = FlexDirection.Column, JustifyContent = FlexJustify.Start };
        var chipButtons = new List<(Border Border, Label Label, string Unit)>();
        foreach (var unit in unitNames)
        {
            var label = new Label
            {
                Text = unit,
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center
            };
            var chip = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 999 },
                Padding = new Thickness(16, 10),
                Margin = new Thickness(0, 0, 8, 8),
                Content = label
            };
            var capturedUnit = unit;
            chip.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // A chip tap only changes the selected unit and recolours every chip. Nothing
                    // is committed until confirm.
                    selectedUnit = capturedUnit;
                    RefreshChipStyles(chipButtons, selectedUnit);
                })
            });
            chipButtons.Add((chip, label, unit));
            chips.Add(chip);
        }
        RefreshChipStyles(chipButtons, selectedUnit);

        var quantityEntry = new Entry
        {
            Text = "1",
            Keyboard = Keyboard.Numeric,
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.TextPrimary,
            BackgroundColor = Colors.Transparent,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center
        };
        decimal CurrentQuantity()
        {
            // Empty, invalid or non-positive text counts as 1 for stepping.
            return decimal.TryParse(quantityEntry.Text?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var q) && q > 0 ? q : 1m;
        }
        void StepQuantity(decimal delta)
        {
            var next = CurrentQuantity() + delta;
            // Stepping never goes below 1: from 0.5, minus gives -0.5, which is clamped to 1. A
            // typed value below 1, such as 0.5, is still accepted at confirm, because only the
            // stepper clamps.
            quantityEntry.Text = (next < 1 ? 1m : next).ToString("0.###", CultureInfo.InvariantCulture);
        }
        var minusButton = UI.IconButton("\uE15B", Theme.TextPrimary, Theme.Field, 48, 22);
        minusButton.Clicked += (_, _) => StepQuantity(-1m);
        var plusButton = UI.IconButton("\uE145", Colors.White, Theme.Primary, 48, 22);
        plusButton.Clicked += (_, _) => StepQuantity(1m);
        var stepper = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12
        };
        stepper.Add(minusButton, 0, 0);
        stepper.Add(new Border
        {
            BackgroundColor = Theme.Field,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 14 },
            HeightRequest = 48,
            Content = quantityEntry
        }, 1, 0);
        stepper.Add(plusButton, 2, 0);

        var stack = new VerticalStackLayout { Spacing = 12 };
        stack.Children.Add(UI.Muted("Единица"));
        stack.Children.Add(chips);
        stack.Children.Add(UI.Muted(session.ReturnMode ? "Сколько вернуть:" : "Сколько продать:"));
        stack.Children.Add(stepper);

        // Prescription-only goods need two taps: the first confirms the
        // prescription, only the second adds the line.
        var rxConfirmed = !product.PrescriptionRequired;
        if (product.PrescriptionRequired)
        {
            var rxNotice = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
                ColumnSpacing = 10
            };
            rxNotice.Add(new Icon("\uE002", 22, Theme.AccentRose), 0, 0);
            rxNotice.Add(new Label { Text = "Рецептурный товар: отпускается по рецепту.", TextColor = Theme.AccentRose, FontSize = 13, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.WordWrap, VerticalOptions = LayoutOptions.Center }, 1, 0);
            stack.Children.Add(new Border
            {
                BackgroundColor = Theme.AccentRoseSoft,
                StrokeThickness = 0,
                Padding = new Thickness(12),
                StrokeShape = new RoundRectangle { CornerRadius = 12 },
                Content = rxNotice
            });
        }

        var confirm = UI.PrimaryButton(rxConfirmed ? "В чек" : "Подтвердить рецепт");
        if (!rxConfirmed) confirm.BackgroundColor = Theme.AccentRose;
        confirm.Clicked += (_, _) =>
        {
            // On a prescription product the first tap only switches the button to its normal add
            // state; the result is set on the next tap.
            if (!rxConfirmed)
            {
                rxConfirmed = true;
                confirm.Text = "В чек";
                confirm.BackgroundColor = Theme.Primary;
                return;
            }
            // The raw entry text is returned unparsed, and AddProductViaSheetAsync validates it.
            completion.TrySetResult((selectedUnit, quantityEntry.Text ?? string.Empty));
        };
        stack.Children.Add(confirm);

        return BottomSheet.ShowAsync(this, product.NameRu, stack, completion);
    }

    private static void RefreshChipStyles(IReadOnlyList<(Border Border, Label Label, string Unit)> chips, string selectedUnit)
    {
        foreach (var (border, label, unit) in chips)
        {
            // The selected chip gets the primary colour with white text; the others get the field
            // colour with normal text.
            var selected = unit == selectedUnit;
            border.BackgroundColor = selected ? Theme.Primary : Theme.Field;
            label.TextColor = selected ? Colors.White : Theme.TextPrimary;
        }
    }

    private void RenderCart()
    {
        // Does nothing until BuildPos has created the container and labels.
        if (posBody is null || cartTotalLabel is null || cartCountLabel is null) return;
        posBody.Children.Clear();
        if (cart.Count == 0)
        {
            // An empty cart always drops the stored discount, so a discount never carries into a
            // receipt started from empty.
            cartDiscount = decimal.Zero;
            posBody.Children.Add(new EmptyStateView("\uE8CC", "Чек пустой."));
        }
        else foreach (var item in cart)
        {
            var removeButton = UI.GhostCloseButton();
            removeButton.Clicked += (_, _) =>
            {
                // Removes this line from the shared cart and redraws the whole list and the
                // totals.
                cart.Remove(item);
                RenderCart();
            };
            var badges = new HorizontalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
            if (item.Kind == "Return") badges.Children.Add(Badge.Danger("Возврат"));
            badges.Children.Add(new Label { Text = $"{item.Total:0.##} TJS", FontAttributes = FontAttributes.Bold, FontSize = 15, TextColor = Theme.TextPrimary, VerticalOptions = LayoutOptions.Center });
            badges.Children.Add(removeButton);
            posBody.Children.Add(new ListRow(
                title: item.ProductName,
                subtitle: $"{item.Quantity:0.###} {item.UnitName} · {item.UnitPrice:0.##} TJS",
                trailing: badges,
                leading: new Avatar(item.ProductName)));
        }
        // Example: lines of 60 and 40 with a discount of 15 show a total of 85. If lines are
        // removed until the sum is 10, the stored 15 is ignored and 10 is shown.
        var gross = cart.Sum(x => x.Total);
        var discount = EffectiveDiscount(gross);
        cartCountLabel.Text = $"Позиции: {cart.Count}";
        cartTotalLabel.Text = $"Итого: {gross - discount:0.##} TJS";
        if (cartDiscountLabel is not null)
        {
            cartDiscountLabel.IsVisible = discount > decimal.Zero;
            cartDiscountLabel.Text = $"Скидка: {discount:0.##} TJS";
        }
        if (holdButton is not null)
        {
            // Hold is offered only for a non-empty cart, and resume only while a receipt is held.
            holdButton.IsVisible = cart.Count > 0;
        }
        if (resumeButton is not null)
        {
            resumeButton.IsVisible = heldCart.Count > 0;
            resumeButton.Text = $"Вернуть чек ({heldCart.Count})";
        }
    }

    /// <summary>
    /// The discount counts only when it is strictly between zero and gross, so a zero or negative
    /// gross, as with returns, always yields zero.
    /// </summary>
    private static decimal EffectiveDiscount(decimal gross) => cartDiscount > decimal.Zero && cartDiscount < gross ? cartDiscount : decimal.Zero;

    private async Task CheckoutAsync()
    {
        // A checkout already in progress makes further taps return right away.
        if (checkingOut) return;
        if (cart.Count == 0)
        {
            SetStatus("Чек пустой.");
            return;
        }
        checkingOut = true;
        try { await CheckoutCoreAsync(); }
        finally { checkingOut = false; }
    }

    private async Task CheckoutCoreAsync()
    {
        // Any exception from the checkout steps becomes a status message. The cart is left as it
        // was when the failure happens before the cart is cleared.
        try { await CheckoutCoreInnerAsync(); }
        catch (Exception ex) { SetStatus($"Не удалось сохранить чек: {Formats.Friendly(ex)}"); }
    }

    private async Task CheckoutCoreInnerAsync()
    {
        var gross = cart.Sum(line => line.Total);
        // A negative sum, such as a cart of only return lines, is treated as a refund and skips
        // the payment sheet.
        var isRefund = gross < decimal.Zero;
        string? selected;
        if (isRefund)
        {
            selected = "Refund";
        }
        else
        {
            selected = await ShowPaymentMethodSheetAsync();
        }
        // A null or blank result, or the cancel label, stops checkout with the cart intact.
        if (string.IsNullOrWhiteSpace(selected) || selected == "Отмена") return;
        // Checked again because the cart can be emptied while the sheet is open.
        if (cart.Count == 0)
        {
            SetStatus("Чек пустой.");
            return;
        }
        gross = cart.Sum(line => line.Total); // The cart could have changed while the payment sheet was open
        // Refunds never carry a discount.
        var discount = isRefund ? decimal.Zero : EffectiveDiscount(gross);
        var total = gross - discount;

        // Maps the tapped tile text to a payment code; Наличные and any other text fall through to
        // Cash.
        string paymentMethod = selected switch { "Карта" => "Card", "В долг" => "Debt", "Refund" => "Refund", _ => "Cash" };
        decimal amountReceived = total;
        if (paymentMethod == "Debt")
        {
            // A debt sale needs a debtor. The typed name or phone is embedded in the method
            // string, and nothing counts as received.
            var debtorInput = await DisplayPromptAsync("Продажа в долг", "Имя или телефон должника", "Сохранить", "Отмена");
            if (string.IsNullOrWhiteSpace(debtorInput))
            {
                SetStatus("Долг не оформлен: нужно имя или телефон должника.");
                return;
            }
            amountReceived = 0m;
            paymentMethod = "Debt:" + debtorInput.Trim();
        }

        // A new receipt id for each checkout. The shift id is sent as null when no shift is open.
        var receiptId = Guid.NewGuid();
        var storeId = session.StoreId;
        var createdAt = DateTimeOffset.UtcNow;
        // The lines are copied into an array, so clearing the cart below does not empty the sale
        // being sent or queued.
        var lines = cart.ToArray();
        var sale = new PendingMobileSale(
            receiptId, storeId, createdAt, lines, total,
            session.CurrentSessionId == Guid.Empty ? null : session.CurrentSessionId,
            amountReceived, paymentMethod, discount);
        var sent = false;
        // The desktop hand-off is tried first when a link is configured. If there is no link, or
        // the hand-off reports failure, the sale goes to the offline queue instead.
        if (scanner.IsConfigured) (sent, _) = await scanner.SendSaleAsync(sale);
        if (!sent)
        {
            queue.EnqueueSale(sale);
        }
        cart.Clear();
        cartDiscount = decimal.Zero;
        // Return mode ends with the receipt, and the toggle is redrawn to match.
        session.ReturnMode = false;
        RefreshReturnToggle();
        RenderCart();
        if (sent)
            SetStatus("Чек передан на кассу ПК.");
        else
        {
            SetStatus(isRefund ? "Возврат сохранён локально." : "Продажа сохранена локально.");
            // A locally saved sale triggers a sync right away, not silently, so the sync's own
            // message replaces the saved notice.
            await SyncPendingSalesAsync(silent: false);
        }
    }

    private void RefreshReturnToggle()
    {
        if (returnToggleButton is null) return;
        returnToggleButton.Text = session.ReturnMode ? "Режим: ВОЗВРАТ" : "Режим: продажа";
        returnToggleButton.BackgroundColor = session.ReturnMode ? Theme.AccentRoseSoft : Theme.AccentTealSoft;
        returnToggleButton.TextColor = session.ReturnMode ? Theme.AccentRose : Theme.Primary;
    }

    private Task<string?> ShowPaymentMethodSheetAsync()
    {
        var completion = new TaskCompletionSource<string?>();
        // Gross is fixed when the sheet opens, and the discount prompt validates against this
        // value.
        var gross = cart.Sum(line => line.Total);
        var totalLabel = new Label { FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary };
        var discountCaption = new Label { FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Theme.AccentAmber };
        void RefreshTotalLabel()
        {
            var discount = EffectiveDiscount(gross);
            totalLabel.Text = $"К оплате: {gross - discount:0.##} TJS";
            discountCaption.IsVisible = discount > decimal.Zero;
            discountCaption.Text = $"Скидка: {discount:0.##} TJS";
        }
        RefreshTotalLabel();

        // Tapping a tile completes the sheet with its visible text, which CheckoutCoreInnerAsync
        // then maps to a payment code.
        Microsoft.Maui.Controls.View Tile(string glyph, Color strong, Color soft, string text) => new ListRow(
            title: text,
            chevron: true,
            onTap: () => completion.TrySetResult(text),
            leading: new IconChip(glyph, strong, soft, 48));

        void ShowDiscountPrompt()
        {
            // Not awaited, so the sheet stays open while the prompt runs. After a valid entry, the
            // sheet's total is refreshed through the callback.
            _ = PromptDiscountAsync(gross, RefreshTotalLabel);
        }

        var stack = new VerticalStackLayout { Spacing = 4 };
        stack.Children.Add(totalLabel);
        stack.Children.Add(discountCaption);
        stack.Children.Add(new ListRow(
            title: "Скидка",
            subtitle: "Уменьшить сумму чека вручную",
            chevron: true,
            onTap: ShowDiscountPrompt,
            leading: new IconChip("\uEB58", Theme.AccentAmber, Theme.AccentAmberSoft, 48)));
        stack.Children.Add(Tile("\uEF63", Theme.AccentTeal, Theme.AccentTealSoft, "Наличные"));
        stack.Children.Add(Tile("\uE870", Theme.AccentIndigo, Theme.AccentIndigoSoft, "Карта"));
        stack.Children.Add(Tile("\uE7FD", Theme.AccentAmber, Theme.AccentAmberSoft, "В долг"));
        return BottomSheet.ShowAsync(this, "Оплата", stack, completion);
    }

    private async Task PromptDiscountAsync(decimal gross, Action refreshSheet)
    {
        try
        {
            // Prefills the current discount, formatted with the invariant culture, when one is
            // set.
            var discountText = await DisplayPromptAsync(
                "Скидка",
                $"Сумма скидки TJS — больше 0 и меньше {gross:0.##}. Введите 0, чтобы снять скидку.",
                "Применить", "Отмена",
                keyboard: Keyboard.Numeric,
                initialValue: cartDiscount > decimal.Zero ? cartDiscount.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty);
            // Cancel returns null and leaves the discount unchanged.
            if (discountText is null) return;
            // Accepts 0, which removes the discount, and any value below gross. With a gross of
            // 100, 15 is stored, while 100 or -5 is rejected.
            if (!Formats.TryParseDecimal(discountText, out var discount) || discount < decimal.Zero || discount >= gross)
            {
                SetStatus("Скидка не принята: больше нуля и меньше суммы чека.");
                return;
            }
            cartDiscount = discount;
            refreshSheet();
            // Both the open sheet and the cart footer then show the new total.
            RenderCart();
            SetStatus(discount > decimal.Zero ? $"Скидка применена: {discount:0.##} TJS." : "Скидка снята.");
        }
        catch (Exception ex)
        {
            SetStatus($"Скидка не применена: {Formats.Friendly(ex)}");
        }
    }


    private async Task OwnerWithdrawAsync()
    {
        var amountText = await DisplayPromptAsync("Изъятие владельца", "Сумма изъятия TJS", "Далее", "Отмена", keyboard: Keyboard.Numeric);
        // Cancel returns null and ends the flow without a message.
        if (amountText is null) return;
        if (!Formats.TryParseDecimal(amountText, out var amount) || amount <= 0m)
        {
            SetStatus("Сумма не принята.");
            return;
        }
        // Cancelling this prompt returns null, which, like blank text, sends no comment.
        var comment = await DisplayPromptAsync("Изъятие владельца", "Комментарий (необязательно)", "Сохранить", "Пропустить");
        try
        {
            // Posted straight to the server as an Expense entry. There is no offline queue here,
            // so any exception is reported as a connection failure.
            using var response = await api.PostAsJsonRawAsync("/api/mobile/finance/entries", new FinanceEntryCreateRequest(
                session.StoreId, "Expense", "Изъятие владельца", amount,
                string.IsNullOrWhiteSpace(comment) ? null : comment.Trim()));
            if (!response.IsSuccessStatusCode)
            {
                var message = await Formats.ReadErrorAsync(response, "Изъятие не оформлено.");
                SetStatus(message);
                return;
            }
            SetStatus($"Изъятие оформлено: {amount:0.##} TJS.");
        }
        catch (Exception ex)
        {
            SetStatus($"Нет связи: изъятие доступно только онлайн. {Formats.Friendly(ex)}");
        }
    }

    private async Task StartMobileSessionAsync()
    {
        // Opening a shift requires a logged-in user with a store.
        if (string.IsNullOrWhiteSpace(session.AccessToken) || session.StoreId == Guid.Empty)
        {
            SetStatus("Сначала войдите в IXROTO.");
            return;
        }
        if (session.CurrentSessionId != Guid.Empty)
        {
            SetStatus("Смена уже открыта.");
            return;
        }
        // The id is created here, so the same id is used whether the shift opens on the server or
        // only locally.
        var newSessionId = Guid.NewGuid();
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            // Without internet the shift opens locally and a start event is queued.
            OpenLocalSession(newSessionId, "Смена открыта офлайн. Продажи привяжутся к кассиру после синхронизации.");
            return;
        }
        try
        {
            using var response = await api.PostAsJsonRawAsync("/api/sessions/start",
                                                              new { StoreId = session.StoreId, SessionId = newSessionId, DeviceId = session.DeviceId(), DeviceName = DeviceInfo.Current.Name + " Android" });
            // A rejected request leaves the shift closed and only shows the server's error.
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Смена не начата."));
                return;
            }
            session.CurrentSessionId = newSessionId;
            session.CashierSessionStarted = true;
            StartHeartbeatIfActive();
            // Rebuilt so the shift buttons reflect the open shift.
            BuildPos();
            SetStatus("Смена открыта. POS готов.");
        }
        catch (Exception ex)
        {
            // Any exception, such as a network failure, falls back to a local shift with the same
            // id.
            OpenLocalSession(newSessionId, $"Сервер недоступен: смена открыта офлайн. {Formats.Friendly(ex)}");
        }
    }

    private void OpenLocalSession(Guid sessionId, string message)
    {
        // Queues a start event stamped with the current UTC time, so the shift can be reported
        // when the queue syncs.
        queue.EnqueueSessionEvent(new PendingSessionEvent(sessionId, session.StoreId, session.UserId,
            session.DeviceId(), DeviceInfo.Current.Name + " Android", DateTimeOffset.UtcNow, "start"));
        session.CurrentSessionId = sessionId;
        session.CashierSessionStarted = true;
        StartHeartbeatIfActive();
        BuildPos();
        SetStatus(message);
    }

    private async Task EndMobileSessionAsync()
    {
        if (session.CurrentSessionId == Guid.Empty)
        {
            SetStatus("Смена не открыта.");
            return;
        }
        // Nothing happens unless the user confirms.
        if (!await DisplayAlert("Завершить смену", "Закрыть текущую смену?", "Да", "Отмена")) return;
        // Captured before the session is cleared, so the request or queued event names the shift
        // being closed.
        var closingSessionId = session.CurrentSessionId;
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            CloseLocalSession(closingSessionId, "Смена завершена офлайн. Закрытие отправится при синхронизации.");
            return;
        }
        try
        {
            using var response = await api.PostAsJsonRawAsync("/api/sessions/end",
                                                              new { SessionId = closingSessionId, PendingSales = queue.PendingSales.Count, Note = (string?)null });
            // If the server rejects the end, the shift stays open locally.
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Смена не завершена."));
                return;
            }
            session.CurrentSessionId = Guid.Empty;
            session.CashierSessionStarted = false;
            // Clearing the id would also make the next heartbeat tick stop the timer, but it is
            // stopped here directly.
            heartbeatTimer?.Stop();
            BuildPos();
            SetStatus("Смена завершена.");
        }
        catch (Exception ex)
        {
            CloseLocalSession(closingSessionId, $"Сервер недоступен: смена завершена офлайн. {Formats.Friendly(ex)}");
        }
    }

    private void CloseLocalSession(Guid sessionId, string message)
    {
        // Queues an end event for the closed shift, mirroring OpenLocalSession.
        queue.EnqueueSessionEvent(new PendingSessionEvent(sessionId, session.StoreId, session.UserId,
            session.DeviceId(), DeviceInfo.Current.Name + " Android", DateTimeOffset.UtcNow, "end"));
        session.CurrentSessionId = Guid.Empty;
        session.CashierSessionStarted = false;
        heartbeatTimer?.Stop();
        BuildPos();
        SetStatus(message);
    }

    private async Task SyncPendingSalesAsync(bool silent = false)
    {
        // Only the message is used, and a null message leaves the status as it was.
        var (_, message) = await queue.SyncPendingSalesAsync(silent);
        if (message is not null) SetStatus(message);
    }

    // ---------- Общий хром ----------

    private static Badge LinkBadge(BridgeLinkStatus status) => status switch
    {
        BridgeLinkStatus.Connected => Badge.Success("Подключено"),
        BridgeLinkStatus.Failed => Badge.Danger("Нет связи"),
        _ => Badge.Neutral("Не проверено")
    };

    private void RefreshBridgeBadge()
    {
        // Swaps in a new badge for the bridge's current status: connected, failed, or anything
        // else shown as not checked.
        if (bridgeBadgeHost is not null) bridgeBadgeHost.Content = LinkBadge(scanner.LinkStatus);
    }

    /// <summary>
    /// Only called from BuildPos after both labels exist, so the fallback labels are not used
    /// there.
    /// </summary>
    private Microsoft.Maui.Controls.View BottomStatus() => new VerticalStackLayout
    {
        Children =
        {
            new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
            new Border
            {
                BackgroundColor = Colors.White,
                StrokeThickness = 0,
                Padding = new Thickness(14, 10),
                Content = new VerticalStackLayout
                {
                    Spacing = 2,
                    Children = { syncHintLabel ?? new Label { IsVisible = false }, statusLabel ?? UI.Muted("Готово.") }
                }
            }
        }
    };

    /// <summary>
    /// Also subscribed to the queue's StatusChanged event, so queue messages appear in the same
    /// status line.
    /// </summary>
    private void SetStatus(string message)
    {
        if (statusLabel is not null) statusLabel.Text = message;
    }

    /// <summary>
    /// Adapts the queue's message-carrying event; the message itself is ignored.
    /// </summary>
    private void RefreshSyncHint(string _) => UpdateSyncHint();

    private void UpdateSyncHint()
    {
        if (syncHintLabel is null) return;
        // Counts queued sales plus queued receipts. A null hint from Formats.SyncHint hides the
        // label.
        var pending = queue.PendingSales.Count + queue.PendingReceipts.Count;
        var offline = Connectivity.Current.NetworkAccess != NetworkAccess.Internet;
        var hint = Formats.SyncHint(pending, offline);
        syncHintLabel.Text = hint ?? string.Empty;
        syncHintLabel.IsVisible = hint is not null;
    }

    private void UpdateCatalogStamp()
    {
        if (catalogStampLabel is null) return;
        // The stamp shows only once products are loaded, using the cache time stored for
        // snapshotLots.
        var stamp = snapshots.Products.Count > 0
            ? Formats.CacheStamp(AppServices.Get<IMobileLocalStore>().GetCacheUpdatedAt("snapshotLots"))
            : null;
        catalogStampLabel.Text = stamp ?? string.Empty;
        catalogStampLabel.IsVisible = stamp is not null;
    }
}
