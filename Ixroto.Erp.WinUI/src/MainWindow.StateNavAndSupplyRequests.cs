/*
 * Holds the main window's session, navigation and supply-marketplace state, builds the navigation
 * rail, renders incoming marketplace supply requests as cards and keeps a pending-request count on
 * the requests nav entry. The constructor sets up the HTTP clients and shows the logged-out state
 * without building navigation. BuildNav turns the grouped model from BuildNavModel into buttons
 * and refills the nav dictionaries. UpdateSupplyRequestsBadge later reads the SupplyRequests label
 * from those dictionaries. The model depends on sessionKind and supplier-mode status, so BuildNav
 * has to be called again whenever either changes. The badge timer refreshes the count every minute
 * until it is stopped.
 */
using System.IO;
using Ixroto.Application.Erp;
using Ixroto.Application.Suppliers;
using Ixroto.Domain;
using Ixroto.Application.Chat;
using Ixroto.Infrastructure.Http;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    // Входящие заявки аптек маркетплейса.
    private IReadOnlyList<MarketplaceOrderDto> supplyRequests = Array.Empty<MarketplaceOrderDto>();

    /// <summary>
    /// Set by a field initializer, so it is computed once per window instance before the
    /// constructor body runs.
    /// </summary>
    private readonly string deviceId = GetOrCreateDeviceId();

    private IReadOnlyList<ErpSupplierLinkDto> supplierLinks = Array.Empty<ErpSupplierLinkDto>();

    private IReadOnlyList<DistributionOrderDto> distributionOrders = Array.Empty<DistributionOrderDto>();
    /// <summary>Current roster role of the signed-in business user.</summary>
    private UserRole currentUserRole = UserRole.Pharmacist;

    /// <summary>Только владелец/админ ведёт аптеки, сотрудников, справочники и настройки.</summary>
    private bool CanManage => currentUserRole is UserRole.Owner or UserRole.Admin;

    /// <summary>
    /// These dictionaries are keyed by nav entry and are cleared at the start of every BuildNav
    /// call. Entries from an earlier session or mode therefore cannot survive a rebuild.
    /// </summary>
    private readonly Dictionary<ErpNav, Button> navButtons = new();
    private readonly Dictionary<ErpNav, TextBlock> navLabels = new();
    /// <summary>
    /// Keeps each entry's plain title, so the badge suffix replaces the old one instead of piling
    /// up. For example, "Заявки" with 3 pending becomes "Заявки (3)" and goes back to "Заявки" at
    /// 0.
    /// </summary>
    private readonly Dictionary<ErpNav, string> navBaseLabels = new();
    private readonly Dictionary<ErpNav, FrameworkElement> navSections = new();

    // ---- Supply marketplace ----
    private IReadOnlyList<MarketplaceSupplierDto> mpSuppliers = Array.Empty<MarketplaceSupplierDto>();
    private IReadOnlyList<MarketplaceOrderDto> mpOrders = Array.Empty<MarketplaceOrderDto>();

    /// <summary>Своя аптека как поставщик.</summary>
    private IReadOnlyList<SupplierLinkDto> supplierOwnLinks = Array.Empty<SupplierLinkDto>();
    private IReadOnlyList<DistributionOrderDto> supplierOwnOrders = Array.Empty<DistributionOrderDto>();
    private IReadOnlyList<ExternalOrderDto> supplierExternalOrders = Array.Empty<ExternalOrderDto>();
    /// <summary>
    /// The fields are readonly but the lists are mutable, so draft lines are added and removed
    /// while the list instance stays the same.
    /// </summary>
    private readonly List<DistributionOrderLineRequest> supplierDraftLines = new();
    private readonly List<ExternalOrderLineRequest> externalDraftLines = new();
    private IReadOnlyList<ExternalRecipientDto> externalRecipients = Array.Empty<ExternalRecipientDto>();
    private IReadOnlyList<SupplierCatalogOfferDto> supplierOffers = Array.Empty<SupplierCatalogOfferDto>();
    /// <summary>
    /// Pairs each catalog offer with the TextBox rendered for it, so the entered text can be read
    /// back per offer.
    /// </summary>
    private readonly List<(SupplierCatalogOfferDto Offer, TextBox Box)> mpOfferInputs = new();

    /// <summary>
    /// This is false while supplierModeStatus is null, so the supply marketplace entries are left
    /// out of the nav until a status with Enabled set has been loaded.
    /// </summary>
    private bool SupplierModeEnabled => supplierModeStatus?.Enabled == true;

    /// <summary>
    /// Each tuple ties a check box to the product and replenishment line it selects.
    /// </summary>
    private readonly List<(CheckBox Check, Guid ProductId, ReplenishmentLineDto Line)> erpReplenishChecks = new();
    private readonly List<(Guid ProductId, string Name, TextBox Box)> erpPriceItems = new();
    private readonly List<(CheckBox Check, Guid PharmacyId)> erpPriceStoreChecks = new();
    private IReadOnlyList<ChatThreadDto> chatThreads = Array.Empty<ChatThreadDto>();
    private readonly HashSet<long> chatSeenSeqs = [];

    /// <summary>
    /// The dashboard period in days starts at 7. Each period toggle button is stored with the day
    /// count it stands for.
    /// </summary>
    private int erpDashboardDays = 7;
    private readonly List<(ToggleButton Button, int Days)> erpDashboardPeriodButtons = new();

    private IReadOnlyList<PharmacyDto> erpDisabledStores = Array.Empty<PharmacyDto>();

    public MainWindow()
    {
        InitializeComponent();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "ixroto.ico"));
        IxrotoWindowSizing.Apply(this, "erp", 1560, 950, 1080, 680);
        // Without IXROTO_API_URL the window talks to a local API on port 5133.
        apiBase = Environment.GetEnvironmentVariable("IXROTO_API_URL") ?? "http://localhost:5133";
        businessId = ResolveBusinessId();
        // Creates two separate HttpClient instances with the same base address: one for launcher
        // calls and one wrapped by the sync client. A value in IXROTO_API_URL that is not an
        // absolute URI makes the Uri constructor throw here, while the window is being created.
        launcherHttp = new HttpClient { BaseAddress = new Uri(apiBase) };
        syncClient = new HttpCentralSyncClient(new HttpClient { BaseAddress = new Uri(apiBase) });
        // Only the login card is built here. Navigation is built later through BuildNav, once a
        // session exists.
        BuildLoginCard();
        ShowLoggedOutState();
    }
    /// <summary>
    /// A legacy supplier session gets a single trading group with the four supply entries. Any
    /// other session gets the overview, network, trading and chat groups. In that case the trading
    /// group always includes Suppliers, and the four supply entries are added only when supplier
    /// mode is enabled. Settings is not part of this model.
    /// </summary>
    private IReadOnlyList<NavGroup> BuildNavModel()
    {
        if (sessionKind == SessionKind.LegacySupplier)
            return [new NavGroup("ТОРГОВЛЯ", [
                new NavItem(ErpNav.SupplyCatalog,  "Каталог",       "\uEC59", "IxrotoAccentTeal"),
                new NavItem(ErpNav.SupplyPartners, "Партнёры",      "\uE71B", "IxrotoAccentIndigo"),
                new NavItem(ErpNav.SupplyOrders,   "Мои поставки",  "\uE8A1", "IxrotoAccentAmber"),
                new NavItem(ErpNav.SupplyRequests, "Заявки",        "\uE715", "IxrotoAccentRose"),
            ])];

        // This list is mutable so the supplier-mode entries can be appended after the Suppliers
        // entry.
        List<NavItem> supply =
        [
            new(ErpNav.Suppliers, "Поставщики", "\uE7B8", "IxrotoAccentEmerald"),
        ];
        if (SupplierModeEnabled)
        {
            supply.Add(new(ErpNav.SupplyCatalog,  "Каталог",       "\uEC59", "IxrotoAccentTeal"));
            supply.Add(new(ErpNav.SupplyPartners, "Партнёры",      "\uE71B", "IxrotoAccentIndigo"));
            supply.Add(new(ErpNav.SupplyOrders,   "Мои поставки",  "\uE8A1", "IxrotoAccentAmber"));
            supply.Add(new(ErpNav.SupplyRequests, "Заявки",        "\uE715", "IxrotoAccentRose"));
        }

        return
        [
            new NavGroup("ОБЗОР",
            [
                new NavItem(ErpNav.Dashboard, "Дашборд", "\uE80F", "IxrotoAccentTeal"),
            ]),
            new NavGroup("СЕТЬ",
            [
                new NavItem(ErpNav.Network,     "Аптеки и склады", "\uE719", "IxrotoAccentSky"),
                new NavItem(ErpNav.Staff,       "Сотрудники",      "\uE716", "IxrotoAccentIndigo"),
                new NavItem(ErpNav.Replenishment,"Пополнение",    "\uEC59", "IxrotoAccentEmerald"),
                new NavItem(ErpNav.Search,      "Поиск",           "\uE721", "IxrotoAccentTeal"),
                new NavItem(ErpNav.Prices,      "Цены",            "\uE825", "IxrotoAccentAmber"),
                new NavItem(ErpNav.Transfers,   "Перемещения",     "\uE8AB", "IxrotoAccentRose"),
            ]),
            new NavGroup("ТОРГОВЛЯ", supply),
            new NavGroup("ОБЩЕНИЕ",
            [
                new NavItem(ErpNav.Chat, "Чат", "\uE8BD", "IxrotoAccentSky"),
            ]),
        ];
    }

    /// <summary>
    /// Clears both panels and the lookup dictionaries before rebuilding, so calling this twice does
    /// not duplicate buttons. Each non-empty group adds a header TextBlock followed by one button
    /// per item.
    /// </summary>
    private void BuildNav()
    {
        NavRail.Children.Clear();
        NavPinned.Children.Clear();
        navButtons.Clear();
        navLabels.Clear();
        navBaseLabels.Clear();

        foreach (var group in BuildNavModel())
        {
            if (group.Items.Count == 0)
                continue;

            NavRail.Children.Add(new TextBlock
            {
                Text = group.Header,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                Margin = new Thickness(10, 14, 0, 4)
            });

            foreach (var item in group.Items)
                NavRail.Children.Add(BuildNavButton(item));
        }

        // Settings goes into the separate pinned panel rather than the scrolling rail, so it is
        // present in every session kind.
        NavPinned.Children.Add(BuildNavButton(new NavItem(ErpNav.Settings, "Настройки", "\uE713", "IxrotoAccentTeal")));

        // Only in a business session, the Suppliers button is collapsed when CanManageSuppliers is
        // false, which removes it from the layout entirely. Legacy supplier sessions have no
        // Suppliers entry, so TryGetValue fails there and nothing changes.
        if (sessionKind == SessionKind.Business && navButtons.TryGetValue(ErpNav.Suppliers, out var suppliersBtn))
            suppliersBtn.Visibility = CanManageSuppliers ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Builds one bordered card per request: a header with an icon, the name and a status pill,
    /// then creation details, optional delivery, note and decline reason, a line expander and the
    /// total. Confirm and decline buttons appear only while MarketplaceOrderStatuses.CanResolve
    /// allows the status.
    /// </summary>
    private Border BuildSupplyRequestCard(MarketplaceOrderDto request)
    {
        var panel = new StackPanel { Spacing = 8 };

        // The three columns are auto-sized for the icon, star-sized for the name and auto-sized
        // for the badge, so a long name wraps instead of pushing the badge out of view.
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(IxrotoErpUi.IconChip("\uE719", "IxrotoAccentRose", 40));
        // When the pharmacy and store names are equal, the name is shown once. Otherwise both are
        // joined, for example "Аптека 1 · Склад".
        var pharmacyName = new TextBlock
        {
            Text = request.PharmacyName == request.StoreName
                ? request.PharmacyName
                : $"{request.PharmacyName} · {request.StoreName}",
            FontWeight = FontWeights.Bold,
            FontSize = 20,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(pharmacyName, 1);
        header.Children.Add(pharmacyName);
        var badge = IxrotoErpUi.PillBadge(SupplyRequestStatusLabel(request.Status), MarketplaceStatusBrushKey(request.Status));
        badge.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(badge, 2);
        header.Children.Add(badge);
        panel.Children.Add(header);

        // Times are converted from UTC to local time before formatting. The resolution time is
        // appended only when ResolvedAtUtc has a value.
        var meta = new List<string>
        {
            $"создана {request.CreatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}",
            $"позиций: {request.Lines.Count}"
        };
        if (request.ResolvedAtUtc is { } resolved)
            meta.Add($"решение {resolved.ToLocalTime():dd.MM.yyyy HH:mm}");
        panel.Children.Add(new TextBlock
        {
            Text = string.Join(" · ", meta),
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });

        // Blank address or phone parts are skipped. If both are blank, no delivery line is added
        // at all.
        var delivery = new List<string>();
        if (!string.IsNullOrWhiteSpace(request.PharmacyAddress)) delivery.Add(request.PharmacyAddress);
        if (!string.IsNullOrWhiteSpace(request.PharmacyPhone)) delivery.Add(request.PharmacyPhone);
        if (delivery.Count > 0)
            panel.Children.Add(new TextBlock
            {
                Text = "Доставка: " + string.Join(" · ", delivery),
                Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true
            });

        if (!string.IsNullOrWhiteSpace(request.Note))
            panel.Children.Add(new TextBlock
            {
                Text = "Комментарий аптеки: " + request.Note,
                Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            });
        if (!string.IsNullOrWhiteSpace(request.DeclineReason))
            panel.Children.Add(new TextBlock
            {
                Text = "Причина отказа: " + request.DeclineReason,
                Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            });

        panel.Children.Add(BuildMarketplaceLinesExpander(request));
        // The "0.##" format drops trailing zeros and keeps at most two decimals, so 12.50 shows as
        // "12.5" and 12.00 as "12".
        panel.Children.Add(new TextBlock
        {
            Text = $"Итого: {request.Total:0.##} {request.Currency}",
            FontWeight = FontWeights.Bold,
            FontSize = 15,
            Foreground = IxrotoErpUi.Res("IxrotoAccentDarkBrush")
        });

        if (MarketplaceOrderStatuses.CanResolve(request.Status))
        {
            // Both buttons are passed to each handler so either action can work on both of them.
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
            var confirmButton = IxrotoErpUi.PrimaryButton("Подтвердить");
            var declineButton = IxrotoErpUi.SoftButton("Отклонить");
            // The handlers discard the returned task, so any failure must be handled inside
            // ConfirmSupplyRequestAsync and DeclineSupplyRequestAsync.
            confirmButton.Click += (_, _) => _ = ConfirmSupplyRequestAsync(request, confirmButton, declineButton);
            declineButton.Click += (_, _) => _ = DeclineSupplyRequestAsync(request, confirmButton, declineButton);
            actions.Children.Add(confirmButton);
            actions.Children.Add(declineButton);
            panel.Children.Add(actions);
        }

        return IxrotoErpUi.Card(panel, padding: 18);
    }

    /// <summary>
    /// Each row puts the product name and an optional barcode in a star column and the amount in an
    /// auto column. The line sum is computed here as QuantityBase × UnitPrice, so 3 × 12.5 shows as
    /// "3 × 12.5 = 37.5". The expander header shows the line count.
    /// </summary>
    private static Expander BuildMarketplaceLinesExpander(MarketplaceOrderDto order)
    {
        var list = new StackPanel { Spacing = 4, Margin = new Thickness(0, 4, 0, 0) };
        foreach (var line in order.Lines)
        {
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var nameStack = new StackPanel { Spacing = 1 };
            nameStack.Children.Add(new TextBlock
            {
                Text = line.ProductName,
                Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            });
            if (!string.IsNullOrWhiteSpace(line.Barcode))
                nameStack.Children.Add(new TextBlock
                {
                    Text = $"ШК {line.Barcode}",
                    Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                    FontSize = 11
                });
            row.Children.Add(nameStack);
            var sum = new TextBlock
            {
                Text = $"{IxrotoErpUi.FmtQty((double)line.QuantityBase)} × {line.UnitPrice:0.##} = {line.QuantityBase * line.UnitPrice:0.##}",
                FontWeight = FontWeights.SemiBold,
                Foreground = IxrotoErpUi.Res("IxrotoAccentDarkBrush"),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(sum, 1);
            row.Children.Add(sum);
            list.Children.Add(row);
        }

        return new Expander
        {
            Header = $"Позиции ({order.Lines.Count})",
            Content = list,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
    }

    /// <summary>
    /// The timer is created, and its Tick handler attached, only the first time. Later calls just
    /// restart it, so handlers do not stack. The immediate refresh means the badge does not wait 60
    /// seconds for its first value.
    /// </summary>
    private void StartSupplyRequestsBadgePolling()
    {
        if (supplyRequestsBadgeTimer is null)
        {
            supplyRequestsBadgeTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(60)
            };
            supplyRequestsBadgeTimer.Tick += (_, _) => _ = RefreshSupplyRequestsBadgeAsync();
        }

        supplyRequestsBadgeTimer.Start();
        _ = RefreshSupplyRequestsBadgeAsync();
    }

    /// <summary>
    /// The null-conditional call means stopping before polling was ever started does nothing.
    /// </summary>
    private void StopSupplyRequestsBadgePolling() =>
        supplyRequestsBadgeTimer?.Stop();

    /// <summary>
    /// Returns without touching the badge when no supply gateway is set. Only the Requested count
    /// from the response is used.
    /// </summary>
    private async Task RefreshSupplyRequestsBadgeAsync()
    {
        if (supplyGateway is null)
            return;

        try
        {
            var badge = await supplyGateway.GetMarketplaceRequestsBadgeAsync(CancellationToken.None);
            UpdateSupplyRequestsBadge(badge.Requested);
        }
        catch
        {
            // Бейдж — некритичная индикация: при сбое опроса оставляем последнее значение.
        }
    }

    /// <summary>
    /// Returns when the nav has no SupplyRequests label, for example in a business session with
    /// supplier mode off. If the base title is missing, "Заявки" is used, and a count of zero or
    /// less shows the plain title.
    /// </summary>
    private void UpdateSupplyRequestsBadge(int requestedCount)
    {
        if (!navLabels.TryGetValue(ErpNav.SupplyRequests, out var label))
            return;

        var baseTitle = navBaseLabels.GetValueOrDefault(ErpNav.SupplyRequests, "Заявки");
        label.Text = requestedCount > 0 ? $"{baseTitle} ({requestedCount})" : baseTitle;
    }

    /// <summary>
    /// Unknown status codes are shown as they are rather than being hidden.
    /// </summary>
    private static string SupplyRequestStatusLabel(string status) => status switch
    {
        "requested" => "Новая",
        "confirmed" => "Подтверждена",
        "declined" => "Отклонена",
        "cancelled" => "Отменена",
        _ => status
    };

    /// <summary>
    /// "cancelled" has no brush of its own and falls through to the muted brush, the same as any
    /// unknown status.
    /// </summary>
    private static string MarketplaceStatusBrushKey(string status) => status switch
    {
        "requested" => "IxrotoWarnBrush",
        "confirmed" => "IxrotoSuccessBrush",
        "declined" => "IxrotoDangerBrush",
        _ => "IxrotoMutedTextBrush"
    };
}
