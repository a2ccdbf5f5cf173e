/*
 * Builds the supply section of the main window. Supplier order draft lines live in the
 * supplierDraftLines list, and each change to that list in this code is followed by a full redraw
 * of the rows and the total. Lines typed in by hand pass through TryBuildDraftLine before they
 * join the draft. Own distribution orders and external deliveries are fetched from supplyGateway
 * into fields, then merged into one feed sorted newest first. The external delivery card builds
 * its controls once and keeps them in fields, which ToggleExternalDraftAsync and the other
 * handlers check for null before use.
 */
using System.Globalization;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Rebuilds the draft panel from scratch on each call, so the rows always match the current
    /// list order. It returns early while the panel or total text has not been created yet.
    /// </summary>
    private void RenderSupplierDraftLines()
    {
        // Without this guard, a call made before the supplier draft card exists would throw on the
        // missing panel or total text.
        if (supplierDraftLinesPanel is null || supplierDraftTotalText is null) return;
        supplierDraftLinesPanel.Children.Clear();
        for (var i = 0; i < supplierDraftLines.Count; i++)
        {
            // The for loop shares one variable i across all iterations. Without this per-iteration
            // copy, every remove handler would see the final value of i, which is past the end of
            // the list.
            var index = i;
            var line = supplierDraftLines[i];
            var row = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
            row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
            row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
            var title = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 1 };
            title.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = line.ProductName,
                Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
                FontSize = 13,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            });
            // Optional details are joined with " · " only when present. A line with a barcode and
            // a batch but no expiry or sale price shows just those two parts.
            var meta = new List<string>();
            if (!string.IsNullOrWhiteSpace(line.Barcode)) meta.Add($"ШК {line.Barcode}");
            if (!string.IsNullOrWhiteSpace(line.BatchNumber)) meta.Add($"партия {line.BatchNumber}");
            if (line.ExpirationDate is { } expiry) meta.Add($"годен до {expiry:dd.MM.yyyy}");
            if (line.SalePrice is { } retail) meta.Add($"цена продажи {retail:0.##}");
            if (meta.Count > 0)
            {
                title.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = string.Join(" · ", meta),
                    Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                    FontSize = 11,
                    TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                });
            }
            row.Children.Add(title);

            var totals = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = $"{IxrotoErpUi.FmtQty((double)line.QuantityBase)} × {line.UnitCost:0.##} = {(line.QuantityBase * line.UnitCost):0.##}",
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = IxrotoErpUi.Res("IxrotoAccentDarkBrush"),
                FontSize = 13,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(totals, 1);
            row.Children.Add(totals);

            var removeButton = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = "✕",
                Padding = new Microsoft.UI.Xaml.Thickness(6, 2, 6, 2),
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            };
            // Removing a line and then redrawing keeps the captured indexes valid. The redraw
            // assigns fresh indexes, so a second click after a removal still targets the right
            // row.
            removeButton.Click += (_, _) =>
            {
                supplierDraftLines.RemoveAt(index);
                RenderSupplierDraftLines();
            };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(removeButton, 2);
            row.Children.Add(removeButton);

            supplierDraftLinesPanel.Children.Add(new Microsoft.UI.Xaml.Controls.Border
            {
                Child = row,
                Background = IxrotoErpUi.Res("IxrotoSurfaceSoftBrush"),
                BorderBrush = IxrotoErpUi.Res("IxrotoBorderBrush"),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
                Padding = new Microsoft.UI.Xaml.Thickness(10, 6, 10, 6),
            });
        }
        // The total sums the same quantity × cost products as the rows. For example, lines of 2 ×
        // 5 and 3 × 12.5 give "Позиций: 2 · Итого: 47.5 TJS".
        supplierDraftTotalText.Text = supplierDraftLines.Count == 0
            ? "Позиции не добавлены."
            : $"Позиций: {supplierDraftLines.Count} · Итого: {supplierDraftLines.Sum(l => l.QuantityBase * l.UnitCost):0.##} TJS";
    }

    /// <summary>
    /// Shows a modal form for one draft line and adds the line only when the primary button is
    /// pressed and validation passes. When validation fails, the message goes to the draft error
    /// text and the list is left unchanged.
    /// </summary>
    private async Task ShowAddLineManuallyDialogAsync()
    {
        var name = new Microsoft.UI.Xaml.Controls.TextBox { Header = "Название препарата", MaxLength = 256 };
        var barcode = new Microsoft.UI.Xaml.Controls.TextBox { Header = "Штрихкод (если есть)" };
        // The minimum of 0.000001 keeps the spin buttons above zero. TryBuildDraftLine still
        // rejects zero or negative values independently of this box.
        var quantity = new Microsoft.UI.Xaml.Controls.NumberBox { Header = "Количество (шт)", Minimum = 0.000001, Value = 1, SpinButtonPlacementMode = Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Inline };
        // The cost starts at 0, and TryBuildDraftLine requires a cost above zero, so the user must
        // enter a price before the line is accepted.
        var cost = new Microsoft.UI.Xaml.Controls.NumberBox { Header = "Закупочная цена за единицу", Minimum = 0, Value = 0, SpinButtonPlacementMode = Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Inline };
        // NaN is the NumberBox way of showing an empty value, which marks the sale price as not
        // given until the user types one.
        var sale = new Microsoft.UI.Xaml.Controls.NumberBox { Header = "Цена продажи (необязательно)", Minimum = 0, Value = double.NaN, SpinButtonPlacementMode = Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Inline };
        var expiry = new Microsoft.UI.Xaml.Controls.TextBox { Header = "Срок годности (дд.мм.гггг, необязательно)", PlaceholderText = "31.12.2027" };
        var batch = new Microsoft.UI.Xaml.Controls.TextBox { Header = "Партия (необязательно)" };
        var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12, Width = 540, Children = { name, barcode, quantity, cost, sale, expiry, batch } };
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Добавить позицию вручную",
            Content = panel,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
        };
        // Cancel, or closing the dialog any other way, returns here with nothing added and no
        // error shown.
        if (await dialog.ShowAsync() != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;
        // The numeric values are turned into invariant-culture strings so the shared parser gets
        // the same text as for typed input. For example, 12.5 becomes "12.5" whatever the system
        // decimal separator is.
        if (!TryBuildDraftLine(name.Text, barcode.Text, batch.Text, expiry.Text, quantity.Value.ToString(CultureInfo.InvariantCulture), cost.Value.ToString(CultureInfo.InvariantCulture), FormatNumberBoxValue(sale.Value), out var line, out var error))
        {
            supplierDraftError!.Text = error;
            supplierDraftError.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            return;
        }
        supplierDraftLines.Add(line);
        RenderSupplierDraftLines();
    }

    /// <summary>
    /// Checks the fields in a fixed order (name, quantity, cost, sale price, expiry) and stops at
    /// the first failure with a user message. On failure the line output is null and must not be
    /// read. The method is static and only depends on its arguments.
    /// </summary>
    private static bool TryBuildDraftLine(string name, string barcode, string batch, string expiryText, string qtyText, string costText, string? saleText, out Ixroto.Application.Suppliers.DistributionOrderLineRequest line, out string error)
    {
        line = null!;
        // A null name is treated like empty, and the name is trimmed, so a name of only spaces
        // fails the check below.
        var normalizedName = (name ?? string.Empty).Trim();
        if (normalizedName.Length == 0)
        {
            error = "Укажите название товара.";
            return false;
        }
        if (!TryParseMoney(qtyText, out var qty) || qty <= 0)
        {
            error = "Количество должно быть числом больше нуля.";
            return false;
        }
        // A cost of exactly 0 is rejected here, even though the sale price below accepts 0.
        if (!TryParseMoney(costText, out var cost) || cost <= 0)
        {
            error = "Закупочная цена должна быть числом больше нуля.";
            return false;
        }
        decimal? sale = null;
        // A blank sale price means no price and stays null. Only non-blank text is parsed, and
        // then it must be zero or more.
        if (!string.IsNullOrWhiteSpace(saleText))
        {
            if (!TryParseMoney(saleText, out var saleVal) || saleVal < 0)
            {
                error = "Цена продажи должна быть неотрицательным числом (или пустой).";
                return false;
            }
            sale = saleVal;
        }
        DateOnly? expiration = null;
        if (!string.IsNullOrWhiteSpace(expiryText))
        {
            // Only the exact pattern day.month.year with invariant culture is accepted.
            // "31.12.2027" parses, while a text such as "2027-12-31" is rejected with the format
            // hint.
            if (!DateOnly.TryParseExact(expiryText.Trim(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                error = "Срок годности — в формате дд.мм.гггг (например 31.12.2027) или пусто.";
                return false;
            }
            expiration = parsed;
        }
        // ProductId is left null, so the line is identified only by the typed name, barcode and
        // batch. Blank barcode and batch text is stored as null.
        line = new Ixroto.Application.Suppliers.DistributionOrderLineRequest(
            ProductId: null,
            ProductName: normalizedName,
            Barcode: NullIfBlank(barcode),
            BatchNumber: NullIfBlank(batch),
            ExpirationDate: expiration,
            QuantityBase: qty,
            UnitCost: cost,
            SalePrice: sale);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Fetches up to 100 own orders and, when the gateway supports them, up to 100 external orders,
    /// then renders both. The supplierOrdersLoading flag makes a call that starts during a running
    /// load return at once.
    /// </summary>
    private async Task LoadSupplyOrdersSectionAsync()
    {
        if (supplyGateway is null || supplierOrdersLoading || supplierOrdersOwnStatus is null || supplierOrdersOwnPanel is null) return;
        supplierOrdersLoading = true;
        supplierOrdersOwnStatus.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        supplierOrdersOwnStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
        supplierOrdersOwnStatus.Text = "Загружаем поставки…";
        try
        {
            // The own orders are fetched first. If this call throws, the external list is not
            // requested and both fields keep their previous contents.
            supplierOwnOrders = await supplyGateway!.ListOrdersAsync(limit: 100, offset: 0, CancellationToken.None);
            // When external orders are not supported, an empty array is used so that
            // RenderSupplyOrders can still count and concatenate the list.
            supplierExternalOrders = supplyGateway.SupportsExternal
                ? await supplyGateway.ListExternalOrdersAsync(limit: 100, offset: 0, CancellationToken.None)
                : Array.Empty<Ixroto.Application.Suppliers.ExternalOrderDto>();
            RenderSupplyOrders();
        }
        catch (Exception ex)
        {
            // On failure the loading text is replaced by the error in the danger colour, and the
            // panel keeps whatever it showed before.
            supplierOrdersOwnStatus.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            supplierOrdersOwnStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            supplierOrdersOwnStatus.Text = "Не удалось загрузить поставки: " + ex.Message;
        }
        finally
        {
            // Clearing the flag in finally lets a later load run even after an exception.
            supplierOrdersLoading = false;
        }
    }

    /// <summary>
    /// Redraws the feed from the two stored lists. The loading text is hidden when there are
    /// orders, and is replaced by an empty-state hint when both lists are empty.
    /// </summary>
    private void RenderSupplyOrders()
    {
        if (supplierOrdersOwnPanel is null || supplierOrdersOwnStatus is null) return;
        supplierOrdersOwnPanel.Children.Clear();
        if (supplierOwnOrders.Count == 0 && supplierExternalOrders.Count == 0)
        {
            supplierOrdersOwnStatus.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            supplierOrdersOwnStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            supplierOrdersOwnStatus.Text = "Поставок пока нет. Создайте первый заказ кнопкой «＋ Заказ аптеке».";
            return;
        }
        // The status line is collapsed here so that a "loading" text left by
        // LoadSupplyOrdersSectionAsync does not remain above the feed.
        supplierOrdersOwnStatus.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

        // Прямые заказы аптекам и внешние поставки в журнале IXROTO объединяются
        // в одну ленту и сортируются по дате создания.
        foreach (var (_, card) in supplierOwnOrders
                     .Select(o => (o.CreatedAtUtc, Card: BuildSupplierOwnOrderCard(o)))
                     .Concat(supplierExternalOrders.Select(o => (o.CreatedAtUtc, Card: BuildExternalOrderCard(o))))
                     .OrderByDescending(x => x.CreatedAtUtc))
        {
            // OrderByDescending is a stable sort, so entries with equal timestamps keep own orders
            // ahead of external ones.
            supplierOrdersOwnPanel.Children.Add(card);
        }
    }

    /// <summary>
    /// Builds one card for an own order. The card has a header with the pharmacy and a status
    /// badge, a summary line, an optional comment, the lines expander, and a cancel button for
    /// offered orders.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Border BuildSupplierOwnOrderCard(Ixroto.Application.Suppliers.DistributionOrderDto order)
    {
        var stack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 8 };
        var header = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        header.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        header.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = $"→ {order.PharmacyName}",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 15,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        });
        var badge = IxrotoErpUi.MakeBadge(DistributionStatusLabel(order.Status), DistributionStatusBrushKey(order.Status));
        badge.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top;
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(badge, 1);
        header.Children.Add(badge);
        stack.Children.Add(header);

        // Timestamps are stored in UTC and converted to local time only for display. The summary
        // always includes the creation time, line count and total, and the decision time is
        // appended only once ResolvedAtUtc is set.
        var meta = new List<string> { $"создан {order.CreatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}", $"позиций: {order.Lines.Count}", $"итого: {order.TotalCost:0.##} {order.Currency}" };
        if (order.ResolvedAtUtc is { } resolved) meta.Add($"решение {resolved.ToLocalTime():dd.MM.yyyy HH:mm}");
        stack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = string.Join(" · ", meta), Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"), FontSize = 12, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });

        if (!string.IsNullOrWhiteSpace(order.Note))
        {
            stack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = $"Комментарий: {order.Note}", Foreground = IxrotoErpUi.Res("IxrotoTextBrush"), FontSize = 12, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });
        }

        stack.Children.Add(BuildOrderLinesExpander(order));

        Microsoft.UI.Xaml.Controls.Button? cancelButton = null;
        // Only orders in the offered status get a cancel button. Orders in other statuses show no
        // action.
        if (Ixroto.Application.Suppliers.DistributionOrderStatuses.IsOffered(order.Status))
        {
            cancelButton = new Microsoft.UI.Xaml.Controls.Button { Content = "Отменить заказ", Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0) };
            // The lambda reads cancelButton when it runs. By then the button has been assigned, so
            // the null-forgiving operator holds.
            cancelButton.Click += async (_, _) => await CancelDistributionOrderAsync(order, cancelButton!);
            stack.Children.Add(cancelButton);
        }

        return IxrotoErpUi.WrapCard(stack);
    }

    // --- Внешние поставки (личный журнал IXROTO) -------------------------------

    private Microsoft.UI.Xaml.Controls.Border BuildExternalDraftCard()
    {
        // Each call creates new controls and stores them in the externalDraft fields, replacing
        // any previous ones. Handlers elsewhere act on whichever card was built last.
        var stack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10 };
        stack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Доставка аптеке не в IXROTO", FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 20, Foreground = IxrotoErpUi.Res("IxrotoTextBrush") });
        stack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Ваш личный журнал: запись не создаёт заказ ни в одной аптеке и не меняет ничьи остатки.", Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"), FontSize = 13, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });

        var pickGrid = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 8 };
        pickGrid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        pickGrid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        externalDraftRecipientCombo = new Microsoft.UI.Xaml.Controls.ComboBox { Header = "Аптека-получатель", HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
        pickGrid.Children.Add(externalDraftRecipientCombo);
        var quickAdd = new Microsoft.UI.Xaml.Controls.Button { Content = "＋ Новая", VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Bottom };
        quickAdd.Click += async (_, _) => await OpenAddExternalRecipientDialogAsync();
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(quickAdd, 1);
        pickGrid.Children.Add(quickAdd);
        stack.Children.Add(pickGrid);

        externalDraftNoteBox = new Microsoft.UI.Xaml.Controls.TextBox { Header = "Комментарий (необязательно)", MaxLength = 500 };
        stack.Children.Add(externalDraftNoteBox);

        var addLineButton = new Microsoft.UI.Xaml.Controls.Button { Content = "＋ Позиция" };
        addLineButton.Click += async (_, _) => await ShowAddExternalLineDialogAsync();
        stack.Children.Add(addLineButton);

        externalDraftLinesPanel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 6 };
        stack.Children.Add(externalDraftLinesPanel);
        externalDraftTotalText = new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Позиции не добавлены.", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = IxrotoErpUi.Res("IxrotoAccentDarkBrush") };
        stack.Children.Add(externalDraftTotalText);

        externalDraftError = new Microsoft.UI.Xaml.Controls.TextBlock { Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"), TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };
        stack.Children.Add(externalDraftError);

        var actions = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        externalDraftSubmitButton = IxrotoErpUi.PrimaryButton("Записать доставку");
        externalDraftSubmitButton.Click += async (_, _) => await SubmitExternalDraftAsync();
        var clearButton = new Microsoft.UI.Xaml.Controls.Button { Content = "Очистить" };
        // Clearing resets the draft and then redraws it, so the panel and total text match the
        // emptied draft.
        clearButton.Click += (_, _) => { ResetExternalDraft(); RenderExternalDraftLines(); };
        actions.Children.Add(externalDraftSubmitButton);
        actions.Children.Add(clearButton);
        stack.Children.Add(actions);

        externalDraftCard = IxrotoErpUi.Card(stack, 18);
        // The card starts hidden and is shown only through ToggleExternalDraftAsync.
        externalDraftCard.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        externalDraftCard.BorderBrush = IxrotoErpUi.Res("IxrotoAccentAmberBrush");
        return externalDraftCard;
    }
    /// <summary>
    /// Hides the card if it is visible. Otherwise it reloads the recipients and redraws the lines
    /// before showing the card, so a reopened card never shows stale pharmacies. Hiding does not
    /// clear the draft, so its contents are still there when the card is reopened.
    /// </summary>
    private async Task ToggleExternalDraftAsync()
    {
        // A card that was never built, or a missing gateway, turns the toggle into a no-op.
        if (supplyGateway is null || externalDraftCard is null || externalDraftRecipientCombo is null) return;
        if (externalDraftCard.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
        {
            externalDraftCard.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }
        else
        {
            // новая запись должна иметь актуальный список аптек и позиций.
            await LoadExternalDraftRecipientsAsync();
            RenderExternalDraftLines();
            externalDraftCard.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
    }

}
