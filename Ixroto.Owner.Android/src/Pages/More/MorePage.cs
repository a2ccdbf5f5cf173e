/*
 * Builds the "More" tab of the app. It shows a profile card, navigation rows to other routes, a
 * sync-queue card with a manual sync button, a logout row, and a status strip pinned at the
 * bottom. Services are resolved from AppServices in the constructor. Event handlers for queue
 * status, updater state and chat unread counts are attached in OnAppearing and detached in
 * OnDisappearing. The update banner and the settings badge are rebuilt only when the updater's
 * visible state tuple changes, while the chat badge follows the unread poller.
 */
using System;
using System.Threading.Tasks;
using Ixroto.Domain;
using Ixroto.Owner.Android;
using Ixroto.Owner.Android.Pages.Pos;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Ixroto.Owner.Android.Pages.More;

/// <summary>
/// Sealed page that holds its views and service references for its whole lifetime and changes only
/// the badge hosts, the banner host, and the two status labels after construction.
/// </summary>
public sealed class MorePage : ContentPage
{
    private readonly SessionState session;
    private readonly OfflineQueue queue;
    private readonly ScannerBridge scanner;
    private readonly AppUpdater updater;
    private readonly ChatUnreadPoller chatUnread;
    private readonly Label statusLabel;
    private readonly Label queueInfo;
    private readonly ContentView updateBannerHost;
    private readonly ContentView settingsBadgeHost;
    private readonly ContentView chatBadgeHost;
    /// <summary>
    /// Last updater state that was rendered. It is null until the first RefreshUpdateUi call, so
    /// that call always renders.
    /// </summary>
    private (bool exists, bool downloadReady, bool dismissed, string version)? updateUiKey;

    public MorePage()
    {
        // The three hosts are created first because rows below take them as trailing views, and
        // RefreshUpdateUi and RefreshChatBadge at the end of the constructor fill them.
        updateBannerHost = new ContentView { IsVisible = false };
        settingsBadgeHost = new ContentView { VerticalOptions = LayoutOptions.Center };
        chatBadgeHost = new ContentView { VerticalOptions = LayoutOptions.Center };
        // The services must be resolved before QueueInfoText is called for queueInfo, which reads
        // from the queue.
        session = AppServices.Get<SessionState>();
        queue = AppServices.Get<OfflineQueue>();
        scanner = AppServices.Get<ScannerBridge>();
        updater = AppServices.Get<AppUpdater>();
        chatUnread = AppServices.Get<ChatUnreadPoller>();
        Title = "Ещё";
        BackgroundColor = Theme.Background;
        Shell.SetNavBarIsVisible(this, false);

        statusLabel = UI.Muted("Готово.");
        queueInfo = UI.Muted(QueueInfoText());

        // A null or whitespace owner name falls back to a fixed label, and the same string feeds
        // both the avatar and the bold title.
        var ownerName = string.IsNullOrWhiteSpace(session.OwnerName) ? "IXROTO Владелец" : session.OwnerName!;
        var profileGrid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 14 };
        profileGrid.Add(new Avatar(ownerName, 56), 0, 0);
        var profileText = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        profileText.Children.Add(new Label { Text = ownerName, FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary, LineBreakMode = LineBreakMode.TailTruncation });
        // Business and store fall back independently, so a null BusinessName with StoreName "X"
        // shows "Бизнес · X".
        profileText.Children.Add(new Label { Text = (session.BusinessName ?? "Бизнес") + " · " + (session.StoreName ?? "Аптека"), FontSize = 13, TextColor = Theme.TextSecondary, LineBreakMode = LineBreakMode.TailTruncation });
        profileGrid.Add(profileText, 1, 0);
        var profileCard = UI.Card(profileGrid);

        // POS is pushed as a modal wrapped in its own NavigationPage, unlike the other rows, which
        // navigate by Shell route.
        var posRow = new ListRow(
            title: "Открыть POS",
            subtitle: "Касса, чек и сканер штрихкодов",
            onTap: () => Navigation.PushModalAsync(new NavigationPage(new PosPage())),
            leading: new IconChip("\uF17E", Theme.AccentTeal, Theme.AccentTealSoft));

        // The trailing chatBadgeHost is the view whose content RefreshChatBadge swaps, so the
        // unread count appears on this row.
        var chatRow = new ListRow(
            title: "Чат",
            subtitle: "Общий чат сотрудников",
            onTap: () => Shell.Current.GoToAsync("chatthreads"),
            leading: new IconChip("\uE0B7", Theme.AccentTeal, Theme.AccentTealSoft),
            trailing: chatBadgeHost);

        var staffRow = new ListRow(
            title: "Сотрудники",
            subtitle: "Смены и статус кассиров",
            onTap: () => Shell.Current.GoToAsync("staff"),
            leading: new IconChip("\uE7EF", Theme.AccentIndigo, Theme.AccentIndigoSoft));

        var manageRow = new ListRow(
            title: "Управление",
            subtitle: "Справочник товаров и синхронизация",
            onTap: () => Shell.Current.GoToAsync("manage"),
            leading: new IconChip("\uE85D", Theme.AccentAmber, Theme.AccentAmberSoft));

        var advisorRow = new ListRow(
            title: "Рекомендации",
            subtitle: "Умный заказ и советы по остаткам (AI)",
            onTap: () => Shell.Current.GoToAsync("advisor"),
            leading: new IconChip("\uE8E5", Theme.AccentEmerald, Theme.AccentEmeraldSoft));

        var storesRow = new ListRow(
            title: "Аптеки и склады",
            subtitle: "Все точки сети: карточки, создание, главный дашборд",
            onTap: () => Shell.Current.GoToAsync("stores"),
            leading: new IconChip("\uE8D1", Theme.AccentEmerald, Theme.AccentEmeraldSoft));
        // Hidden only for the Cashier role. The check runs once when the page is built, as do the
        // same checks on the transfers and tariff rows.
        storesRow.IsVisible = session.Role != UserRole.Cashier;

        var transfersRow = new ListRow(
            title: "Перемещения между аптеками",
            subtitle: "Отправка и приём товаров между точками",
            onTap: () => Shell.Current.GoToAsync("transfers"),
            leading: new IconChip("\uE8D4", Theme.AccentIndigo, Theme.AccentIndigoSoft));
        transfersRow.IsVisible = session.Role != UserRole.Cashier;

        var camerasRow = new ListRow(
            title: "Камеры аптеки",
            subtitle: "Просмотр IP-камер Hikvision и Dahua",
            onTap: () => Shell.Current.GoToAsync("cameras"),
            leading: new IconChip("\uE04B", Theme.AccentSky, Theme.AccentSkySoft));

        var tariffRow = new ListRow(
            title: "Тариф и оплата",
            subtitle: "Текущий тариф, продление и заявка на оплату",
            onTap: () => Shell.Current.GoToAsync("tariff"),
            leading: new IconChip("\uE870", Theme.AccentAmber, Theme.AccentAmberSoft));
        tariffRow.IsVisible = session.Role != UserRole.Cashier;

        var settingsRow = new ListRow(
            title: "Настройки",
            subtitle: "Сервер, сканер и данные",
            onTap: () => Shell.Current.GoToAsync("settings"),
            leading: new IconChip("\uE8B8", Theme.AccentSky, Theme.AccentSkySoft),
            trailing: settingsBadgeHost);

        var syncButton = UI.SoftButton("Синхронизировать");
        // Sales are synced first. Receipts are synced only when some are pending. Scans are
        // flushed last, and then the count text is re-read. Each non-null status overwrites the
        // label, so a receipt status replaces the sales status.
        syncButton.Clicked += async (_, _) =>
        {
            var result = await queue.SyncPendingSalesAsync(false);
            if (result.Status is not null) SetStatus(result.Status);
            if (queue.PendingReceipts.Count > 0)
            {
                var receiptResult = await queue.SyncPendingReceiptsAsync(false);
                if (receiptResult.Status is not null) SetStatus(receiptResult.Status);
            }
            // Runs whatever the two sync results were, so pending scans are flushed even when no
            // sales or receipts went out.
            await scanner.FlushPendingScansAsync();
            // The count text is not bound to the queue, so it is recomputed here after the syncs
            // may have emptied it.
            queueInfo.Text = QueueInfoText();
        };

        // The logout task is started and discarded, so the tap handler returns at once.
        var logoutRow = new ListRow(
            title: "Выйти",
            subtitle: "Выход из аккаунта на этом устройстве",
            onTap: () => _ = LogoutAsync(),
            leading: new IconChip("\uE9BA", Theme.AccentRose, Theme.AccentRoseSoft));

        var listStack = new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                posRow,
                chatRow,
                staffRow,
                manageRow,
                advisorRow,
                storesRow,
                transfersRow,
                camerasRow,
                tariffRow,
                settingsRow
            }
        };
        var listCard = UI.Card(listStack);

        var queueStack = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                UI.TitleWithIcon("\uE627", Theme.AccentSky, Theme.AccentSkySoft, "Очередь синхронизации"),
                queueInfo,
                syncButton
            }
        };

        var content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 22, 16, 92),
                Spacing = 14,
                Children =
                {
                    updateBannerHost,
                    profileCard,
                    listCard,
                    UI.Card(queueStack),
                    UI.Card(logoutRow)
                }
            }
        };

        // The scrolling content takes the remaining height in the star row, and the status strip
        // sits in the auto row below it, outside the scroll.
        var root = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) }
        };
        root.Add(content, 0, 0);
        root.Add(BottomStatus(), 0, 1);
        Content = root;

        // Renders the badges and banner once so the page is correct before the first OnAppearing.
        RefreshUpdateUi();
        RefreshChatBadge();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Removing before adding keeps exactly one subscription if OnAppearing runs again without
        // OnDisappearing. Removing a handler that is not attached does nothing in C#.
        queue.StatusChanged -= SetStatus;
        queue.StatusChanged += SetStatus;
        updater.StateChanged -= OnUpdaterStateChanged;
        updater.StateChanged += OnUpdaterStateChanged;
        chatUnread.UnreadChanged -= RefreshChatBadge;
        chatUnread.UnreadChanged += RefreshChatBadge;
        // The queue can change while the page is hidden and its handlers are detached, so the
        // counts and the update and chat state are re-read on each appearance.
        queueInfo.Text = QueueInfoText();
        RefreshUpdateUi();
        RefreshChatBadge();
        chatUnread.EnsureStarted();
        // An immediate poll lets the badge show the current count without waiting for the poller's
        // own cycle.
        _ = chatUnread.PollOnceAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Detaching stops a hidden page from reacting to status, updater and unread events until
        // it appears again.
        queue.StatusChanged -= SetStatus;
        updater.StateChanged -= OnUpdaterStateChanged;
        chatUnread.UnreadChanged -= RefreshChatBadge;
    }

    private void OnUpdaterStateChanged()
    {
        // The refresh is posted to the main thread so the view changes it makes run there whatever
        // thread raises StateChanged.
        MainThread.BeginInvokeOnMainThread(RefreshUpdateUi);
    }

    private void RefreshChatBadge()
    {
        // A count of zero or less sets the content to null, which removes the badge.
        chatBadgeHost.Content = chatUnread.TotalUnread > 0 ? Badge.Counter(chatUnread.TotalUnread) : null;
    }

    private void RefreshUpdateUi()
    {
        // The tuple compares element by element. An updater event that leaves all four values
        // unchanged returns early and keeps the existing banner instance.
        var key = (updater.UpdateExists, updater.CurrentState == UpdateState.Ready, updater.BannerDismissed, updater.AvailableVersion);
        if (updateUiKey is not null && updateUiKey.Value.Equals(key))
        {
            return;
        }
        updateUiKey = key;
        // The settings badge stays while an update exists, even after the banner is dismissed.
        settingsBadgeHost.Content = updater.UpdateExists ? Badge.Warning("Обновление") : null;
        // The host is hidden whenever it has no content, so an absent banner takes no space in the
        // stack.
        updateBannerHost.Content = updater.UpdateExists && !updater.BannerDismissed ? BuildUpdateBanner() : null;
        updateBannerHost.IsVisible = updateBannerHost.Content is not null;
    }

    private View BuildUpdateBanner()
    {
        // Readiness is read once at build time. Because readiness is part of the key, moving to
        // Ready triggers a rebuild with the new texts.
        var ready = updater.CurrentState == UpdateState.Ready;
        var title = ready ? $"Обновление {updater.AvailableVersion} готово к установке" : $"Доступно обновление {updater.AvailableVersion}";
        var subtitle = ready ? "Нажмите, чтобы перейти к установке." : "Скачивается в фоне. Подробности — в настройках.";

        var closeButton = UI.IconButton(
            "\uE5CD",
            Color.FromArgb("#B45309"),
            Colors.Transparent,
            size: 36,
            iconSize: 18);
        // The dismissal is stored on the updater rather than the page. Dismissal is part of the
        // key, so the refresh that follows is not skipped, and it removes the banner.
        closeButton.Clicked += (_, _) =>
        {
            updater.BannerDismissed = true;
            RefreshUpdateUi();
        };

        var content = new Grid
        {
            ColumnSpacing = 12,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        content.Add(new IconChip("\uE5D5", Theme.AccentAmber, Colors.White, 40, 20), 0, 0);
        var text = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        text.Children.Add(new Label { Text = title, FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#92400E"), LineBreakMode = LineBreakMode.WordWrap });
        text.Children.Add(new Label { Text = subtitle, FontSize = 12, TextColor = Color.FromArgb("#B45309"), LineBreakMode = LineBreakMode.WordWrap });
        content.Add(text, 1, 0);
        content.Add(closeButton, 2, 0);

        var banner = new Border
        {
            BackgroundColor = Theme.WarningSoft,
            StrokeThickness = 0,
            Padding = new Thickness(12, 10),
            StrokeShape = new RoundRectangle { CornerRadius = 20 },
            Shadow = Theme.CardShadow(),
            Content = content
        };
        // Tapping anywhere on the banner opens settings.
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => Shell.Current.GoToAsync("settings");
        banner.GestureRecognizers.Add(tap);
        return banner;
    }

    /// <summary>
    /// Counts come straight from the queue's three pending collections at call time.
    /// </summary>
    private string QueueInfoText() => $"Локальная очередь: продаж {queue.PendingSales.Count}, приёмок {queue.PendingReceipts.Count}, сканов к ПК {queue.PendingScans.Count}.";

    /// <summary>
    /// A one-unit divider above a white strip that holds statusLabel, placed in the root grid's
    /// bottom row.
    /// </summary>
    private View BottomStatus()
    {
        return new VerticalStackLayout
        {
            Children =
            {
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                new Border
                {
                    BackgroundColor = Colors.White,
                    StrokeThickness = 0,
                    Padding = new Thickness(14, 10),
                    Content = statusLabel
                }
            }
        };
    }

    /// <summary>
    /// Used both as the queue's StatusChanged handler and by the sync button for sync results.
    /// </summary>
    private void SetStatus(string message) => statusLabel.Text = message;

    private async Task LogoutAsync()
    {
        // The token clear is awaited before the root is switched to Login, so the login screen
        // appears only after clearing has finished.
        await session.ClearTokenAsync();
        App.SetRoot(RootKind.Login);
    }
}
