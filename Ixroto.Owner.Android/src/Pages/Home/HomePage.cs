/*
 * Owner dashboard: each load clears the body, draws the gradient header with greeting and period
 * chips, then requests the home endpoint for the current OwnerState.Period with RenderHome as the
 * callback and a key string that includes the period. RenderHome clears and redraws the header
 * again, then adds a two-by-two metric grid, three quick actions, at most twelve alerts and at
 * most eight staff rows. Tapping another period chip writes OwnerState.Period and reloads with
 * useCacheFirst false, and the header rebuilt by that load marks the new chip as selected.
 */
using Ixroto.Owner.Android.Pages.Pos;

namespace Ixroto.Owner.Android.Pages.Home;

/// <summary>
/// Обзор владельца: выручка и операционные сигналы. Данные берутся из кэша, затем обновляются тихо.
/// Период (Сегодня / 7 дней / 30 дней) общий для вкладки через OwnerState.
/// </summary>
public sealed class HomePage : OwnerSectionPage
{
    public HomePage() : base("Главная")
    {
        // The Shell nav bar is hidden and the page draws its own gradient header instead.
        Shell.SetNavBarIsVisible(this, false);
        // Кнопка «обновить» лежит внутри цветной шапки, поэтому глиф белый
        refreshButton.TextColor = Colors.White;
        refreshButton.BackgroundColor = Colors.White.WithAlpha(0.18f);
        // Круглая кнопка 44×44
        refreshButton.HeightRequest = refreshButton.WidthRequest = 44;
        // The minimums are pinned as well, so layout cannot shrink the button below 44 and break
        // the round shape.
        refreshButton.MinimumHeightRequest = refreshButton.MinimumWidthRequest = 44;
        refreshButton.CornerRadius = 22;
    }

    /// <summary>
    /// useCacheFirst is passed through unchanged; period taps and the refresh quick action both
    /// pass false.
    /// </summary>
    protected override async Task LoadAsync(bool useCacheFirst)
    {
        // The header is drawn before the request so greeting and chips show while data loads;
        // RenderHome redraws both when data arrives.
        body.Children.Clear();
        RenderHeader();
        await LoadEndpointWithSkeletonAsync<MobileHomeResponse>(
            $"/api/mobile/owner/home?period={OwnerState.Period}",
            $"owner_home_{OwnerState.Period}",
            RenderHome,
            useCacheFirst,
            5);
    }

    private void RenderHeader()
    {
        var ownerName = session.OwnerName;
        // Blank business or store names fall back to generic labels, so the subtitle never shows
        // an empty side of the separator.
        var business = string.IsNullOrWhiteSpace(session.BusinessName) ? "Бизнес" : session.BusinessName;
        var store = string.IsNullOrWhiteSpace(session.StoreName) ? "Аптека" : session.StoreName;
        headerHost.Children.Clear();
        headerHost.Children.Add(UI.GradientHeader(
            string.IsNullOrWhiteSpace(ownerName) ? "Здравствуйте" : $"Здравствуйте, {ownerName}",
            $"{business} · {store}",
            DetachedRefreshButton(),
            PeriodChips()));
    }

    private View PeriodChips()
    {
        // Three star columns give the chips equal widths.
        var grid = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            }
        };
        grid.Add(PeriodChip("Сегодня", "today"), 0, 0);
        grid.Add(PeriodChip("7 дней", "7d"), 1, 0);
        grid.Add(PeriodChip("30 дней", "30d"), 2, 0);
        return grid;
    }

    private View PeriodChip(string text, string period)
    {
        // Selection is fixed when the chip is built and updates only because each period change
        // rebuilds the header.
        var selected = OwnerState.Period == period;
        var border = new Border
        {
            BackgroundColor = selected ? Colors.White : Colors.Transparent,
            Stroke = selected ? Colors.Transparent : Colors.White.WithAlpha(0.55f),
            StrokeThickness = selected ? 0 : 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 999 },
            Padding = new Thickness(0, 10),
            Content = new Label
            {
                Text = text,
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                TextColor = selected ? Theme.Primary : Colors.White,
                HorizontalTextAlignment = TextAlignment.Center
            }
        };
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            // Tapping the chip that is already selected does nothing and sends no request.
            if (OwnerState.Period == period) return;
            OwnerState.Period = period;
            await LoadAsync(false);
        };
        border.GestureRecognizers.Add(tap);
        return border;
    }

    private void RenderHome(MobileHomeResponse home)
    {
        body.Children.Clear();
        RenderHeader();

        // Sums three counters for the problems tile; 2 low stock + 1 expiring + 0 pending sync
        // gives 3 and the danger colour, while 0 gives the success colour.
        var issues = home.Metrics.LowStockCount + home.Metrics.ExpiringSoonCount + home.Metrics.PendingSyncCount;
        var metrics = new Grid
        {
            ColumnSpacing = 10,
            RowSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            }
        };
        // Grid.Add takes column then row, so revenue and receipts form the top row and online
        // staff and problems the bottom row.
        metrics.Add(new MetricTile("Выручка", Formats.MoneyText(home.Metrics.Revenue), Theme.Primary,
            iconGlyph: "\uEF63", iconColor: Theme.AccentTeal, iconSoft: Theme.AccentTealSoft), 0, 0);
        metrics.Add(new MetricTile("Чеки", home.Metrics.ReceiptCount.ToString(),
            iconGlyph: "\uEF6E", iconColor: Theme.AccentIndigo, iconSoft: Theme.AccentIndigoSoft), 1, 0);
        // With nobody online the colour argument is null, so the tile keeps its default colour.
        metrics.Add(new MetricTile("Онлайн", $"{home.Metrics.OnlineStaffCount}",
            home.Metrics.OnlineStaffCount > 0 ? Theme.Success : null,
            iconGlyph: "\uE7EF", iconColor: Theme.AccentEmerald, iconSoft: Theme.AccentEmeraldSoft), 0, 1);
        metrics.Add(new MetricTile("Проблемы", issues.ToString(), issues > 0 ? Theme.Danger : Theme.Success,
            iconGlyph: "\uE002", iconColor: Theme.AccentAmber, iconSoft: Theme.AccentAmberSoft), 1, 1);
        body.Children.Add(metrics);

        // Быстрые действия: открыть кассу, перейти к приёмке или обновить данные
        var actions = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            }
        };
        // POS opens modally inside its own NavigationPage, while intake goes through the Shell
        // route "goodsreceipt".
        actions.Add(QuickAction("\uF17E", "POS", Theme.AccentTeal, Theme.AccentTealSoft, async () =>
            await Navigation.PushModalAsync(new NavigationPage(new PosPage()))), 0, 0);
        actions.Add(QuickAction("\uE558", "Приёмка", Theme.AccentIndigo, Theme.AccentIndigoSoft, async () =>
            await Shell.Current.GoToAsync("goodsreceipt")), 1, 0);
        actions.Add(QuickAction("\uE5D5", "Обновить", Theme.AccentSky, Theme.AccentSkySoft, async () =>
            await LoadAsync(false)), 2, 0);
        body.Children.Add(UI.Card(actions));

        // Take caps the lists at 12 alerts and 8 staff however many the server returns.
        body.Children.Add(UI.Section("Срочные сигналы", home.Alerts.Take(12).Select(AlertRow)));
        body.Children.Add(UI.Section("Кто работает", home.Staff.Take(8).Select(StaffRow)));
    }

    private static View QuickAction(string glyph, string caption, Color strong, Color soft, Func<Task> onTap)
    {
        var stack = new VerticalStackLayout
        {
            Spacing = 6,
            Padding = new Thickness(0, 6),
            Children =
            {
                new IconChip(glyph, strong, soft, size: 48),
                new Label { Text = caption, FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary, HorizontalTextAlignment = TextAlignment.Center }
            }
        };
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) => await onTap();
        stack.GestureRecognizers.Add(tap);
        return stack;
    }

    private static View AlertRow(MobileAlert alert)
    {
        // Severity is matched case-insensitively; null becomes "info", and any value not matched
        // below also gets the info badge and ring.
        var severity = alert.Severity?.ToLowerInvariant() ?? "info";
        // "danger" and "critical" share the critical badge and ring.
        var critical = severity is "danger" or "critical";
        var warning = severity == "warning";
        var badge = critical ? Badge.Danger("Критично") : warning ? Badge.Warning("Внимание") : Badge.Info("Инфо");
        // Кольцо окрашено по цвету статуса
        var ring = critical
            ? new IconChip("\uE000", Theme.AccentRose, Theme.AccentRoseSoft)
            : warning ? new IconChip("\uE002", Theme.AccentAmber, Theme.AccentAmberSoft)
                : new IconChip("\uE7F4", Theme.AccentSky, Theme.AccentSkySoft);
        return new ListRow(alert.Title, alert.Message, trailing: badge, leading: ring);
    }

    /// <summary>
    /// Online state sets both the subtitle word and the badge; the pending event count is always
    /// shown, zero included.
    /// </summary>
    private static View StaffRow(StaffStatus staff) =>
        new ListRow(
            staff.CashierName,
            $"{staff.StoreName} · {(staff.IsOnline ? "онлайн" : "offline")} · pending {staff.PendingEventCount}",
            trailing: staff.IsOnline ? Badge.Success("онлайн") : Badge.Neutral("offline"),
            leading: new Avatar(staff.CashierName));
}
