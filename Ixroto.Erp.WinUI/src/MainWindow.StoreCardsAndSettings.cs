/*
 * Builds the store cards on the network screen and the Settings page of the main window.
 * RenderChainCards empties erpCardGrid and refills it in a fixed order: active store cards from
 * the summary, then disabled stores from the erpDisabledStores field, then an add card when
 * CanManage holds. The card buttons hand off to other window methods: SetPharmacyStateAsync,
 * OpenStorePosAsync, OpenWarehouseView, ShowCreateEmployeeDialogAsync and
 * ShowAddPharmacyDialogAsync. For Settings, BuildSettingsSection creates the settingsContent panel
 * once. RenderSettings then fills that panel according to sessionKind, and it does nothing until
 * BuildSettingsSection has run.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Ixroto.Application.Erp;
using Ixroto.Infrastructure.Http;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the grid from scratch on every call and returns silently while either control is
    /// still null. The disabled cards come from the erpDisabledStores field, not from summary, so
    /// that field must already be current when this runs.
    /// </summary>
    private void RenderChainCards(ChainSummaryDto summary)
    {
        if (erpCardGrid is null || erpNetworkStatus is null) return;
        erpCardGrid.Children.Clear();

        // Сначала аптеки по выручке, склады — внизу.
        var ordered = summary.Stores.OrderByDescending(s => IxrotoErpUi.IsWarehouse(s.Type) ? 0 : 1)
            .ThenByDescending(s => s.RevenuePeriod);
        // Pharmacies get key 1 and warehouses key 0, and the sort is descending, so pharmacies
        // come first. Within each group the highest RevenuePeriod comes first. Example: pharmacy A
        // at 500, pharmacy B at 900 and warehouse W give the order B, A, W.
        foreach (ChainStoreSummaryDto store in ordered)
            erpCardGrid.Children.Add(BuildStoreCard(store));

        // Disabled stores follow all active ones in their list order, unsorted, whether they are
        // warehouses or pharmacies.
        foreach (PharmacyDto store in erpDisabledStores)
            erpCardGrid.Children.Add(BuildDisabledStoreCard(store));

        // «Добавить» — последней карточкой (только для админа).
        if (CanManage)
            erpCardGrid.Children.Add(BuildAddStoreCard());

        // The message shows only when there are neither active nor disabled stores, and the add
        // card does not count. A network with only disabled stores shows their cards and no
        // message.
        bool empty = summary.Stores.Count == 0 && erpDisabledStores.Count == 0;
        erpNetworkStatus.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        if (empty)
        {
            erpNetworkStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            erpNetworkStatus.Text = CanManage
                ? "Пока нет ни одной аптеки. Нажмите «＋», чтобы добавить."
                : "Пока нет ни одной аптеки.";
        }
    }

    /// <summary>
    /// Builds the card for an active store. IsWarehouse(store.Type) picks the icon, accent, badge
    /// text, body lines and main button. CanManage is read once while the card is built, so a
    /// change in role shows only after the grid is rendered again.
    /// </summary>
    private Border BuildStoreCard(ChainStoreSummaryDto store)
    {
        bool warehouse = IxrotoErpUi.IsWarehouse(store.Type);
        string accent = warehouse ? "IxrotoAccentIndigo" : "IxrotoAccentTeal";

        var stack = new StackPanel { Spacing = 10 };

        // Three columns: the icon at its own width, the name and type badge filling the rest, and
        // the actions button at its own width on the right.
        var header = new Grid { ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Border icon = IxrotoErpUi.IconChip(warehouse ? "\uEC59" : "\uE719", accent, 40);
        icon.VerticalAlignment = VerticalAlignment.Top;
        header.Children.Add(icon);

        var head = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(new TextBlock
        {
            Text = store.Name, FontWeight = FontWeights.SemiBold, FontSize = 15,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"), TextWrapping = TextWrapping.Wrap, MaxLines = 2
        });
        Border typeBadge = IxrotoErpUi.PillBadge(
            warehouse ? "Склад" : "Аптека",
            warehouse ? "IxrotoAccentIndigoBrush" : "IxrotoAccentTealBrush");
        typeBadge.HorizontalAlignment = HorizontalAlignment.Left;
        head.Children.Add(typeBadge);
        Grid.SetColumn(head, 1);
        header.Children.Add(head);

        if (CanManage)
        {
            var actionsBtn = new Button
            {
                Content = new FontIcon
                    { Glyph = "\uE712", FontFamily = IxrotoErpUi.IconFont, FontSize = 15, Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush") },
                Padding = new Thickness(8, 4, 8, 4), MinWidth = 0, VerticalAlignment = VerticalAlignment.Top,
                Background = IxrotoErpUi.Res("IxrotoFieldBrush"),
                BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(16)
            };
            ToolTipService.SetToolTip(actionsBtn, "Действия с аптекой");
            var flyout = new MenuFlyout();
            var disableItem = new MenuFlyoutItem { Text = "Отключить" };
            // The handler captures this store's StoreId and name and passes false to hide it. The
            // disabled card calls the same method with true to bring it back.
            disableItem.Click += (_, _) => SetPharmacyStateAsync(store.StoreId, store.Name, false);
            flyout.Items.Add(disableItem);
            actionsBtn.Flyout = flyout;
            Grid.SetColumn(actionsBtn, 2);
            header.Children.Add(actionsBtn);
        }
        stack.Children.Add(header);

        // Warehouse cards show no money figures, only a fixed caption. Their RevenuePeriod still
        // decides their order within the warehouse group.
        if (warehouse)
        {
            stack.Children.Add(new TextBlock
                { Text = "Снабжает аптеки сети", Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"), FontSize = 13 });
        }
        else
        {
            // The large figure is today's revenue. The caption below pairs today's receipt count
            // with RevenuePeriod, labelled as the 30-day total, which is the same value the grid
            // sorts by.
            stack.Children.Add(new TextBlock
            {
                Text = IxrotoErpUi.FmtMoney((double)store.RevenueToday),
                FontWeight = FontWeights.Bold, FontSize = 26,
                Foreground = IxrotoErpUi.Res("IxrotoTextBrush")
            });
            stack.Children.Add(new TextBlock
            {
                Text = $"Сегодня · чеков: {store.ReceiptsCount} · за 30 дн.: {IxrotoErpUi.FmtMoney((double)store.RevenuePeriod)}",
                Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"), FontSize = 13, TextWrapping = TextWrapping.Wrap
            });
        }

        var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The low-stock and expiry badges appear only for counts above zero, while the staff badge
        // always appears, even at zero. Example: LowStock 0, ExpiringSoon 3 and Staff 5 give just
        // "Срок: 3" and "Сотрудников: 5".
        if (store.LowStockCount > 0)
            badges.Children.Add(IxrotoErpUi.MakeBadge($"Мало: {store.LowStockCount}", "IxrotoDangerBrush"));
        if (store.ExpiringSoonCount > 0)
            badges.Children.Add(IxrotoErpUi.MakeBadge($"Срок: {store.ExpiringSoonCount}", "IxrotoWarnBrush"));
        badges.Children.Add(IxrotoErpUi.MakeBadge($"Сотрудников: {store.StaffCount}", "IxrotoMutedTextBrush"));
        stack.Children.Add(badges);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Button openBtn = warehouse ? IxrotoErpUi.SoftButton("Остатки склада") : IxrotoErpUi.PrimaryButton("Открыть кассу");
        // Branches on the captured warehouse flag. A warehouse opens the replenishment view
        // synchronously, while a pharmacy starts OpenStorePosAsync and discards the returned task.
        openBtn.Click += (_, _) =>
        {
            if (warehouse) OpenWarehouseView(store.StoreId);
            else _ = OpenStorePosAsync(store.StoreId, store.Name);
        };
        actions.Children.Add(openBtn);
        if (CanManage)
        {
            Button addEmployee = IxrotoErpUi.SoftButton("\uE710 Сотрудник");
            // The warehouse flag is passed along, so the employee dialog knows what kind of site
            // the new employee joins.
            addEmployee.Click += (_, _) => _ = ShowCreateEmployeeDialogAsync(store.StoreId, store.Name, warehouse);
            actions.Children.Add(addEmployee);
        }
        stack.Children.Add(actions);

        // Width 276 and the 12-unit right and bottom margin match the add and disabled cards, so
        // all tiles in the grid line up.
        var card = IxrotoErpUi.Card(stack, 18);
        card.Margin = new Thickness(0, 0, 12, 12);
        card.Width = 276;
        return card;
    }

    /// <summary>
    /// The add tile is a Button with a fixed 276×280 size, returned inside a plain Border like the
    /// other card builders' results. This method does not check CanManage itself; RenderChainCards
    /// decides whether to add it.
    /// </summary>
    private Border BuildAddStoreCard()
    {
        var stack = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Border icon = IxrotoErpUi.IconChip("\uE710", "IxrotoAccentTeal", 52);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(icon);
        stack.Children.Add(new TextBlock
        {
            Text = "Добавить аптеку или склад", Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        });
        var btn = new Button
        {
            Content = stack,
            Background = IxrotoErpUi.Res("IxrotoSurfaceSoftBrush"),
            BorderBrush = IxrotoErpUi.WithAlpha(IxrotoErpUi.Res("IxrotoAccentBrush"), 0x5A),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Margin = new Thickness(0, 0, 12, 12),
            Width = 276, Height = 280,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        btn.Click += (_, _) => ShowAddPharmacyDialogAsync();
        return new Border { Child = btn };
    }

    /// <summary>Скрытая аптека/склад: приглушённая карточка с признаком
    /// «Выключена» и кнопкой «Включить».</summary>
    private Border BuildDisabledStoreCard(PharmacyDto store)
    {
        // Built from PharmacyDto rather than the summary, so it has no revenue or counts. Its
        // identifier comes from store.Id, not StoreId.
        bool warehouse = IxrotoErpUi.IsWarehouse(store.Type);

        // The 0.6 opacity dims only the header and caption. The enable button sits in the outer
        // body and stays at full opacity. The icon's own 0.7 applies on top of the 0.6, giving
        // roughly 0.42 in total.
        var stack = new StackPanel { Spacing = 10, Opacity = 0.6 };

        var header = new Grid { ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Border icon = IxrotoErpUi.IconChip(warehouse ? "\uEC59" : "\uE719", "IxrotoAccentIndigo", 40);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Opacity = 0.7;
        header.Children.Add(icon);

        var head = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(new TextBlock
        {
            Text = store.Name, FontWeight = FontWeights.SemiBold, FontSize = 15,
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap, MaxLines = 2
        });
        Border typeBadge = IxrotoErpUi.MakeBadge(warehouse ? "Склад" : "Аптека", "IxrotoMutedTextBrush");
        typeBadge.HorizontalAlignment = HorizontalAlignment.Left;
        head.Children.Add(typeBadge);
        Grid.SetColumn(head, 1);
        header.Children.Add(head);

        Border offBadge = IxrotoErpUi.MakeBadge("Выключена", "IxrotoMutedTextBrush");
        offBadge.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(offBadge, 2);
        header.Children.Add(offBadge);

        stack.Children.Add(header);
        stack.Children.Add(new TextBlock
        {
            Text = "Скрыта из сети — данные сохранены.",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"), FontSize = 13, TextWrapping = TextWrapping.Wrap
        });

        // The outer panel keeps the dimmed content and the enable button apart, so the button can
        // stay fully opaque.
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(stack);
        if (CanManage)
        {
            Button enableBtn = IxrotoErpUi.SoftButton("Включить");
            enableBtn.HorizontalAlignment = HorizontalAlignment.Left;
            enableBtn.Click += (_, _) => SetPharmacyStateAsync(store.Id, store.Name, true);
            body.Children.Add(enableBtn);
        }

        var card = IxrotoErpUi.Card(body, 18);
        card.Background = IxrotoErpUi.Res("IxrotoSurfaceSoftBrush");
        card.Margin = new Thickness(0, 0, 12, 12);
        card.Width = 276;
        return card;
    }

    /// <summary>Показать остатки склада в сетевом представлении.</summary>
    private void OpenWarehouseView(Guid warehouseId)
    {
        // The panel is switched first and the warehouse is selected in the combo next. The
        // calculation starts only after the selection is set, and its task is discarded.
        ShowPanel(ErpNav.Replenishment);
        SelectWarehouseInCombo(warehouseId);
        _ = CalculateReplenishmentAsync();
    }

    // ---------- Настройки ----------

    /// <summary>Устройство и профиль — отдельная вкладка, не часть кассы.</summary>
    private FrameworkElement BuildSettingsSection()
    {
        // This is the only place settingsContent is assigned. A second call would replace the
        // field with a new panel, and RenderSettings would then update only that new panel.
        settingsContent = new StackPanel { Spacing = 14, MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left };
        var page = new StackPanel { Spacing = 12 };
        page.Children.Add(settingsContent);
        return IxrotoErpUi.WrapScroll(page);
    }

    /// <summary>Пересобирает карточки раздела «Настройки» под текущий сеанс.</summary>
    private void RenderSettings()
    {
        // Clears the panel and rebuilds it, always starting with the session card. Business
        // sessions add the supplier-mode card, LegacySupplier sessions add the legacy profile
        // card, and any other kind gets only the session card.
        if (settingsContent is null) return;
        settingsContent.Children.Clear();
        settingsContent.Children.Add(BuildSessionCard());

        // Переключение режима — только для управляющего.
        if (sessionKind == SessionKind.Business)
        {
            settingsContent.Children.Add(BuildSupplierModeCard());
        }
        else if (sessionKind == SessionKind.LegacySupplier)
        {
            settingsContent.Children.Add(BuildLegacyProfileCard());
        }
    }

    /// <summary>Карточка сеанса: кто и в какой роли, можно выйти.</summary>
    private Border BuildSessionCard()
    {
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(new TextBlock
        {
            Text = "Сеанс", FontWeight = FontWeights.Bold, FontSize = 20,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush")
        });

        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        // Copies the current text of SessionUserText and SessionRoleText at build time. Later
        // changes to those blocks appear here only after RenderSettings runs again.
        info.Children.Add(new TextBlock
            { Text = SessionUserText.Text, FontWeight = FontWeights.SemiBold, FontSize = 15, Foreground = IxrotoErpUi.Res("IxrotoTextBrush") });
        info.Children.Add(new TextBlock
            { Text = SessionRoleText.Text, FontSize = 13, Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush") });
        row.Children.Add(info);

        var signOut = new Button
        {
            Content = "Выйти", VerticalAlignment = VerticalAlignment.Center,
            Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"), CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16, 8, 16, 8)
        };
        // Sign-out calls LogoutToLogin directly, with no confirmation step in this code.
        signOut.Click += (_, _) => LogoutToLogin();
        Grid.SetColumn(signOut, 1);
        row.Children.Add(signOut);

        stack.Children.Add(row);
        return IxrotoErpUi.Card(stack, 18);
    }
}
