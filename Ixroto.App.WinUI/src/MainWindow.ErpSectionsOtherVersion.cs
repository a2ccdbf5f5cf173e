/*
 * Builds the ERP area of the main window and fills its network view from the server. Each
 * Build*Section method creates one panel and keeps its controls in fields, which the async loaders
 * and button handlers fill in later. ShowErpTab shows one of six sections and starts that tab's
 * loading work, so all six builders must have run before it has any effect. LoadChainAsync signs
 * in, fetches the chain summary and the disabled pharmacies, and draws the header and the store
 * cards from them. It then hides the dashboard tab when the chain has one store or none, and
 * starts a reload of transfers.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using Ixroto.Application;
using Ixroto.Application.Erp;
using Ixroto.Application.Reports;
using Ixroto.Domain.Reports;
using Ixroto.Domain.Security;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Ixroto.Licensing;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using QRCoder;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
namespace Ixroto.App.WinUI;
public sealed partial class MainWindow : Window
{
    // ── §36.3: сетевой экран ────────────────────────────────────

    /// <summary>Панель сети аптек — карточки магазинов.</summary>
    private FrameworkElement BuildNetworkSection()
    {
        // Starts with loading text. LoadChainAsync reuses it for sign-in and error messages, and
        // RenderChainCards uses it for the empty-chain message; it is hidden once any card list
        // has been drawn.
        erpNetworkStatus = new TextBlock
        {
            Text = "Загружаем аптеки…",
            Foreground = Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        // Every child gets the same 258×240 cell, and cards wrap to a new row when the horizontal
        // width runs out.
        erpCardGrid = new VariableSizedWrapGrid
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = 258,
            ItemHeight = 240,
        };
        var inner = new StackPanel();
        inner.Children.Add(erpNetworkStatus);
        inner.Children.Add(erpCardGrid);
        // Unlike the other sections, this one is not created collapsed, so it is visible until
        // ShowErpTab first runs.
        erpNetworkSection = new StackPanel();
        erpNetworkSection.Children.Add(WrapScroll(inner));
        return erpNetworkSection;
    }

    /// <summary>Панель перебалансировки: склад → запланированные перемещения в филиалы.</summary>
    private FrameworkElement BuildReplenishSection()
    {
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        controls.Children.Add(new TextBlock { Text = "Склад:", VerticalAlignment = VerticalAlignment.Center, Foreground = Res("IxrotoTextBrush") });
        erpWarehouseCombo = new ComboBox { MinWidth = 240, PlaceholderText = "Выберите склад" };
        controls.Children.Add(erpWarehouseCombo);
        var calcButton = new Button { Content = "Рассчитать" };
        // The returned task is discarded, so the click handler returns at once and any failure is
        // left to LoadReplenishmentAsync.
        calcButton.Click += (_, _) => _ = LoadReplenishmentAsync();
        controls.Children.Add(calcButton);

        erpReplenishStatus = new TextBlock
        {
            Text = "Выберите склад и нажмите «Рассчитать», чтобы увидеть, что и куда отправить.",
            Foreground = Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        erpReplenishResults = new StackPanel { Spacing = 12 };
        // Starts disabled so nothing can be sent before a calculation; nothing in this file
        // enables it.
        erpReplenishApplyButton = new Button
        {
            Content = "Отправить",
            Margin = new Thickness(0, 12, 0, 0),
            IsEnabled = false,
            Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Style,
        };
        erpReplenishApplyButton.Click += (_, _) => _ = ApplyReplenishmentAsync();

        var stack = new StackPanel();
        stack.Children.Add(controls);
        stack.Children.Add(erpReplenishStatus);
        stack.Children.Add(erpReplenishResults);
        stack.Children.Add(erpReplenishApplyButton);
        // Stays collapsed until ShowErpTab selects the Replenishment tab.
        erpReplenishSection = new StackPanel { Visibility = Visibility.Collapsed };
        erpReplenishSection.Children.Add(WrapScroll(stack));
        return erpReplenishSection;
    }

    /// <summary>Поиск товара по сети + остатки по аптекам и срокам.</summary>
    private FrameworkElement BuildSearchSection()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        erpSearchBox = new TextBox { PlaceholderText = "Название товара…", MinWidth = 280 };
        // Enter starts the same search as the "Найти" button; other keys fall through untouched.
        erpSearchBox.KeyDown += (_, e) => { if (e.Key is Windows.System.VirtualKey.Enter) _ = SearchChainStockAsync(); };
        row.Children.Add(erpSearchBox);
        var searchButton = new Button { Content = "Найти" };
        searchButton.Click += (_, _) => _ = SearchChainStockAsync();
        row.Children.Add(searchButton);

        erpSearchStatus = new TextBlock
        {
            Text = "Найдите товар, чтобы увидеть, в какой аптеке он есть, сколько и до какого срока.",
            Foreground = Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        erpSearchResults = new StackPanel { Spacing = 8 };

        var stack = new StackPanel();
        stack.Children.Add(row);
        stack.Children.Add(erpSearchStatus);
        stack.Children.Add(erpSearchResults);
        erpSearchSection = new StackPanel { Visibility = Visibility.Collapsed };
        erpSearchSection.Children.Add(WrapScroll(stack));
        return erpSearchSection;
    }

    /// <summary>
    /// Массовое управление ценами: строки «товар + новая цена», затем список аптек с галками и
    /// «Применить цены» — разом по всем отмеченным аптекам.
    /// </summary>
    private FrameworkElement BuildPricesSection()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        erpPriceSearchBox = new TextBox { PlaceholderText = "Найти товар для цены…", MinWidth = 280 };
        // Enter here runs the same product search as the "Найти товар" button.
        erpPriceSearchBox.KeyDown += (_, e) => { if (e.Key is Windows.System.VirtualKey.Enter) _ = SearchPriceProductsAsync(); };
        row.Children.Add(erpPriceSearchBox);
        var searchButton = new Button { Content = "Найти товар" };
        searchButton.Click += (_, _) => _ = SearchPriceProductsAsync();
        row.Children.Add(searchButton);

        erpPriceStatus = new TextBlock
        {
            Text = "Найдите товары, задайте новые цены и отметьте аптеки — затем «Применить цены».",
            Foreground = Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        // Holds the product and new-price rows; this method only creates it empty.
        erpPriceLinesPanel = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        // Filled with pharmacy checkboxes by PopulatePriceStores each time the Prices tab is
        // shown.
        erpPriceStoresPanel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 8) };
        var applyButton = new Button { Content = "Применить цены", Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Style };
        applyButton.Click += (_, _) => _ = ApplyPricePushAsync();

        var stack = new StackPanel();
        stack.Children.Add(row);
        stack.Children.Add(erpPriceStatus);
        stack.Children.Add(new TextBlock { Text = "Товары и новые цены", FontWeight = FontWeights.SemiBold, Foreground = Res("IxrotoTextBrush"), Margin = new Thickness(0, 4, 0, 4) });
        stack.Children.Add(erpPriceLinesPanel);
        stack.Children.Add(new TextBlock { Text = "Аптеки", FontWeight = FontWeights.SemiBold, Foreground = Res("IxrotoTextBrush"), Margin = new Thickness(0, 4, 0, 4) });
        stack.Children.Add(erpPriceStoresPanel);
        stack.Children.Add(applyButton);
        erpPricesSection = new StackPanel { Visibility = Visibility.Collapsed };
        erpPricesSection.Children.Add(WrapScroll(stack));
        return erpPricesSection;
    }

    /// <summary>
    /// Horizontal scrolling is disabled, so the content is held to the viewport width; that is what
    /// lets the wrap grid and the wrapped text blocks break into rows, while vertical scrolling
    /// appears only when needed.
    /// </summary>
    private static ScrollViewer WrapScroll(FrameworkElement content) =>
        new()
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

    /// <summary>
    /// Переключает вкладку Дашборда: «Сеть аптек» / «Перебаланс» / «Поиск» / «Цены» / «Перемещения».
    /// Дашборд подгружается только при первом переходе, перемещения — при каждом.
    /// </summary>
    private void ShowErpTab(ErpTab tab)
    {
        // Every section builder must have run first; if any section is still null, the call does
        // nothing, and neither the active tab nor the toggle buttons change.
        if (erpDashboardSection is null || erpNetworkSection is null || erpReplenishSection is null
            || erpSearchSection is null || erpPricesSection is null || erpTransfersSection is null)
        {
            return;
        }

        // Records the tab so that LoadChainAsync can move the user off the Dashboard when the
        // chain turns out to have one store.
        erpActiveTab = tab;
        erpDashboardSection.Visibility = tab == ErpTab.Dashboard ? Visibility.Visible : Visibility.Collapsed;
        erpNetworkSection.Visibility = tab == ErpTab.Network ? Visibility.Visible : Visibility.Collapsed;
        erpReplenishSection.Visibility = tab == ErpTab.Replenishment ? Visibility.Visible : Visibility.Collapsed;
        erpSearchSection.Visibility = tab == ErpTab.Search ? Visibility.Visible : Visibility.Collapsed;
        erpPricesSection.Visibility = tab == ErpTab.Prices ? Visibility.Visible : Visibility.Collapsed;
        erpTransfersSection.Visibility = tab == ErpTab.Transfers ? Visibility.Visible : Visibility.Collapsed;

        // Each toggle button is optional and is checked only when it matches the chosen tab, so
        // exactly the present button for that tab ends up checked.
        if (erpTabDashboardButton is not null)
        {
            erpTabDashboardButton.IsChecked = tab == ErpTab.Dashboard;
        }

        if (erpTabNetworkButton is not null)
        {
            erpTabNetworkButton.IsChecked = tab == ErpTab.Network;
        }

        if (erpTabReplenishButton is not null)
        {
            erpTabReplenishButton.IsChecked = tab == ErpTab.Replenishment;
        }

        if (erpTabSearchButton is not null)
        {
            erpTabSearchButton.IsChecked = tab == ErpTab.Search;
        }

        if (erpTabPricesButton is not null)
        {
            erpTabPricesButton.IsChecked = tab == ErpTab.Prices;
        }

        if (erpTabTransfersButton is not null)
        {
            erpTabTransfersButton.IsChecked = tab == ErpTab.Transfers;
        }

        switch (tab)
        {
            // The dashboard loads only while no dashboard data is held. Transfers reload, the
            // warehouse list is refilled and the price store list is rebuilt on every visit.
            // Network and Search start no work here.
            case ErpTab.Dashboard when erpDashboardData is null:
                _ = LoadErpDashboardAsync();
                break;
            case ErpTab.Replenishment:
                PopulateWarehouseCombo();
                break;
            case ErpTab.Transfers:
                _ = LoadErpTransfersAsync();
                break;
            case ErpTab.Prices:
                PopulatePriceStores();
                break;
        }
    }

    /// <summary>Грузит сводку по сети и перерисовывает карточки + шапку.</summary>
    private async Task LoadChainAsync()
    {
        // erpChainLoading blocks a second call while one is still running. The call is also
        // skipped if the network controls or the header have not been built.
        if (erpChainLoading || erpNetworkStatus is null || erpCardGrid is null || erpHeaderStats is null)
        {
            return;
        }

        erpChainLoading = true;
        erpNetworkStatus.Visibility = Visibility.Visible;
        erpNetworkStatus.Foreground = Res("IxrotoMutedTextBrush");
        erpNetworkStatus.Text = "Загружаем аптеки…";
        erpHeaderStats.Text = "Загружаем сводку по сети…";

        try
        {
            // When sign-in fails, the method returns from inside the try block, so the finally
            // still clears the loading flag.
            if (!await EnsureErpAuthAsync())
            {
                erpNetworkStatus.Foreground = Res("IxrotoWarnBrush");
                erpNetworkStatus.Text = "Нужен вход на сервер, чтобы показать сеть аптек.";
                return;
            }

            // The summary covers the last RecoInsightsWindowDays days, and the header later shows
            // summary.PeriodDays as the period length. The call cannot be cancelled.
            var summary = await syncClient.GetChainSummaryAsync(RecoInsightsWindowDays, CancellationToken.None);
            erpChain = summary;

            // Отдельно подтягиваем отключённые точки: они не входят в сводку,
            // но должны быть видны в сетке, чтобы их можно было включить обратно.
            try
            {
                // If the pharmacy list fails, the error is swallowed and an empty list is used
                // instead, so the summary and the cards are still drawn.
                var all = await syncClient.GetPharmaciesAsync(CancellationToken.None);
                erpDisabledStores = all.Where(p => !p.IsEnabled).ToList();
            }
            catch
            {
                erpDisabledStores = Array.Empty<PharmacyDto>();
            }

            // erpDisabledStores must be set before this point, because RenderChainCards reads it
            // to add the disabled cards.
            RenderChainHeader(summary);
            RenderChainCards(summary);

            // A chain needs more than one active store, and disabled stores do not count. For
            // example, with one store plus two disabled ones, hasChain is false, the Dashboard tab
            // is hidden, and an active Dashboard switches to Network.
            var hasChain = summary.Stores.Count > 1;
            if (erpTabDashboardButton is not null)
            {
                erpTabDashboardButton.Visibility = hasChain ? Visibility.Visible : Visibility.Collapsed;
            }

            if (!hasChain && erpActiveTab == ErpTab.Dashboard)
            {
                ShowErpTab(ErpTab.Network);
            }

            // Transfers are refreshed after every successful chain load without waiting; any
            // failure there does not reach the catch below.
            _ = LoadErpTransfersAsync();
        }
        catch (Exception ex)
        {
            // Any exception from sign-in, the summary request or rendering ends up here, and its
            // message is shown in red in the network status line.
            erpNetworkStatus.Visibility = Visibility.Visible;
            erpNetworkStatus.Foreground = Res("IxrotoDangerBrush");
            erpNetworkStatus.Text = "Не удалось загрузить сеть аптек: " + ex.Message;
        }
        finally
        {
            erpChainLoading = false;
        }
    }

    /// <summary>
    /// Builds the header line from the chain totals. Decimal amounts are cast to double for
    /// FmtMoney, and the whole method is skipped if either header block is missing.
    /// </summary>
    private void RenderChainHeader(ChainSummaryDto summary)
    {
        if (erpHeaderStats is null || erpHeaderBest is null)
        {
            return;
        }

        erpHeaderStats.Text = $"Аптек и складов: {summary.StoreCount} · "
            + $"Выручка сегодня: {FmtMoney((double)summary.TotalRevenueToday)} · "
            + $"за {summary.PeriodDays} дн.: {FmtMoney((double)summary.TotalRevenuePeriod)} · "
            + $"Чеков: {summary.TotalReceipts} · "
            + $"Сотрудников: {summary.TotalStaff}";

        // The best/worst line is shown when at least one name is not blank, and a blank side
        // becomes "—". For example, best "A" with revenue and a blank worst gives "Лучшая: A (…) ·
        // Худшая: —". When both are blank, the line is collapsed.
        if (!string.IsNullOrWhiteSpace(summary.BestStoreName) || !string.IsNullOrWhiteSpace(summary.WorstStoreName))
        {
            var best = string.IsNullOrWhiteSpace(summary.BestStoreName)
                ? "—"
                : $"{summary.BestStoreName} ({FmtMoney((double)summary.BestStoreRevenue)})";
            var worst = string.IsNullOrWhiteSpace(summary.WorstStoreName)
                ? "—"
                : $"{summary.WorstStoreName} ({FmtMoney((double)summary.WorstStoreRevenue)})";
            erpHeaderBest.Text = $"Лучшая: {best} · Худшая: {worst}";
            erpHeaderBest.Visibility = Visibility.Visible;
        }
        else
        {
            erpHeaderBest.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Карточки магазинов: сначала склады, затем по выручке за период.</summary>
    private void RenderChainCards(ChainSummaryDto summary)
    {
        if (erpCardGrid is null || erpNetworkStatus is null)
        {
            return;
        }

        // Clearing first means each render replaces the whole grid instead of adding to it.
        erpCardGrid.Children.Clear();
        // Sorting descending on a key of 0 for warehouses and 1 for other types puts non-warehouse
        // stores before warehouses. Within each group, higher period revenue comes first: stores
        // at 500 and 300 come before a warehouse at 900.
        foreach (var store in summary.Stores.OrderByDescending(s => IsWarehouse(s.Type) ? 0 : 1).ThenByDescending(s => s.RevenuePeriod))
        {
            erpCardGrid.Children.Add(BuildStoreCard(store));
        }

        // Отключённые точки — в той же сетке, чтобы их можно было включить обратно.
        foreach (var off in erpDisabledStores)
        {
            // Disabled points follow the active ones, in the order the server returned them.
            erpCardGrid.Children.Add(BuildDisabledStoreCard(off));
        }

        // Кнопка «добавить точку» — последней карточкой в сетке.
        erpCardGrid.Children.Add(BuildAddStoreCard());

        // The empty message appears only when there are no active and no disabled stores. The add
        // card is still added above, so the grid is never empty.
        var empty = summary.Stores.Count == 0 && erpDisabledStores.Count == 0;
        erpNetworkStatus.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        if (empty)
        {
            erpNetworkStatus.Foreground = Res("IxrotoMutedTextBrush");
            erpNetworkStatus.Text = "Пока нет ни одной аптеки. Нажмите «＋», чтобы добавить.";
        }
    }

    /// <summary>
    /// Compares without regard to case, so "Warehouse" matches; a null type yields false.
    /// </summary>
    private static bool IsWarehouse(string? type) =>
        string.Equals(type, "warehouse", StringComparison.OrdinalIgnoreCase);
}
