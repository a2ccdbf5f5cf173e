/*
 * Lets staff correct a product and one of its inventory lots, move stock onto the sales floor,
 * load a server replenishment plan for a warehouse, and group completed sales into monthly
 * metrics. The two click handlers follow the same path: check RequireDirectInventoryEdit, ask for
 * input in a ContentDialog, replace records in the in-memory products and lots lists, save with
 * PersistReferenceDataChangeAsync, then redraw with RefreshAll. The replenishment refresh reports
 * missing input, failed sign-in and exceptions in a status text block instead of throwing. Monthly
 * metrics are produced lazily from completedSales.
 */
using System.Globalization;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Network;
using Ixroto.Domain.Sales;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Edits the lot behind the selected inventory row. With no selection it opens the lot with the
    /// earliest expiration date, and the dialog's info text says so.
    /// </summary>
    private async void EditProductLot(object sender, RoutedEventArgs ea)
    {
        if (!RequireDirectInventoryEdit()) return;
        if (lots.Count == 0)
        {
            ShowAction("Коррекция не выполнена: на складе нет партий.");
            return;
        }

        var selected = InventoryList.SelectedItem as InventoryRow;
        // First cannot throw here because the empty-list check above has already returned.
        var lot = selected?.Lot ?? lots.OrderBy(x => x.ExpirationDate).First();
        var product = products.FirstOrDefault(x => x.Id == lot.ProductId);
        if (product is null)
        {
            ShowAction("Коррекция не выполнена: товар для партии не найден.");
            return;
        }

        var nameBox = new TextBox { Header = "Название товара", Text = product.NameRu };
        var barcodeBox = new TextBox { Header = "Штрихкод", Text = product.Barcode ?? string.Empty };
        var manufacturerBox = new TextBox { Header = "Производитель", Text = product.Manufacturer };
        var categoryBox = new TextBox { Header = "Категория", Text = product.Category ?? string.Empty };
        var batchBox = new TextBox { Header = "Партия", Text = lot.BatchNumber };
        var expiryBox = new TextBox { Header = "Срок годности dd/mm/yyyy", Text = lot.ExpirationDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) };
        var quantityBox = new TextBox
        {
            Header = $"Количество ({UnitDisplayName(product, product.BaseUnit)})",
            Text = lot.QuantityBase.ToString("0.###", CultureInfo.InvariantCulture)
        };
        var costBox = new TextBox { Header = "Закупочная цена за баз. ед. TJS", Text = lot.UnitCost.Amount.ToString("0.00", CultureInfo.InvariantCulture) };
        var info = new TextBlock
        {
            Text = selected is null ? "Строка не была выбрана, открыта ближайшая партия. Для точной коррекции выберите нужную партию в списке." : "Изменения сохранятся сразу в локальную базу и попадут в синхронизацию.",
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 75, 85, 99)),
            TextWrapping = TextWrapping.Wrap
        };
        var panel = new StackPanel { Spacing = 10, Width = 520 };
        panel.Children.Add(info);
        panel.Children.Add(nameBox);
        panel.Children.Add(barcodeBox);
        panel.Children.Add(manufacturerBox);
        panel.Children.Add(categoryBox);
        panel.Children.Add(batchBox);
        panel.Children.Add(expiryBox);
        panel.Children.Add(quantityBox);
        panel.Children.Add(costBox);
        // Re-entry guard: if FormatExpiryTextAsDigits writes to expiryBox, the nested TextChanged
        // returns at once instead of recursing.
        var formattingExpiryText = false;
        expiryBox.TextChanged += (_, _) =>
        {
            if (formattingExpiryText) return;
            formattingExpiryText = true;
            FormatExpiryTextAsDigits(expiryBox);
            formattingExpiryText = false;
        };
        var dialog = new ContentDialog
        {
            Title = "Коррекция товара и партии",
            Content = new ScrollViewer { Content = panel, MaxHeight = 680 },
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            ShowAction("Коррекция отменена.");
            return;
        }
        // A blank name or batch, an unparseable date or number, or a negative quantity or cost all
        // stop the save with this one message. Zero is accepted, so a lot can be set to an empty
        // quantity.
        if (string.IsNullOrWhiteSpace(nameBox.Text) || string.IsNullOrWhiteSpace(batchBox.Text) || !TryParseDisplayExpiryDate(expiryBox.Text, out var expiryDate) || !TryParseDecimalInput(quantityBox.Text, out var quantityBase) || !TryParseDecimalInput(costBox.Text, out var unitCostAmount) || quantityBase < 0 || unitCostAmount < 0)
        {
            ShowAction("Коррекция не сохранена: срок годности должен быть в формате dd/mm/yyyy, например 31/12/2028.");
            return;
        }

        // Positions are looked up again after the dialog's await, because other handlers can run
        // while it is open. The record at each position is then replaced with its updated copy.
        var productIndex = products.FindIndex(x => x.Id == product.Id);
        if (productIndex < 0) { ShowAction("Коррекция не сохранена: товар уже отсутствует."); return; }
        var lotIndex = lots.FindIndex(x => x.Id == lot.Id);
        if (lotIndex < 0) { ShowAction("Коррекция не сохранена: партия уже отсутствует."); return; }
        var updatedProduct = product with
        {
            NameRu = nameBox.Text.Trim(),
            Barcode = NullIfWhiteSpace(barcodeBox.Text),
            Manufacturer = manufacturerBox.Text.Trim(),
            Category = NullIfWhiteSpace(categoryBox.Text)
        };
        // The old quantity is kept for the audit entry. decimal.Round rounds half to even: a
        // quantity of 1.23456 becomes 1.235, and a cost of 4.125 becomes 4.12.
        var beforeQuantity = lot.QuantityBase;
        var updatedLot = lot with { BatchNumber = batchBox.Text.Trim(), ExpirationDate = expiryDate, QuantityBase = decimal.Round(quantityBase, 3), UnitCost = Money.Somoni(decimal.Round(unitCostAmount, 2)) };
        products[productIndex] = updatedProduct;
        lots[lotIndex] = updatedLot;
        selectedProduct = updatedProduct;
        // The audit entry is keyed by the lot id and holds before and after values for batch,
        // expiry, quantity and cost. It is added before the save below.
        AddAudit(
            AuditAction.Updated,
            nameof(InventoryLot),
            lot.Id,
            new
            {
                product_name = updatedProduct.NameRu,
                quantity_from = beforeQuantity,
                quantity_to = updatedLot.QuantityBase,
                batch_from = lot.BatchNumber,
                batch_to = updatedLot.BatchNumber,
                expiry_from = lot.ExpirationDate,
                expiry_to = updatedLot.ExpirationDate,
                unit_cost_from = lot.UnitCost.Amount,
                unit_cost_to = updatedLot.UnitCost.Amount
            });
        // Saving comes after both list replacements so it includes both changes. RefreshAll gets
        // null here, while MoveToFloor passes the current scan text.
        await PersistReferenceDataChangeAsync();
        PlaySuccessAnimation("Коррекция сохранена");
        RefreshAll(null);
        ShowAction($"Коррекция сохранена: {updatedProduct.NameRu}, партия {updatedLot.BatchNumber}, остаток {updatedLot.QuantityBase:0.###}.");
    }

    /// <summary>
    /// Recalculates replenishment suggestions for the selected warehouse and hands them to
    /// RenderReplenishment.
    /// </summary>
    private async Task RefreshErpReplenishmentAsync()
    {
        // Does nothing while any of the replenishment controls is missing.
        if (erpReplenishStatus is null || erpReplenishResults is null || erpReplenishApplyButton is null || erpWarehouseCombo is null) return;
        // The warehouse id is read from the Tag of the selected ComboBoxItem. No selection, or a
        // tag that is not a Guid, shows a warning.
        if ((erpWarehouseCombo.SelectedItem as ComboBoxItem)?.Tag is not Guid warehouseId)
        {
            erpReplenishStatus.Foreground = Res("IxrotoWarnBrush");
            erpReplenishStatus.Text = "Сначала выберите склад.";
            return;
        }
        // Old results and their checkbox list are cleared and Apply is disabled before the server
        // call, so stale suggestions cannot be applied. None of the failure paths below re-enable
        // it.
        erpReplenishResults.Children.Clear();
        erpReplenishChecks.Clear();
        erpReplenishApplyButton.IsEnabled = false;
        erpReplenishStatus.Visibility = Visibility.Visible;
        erpReplenishStatus.Foreground = Res("IxrotoMutedTextBrush");
        erpReplenishStatus.Text = "Считаем рекомендации по пополнению…";
        try
        {
            if (!await EnsureErpAuthAsync())
            {
                erpReplenishStatus.Foreground = Res("IxrotoWarnBrush");
                erpReplenishStatus.Text = "Нужен вход на сервер, чтобы рассчитать пополнение.";
                return;
            }
            // Passes a fixed 90 and no cancellation, so this call cannot be cancelled from here.
            var plan = await syncClient.GetReplenishmentPlanAsync(warehouseId, 90, CancellationToken.None);
            RenderReplenishment(plan);
        }
        catch (Exception ex)
        {
            // Exceptions from the server call or from rendering end up here and are shown in the
            // danger brush.
            erpReplenishStatus.Foreground = Res("IxrotoDangerBrush");
            erpReplenishStatus.Text = $"Не удалось рассчитать пополнение: {ex.Message}";
        }
    }

    /// <summary>
    /// Yields one metric per month, oldest first, ending with the current UTC month. For example,
    /// months = 3 in May gives 03, 04 and 05. Zero or a negative count yields nothing.
    /// completedSales is read only when the result is enumerated.
    /// </summary>
    private IEnumerable<MonthlySalesMetric> BuildMonthlySalesMetrics(int months)
    {
        // The first day of the current UTC month, moved back months - 1 months. AddMonths handles
        // the year boundary: 3 months from February gives December.
        var firstMonth = new DateTimeOffset(DateTimeOffset.UtcNow.Year, DateTimeOffset.UtcNow.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(-(months - 1));
        for (var index = 0; index < months; index++)
        {
            var monthStart = firstMonth.AddMonths(index);
            // Sales are matched on the year and month of CompletedAtUtc. The full list is scanned
            // once for each month.
            var monthSales = completedSales.Where(x => x.CompletedAtUtc.Year == monthStart.Year && x.CompletedAtUtc.Month == monthStart.Month).ToList();
            yield return new MonthlySalesMetric(monthStart.ToString("MM.yyyy"), monthSales.Sum(x => x.Total.Amount), EstimateProfit(monthSales), monthSales.Count);
        }
    }

    /// <summary>
    /// Moves stock of the Product stored in the clicked element's Tag onto the sales floor. The
    /// amount defaults to everything not already there.
    /// </summary>
    private async void MoveToFloor(object sender, RoutedEventArgs ea)
    {
        if (!RequireDirectInventoryEdit()) return;
        if ((sender as FrameworkElement)?.Tag is not Product product) return;
        // Available stock is total stock minus the floor quantity. For example, 50 in total with
        // 20 on the floor leaves 30, which is prefilled in the box.
        var available = TotalStock(product.Id) - SalesFloorQuantity(product.Id);
        if (available <= 0) { ShowAction($"«{product.NameRu}» уже на витрине."); return; }

        TextBox quantityBox = new() { Header = "Количество на витрину (баз. ед.)", Text = available.ToString("0.###", CultureInfo.InvariantCulture) };
        ContentDialog dialog = new() { Title = $"На витрину: {product.NameRu}", Content = quantityBox, PrimaryButtonText = "Переместить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, XamlRoot = Content.XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The typed amount is capped at the available quantity, so typing 40 when 30 is available
        // moves 30. A result of zero or less stops the move.
        var amount = Math.Min(ParseDecimal(quantityBox.Text), available);
        if (amount <= 0) { ShowAction("Перемещение отменено: укажите положительное количество."); return; }
        try
        {
            // The transfer is recorded as already completed at the current UTC time, then saved. A
            // failure in either step, or in the refresh, is reported by the catch below.
            await MoveToSalesFloorAsync(product.Id, product.NameRu, amount, TransferStatus.Completed, DateTimeOffset.UtcNow);
            await PersistReferenceDataChangeAsync();
            RefreshAll(ScanBox?.Text);
            ShowAction($"«{product.NameRu}»: {amount:0.###} перемещено на витрину. Теперь доступно в кассе.");
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось переместить: {ex.Message}");
        }
    }
}
