/*
 * Builds and drives the ERP area of the main window: a price-push section, switching between six
 * ERP sections, and a chain overview made of one card per store. ShowErpTab sets which section is
 * visible, marks the matching tab button, and then starts loading data for that tab.
 * LoadChainAsync signs in, fetches the chain summary and the pharmacy list, and stores the results
 * in erpChain and erpDisabledStores. It then renders the header and the cards, which read that
 * shared state. The erpChainLoading flag stops loads from overlapping. Nothing happens in
 * ShowErpTab or LoadChainAsync until the UI fields they touch have been built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixroto.Application.Erp;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Assigns the fields erpPriceSearchBox, erpPriceStatus, erpPriceLinesPanel,
    /// erpPriceStoresPanel and erpPricesSection, which other methods read later, so this must run
    /// before any of them. The section is returned collapsed, and ShowErpTab makes it visible.
    /// </summary>
    private FrameworkElement BuildPricesSection()
    {
        StackPanel searchRow = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 8)
        };
        erpPriceSearchBox = new TextBox { PlaceholderText = "Найти товар для цены…", MinWidth = 280 };
        // Pressing Enter starts the same search as the button; the returned task is discarded, so
        // the handler returns at once and does not observe the search's exceptions.
        erpPriceSearchBox.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                _ = SearchPriceProductsAsync();
            }
        };
        searchRow.Children.Add(erpPriceSearchBox);

        Button searchButton = new() { Content = "Найти товар" };
        searchButton.Click += (_, _) => _ = SearchPriceProductsAsync();
        searchRow.Children.Add(searchButton);

        erpPriceStatus = new TextBlock
        {
            Text = "Найдите товары, задайте новые цены и отметьте аптеки — затем «Применить цены».",
            Foreground = Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };

        // Both panels start empty here; each time the Prices tab is opened, ShowErpTab calls
        // PopulatePriceStores.
        erpPriceLinesPanel = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        erpPriceStoresPanel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 8) };

        Button applyButton = new()
        {
            Content = "Применить цены",
            Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Microsoft.UI.Xaml.Style
        };
        applyButton.Click += (_, _) => _ = ApplyPricePushAsync();

        StackPanel content = new StackPanel();
        content.Children.Add(searchRow);
        content.Children.Add(erpPriceStatus);
        content.Children.Add(new TextBlock { Text = "Товары и новые цены", FontWeight = FontWeights.SemiBold, Foreground = Res("IxrotoTextBrush"), Margin = new Thickness(0, 4, 0, 4) });
        content.Children.Add(erpPriceLinesPanel);
        content.Children.Add(new TextBlock { Text = "Аптеки", FontWeight = FontWeights.SemiBold, Foreground = Res("IxrotoTextBrush"), Margin = new Thickness(0, 4, 0, 4) });
        content.Children.Add(erpPriceStoresPanel);
        content.Children.Add(applyButton);

        // The outer collapsed panel, not the scrolled content, is kept in erpPricesSection,
        // because that is the element whose Visibility ShowErpTab toggles.
        erpPricesSection = new StackPanel { Visibility = Visibility.Collapsed };
        erpPricesSection.Children.Add(WrapScroll(content));
        return erpPricesSection;
    }

    /// <summary>В скролл-вьювере (чтобы длинные блоки не обрезались).</summary>
    private static ScrollViewer WrapScroll(FrameworkElement content)
    {
        // Horizontal scrolling is disabled so the content is measured at the viewport width and
        // wrapping text wraps instead of spreading sideways; vertical scrolling appears only when
        // the content overflows.
        ScrollViewer scroll = new()
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        return scroll;
    }

    private void ShowErpTab(ErpTab tab)
    {
        // If any of the six sections has not been built yet, nothing changes, including
        // erpActiveTab, so a call made before the UI exists is a no-op.
        if (erpDashboardSection == null || erpNetworkSection == null || erpReplenishSection == null
            || erpSearchSection == null || erpPricesSection == null || erpTransfersSection == null)
        {
            return;
        }

        // Each section compares itself against the same tab value, so at most one is visible; a
        // value matching none of the six collapses them all.
        erpActiveTab = tab;
        erpDashboardSection.Visibility = tab == ErpTab.Dashboard ? Visibility.Visible : Visibility.Collapsed;
        erpNetworkSection.Visibility = tab == ErpTab.Network ? Visibility.Visible : Visibility.Collapsed;
        erpReplenishSection.Visibility = tab == ErpTab.Replenishment ? Visibility.Visible : Visibility.Collapsed;
        erpSearchSection.Visibility = tab == ErpTab.Search ? Visibility.Visible : Visibility.Collapsed;
        erpPricesSection.Visibility = tab == ErpTab.Prices ? Visibility.Visible : Visibility.Collapsed;
        erpTransfersSection.Visibility = tab == ErpTab.Transfers ? Visibility.Visible : Visibility.Collapsed;

        // The tab buttons may be absent, so each one is checked for null; syncing IsChecked keeps
        // the buttons correct when the tab is switched from code, as LoadChainAsync does.
        if (erpTabDashboardButton != null) erpTabDashboardButton.IsChecked = tab == ErpTab.Dashboard;
        if (erpTabNetworkButton != null) erpTabNetworkButton.IsChecked = tab == ErpTab.Network;
        if (erpTabReplenishButton != null) erpTabReplenishButton.IsChecked = tab == ErpTab.Replenishment;
        if (erpTabSearchButton != null) erpTabSearchButton.IsChecked = tab == ErpTab.Search;
        if (erpTabPricesButton != null) erpTabPricesButton.IsChecked = tab == ErpTab.Prices;
        if (erpTabTransfersButton != null) erpTabTransfersButton.IsChecked = tab == ErpTab.Transfers;

        // The dashboard loads only while erpDashboardData is null, which avoids repeated fetches.
        // Replenishment, Prices and Transfers refresh on every visit, and Network loads nothing
        // here because LoadChainAsync fills it.
        switch (tab)
        {
            case ErpTab.Dashboard:
                if (erpDashboardData == null) LoadErpDashboardAsync();
                break;
            case ErpTab.Replenishment:
                PopulateWarehouseCombo();
                break;
            case ErpTab.Prices:
                PopulatePriceStores();
                break;
            case ErpTab.Transfers:
                LoadErpTransfersAsync();
                break;
        }
    }

    // ---- Chain overview (cards per store) -----------------------------------
    private async Task LoadChainAsync()
    {
        // The erpChainLoading check blocks a second load while one is running, for example from
        // repeated clicks on the add card. The method also returns if the network UI has not been
        // built.
        if (erpChainLoading || erpNetworkStatus == null || erpCardGrid == null || erpHeaderStats == null)
        {
            return;
        }

        // The flag is set before the first await, and the finally block clears it on every exit,
        // including the early return when sign-in fails.
        erpChainLoading = true;
        erpNetworkStatus.Visibility = Visibility.Visible;
        erpNetworkStatus.Foreground = Res("IxrotoMutedTextBrush");
        erpNetworkStatus.Text = "Загружаем аптеки…";
        erpHeaderStats.Text = "Загружаем сводку по сети…";

        try
        {
            // If sign-in fails, a warning is shown and the method stops before any request, so the
            // cards from the previous load stay on screen.
            if (!await EnsureErpAuthAsync())
            {
                erpNetworkStatus.Foreground = Res("IxrotoWarnBrush");
                erpNetworkStatus.Text = "Нужен вход на сервер, чтобы показать сеть аптек.";
                return;
            }

            // RecoInsightsWindowDays sets the summary period, and RenderChainHeader reports it
            // back through summary.PeriodDays.
            ChainSummaryDto summary = await syncClient.GetChainSummaryAsync(RecoInsightsWindowDays, CancellationToken.None);
            erpChain = summary;
            // The pharmacy list has its own try block, so if that request fails the load still
            // continues with no disabled stores. This must finish before RenderChainCards runs,
            // because that method reads erpDisabledStores.
            try
            {
                IReadOnlyList<PharmacyDto> all = await syncClient.GetPharmaciesAsync(CancellationToken.None);
                erpDisabledStores = all.Where(p => !p.IsEnabled).ToList();
            }
            catch
            {
                erpDisabledStores = Array.Empty<PharmacyDto>();
            }

            RenderChainHeader(summary);
            RenderChainCards(summary);

            // Вкладка сводки — только когда в сети больше одной аптеки.
            bool hasChain = summary.Stores.Count > 1;
            // With zero or one store the dashboard button is hidden; if the dashboard was the
            // active tab, the view moves to Network so that no hidden tab stays selected.
            if (erpTabDashboardButton != null)
            {
                erpTabDashboardButton.Visibility = hasChain ? Visibility.Visible : Visibility.Collapsed;
            }

            if (!hasChain && erpActiveTab == ErpTab.Dashboard)
            {
                ShowErpTab(ErpTab.Network);
            }

            // Transfers reload in the background without being awaited, so their errors do not
            // reach the catch below.
            _ = LoadErpTransfersAsync();
        }
        catch (Exception ex)
        {
            // Any failure in sign-in, the summary request or rendering ends here; the status is
            // made visible again because RenderChainCards may already have collapsed it.
            erpNetworkStatus.Visibility = Visibility.Visible;
            erpNetworkStatus.Foreground = Res("IxrotoDangerBrush");
            erpNetworkStatus.Text = "Не удалось загрузить сеть аптек: " + ex.Message;
        }
        finally
        {
            erpChainLoading = false;
        }
    }

    private void RenderChainHeader(ChainSummaryDto summary)
    {
        if (erpHeaderStats == null || erpHeaderBest == null)
        {
            return;
        }

        // Decimal amounts are cast to double for FmtMoney; the period label uses PeriodDays from
        // the server rather than a fixed count.
        erpHeaderStats.Text = $"Аптек и складов: {summary.StoreCount} · Выручка сегодня: {FmtMoney((double)summary.TotalRevenueToday)} · " +
            $"за {summary.PeriodDays} дн.: {FmtMoney((double)summary.TotalRevenuePeriod)} · Чеков: {summary.TotalReceipts} · Сотрудников: {summary.TotalStaff}";

        // The line appears if either name is present, and a missing side shows a dash. For
        // example, best "A" with worst empty gives "Лучшая: A (…) · Худшая: —".
        if (!string.IsNullOrWhiteSpace(summary.BestStoreName) || !string.IsNullOrWhiteSpace(summary.WorstStoreName))
        {
            string best = string.IsNullOrWhiteSpace(summary.BestStoreName) ? "—" :
                $"{summary.BestStoreName} ({FmtMoney((double)summary.BestStoreRevenue)})";
            string worst = string.IsNullOrWhiteSpace(summary.WorstStoreName) ? "—" :
                 $"{summary.WorstStoreName} ({FmtMoney((double)summary.WorstStoreRevenue)})";
            erpHeaderBest.Text = "Лучшая: " + best + " · Худшая: " + worst;
            erpHeaderBest.Visibility = Visibility.Visible;
        }
        else
        {
            erpHeaderBest.Visibility = Visibility.Collapsed;
        }
    }

    private void RenderChainCards(ChainSummaryDto summary)
    {
        if (erpCardGrid == null || erpNetworkStatus == null)
        {
            return;
        }

        // Clearing first lets a reload replace the cards instead of adding more. Sorting
        // descending on "not a warehouse" puts pharmacies before warehouses, and each group is
        // ordered by period revenue from high to low. For example, pharmacy 500, warehouse 900 and
        // pharmacy 800 come out as 800, 500, then the warehouse.
        erpCardGrid.Children.Clear();
        foreach (ChainStoreSummaryDto s in summary.Stores
                     .OrderByDescending(s => !IsWarehouse(s.Type))
                     .ThenByDescending(s => s.RevenuePeriod))
        {
            erpCardGrid.Children.Add(BuildStoreCard(s));
        }

        // Выключенные аптеки — своими карточками.
        foreach (PharmacyDto disabled in erpDisabledStores)
        {
            erpCardGrid.Children.Add(BuildDisabledStoreCard(disabled));
        }

        // The add card is always placed last, even when there are no stores.
        erpCardGrid.Children.Add(BuildAddStoreCard());

        // The empty message appears only when there are no active and no disabled stores;
        // otherwise the status is collapsed, which also hides the "Загружаем аптеки…" text set at
        // the start of the load.
        bool noStores = summary.Stores.Count == 0 && erpDisabledStores.Count == 0;

        erpNetworkStatus.Visibility = noStores ? Visibility.Visible : Visibility.Collapsed;
        if (noStores)
        {
            erpNetworkStatus.Foreground = Res("IxrotoMutedTextBrush");
            erpNetworkStatus.Text = "Пока нет ни одной аптеки. Нажмите «＋», чтобы добавить.";
        }
    }

    /// <summary>
    /// The comparison ignores case, and a null type gives false, so such a store is treated as a
    /// pharmacy.
    /// </summary>
    private static bool IsWarehouse(string type) => string.Equals(type, "warehouse", StringComparison.OrdinalIgnoreCase);

    private Border BuildStoreCard(ChainStoreSummaryDto store)
    {
        // Warehouses get the info brush and a 2-pixel border, while pharmacies get the accent
        // brush and a 1-pixel border. The width of 236 matches the add card so the grid lines up.
        Brush accent = IsWarehouse(store.Type) ? Res("IxrotoInfoBrush") : Res("IxrotoAccentBrush");
        StackPanel inner = new StackPanel { Spacing = 8 };

        // The name column takes all remaining width, and the badge and menu columns size to their
        // content; MaxLines 2 limits how tall a long name can make the card.
        Grid titleRow = new() { ColumnSpacing = 6 };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        titleRow.Children.Add(new TextBlock
        {
            Text = store.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Res("IxrotoTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            VerticalAlignment = VerticalAlignment.Center
        });

        Border typeBadge = MakeBadge(IsWarehouse(store.Type) ? "Склад" : "Аптека", IsWarehouse(store.Type) ? "IxrotoInfoBrush" : "IxrotoAccentBrush");
        typeBadge.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(typeBadge, 1);
        titleRow.Children.Add(typeBadge);

        Button editBtn = new()
        {
            Content = "⋯",
            Padding = new Thickness(6, 0, 6, 2),
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Top,
            Background = Res("IxrotoSurfaceSoftBrush")
        };
        ToolTipService.SetToolTip(editBtn, "Действия с аптекой");

        MenuFlyout menu = new();
        MenuFlyoutItem toggleItem = new() { Text = "Отключить" };
        // The lambda captures this card's store, so the menu acts on the right store; false asks
        // for the store to be disabled, the only action offered here.
        toggleItem.Click += (_, _) => _ = ToggleStoreStateAsync(store.StoreId, store.Name, false);
        menu.Items.Add(toggleItem);
        editBtn.Flyout = menu;
        Grid.SetColumn(editBtn, 2);
        titleRow.Children.Add(editBtn);

        inner.Children.Add(titleRow);

        // Warehouses show a caption instead of revenue figures, since their cards have no sales
        // lines.
        if (IsWarehouse(store.Type))
        {
            inner.Children.Add(new TextBlock
            {
                Text = "Снабжает аптеки сети",
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12
            });
        }
        else
        {
            inner.Children.Add(new TextBlock
            {
                Text = FmtMoney((double)store.RevenueToday),
                FontWeight = FontWeights.Bold,
                FontSize = 22,
                Foreground = Res("IxrotoAccentDarkBrush")
            });
            inner.Children.Add(new TextBlock
            {
                Text = $"Сегодня · чеков: {store.ReceiptsCount} · за 30 дн.: {FmtMoney((double)store.RevenuePeriod)}",
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
        }

        StackPanel badges = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The low-stock and expiry badges appear only for positive counts, while the staff badge
        // always appears, even at zero.
        if (store.LowStockCount > 0)
        {
            badges.Children.Add(MakeBadge($"Мало: {store.LowStockCount}", "IxrotoDangerBrush"));
        }

        if (store.ExpiringSoonCount > 0)
        {
            badges.Children.Add(MakeBadge($"Срок: {store.ExpiringSoonCount}", "IxrotoWarnBrush"));
        }

        badges.Children.Add(MakeBadge($"Сотрудников: {store.StaffCount}", "IxrotoMutedTextBrush"));
        inner.Children.Add(badges);

        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        Button openButton = new()
        {
            Content = IsWarehouse(store.Type) ? "Остатки склада" : "Открыть кассу",
            Padding = new Thickness(8, 4, 8, 4)
        };
        // The click handler checks the type again: warehouses open the warehouse view by id, and
        // pharmacies open the till with both id and name.
        openButton.Click += (_, _) =>
        {
            if (IsWarehouse(store.Type))
            {
                OpenWarehouseView(store.StoreId);
            }
            else
            {
                OpenStorePos(store.StoreId, store.Name);
            }
        };
        actions.Children.Add(openButton);

        Button addEmployeeButton = new()
        {
            Content = "＋ Сотрудник",
            Padding = new Thickness(8, 4, 8, 4)
        };
        // Employee creation is started without being awaited, and the card is not rebuilt
        // afterwards, so a new staff count shows only after the next chain load.
        addEmployeeButton.Click += (_, _) => _ = CreateEmployeeAsync(store.StoreId);
        actions.Children.Add(addEmployeeButton);

        inner.Children.Add(actions);

        Border border = new()
        {
            Child = inner,
            Background = Res("IxrotoSurfaceBrush"),
            BorderBrush = accent,
            BorderThickness = new Thickness(IsWarehouse(store.Type) ? 2 : 1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 10, 10),
            Width = 236
        };
        return border;
    }

    private Border BuildAddStoreCard()
    {
        StackPanel inner = new()
        {
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        inner.Children.Add(new TextBlock
        {
            Text = "＋",
            FontSize = 30,
            FontWeight = FontWeights.Bold,
            Foreground = Res("IxrotoAccentBrush"),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        inner.Children.Add(new TextBlock
        {
            Text = "Добавить аптеку или склад",
            Foreground = Res("IxrotoMutedTextBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        });

        // The fixed 236 by 176 size and the same right and bottom margin let the add button sit in
        // the card grid like a store card.
        Button addButton = new()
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
            VerticalContentAlignment = VerticalAlignment.Center
        };

        // Creation is awaited before the reload so the new store is included; if a load is already
        // running, the erpChainLoading guard turns this reload into a no-op.
        addButton.Click += async (_, _) =>
        {
            await CreatePharmacyAsync();
            await LoadChainAsync();
        };

        return new Border { Child = addButton };
    }
}
