/*
 * Builds the ERP parts of the main window from the loaded chain (`erpChain`) and from server
 * results fetched through `syncClient`. These parts are a warehouse picker and replenishment plan
 * view, a chain-wide stock search, and a per-store price setup with product lookup. Replenishment
 * rows and price stores are tracked in the shared lists `erpReplenishChecks` and
 * `erpPriceStoreChecks`. Each render clears and refills its list, so these lists only ever reflect
 * the checkboxes currently on screen. Both searches confirm ERP authentication before calling the
 * server and report failures in their status text instead of throwing.
 */
using Ixroto.Application.Erp;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.App.WinUI;

/// <summary>ЕРП — пополнение аптек, остатки по сети, цена товара по точкам.</summary>
public sealed partial class MainWindow
{
    // ---- Пополнение аптек ------------------------------------------------
    private void PopulateWarehouseCombo()
    {
        if (erpWarehouseCombo is null)
        {
            return;
        }

        // The chosen warehouse id is read before the items are cleared so it can be restored
        // afterwards; with no selection or a non-Guid tag this yields null.
        var selected = (erpWarehouseCombo.SelectedItem as ComboBoxItem)?.Tag as Guid?;
        erpWarehouseCombo.Items.Clear();

        // A missing chain gives an empty list, which leads to the "no warehouses" status below and
        // an empty combo.
        var warehouses = erpChain?.Stores.Where(s => IsWarehouse(s.Type)).ToList() ?? [];
        foreach (var w in warehouses)
        {
            erpWarehouseCombo.Items.Add(new ComboBoxItem { Content = w.Name, Tag = w.StoreId });
        }

        if (erpReplenishStatus is not null)
        {
            erpReplenishStatus.Foreground = Res("IxrotoMutedTextBrush");
            erpReplenishStatus.Text = warehouses.Count == 0
                ? "В сети нет складов. Добавьте склад на вкладке «Сеть», чтобы планировать пополнение."
                : "Выберите склад и нажмите «Рассчитать».";
        }

        // When a previous selection exists it is restored by id; if that warehouse is no longer in
        // the chain, the loop there finds no match and the combo is left with no selection instead
        // of falling back to the first item.
        if (selected is { } id)
        {
            SelectWarehouseInCombo(id);
        }
        else if (erpWarehouseCombo.Items.Count > 0)
        {
            erpWarehouseCombo.SelectedIndex = 0;
        }
    }

    private void SelectWarehouseInCombo(Guid warehouseId)
    {
        if (erpWarehouseCombo is null)
        {
            return;
        }

        // Refills the combo when it is empty, so a caller can select a warehouse before the combo
        // has ever been filled.
        if (erpWarehouseCombo.Items.Count == 0)
        {
            PopulateWarehouseCombo();
        }

        foreach (var item in erpWarehouseCombo.Items.OfType<ComboBoxItem>())
        {
            // Tags hold boxed Guids set when the combo is filled, so a pattern match is used to
            // compare them with the requested id.
            if (item.Tag is Guid id && id == warehouseId)
            {
                erpWarehouseCombo.SelectedItem = item;
                return;
            }
        }
    }

    private void RenderReplenishment(ReplenishmentPlanDto plan)
    {
        if (erpReplenishResults is null || erpReplenishStatus is null || erpReplenishApplyButton is null)
        {
            return;
        }

        // Old rows and their tracked checkboxes are dropped together, so checkboxes from a
        // previous plan never count towards the apply button.
        erpReplenishResults.Children.Clear();
        erpReplenishChecks.Clear();

        // Pharmacies with no lines get no card; if none remain, the plan is shown as needing
        // nothing and sending is disabled.
        var pharmsWithLines = plan.Pharmacies.Where(p => p.Lines.Count > 0).ToList();

        if (pharmsWithLines.Count == 0)
        {
            erpReplenishStatus.Visibility = Visibility.Visible;
            erpReplenishStatus.Foreground = Res("IxrotoMutedTextBrush");
            erpReplenishStatus.Text = "Пополнение не требуется: у аптек достаточно остатков или на складе нечего отправлять.";
            erpReplenishApplyButton.IsEnabled = false;
            return;
        }

        erpReplenishStatus.Visibility = Visibility.Visible;
        erpReplenishStatus.Foreground = Res("IxrotoTextBrush");
        // The counts shown come from `plan.Summary` as sent, not from the filtered
        // `pharmsWithLines` list; quantities are cast to double for `FmtQty`.
        erpReplenishStatus.Text = $"Рекомендовано отправить: аптек {plan.Summary.PharmacyCount}, позиций {plan.Summary.LineCount}, всего ≈ {FmtQty((double)plan.Summary.TotalUnits)} ед. Отметьте нужные строки.";

        foreach (var pharm in pharmsWithLines)
        {
            erpReplenishResults.Children.Add(BuildReplenishPharmacyCard(pharm));
        }

        // Called once after all cards exist, because the checkboxes are created already ticked
        // before their handlers are attached and so raise no event of their own.
        UpdateReplenishApplyState();
    }

    private Border BuildReplenishPharmacyCard(ReplenishmentPharmacyDto pharmacy)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = pharmacy.Name,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Res("IxrotoTextBrush"),
        });

        foreach (var line in pharmacy.Lines)
        {
            // Three columns: the checkbox sized to content, the name and badges taking the
            // remaining width, and the suggested quantity right-aligned.
            var row = new Grid { ColumnSpacing = 10, Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var check = new CheckBox
            {
                IsChecked = true,
                VerticalAlignment = VerticalAlignment.Top,
                MinWidth = 0,
            };
            // Both ticking and unticking recount the selection, so the button label stays in step
            // with every change.
            check.Checked += (_, _) => UpdateReplenishApplyState();
            check.Unchecked += (_, _) => UpdateReplenishApplyState();
            // Each checkbox is stored with its pharmacy id and line, so sending can later map
            // ticked boxes back to what to send.
            erpReplenishChecks.Add((check, pharmacy.PharmacyId, line));
            Grid.SetColumn(check, 0);
            row.Children.Add(check);

            var middle = new StackPanel { Spacing = 4 };
            middle.Children.Add(new TextBlock
            {
                Text = line.Name,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Res("IxrotoTextBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
            var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            badges.Children.Add(MakeBadge(UrgencyLabel(line.Priority), UrgencyBrush(line.Priority)));
            badges.Children.Add(new TextBlock
            {
                Text = $"в аптеке {FmtQty((double)line.PharmacyStock)} · на складе {FmtQty((double)line.WarehouseStock)}",
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            });
            middle.Children.Add(badges);
            Grid.SetColumn(middle, 1);
            row.Children.Add(middle);

            var qty = new TextBlock
            {
                Text = FmtQty((double)line.SuggestQtyBase) + " ед",
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Res("IxrotoAccentDarkBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            Grid.SetColumn(qty, 2);
            row.Children.Add(qty);

            panel.Children.Add(row);
        }

        return WrapCard(panel);
    }

    private void UpdateReplenishApplyState()
    {
        if (erpReplenishApplyButton is null)
        {
            return;
        }

        // Counts only ticked lines with a positive suggested quantity; an indeterminate (null)
        // state counts as unticked. For example, three ticked lines where one suggests 0 units
        // give "Отправить (2)".
        var enabled = erpReplenishChecks.Count(c => (c.Check.IsChecked ?? false) && c.Line.SuggestQtyBase > 0);
        erpReplenishApplyButton.IsEnabled = enabled > 0;
        erpReplenishApplyButton.Content = enabled > 0 ? $"Отправить ({enabled})" : "Отправить";
    }

    // ---- Остатки по сети -------------------------------------------------
    private async Task SearchChainStockAsync()
    {
        if (erpSearchBox is null || erpSearchStatus is null || erpSearchResults is null)
        {
            return;
        }

        // Input is trimmed before the length check, so " а " counts as one character; on a
        // too-short query the previous results stay on screen because clearing happens only after
        // this check.
        var query = erpSearchBox.Text?.Trim() ?? string.Empty;
        if (query.Length < 2)
        {
            erpSearchStatus.Foreground = Res("IxrotoWarnBrush");
            erpSearchStatus.Text = "Введите хотя бы 2 символа названия товара.";
            return;
        }

        erpSearchResults.Children.Clear();
        erpSearchStatus.Visibility = Visibility.Visible;
        erpSearchStatus.Foreground = Res("IxrotoMutedTextBrush");
        erpSearchStatus.Text = "Ищем по сети…";

        try
        {
            // The authentication check runs inside the try, so an exception while logging in is
            // shown as a search failure.
            if (!await EnsureErpAuthAsync())
            {
                erpSearchStatus.Foreground = Res("IxrotoWarnBrush");
                erpSearchStatus.Text = "Нужен вход на сервер, чтобы искать по сети.";
                return;
            }

            // Asks the server for at most 60 rows; the call cannot be cancelled from here.
            var results = await syncClient.SearchChainStockAsync(query, 60, CancellationToken.None);
            RenderStockSearch(results);
        }
        catch (Exception ex)
        {
            erpSearchStatus.Foreground = Res("IxrotoDangerBrush");
            erpSearchStatus.Text = "Не удалось выполнить поиск: " + ex.Message;
        }
    }

    private void RenderStockSearch(IReadOnlyList<StockSearchItemDto> results)
    {
        if (erpSearchResults is null || erpSearchStatus is null)
        {
            return;
        }

        erpSearchResults.Children.Clear();

        if (results.Count == 0)
        {
            erpSearchStatus.Visibility = Visibility.Visible;
            erpSearchStatus.Foreground = Res("IxrotoMutedTextBrush");
            erpSearchStatus.Text = "Ничего не найдено по этому запросу.";
            return;
        }

        // The status line is hidden whenever there are results, so the cards stand alone.
        erpSearchStatus.Visibility = Visibility.Collapsed;

        // Rows are grouped by product name into one card per name, with cards sorted by name and
        // each card's stores listed from the largest quantity down.
        foreach (var group in results.GroupBy(r => r.Name).OrderBy(g => g.Key))
        {
            var card = new StackPanel { Spacing = 6 };
            card.Children.Add(new TextBlock
            {
                Text = group.Key,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                FontSize = 15,
                Foreground = Res("IxrotoTextBrush"),
            });

            foreach (var r in group.OrderByDescending(x => x.QuantityBase))
            {
                var row = new Grid { ColumnSpacing = 10 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
                // Warehouses and pharmacies get different badge labels and brushes, chosen by the
                // same `IsWarehouse` test on the store type.
                left.Children.Add(MakeBadge(IsWarehouse(r.StoreType) ? "Склад" : "Аптека", IsWarehouse(r.StoreType) ? "IxrotoInfoBrush" : "IxrotoAccentBrush"));
                left.Children.Add(new TextBlock { Text = r.StoreName, Foreground = Res("IxrotoTextBrush"), VerticalAlignment = VerticalAlignment.Center });
                Grid.SetColumn(left, 0);
                row.Children.Add(left);

                var qty = new TextBlock
                {
                    Text = FmtQty((double)r.QuantityBase) + " ед",
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = r.QuantityBase > 0 ? Res("IxrotoAccentDarkBrush") : Res("IxrotoMutedTextBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(qty, 1);
                row.Children.Add(qty);

                var expiry = new TextBlock
                {
                    Text = r.NearestExpiry is { } d ? $"до {d:dd.MM.yyyy}" : "—",
                    Foreground = Res("IxrotoMutedTextBrush"),
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0),
                };
                Grid.SetColumn(expiry, 2);
                row.Children.Add(expiry);

                card.Children.Add(row);
            }

            erpSearchResults.Children.Add(WrapCard(card));
        }
    }

    // ---- Цена товара по сети ---------------------------------------------
    private void PopulatePriceStores()
    {
        if (erpPriceStoresPanel is null)
        {
            return;
        }

        // Ticks are captured before the list is cleared so a rebuild keeps the user's choices.
        // Stores new to the list start ticked for pharmacies and unticked for warehouses.
        var previouslyChecked = erpPriceStoreChecks.DistinctBy(x => x.Id).ToDictionary(x => x.Id, x => x.Check.IsChecked ?? false);

        erpPriceStoresPanel.Children.Clear();
        erpPriceStoreChecks.Clear();

        // A missing chain is treated like a chain with no stores and shows the hint text instead
        // of checkboxes.
        var stores = erpChain?.Stores ?? [];
        if (stores.Count == 0)
        {
            erpPriceStoresPanel.Children.Add(new TextBlock
            {
                Text = "Нет аптек. Загрузите сеть на вкладке «Сеть».",
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12,
            });
            return;
        }

        foreach (var store in stores)
        {
            var check = new CheckBox
            {
                Content = store.Name + " (" + (IsWarehouse(store.Type) ? "склад" : "аптека") + ")",
                IsChecked = previouslyChecked.TryGetValue(store.StoreId, out var was) ? was : !IsWarehouse(store.Type),
            };
            erpPriceStoreChecks.Add((check, store.StoreId));
            erpPriceStoresPanel.Children.Add(check);
        }
    }

    private async Task SearchPriceProductsAsync()
    {
        if (erpPriceSearchBox is null || erpPriceStatus is null)
        {
            return;
        }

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

            // Asks for up to 40 stock rows and collapses them to one entry per product id, named
            // after that product's first row, then keeps at most `CatalogPageSize` products in
            // first-seen order.
            var results = await syncClient.SearchChainStockAsync(query, 40, CancellationToken.None);
            var found = results
                .GroupBy(r => r.ProductId)
                .Select(g => new { Id = g.Key, Name = g.First().Name })
                .Take(CatalogPageSize)
                .ToList();

            // With no products the dialog is not opened and only the status text changes.
            if (found.Count == 0)
            {
                erpPriceStatus.Foreground = Res("IxrotoMutedTextBrush");
                erpPriceStatus.Text = "Ничего не найдено. Уточните запрос.";
                return;
            }

            erpPriceStatus.Foreground = Res("IxrotoMutedTextBrush");
            erpPriceStatus.Text = "Нажмите на товар, чтобы добавить его в список цен.";

            // Products are handed over as (id, name) tuples for the dialog that adds them to the
            // price list.
            ShowAddPriceProductDialog(found.Select(x => new ValueTuple<Guid, string>(x.Id, x.Name)).ToList());
        }
        catch (Exception ex)
        {
            erpPriceStatus.Foreground = Res("IxrotoDangerBrush");
            erpPriceStatus.Text = "Не удалось найти товары: " + ex.Message;
        }
    }
}
