/*
 * Shows the pharmacy network's stock, pushes new prices to chosen stores and lists transfers
 * between stores, always asking the server through syncClient after EnsureErpAuthAsync succeeds.
 * The price editor keeps two lists in fields: erpPriceStoreChecks pairs each store checkbox with
 * its store id, and erpPriceItems holds each chosen product with its price box.
 * ApplyPricePushAsync reads both lists when it builds the request. BuildTransfersSection must run
 * before LoadErpTransfersAsync, because it creates the status text and list that the loader and
 * RenderErpTransfers need. Until then, they return without doing anything.
 */
using System.Net.Http;
using Ixroto.Application;
using Ixroto.Application.Erp;
using Ixroto.Domain.Inventory;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    // ----- Перемещения между аптеками: рендер, склад, цены (через сервер) -----
    private void RenderStockSearch(IReadOnlyList<StockSearchItemDto> results)
    {
        // If the search panels have not been built yet, the call does nothing.
        if (erpSearchResults is null || erpSearchStatus is null) return;
        erpSearchResults.Children.Clear();
        // An empty result leaves the list cleared and shows a muted "nothing found" message.
        if (results.Count == 0)
        {
            erpSearchStatus.Visibility = Visibility.Visible;
            erpSearchStatus.Foreground = Res("IxrotoMutedTextBrush");
            erpSearchStatus.Text = "Ничего не найдено по этому запросу.";
            return;
        }
        erpSearchStatus.Visibility = Visibility.Collapsed;

        // Группируем по названию: один товар — одна карточка, ниже список мест наличия.
        foreach (var group in results.GroupBy(r => r.Name).OrderBy(g => g.Key))
        {
            var card = new StackPanel { Spacing = 6 };
            card.Children.Add(new TextBlock
            {
                Text = group.Key,
                FontWeight = FontWeights.SemiBold,
                FontSize = 15,
                Foreground = Res("IxrotoTextBrush")
            });
            // Within a card, the store holding the most units comes first.
            foreach (var row in group.OrderByDescending(x => x.QuantityBase))
            {
                var line = new Grid { ColumnSpacing = 10 };
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // The badge text and brush depend only on IsWarehouse(StoreType): warehouses get
                // the info brush and pharmacies get the accent brush.
                var where = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
                where.Children.Add(MakeBadge(IsWarehouse(row.StoreType) ? "Склад" : "Аптека",
                    IsWarehouse(row.StoreType) ? "IxrotoInfoBrush" : "IxrotoAccentBrush"));
                where.Children.Add(new TextBlock { Text = row.StoreName, Foreground = Res("IxrotoTextBrush"), VerticalAlignment = VerticalAlignment.Center });
                Grid.SetColumn(where, 0);
                line.Children.Add(where);

                // The quantity is converted to double for FmtQty. A zero or negative quantity is
                // drawn with the muted brush.
                var qty = new TextBlock
                {
                    Text = $"{FmtQty((double)row.QuantityBase)} ед",
                    FontWeight = FontWeights.SemiBold,
                    Foreground = row.QuantityBase > 0 ? Res("IxrotoAccentDarkBrush") : Res("IxrotoMutedTextBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(qty, 1);
                line.Children.Add(qty);

                // A row with no NearestExpiry shows a dash instead of a date.
                var expiry = new TextBlock
                {
                    Text = row.NearestExpiry is { } d ? $"до {d:dd.MM.yyyy}" : "—",
                    Foreground = Res("IxrotoMutedTextBrush"),
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                Grid.SetColumn(expiry, 2);
                line.Children.Add(expiry);

                card.Children.Add(line);
            }
            erpSearchResults.Children.Add(WrapCard(card));
        }
    }

    private void PopulatePriceStores()
    {
        if (erpPriceStoresPanel is null) return;
        // Saves the current checkbox states by store id before the panel is rebuilt, so choices
        // the user made survive a refresh. DistinctBy keeps ToDictionary from throwing if the same
        // store id appears twice.
        var previous = erpPriceStoreChecks.DistinctBy(x => x.Item2).ToDictionary(x => x.Item2, x => x.Item1.IsChecked == true);
        erpPriceStoresPanel.Children.Clear();
        erpPriceStoreChecks.Clear();
        // With no chain loaded, the store list is treated as empty and a hint is shown.
        var stores = erpChain?.Stores ?? Array.Empty<ChainStoreSummaryDto>();
        if (stores.Count == 0)
        {
            erpPriceStoresPanel.Children.Add(new TextBlock { Text = "Нет аптек. Загрузите сеть на вкладке «Сеть».", Foreground = Res("IxrotoMutedTextBrush"), FontSize = 12 });
            return;
        }
        foreach (var s in stores)
        {
            // По умолчанию — все аптеки; склады выключены (им цену обычно не выставляют).
            var cb = new CheckBox { IsChecked = previous.TryGetValue(s.StoreId, out var was) ? was : !IsWarehouse(s.Type) };
            cb.Content = $"{s.Name} ({(IsWarehouse(s.Type) ? "склад" : "аптека")})";
            erpPriceStoreChecks.Add((cb, s.StoreId));
            erpPriceStoresPanel.Children.Add(cb);
        }
    }

    /// <summary>Ищет товары по запросу в остатках сети на сервере и показывает их для выбора.</summary>
    private async Task SearchPriceProductsAsync()
    {
        if (erpPriceSearchBox is null || erpPriceStatus is null) return;
        // A null text counts as empty. Surrounding spaces do not count toward the two-character
        // minimum.
        var query = erpPriceSearchBox.Text?.Trim() ?? string.Empty;
        if (query.Length < 2)
        {
            erpPriceStatus.Foreground = Res("IxrotoWarnBrush");
            erpPriceStatus.Text = "Введите хотя бы 2 символа названия товара.";
            return;
        }
        erpPriceStatus.Visibility = Visibility.Visible;
        erpPriceStatus.Foreground = Res("IxrotoMutedTextBrush");
        erpPriceStatus.Text = "Ищем товары…";
        try
        {
            if (!await EnsureErpAuthAsync())
            {
                erpPriceStatus.Foreground = Res("IxrotoWarnBrush");
                erpPriceStatus.Text = "Нужен вход на сервер, чтобы искать товары.";
                return;
            }

            // Asks for up to 40 stock rows, one per product and store. Grouping by ProductId
            // reduces them to one entry per product, using the first row's name, and the result is
            // then capped at CatalogPageSize. For example, 40 rows spread over 3 products give 3
            // entries.
            var hits = await syncClient.SearchChainStockAsync(query, 40, System.Threading.CancellationToken.None);
            var found = hits
                .GroupBy(r => r.ProductId)
                .Select(g => (g.Key, g.First().Name))
                .Take(CatalogPageSize)
                .ToList();
            if (found.Count == 0)
            {
                erpPriceStatus.Foreground = Res("IxrotoMutedTextBrush");
                erpPriceStatus.Text = "Ничего не найдено. Уточните запрос.";
                return;
            }

            erpPriceStatus.Foreground = Res("IxrotoMutedTextBrush");
            erpPriceStatus.Text = "Нажмите на товар, чтобы добавить его в список цен.";
            ShowPriceProductPicker(found);
        }
        catch (Exception ex)
        {
            erpPriceStatus.Foreground = Res("IxrotoDangerBrush");
            erpPriceStatus.Text = "Не удалось найти товары: " + ex.Message;
        }
    }

    private void AddPriceLine(Guid productId, string name)
    {
        if (erpPriceLinesPanel is null) return;
        // A product can appear only once in the price list, checked by product id.
        if (erpPriceItems.Any(x => x.Item1 == productId))
        {
            ShowAction($"«{name}» уже в списке цен.");
            return;
        }
        var row = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 2, 0, 2) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The price box column has a fixed width of 120, and the name column takes the remaining
        // space.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TextBlock { Text = name, Foreground = Res("IxrotoTextBrush"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        var price = new TextBox { PlaceholderText = "Цена, TJS", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(price, 1);
        row.Children.Add(price);
        var remove = new Button { Content = "✕", Padding = new Thickness(8, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(remove, 2);
        row.Children.Add(remove);

        // The list entry and the row are added together. The remove handler below deletes both, so
        // erpPriceItems always matches the visible rows.
        erpPriceItems.Add((productId, name, price));
        erpPriceLinesPanel.Children.Add(row);
        remove.Click += (_, _) =>
        {
            erpPriceLinesPanel.Children.Remove(row);
            erpPriceItems.RemoveAll(x => x.Item1 == productId);
        };
    }

    private async Task ApplyPricePushAsync()
    {
        if (erpPriceStatus is null) return;
        var items = new List<PricePushItem>();
        // Each price is parsed with the invariant culture after commas become dots, so "12,5"
        // becomes 12.5. The first line that cannot be parsed, or whose price is zero or below,
        // stops the push, and nothing is sent.
        foreach (var (productId, name, priceBox) in erpPriceItems)
        {
            if (!decimal.TryParse((priceBox.Text ?? string.Empty).Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var price) || price <= 0)
            {
                erpPriceStatus.Foreground = Res("IxrotoWarnBrush");
                erpPriceStatus.Text = $"Укажите корректную цену для «{name}».";
                return;
            }
            items.Add(new PricePushItem(productId, price));
        }
        // This is reached only when the price list is empty, because any invalid line already
        // returned above.
        if (items.Count == 0)
        {
            erpPriceStatus.Foreground = Res("IxrotoWarnBrush");
            erpPriceStatus.Text = "Добавьте хотя бы один товар с новой ценой.";
            return;
        }
        // Only the store ids whose checkbox is ticked receive the prices.
        var storeIds = erpPriceStoreChecks.Where(x => x.Item1.IsChecked == true).Select(x => x.Item2).ToList();
        if (storeIds.Count == 0)
        {
            erpPriceStatus.Foreground = Res("IxrotoWarnBrush");
            erpPriceStatus.Text = "Отметьте хотя бы одну аптеку.";
            return;
        }
        erpPriceStatus.Foreground = Res("IxrotoMutedTextBrush");
        erpPriceStatus.Text = "Применяем цены…";
        try
        {
            if (!await EnsureErpAuthAsync())
            {
                erpPriceStatus.Foreground = Res("IxrotoWarnBrush");
                erpPriceStatus.Text = "Нужен вход на сервер, чтобы применить цены.";
                return;
            }
            // The request sends every validated item to every selected store. It uses
            // CancellationToken.None, so once started it cannot be cancelled from here.
            var result = await syncClient.PushPricesAsync(new PricePushRequest(storeIds, items), System.Threading.CancellationToken.None);
            erpPriceStatus.Foreground = Res("IxrotoSuccessBrush");
            // The message reports the server's TotalApplied count and the number of stores in its
            // reply.
            erpPriceStatus.Text = $"Готово: применено цен {result.TotalApplied} в {result.Stores.Count} аптеках.";
            PlaySuccessAnimation("Цены обновлены");
        }
        catch (ApiRuleException ex)
        {
            // A rule error from the API is shown exactly as the server worded it, without the
            // generic prefix used below.
            erpPriceStatus.Foreground = Res("IxrotoDangerBrush");
            erpPriceStatus.Text = ex.Message;
        }
        catch (Exception ex)
        {
            erpPriceStatus.Foreground = Res("IxrotoDangerBrush");
            erpPriceStatus.Text = "Не удалось применить цены: " + ex.Message;
        }
    }

    private FrameworkElement BuildTransfersSection()
    {
        // The section's status text and list are stored in fields, so this must run before any
        // load or render of transfers.
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        var refresh = new Button { Content = "Обновить список" };
        // The task is discarded. Errors are caught inside LoadErpTransfersAsync and shown in the
        // status text.
        refresh.Click += (_, _) => _ = LoadErpTransfersAsync();
        stack.Children.Add(refresh);

        erpTransfersStatus = new TextBlock
        {
            Text = "Здесь появляются перемещения между складами и аптеками сети. Входящие в вашу аптеку нужно принять, чтобы товар зачислился на остатки.",
            Foreground = Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        erpTransfersList = new StackPanel { Spacing = 10 };

        var body = new StackPanel();
        body.Children.Add(stack);
        body.Children.Add(erpTransfersStatus);
        body.Children.Add(erpTransfersList);

        // The section starts collapsed and is made visible by other code.
        erpTransfersSection = new StackPanel { Visibility = Visibility.Collapsed };
        erpTransfersSection.Children.Add(WrapScroll(body));
        return erpTransfersSection;
    }

    private async Task LoadErpTransfersAsync()
    {
        // The erpTransfersLoading flag drops a new load while one is still running, for example
        // after repeated clicks on the refresh button.
        if (erpTransfersLoading || erpTransfersStatus is null || erpTransfersList is null) return;
        erpTransfersLoading = true;
        erpTransfersStatus.Visibility = Visibility.Visible;
        erpTransfersStatus.Foreground = Res("IxrotoMutedTextBrush");
        erpTransfersStatus.Text = "Загружаем перемещения…";
        try
        {
            if (!await EnsureErpAuthAsync())
            {
                erpTransfersStatus.Foreground = Res("IxrotoWarnBrush");
                erpTransfersStatus.Text = "Нужен вход на сервер, чтобы показать перемещения сети.";
                return;
            }
            var items = await syncClient.GetTransfersAsync(System.Threading.CancellationToken.None);
            RenderErpTransfers(items);
        }
        catch (Exception ex)
        {
            erpTransfersStatus.Visibility = Visibility.Visible;
            erpTransfersStatus.Foreground = Res("IxrotoDangerBrush");
            erpTransfersStatus.Text = "Не удалось загрузить перемещения: " + ex.Message;
        }
        finally
        {
            // The flag is cleared in finally, so it is reset even after the sign-in early return
            // or an exception.
            erpTransfersLoading = false;
        }
    }

    private void RenderErpTransfers(IReadOnlyList<TransferDto> items)
    {
        if (erpTransfersList is null || erpTransfersStatus is null) return;
        // The tab badge is updated before anything else. An empty list therefore resets the tab
        // label to the version without a count.
        UpdateTransfersTabBadge(items.Count(IsAwaitingMyAcceptance));
        erpTransfersList.Children.Clear();
        if (items.Count == 0)
        {
            erpTransfersStatus.Visibility = Visibility.Visible;
            erpTransfersStatus.Foreground = Res("IxrotoMutedTextBrush");
            erpTransfersStatus.Text = "Перемещений пока нет. Они создаются на вкладке «Пополнение» или в мобильном приложении.";
            return;
        }
        erpTransfersStatus.Visibility = Visibility.Collapsed;
        // Sorting by a bool in descending order puts true first, so transfers waiting for this
        // store to accept them come first, then the rest from newest to oldest RequestedAtUtc.
        foreach (var transfer in items.OrderByDescending(IsAwaitingMyAcceptance).ThenByDescending(x => x.RequestedAtUtc))
            erpTransfersList.Children.Add(BuildTransferCard(transfer));
    }

    /// <summary>Входящие в мою аптеку, ждущие принятия.</summary>
    private bool IsAwaitingMyAcceptance(TransferDto transfer)
        => transfer.Status == Ixroto.Domain.Network.TransferStatus.Pending
           && transfer.DestinationStoreId == storeId;

    /// <summary>Счётчик входящих перемещений, ждущих принятия, на кнопке вкладки.</summary>
    private void UpdateTransfersTabBadge(int awaitingCount)
    {
        // A count of zero shows the label without a number. If the tab button does not exist yet,
        // nothing changes.
        if (erpTabTransfersButton is not null)
            erpTabTransfersButton.Content = awaitingCount > 0
                ? $"Перемещения сети ({awaitingCount})"
                : "Перемещения сети";
    }
}
