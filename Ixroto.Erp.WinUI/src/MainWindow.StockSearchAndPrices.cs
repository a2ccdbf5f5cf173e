/*
 * Builds two sections of the main window, a chain-wide stock search and a price editor, out of
 * controls created in code. Each Build method stores its controls in window fields, and the search
 * and render methods return early while those fields are null, so a section must be built before
 * its handlers do anything. Stock search trims and checks the query, calls EnsureErpAuthAsync,
 * asks syncClient for matching stock rows and renders them grouped by product name. The price
 * section reuses the same server search to list products for ShowAddPriceLineDialog, and keeps
 * store checkboxes in erpPriceStoreChecks for ApplyPricePushAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixroto.Application.Erp;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Matches the priority case-insensitively, so "HIGH" and "high" give the same label. Null or
    /// whitespace gives "—", and any other unknown value is shown unchanged, so "urgent" stays
    /// "urgent".
    /// </summary>
    private static string UrgencyLabel(string priority)
    {
        return priority?.ToLowerInvariant() switch
        {
            "critical" => "Критично",
            "high" => "Высокий",
            "medium" => "Средний",
            "low" => "Низкий",
            _ => string.IsNullOrWhiteSpace(priority) ? "—" : priority
        };
    }

    /// <summary>
    /// Returns a resource key name, not a brush. Null and unknown priorities both fall back to the
    /// muted text key.
    /// </summary>
    private static string UrgencyBrush(string priority)
    {
        return priority?.ToLowerInvariant() switch
        {
            "critical" => "IxrotoDangerBrush",
            "high" => "IxrotoWarnBrush",
            "medium" => "IxrotoAccentBrush",
            "low" => "IxrotoMutedTextBrush",
            _ => "IxrotoMutedTextBrush"
        };
    }

    /// <summary>
    /// Assigns erpSearchBox, erpSearchStatus and erpSearchResults, which SearchChainStockAsync and
    /// RenderStockSearch read afterwards.
    /// </summary>
    private FrameworkElement BuildSearchSection()
    {
        var header = IxrotoErpUi.GradientHeader("Поиск по сети", "Где есть товар, сколько и до какого срока годности.");

        erpSearchBox = IxrotoErpUi.SearchBox("Название товара…");
        erpSearchBox.MinWidth = 300;
        // The search task is discarded, not awaited, so failures have to show up in
        // erpSearchStatus rather than reach this handler.
        erpSearchBox.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter)
            {
                _ = SearchChainStockAsync();
            }
        };

        var searchButton = IxrotoErpUi.PrimaryButton("Найти");
        searchButton.Click += (_, _) => _ = SearchChainStockAsync();

        var searchRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        searchRow.Children.Add(erpSearchBox);
        searchRow.Children.Add(searchButton);
        var searchCard = IxrotoErpUi.Card(searchRow, 18);

        erpSearchStatus = new TextBlock
        {
            Text = "Найдите товар, чтобы увидеть, в какой аптеке он есть, сколько и до какого срока.",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap
        };
        erpSearchResults = new StackPanel { Spacing = 10 };

        var root = new StackPanel { Spacing = 14 };
        root.Children.Add(header);
        root.Children.Add(searchCard);
        root.Children.Add(erpSearchStatus);
        root.Children.Add(erpSearchResults);
        return IxrotoErpUi.WrapScroll(root);
    }

    /// <summary>
    /// Validates the query, confirms server access and passes the server rows to RenderStockSearch.
    /// Every outcome is reported through erpSearchStatus.
    /// </summary>
    private async Task SearchChainStockAsync()
    {
        // These fields are null until BuildSearchSection has run.
        if (erpSearchBox is null || erpSearchStatus is null || erpSearchResults is null)
        {
            return;
        }

        var query = erpSearchBox.Text?.Trim() ?? string.Empty;
        // The length is checked after trimming, so " a " counts as one character and is rejected
        // without contacting the server.
        if (query.Length < 2)
        {
            erpSearchStatus.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
            erpSearchStatus.Text = "Введите хотя бы 2 символа названия товара.";
            return;
        }

        // Old results are cleared and the status is made visible before the first await, because
        // an earlier render may have collapsed it.
        erpSearchResults.Children.Clear();
        erpSearchStatus.Visibility = Visibility.Visible;
        erpSearchStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
        erpSearchStatus.Text = "Ищем по сети…";
        try
        {
            if (!await EnsureErpAuthAsync())
            {
                erpSearchStatus.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
                erpSearchStatus.Text = "Нужен вход на сервер, чтобы искать по сети.";
                return;
            }

            // Asks for at most 60 rows. CancellationToken.None means a started search cannot be
            // cancelled from here.
            var results = await syncClient.SearchChainStockAsync(query, 60, CancellationToken.None);
            RenderStockSearch(results);
        }
        catch (Exception ex)
        {
            erpSearchStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            erpSearchStatus.Text = "Не удалось выполнить поиск: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds one card per distinct product Name. Cards are in name order, and inside a card the
    /// stores are listed by quantity, largest first. Rows whose products share a name end up in the
    /// same card.
    /// </summary>
    private void RenderStockSearch(IReadOnlyList<StockSearchItemDto> results)
    {
        if (erpSearchResults is null || erpSearchStatus is null)
        {
            return;
        }

        erpSearchResults.Children.Clear();
        // With no rows the status explains this. With rows the status is collapsed, so the cards
        // replace it.
        if (results.Count == 0)
        {
            erpSearchStatus.Visibility = Visibility.Visible;
            erpSearchStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            erpSearchStatus.Text = "Ничего не найдено по этому запросу.";
            return;
        }

        erpSearchStatus.Visibility = Visibility.Collapsed;
        foreach (var group in results.GroupBy(r => r.Name).OrderBy(g => g.Key))
        {
            var productPanel = new StackPanel { Spacing = 8 };

            var titleRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Margin = new Thickness(0, 0, 0, 2)
            };
            titleRow.Children.Add(IxrotoErpUi.IconChip("\uE7B8", "IxrotoAccentSky", 40));
            titleRow.Children.Add(new TextBlock
            {
                Text = group.Key,
                FontWeight = FontWeights.Bold,
                FontSize = 20,
                Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            productPanel.Children.Add(titleRow);

            foreach (var item in group.OrderByDescending(x => x.QuantityBase))
            {
                // One star column for the store takes the spare width, and two auto columns size
                // to the quantity and expiry text.
                var row = new Grid { ColumnSpacing = 10 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // This flag picks both the badge text and its brush, so warehouses and pharmacies
                // are told apart by label and by colour.
                var isWarehouse = IxrotoErpUi.IsWarehouse(item.StoreType);
                var storeCell = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalAlignment = VerticalAlignment.Center
                };
                storeCell.Children.Add(IxrotoErpUi.MakeBadge(isWarehouse ? "Склад" : "Аптека", isWarehouse ? "IxrotoInfoBrush" : "IxrotoAccentBrush"));
                storeCell.Children.Add(new TextBlock
                {
                    Text = item.StoreName,
                    Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                });
                Grid.SetColumn(storeCell, 0);
                row.Children.Add(storeCell);

                // The decimal quantity is converted to double only for FmtQty. A quantity of 0 or
                // less uses the muted brush instead of the accent brush.
                var quantityText = new TextBlock
                {
                    Text = IxrotoErpUi.FmtQty((double)item.QuantityBase) + " ед",
                    FontWeight = FontWeights.SemiBold,
                    Foreground = item.QuantityBase > 0m ? IxrotoErpUi.Res("IxrotoAccentDarkBrush") : IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(quantityText, 1);
                row.Children.Add(quantityText);

                // A null NearestExpiry shows "—". Otherwise the date is shown as
                // day.month.four-digit-year after "до".
                var expiryText = new TextBlock
                {
                    Text = item.NearestExpiry is { } expiry ? $"до {expiry:dd.MM.yyyy}" : "—",
                    Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                Grid.SetColumn(expiryText, 2);
                row.Children.Add(expiryText);

                productPanel.Children.Add(row);
            }

            // Each product panel is wrapped in its own card before it is added to the results
            // stack.
            erpSearchResults.Children.Add(IxrotoErpUi.WrapCard(productPanel));
        }
    }

    /// <summary>
    /// Assigns erpPriceSearchBox, erpPriceStatus, erpPriceLinesPanel and erpPriceStoresPanel. The
    /// lines and stores panels are created empty here and filled by other methods.
    /// </summary>
    private FrameworkElement BuildPricesSection()
    {
        var header = IxrotoErpUi.GradientHeader("Цены по сети", "Задайте новые цены и разошлите их по выбранным аптекам.");

        erpPriceSearchBox = IxrotoErpUi.SearchBox("Найти товар для цены…");
        erpPriceSearchBox.MinWidth = 300;
        erpPriceSearchBox.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter)
            {
                _ = SearchPriceProductsAsync();
            }
        };

        var searchButton = IxrotoErpUi.SoftButton("Найти товар");
        searchButton.Click += (_, _) => _ = SearchPriceProductsAsync();

        var searchRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        searchRow.Children.Add(erpPriceSearchBox);
        searchRow.Children.Add(searchButton);
        var searchCard = IxrotoErpUi.Card(searchRow, 18);

        erpPriceStatus = new TextBlock
        {
            Text = "Найдите товары, задайте новые цены и отметьте аптеки — затем «Применить цены».",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap
        };
        erpPriceLinesPanel = new StackPanel { Spacing = 8 };
        erpPriceStoresPanel = new StackPanel { Spacing = 4 };

        var applyButton = IxrotoErpUi.PrimaryButton("Применить цены");
        applyButton.HorizontalAlignment = HorizontalAlignment.Left;
        // The apply task is discarded, like the search handlers, so the button does not wait for
        // it to finish.
        applyButton.Click += (_, _) => _ = ApplyPricePushAsync();

        var linesHeader = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new Thickness(0, 4, 0, 0)
        };
        linesHeader.Children.Add(IxrotoErpUi.IconChip("\uE8EC", "IxrotoAccentAmber", 40));
        linesHeader.Children.Add(new TextBlock
        {
            Text = "Товары и новые цены",
            FontWeight = FontWeights.Bold,
            FontSize = 20,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });

        var storesHeader = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new Thickness(0, 4, 0, 0)
        };
        storesHeader.Children.Add(IxrotoErpUi.IconChip("\uE719", "IxrotoAccentTeal", 40));
        storesHeader.Children.Add(new TextBlock
        {
            Text = "Аптеки",
            FontWeight = FontWeights.Bold,
            FontSize = 20,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });

        var root = new StackPanel { Spacing = 12 };
        root.Children.Add(header);
        root.Children.Add(searchCard);
        root.Children.Add(erpPriceStatus);
        root.Children.Add(linesHeader);
        root.Children.Add(erpPriceLinesPanel);
        root.Children.Add(storesHeader);
        root.Children.Add(IxrotoErpUi.Card(erpPriceStoresPanel, 18));
        root.Children.Add(applyButton);
        return IxrotoErpUi.WrapScroll(root);
    }

    /// <summary>
    /// Rebuilds the store checkboxes from erpChain.Stores and keeps each store's earlier tick,
    /// matched by StoreId, so a reload does not undo the user's choices.
    /// </summary>
    private void PopulatePriceStores()
    {
        if (erpPriceStoresPanel is null)
        {
            return;
        }

        // The snapshot is taken before the list is cleared. DistinctBy keeps the first entry for
        // each store id so that ToDictionary cannot fail on a duplicate key. An indeterminate
        // (null) IsChecked counts as false.
        var previouslyChecked = erpPriceStoreChecks
            .DistinctBy(x => x.Item2)
            .ToDictionary(x => x.Item2, x => x.Item1.IsChecked.GetValueOrDefault());

        erpPriceStoresPanel.Children.Clear();
        erpPriceStoreChecks.Clear();

        // A null erpChain is handled like an empty store list. In both cases only a hint is shown
        // and erpPriceStoreChecks stays empty.
        var stores = erpChain?.Stores ?? [];
        if (stores.Count == 0)
        {
            erpPriceStoresPanel.Children.Add(new TextBlock
            {
                Text = "Нет аптек. Загрузите сеть на вкладке «Аптеки и склады».",
                Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                FontSize = 12
            });
            return;
        }

        foreach (var store in stores)
        {
            var isWarehouse = IxrotoErpUi.IsWarehouse(store.Type);
            var check = new CheckBox
            {
                Content = store.Name + " (" + (isWarehouse ? "склад" : "аптека") + ")",
                IsChecked = previouslyChecked.TryGetValue(store.StoreId, out var was) ? was : !isWarehouse
            };
            // The checkbox and its store id are stored as a pair, so the selected stores can be
            // read later without parsing the label text.
            erpPriceStoreChecks.Add((check, store.StoreId));
            erpPriceStoresPanel.Children.Add(check);
        }
    }

    /// <summary>
    /// Uses the stock search to find products for pricing, then hands up to 12 of them to
    /// ShowAddPriceLineDialog.
    /// </summary>
    private async Task SearchPriceProductsAsync()
    {
        if (erpPriceSearchBox is null || erpPriceStatus is null)
        {
            return;
        }

        var query = erpPriceSearchBox.Text?.Trim() ?? string.Empty;
        // Uses the same trimmed two-character minimum as the stock search, and returns without any
        // server call.
        if (query.Length < 2)
        {
            erpPriceStatus.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
            erpPriceStatus.Text = "Введите хотя бы 2 символа названия товара.";
            return;
        }

        erpPriceStatus.Visibility = Visibility.Visible;
        erpPriceStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
        erpPriceStatus.Text = "Ищем товары…";
        try
        {
            if (!await EnsureErpAuthAsync())
            {
                erpPriceStatus.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
                erpPriceStatus.Text = "Нужен вход на сервер, чтобы искать товары.";
                return;
            }

            // Stock rows repeat a product once per store, so they are grouped by ProductId. The
            // name comes from the group's first row, and Take(12) keeps the first twelve products
            // in the order the server returned them. For example, 40 rows covering 5 products give
            // 5 entries.
            var results = await syncClient.SearchChainStockAsync(query, 40, CancellationToken.None);
            var products = results
                .GroupBy(r => r.ProductId)
                .Select(g => (g.Key, g.First().Name))
                .Take(12)
                .ToList();

            // Empty results from the server lead here, so the dialog is never opened with an empty
            // list.
            if (products.Count == 0)
            {
                erpPriceStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
                erpPriceStatus.Text = "Ничего не найдено. Уточните запрос.";
                return;
            }

            erpPriceStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            erpPriceStatus.Text = "Нажмите на товар, чтобы добавить его в список цен.";
            // The status text is set before the dialog is opened, so it already gives the next
            // step.
            ShowAddPriceLineDialog(products);
        }
        catch (Exception ex)
        {
            erpPriceStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            erpPriceStatus.Text = "Не удалось найти товары: " + ex.Message;
        }
    }
}
