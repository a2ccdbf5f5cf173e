/*
 * Builds the ERP-network part of the main window: cards for enabled stores and warehouses, cards
 * for disabled ones, an "add" tile, and the analytics dashboard with its period selector. Card
 * buttons hand off to other window methods (state toggling, POS or warehouse view, employee and
 * add-pharmacy dialogs) as fire-and-forget tasks. BuildDashboardSection must run first, because it
 * creates the status and content panels that LoadErpDashboardAsync and RenderErpDashboard fill;
 * both return early while those panels are null. Period changes go through SetDashboardPeriod.
 * Loads are serialised by erpDashboardLoading, and each result is cached in erpDashboardData
 * together with the period it was loaded for.
 */
using Ixroto.Application.Erp;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;

namespace Ixroto.App.WinUI;

/// <summary>
/// Главный дашборд в режиме сети ЭРП: включённые аптеки/склады, выключенные,
/// их добавление и отключение, плюс блоки аналитики из данных чейна: выручка
/// по дням, часы пик, топ товаров, сотрудники.
/// </summary>
public sealed partial class MainWindow : Window
{
    // Period that the data held in erpDashboardData was loaded for.
    private int erpDashboardDataDays;

    /// <summary>
    /// Builds the card for an enabled store. IsWarehouse(store.Type) picks one of two variants. A
    /// warehouse card gets the info-brush accent, a 2-pixel border, a fixed caption instead of
    /// revenue figures, and a primary button that opens the warehouse view rather than the POS.
    /// </summary>
    private Border BuildStoreCard(ChainStoreSummaryDto store)
    {
        var warehouse = IsWarehouse(store.Type);
        var accent = warehouse ? Res("IxrotoInfoBrush") : Res("IxrotoAccentBrush");

        var content = new StackPanel { Spacing = 8 };

        // The header has three columns. The name takes the remaining width and wraps to at most
        // two lines, while the type badge and the menu button size to their content.
        var header = new Grid { ColumnSpacing = 6 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = store.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Res("IxrotoTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var badge = MakeBadge(warehouse ? "Склад" : "Аптека", warehouse ? "IxrotoInfoBrush" : "IxrotoAccentBrush");
        badge.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(badge, 1);
        header.Children.Add(badge);

        var menuBtn = new Button
        {
            Content = "⋯",
            Padding = new Thickness(6, 0, 6, 2),
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Top,
            Background = Res("IxrotoSurfaceSoftBrush"),
        };
        ToolTipService.SetToolTip(menuBtn, "Действия с аптекой");
        var menu = new MenuFlyout();
        var disableItem = new MenuFlyoutItem { Text = "Отключить" };
        // The returned task is discarded so the click handler stays synchronous. The id and name
        // passed along are those of the store this card was built for.
        disableItem.Click += (_, _) => _ = ToggleStoreStateAsync(store.StoreId, store.Name, enable: false);
        menu.Items.Add(disableItem);
        menuBtn.Flyout = menu;
        Grid.SetColumn(menuBtn, 2);
        header.Children.Add(menuBtn);
        content.Children.Add(header);

        if (warehouse)
        {
            content.Children.Add(new TextBlock
            {
                Text = "Снабжает аптеки сети",
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12,
            });
        }
        else
        {
            content.Children.Add(new TextBlock
            {
                Text = FmtMoney(store.RevenueToday),
                FontWeight = FontWeights.Bold,
                FontSize = 22,
                Foreground = Res("IxrotoAccentDarkBrush"),
            });
            // RevenuePeriod is shown next to a fixed "30 дн." label; the text does not change with
            // the dashboard period.
            content.Children.Add(new TextBlock
            {
                Text = $"Сегодня · чеков: {store.ReceiptsCount} · за 30 дн.: {FmtMoney(store.RevenuePeriod)}",
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        // Полезные индикаторы: что требует внимания.
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The low-stock and expiry chips appear only for positive counts. The staff chip is added
        // on every card, even when the count is zero.
        if (store.LowStockCount > 0) chips.Children.Add(MakeBadge($"Мало: {store.LowStockCount}", "IxrotoDangerBrush"));
        if (store.ExpiringSoonCount > 0) chips.Children.Add(MakeBadge($"Срок: {store.ExpiringSoonCount}", "IxrotoWarnBrush"));
        chips.Children.Add(MakeBadge($"Сотрудников: {store.StaffCount}", "IxrotoMutedTextBrush"));
        content.Children.Add(chips);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var primary = new Button
        {
            Content = warehouse ? "Остатки склада" : "Открыть кассу",
            Padding = new Thickness(8, 4, 8, 4),
        };
        // The lambda captures warehouse and store, so the button always acts on the store that was
        // current when the card was built.
        primary.Click += (_, _) =>
        {
            if (warehouse) OpenWarehouseView(store.StoreId);
            else OpenStorePos(store.StoreId, store.Name);
        };
        actions.Children.Add(primary);
        var addStaff = new Button { Content = "＋ Сотрудник", Padding = new Thickness(8, 4, 8, 4) };
        addStaff.Click += (_, _) => _ = ShowCreateEmployeeDialogAsync(store.StoreId, store.Name, warehouse);
        actions.Children.Add(addStaff);
        content.Children.Add(actions);

        // The width and margin match the other two card builders, so all card kinds take the same
        // horizontal space.
        var card = new Border
        {
            Child = content,
            Background = Res("IxrotoSurfaceBrush"),
            BorderBrush = accent,
            BorderThickness = new Thickness(warehouse ? 2 : 1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 10, 10),
            Width = 236,
        };
        return card;
    }

    /// <summary>
    /// Builds the tile for adding a store. The whole tile is one fixed 236×176 button, wrapped in a
    /// Border so it returns the same type as the other card builders.
    /// </summary>
    private Border BuildAddStoreCard()
    {
        var inner = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        inner.Children.Add(new TextBlock
        {
            Text = "＋",
            FontSize = 30,
            FontWeight = FontWeights.Bold,
            Foreground = Res("IxrotoAccentBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        inner.Children.Add(new TextBlock
        {
            Text = "Добавить аптеку или склад",
            Foreground = Res("IxrotoMutedTextBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        });
        var button = new Button
        {
            Content = inner,
            Background = Res("IxrotoSurfaceSoftBrush"),
            BorderBrush = Res("IxrotoAccentBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 10, 10),
            Width = 236,
            Height = 176,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        button.Click += (_, _) => _ = ShowAddPharmacyDialogAsync();
        return new Border { Child = button };
    }

    /// <summary>
    /// Builds the card for a disabled store. It takes a PharmacyDto, so it uses store.Id rather
    /// than StoreId and shows no revenue, stock or staff figures.
    /// </summary>
    private Border BuildDisabledStoreCard(PharmacyDto store)
    {
        var warehouse = IsWarehouse(store.Type);

        var content = new StackPanel { Spacing = 8 };
        // The reduced opacity applies only to the content panel. The enable button is added beside
        // it in a separate panel, so the button stays fully opaque.
        content.Opacity = 0.55;

        var header = new Grid { ColumnSpacing = 6 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = store.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var badge = MakeBadge("Выключена", "IxrotoMutedTextBrush");
        badge.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(badge, 1);
        header.Children.Add(badge);
        content.Children.Add(header);

        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        chips.Children.Add(MakeBadge(warehouse ? "Склад" : "Аптека", "IxrotoMutedTextBrush"));
        content.Children.Add(chips);

        content.Children.Add(new TextBlock
        {
            Text = "Скрыта из сети — данные сохранены.",
            Foreground = Res("IxrotoMutedTextBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        });

        var enableBtn = new Button { Content = "Включить", Padding = new Thickness(8, 4, 8, 4) };
        // Re-enables the store with the same toggle method the enabled card's menu uses, passing
        // enable: true.
        enableBtn.Click += (_, _) => _ = ToggleStoreStateAsync(store.Id, store.Name, enable: true);

        var inner = new StackPanel { Spacing = 8 };
        inner.Children.Add(content);
        inner.Children.Add(enableBtn);

        var card = new Border
        {
            Child = inner,
            Background = Res("IxrotoSurfaceSoftBrush"),
            BorderBrush = Res("IxrotoBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 10, 10),
            Width = 236,
        };
        return card;
    }

    /// <summary>
    /// Creates the period toggles, the status line and the content panel. It stores them in fields
    /// for the load and render methods, and returns the section collapsed.
    /// </summary>
    private FrameworkElement BuildDashboardSection()
    {
        // Панель выбора периода.
        var periodPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 10) };
        periodPanel.Children.Add(new TextBlock
        {
            Text = "Период:",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Res("IxrotoTextBrush"),
        });
        // The list is cleared first so that a rebuilt section does not keep buttons from an
        // earlier build.
        erpDashboardPeriodButtons.Clear();
        // The third option's day count comes from RecoInsightsWindowDays, while its label is fixed
        // text.
        foreach (var (label, days) in new[] { (Text: "1 день", Days: 1), (Text: "7 дней", Days: 7), (Text: "30 дней", Days: RecoInsightsWindowDays) })
        {
            var btn = new ToggleButton
            {
                Content = label,
                MinWidth = 92,
                IsChecked = days == erpDashboardDays,
            };
            var captured = days;
            btn.Click += (_, _) => SetDashboardPeriod(captured);
            // Each button is stored with its day count so SetDashboardPeriod can re-check buttons
            // by period.
            erpDashboardPeriodButtons.Add((btn, days));
            periodPanel.Children.Add(btn);
        }

        erpDashboardStatus = new TextBlock
        {
            Text = "Загружаем аналитику сети…",
            Foreground = Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        erpDashboardContent = new StackPanel { Spacing = 12 };

        var inner = new StackPanel();
        inner.Children.Add(periodPanel);
        inner.Children.Add(erpDashboardStatus);
        inner.Children.Add(erpDashboardContent);

        erpDashboardSection = new StackPanel { Visibility = Visibility.Collapsed };
        erpDashboardSection.Children.Add(WrapScroll(inner));
        return erpDashboardSection;
    }

    /// <summary>
    /// Switches the dashboard to a period. A ToggleButton flips its own state on click, so every
    /// button's state is reset here. Only the button matching days ends up checked, including when
    /// the user clicks an already-checked one.
    /// </summary>
    private void SetDashboardPeriod(int days)
    {
        foreach (var (btn, btnDays) in erpDashboardPeriodButtons)
        {
            btn.IsChecked = btnDays == days;
        }
        // Skips reloading when data for this period is already cached. For example, with 7-day
        // data loaded, clicking "7 дней" again only restores the check mark. Clicking "1 день"
        // sets erpDashboardDays to 1 and starts a load.
        if (erpDashboardDays == days && erpDashboardData is not null && erpDashboardDataDays == days)
        {
            return;
        }
        erpDashboardDays = days;
        _ = LoadErpDashboardAsync();
    }

    private async Task LoadErpDashboardAsync()
    {
        // Only one load runs at a time: a period click during a load is picked up when that load
        // ends. The null checks cover calls made before BuildDashboardSection has created the
        // status and content panels.
        if (erpDashboardLoading || erpDashboardStatus is null || erpDashboardContent is null)
        {
            return;
        }
        erpDashboardLoading = true;
        // The period is captured before any await so the method can detect a change made while the
        // request was running.
        var requestedDays = erpDashboardDays;
        erpDashboardStatus.Visibility = Visibility.Visible;
        erpDashboardStatus.Foreground = Res("IxrotoMutedTextBrush");
        erpDashboardStatus.Text = "Загружаем аналитику сети…";
        try
        {
            // When authentication fails, only the warning is shown. The finally block still clears
            // the loading flag.
            if (!await EnsureErpAuthAsync())
            {
                erpDashboardStatus.Foreground = Res("IxrotoWarnBrush");
                erpDashboardStatus.Text = "Нужен вход на сервер, чтобы показать главный дашборд.";
                return;
            }

            // The request uses CancellationToken.None, so a request made stale by a period change
            // runs to completion and its result is then dropped.
            var data = await syncClient.GetErpAnalyticsAsync(requestedDays, CancellationToken.None);
            // A result for a period that is no longer selected is neither cached nor rendered.
            if (requestedDays != erpDashboardDays)
            {
                return;
            }
            erpDashboardData = data;
            erpDashboardDataDays = requestedDays;
            RenderErpDashboard(data);
        }
        catch (Exception ex)
        {
            // The previous dashboard content is left in place, because only RenderErpDashboard
            // clears it; the error appears above it.
            erpDashboardStatus.Visibility = Visibility.Visible;
            erpDashboardStatus.Foreground = Res("IxrotoDangerBrush");
            erpDashboardStatus.Text = "Не удалось загрузить аналитику: " + ex.Message;
        }
        finally
        {
            erpDashboardLoading = false;
            // Restarts the load for the newer period. For example, a 7-day load finishes after the
            // user picked 1 day, so 1 ≠ 7 and a 1-day load begins. This also covers clicks that
            // the loading guard ignored.
            if (requestedDays != erpDashboardDays)
            {
                _ = LoadErpDashboardAsync();
            }
        }
    }

    /// <summary>
    /// Rebuilds the content panel from scratch. The order is: optional collection banner, summary
    /// tiles, then the per-store cards for one selected store.
    /// </summary>
    private void RenderErpDashboard(ErpAnalyticsSummaryDto data)
    {
        if (erpDashboardStatus is null || erpDashboardContent is null)
        {
            return;
        }
        erpDashboardStatus.Visibility = Visibility.Collapsed;
        erpDashboardContent.Children.Clear();

        if (data.Collection is not null)
        {
            erpDashboardContent.Children.Add(BuildCollectingBanner(data.Collection));
        }

        // Выбор периода находится вверху панели; здесь — только сводка цифр.
        erpDashboardContent.Children.Add(BuildDashboardTiles(data));

        // With no stores, the tiles are still shown above the message, and the remembered store
        // selection is left unchanged.
        if (data.Stores.Count == 0)
        {
            erpDashboardContent.Children.Add(new TextBlock
            {
                Text = "Пока нет данных по аптекам за выбранный период.",
                Foreground = Res("IxrotoMutedTextBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }

        // Chooses which store to show: the one selected earlier, otherwise the one in the storeId
        // field, otherwise the first in the list.
        var store = data.Stores.FirstOrDefault(s => s.StoreId == erpDashboardSelectedStoreId)
            ?? data.Stores.FirstOrDefault(s => s.StoreId == storeId)
            ?? data.Stores[0];
        // Remembering the choice keeps the same store selected when a later render uses data for
        // another period.
        erpDashboardSelectedStoreId = store.StoreId;

        // The store chips appear only when there is more than one store to choose from.
        if (data.Stores.Count > 1)
        {
            erpDashboardContent.Children.Add(BuildDashboardStoreChips(data.Stores, store.StoreId));
        }

        erpDashboardContent.Children.Add(BuildRevenueByDayCard(store));
        erpDashboardContent.Children.Add(BuildHoursCard(store));
        erpDashboardContent.Children.Add(BuildTopProductsCard(store));
        erpDashboardContent.Children.Add(BuildStaffCard(store));
    }
}
