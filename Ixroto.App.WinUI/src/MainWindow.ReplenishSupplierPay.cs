/*
 * Handles three store-screen actions: building a replenishment plan for a chosen warehouse, moving
 * stock onto the sales floor, and paying a supplier invoice, plus a helper that groups completed
 * sales into monthly metrics. Each action reads its input from controls or a dialog and checks it
 * before doing any work. Data changes go to operationalStore first, and the in-memory lists and
 * views are refreshed only after the write succeeds. Failures are caught and reported in a status
 * text or an action message, so none of them escapes into the UI thread.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Ixroto.Application;
using Ixroto.Application.Erp;
using Ixroto.Application.Sync;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Ixroto.Domain;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Network;
using Ixroto.Domain.Sales;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Ixroto.Licensing;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.UI;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Needs all four replenishment controls to exist and a warehouse whose Tag holds a Guid. It
    /// clears the previous results and checks, and disables Apply, before the network call, so a
    /// failed request never leaves an old plan that can still be applied.
    /// </summary>
    private async Task OnReplenishClick()
    {
        if (erpReplenishStatus is null || erpReplenishResults is null || erpReplenishApplyButton is null || erpWarehouseCombo is null) return;
        var warehouse = (erpWarehouseCombo.SelectedItem as ComboBoxItem)?.Tag;
        if (warehouse is not Guid warehouseId)
        {
            erpReplenishStatus.Foreground = Res("IxrotoWarnBrush");
            erpReplenishStatus.Text = "Сначала выберите склад.";
            return;
        }
        erpReplenishResults.Children.Clear();
        erpReplenishChecks.Clear();
        erpReplenishApplyButton.IsEnabled = false;
        erpReplenishStatus.Visibility = Visibility.Visible;
        erpReplenishStatus.Foreground = Res("IxrotoMutedTextBrush");
        erpReplenishStatus.Text = "Считаем рекомендации по пополнению…";
        try
        {
            // Server sign-in comes before the plan request. Without it the request is not sent,
            // and a warning is shown instead of an error.
            if (!await EnsureErpAuthAsync())
            {
                erpReplenishStatus.Foreground = Res("IxrotoWarnBrush");
                erpReplenishStatus.Text = "Нужен вход на сервер, чтобы рассчитать пополнение.";
                return;
            }
            var plan = await syncClient.GetReplenishmentPlanAsync(warehouseId, 90, CancellationToken.None);
            // Drawing the plan, and any re-enabling of Apply, is left to RenderReplenishment.
            RenderReplenishment(plan);
        }
        catch (Exception exc)
        {
            erpReplenishStatus.Foreground = Res("IxrotoDangerBrush");
            erpReplenishStatus.Text = $"Не удалось рассчитать пополнение: {exc.Message}";
        }
    }

    /// <summary>
    /// Lazily yields one metric per calendar month, oldest first, ending with the current UTC
    /// month. For example, months = 3 on 15 May gives March, April and May, labelled "03.yyyy",
    /// "04.yyyy" and "05.yyyy". Each enumeration reads completedSales and the clock again. When
    /// months is zero or less, nothing is yielded.
    /// </summary>
    private IEnumerable<MonthlySalesMetric> GetMonthlySalesMetrics(int months)
    {
        var now = DateTimeOffset.UtcNow;
        var firstMonth = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(-(months - 1));
        for (var i = 0; i < months; i++)
        {
            var monthStart = firstMonth.AddMonths(i);
            // Sales are matched by year and month of CompletedAtUtc, so the months only line up if
            // those timestamps are in UTC like monthStart.
            var source = completedSales.Where(x => x.CompletedAtUtc.Year == monthStart.Year && x.CompletedAtUtc.Month == monthStart.Month).ToList();
            yield return new MonthlySalesMetric(monthStart.ToString("MM.yyyy"), source.Sum(x => x.Total.Amount), EstimateProfit(source), source.Count);
        }
    }

    /// <summary>
    /// Moves stock from the main store to the sales floor as a single completed transfer, which
    /// makes it available at the till.
    /// </summary>
    private async void OnPutOnSalesFloorClick(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit()) return;
        if ((sender as FrameworkElement)?.Tag is not Product product) return;
        // Stock not yet on display is total stock minus floor stock. For example, 10 in total with
        // 4 on the floor gives 6, which is also the suggested quantity.
        var onHand = TotalStock(product.Id) - SalesFloorQuantity(product.Id);
        if (onHand <= 0)
        {
            ShowAction($"«{product.NameRu}» уже на витрине.");
            return;
        }
        var quantityBox = new TextBox
        {
            Header = "Количество на витрину (баз. ед.)",
            Text = onHand.ToString("0.###", CultureInfo.InvariantCulture)
        };
        var dialog = new ContentDialog
        {
            Title = $"На витрину: {product.NameRu}",
            Content = quantityBox,
            PrimaryButtonText = "Переместить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The entered quantity is capped at the undisplayed stock, so entering 8 in the example
        // above moves 6. A zero or negative result cancels the move.
        var quantity = Math.Min(ParseDecimal(quantityBox.Text), onHand);
        if (quantity <= 0)
        {
            ShowAction("Перемещение отменено: укажите положительное количество.");
            return;
        }
        try
        {
            var now = DateTimeOffset.UtcNow;
            var transfer = new StockTransfer(Guid.NewGuid(), storeId, product.Id, product.NameRu, StockLocation.MainStore, StockLocation.SalesFloor, quantity, TransferStatus.Completed, now, currentUser.Id, now);
            // The transfer is saved before it is added to the local list, so a failed save leaves
            // local state untouched. RefreshAll keeps the current scan text as the filter.
            await operationalStore.UpsertTransferAsync(transfer);
            transfers.Add(transfer);
            RefreshAll(ScanBox?.Text);
            ShowAction($"«{product.NameRu}»: {quantity:0.###} перемещено на витрину. Теперь доступно в кассе.");
        }
        catch (Exception ex) { ShowAction($"Не удалось переместить: {ex.Message}"); }
    }

    /// <summary>
    /// Records a payment against one purchase invoice, then a matching expense entry and an audit
    /// record, then reloads payables and finance. Invoices with nothing left to pay are refused
    /// before any dialog opens.
    /// </summary>
    private async Task PaySupplierAsync(SupplierPayable payable, string supplierText, string invoiceText)
    {
        if (payable.RemainingAmount.Amount <= 0)
        {
            ShowAction("Эта накладная уже оплачена.");
            return;
        }

        var amountBox = new TextBox { Header = "Сумма оплаты (TJS)", Text = payable.RemainingAmount.Amount.ToString("0.00", CultureInfo.InvariantCulture) };
        var dateBox = CreateSlashDateBox("Дата оплаты");
        var noteBox = new TextBox { Header = "Заметка" };
        var errorText = new TextBlock { Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 212, 73, 73)), TextWrapping = TextWrapping.WrapWholeWords, Visibility = Visibility.Collapsed };
        var panel = new StackPanel { Spacing = 10, Width = 420 };
        panel.Children.Add(new TextBlock { Text = $"{supplierText} · {invoiceText}: остаток {payable.RemainingAmount.Amount:0.00} {payable.RemainingAmount.Currency}", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(amountBox);
        panel.Children.Add(dateBox);
        panel.Children.Add(noteBox);
        panel.Children.Add(errorText);
        var dialog = new ContentDialog
        {
            Title = "Оплата поставщику",
            Content = panel,
            PrimaryButtonText = "Оплатить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // Setting Cancel keeps the dialog open while the amount or date does not parse, so the
        // user can correct it instead of losing the input.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (!TryParseDecimalInput(amountBox.Text, out decimal _) || !TryParseOperationDate(dateBox, out DateTimeOffset _, out var message))
            {
                args.Cancel = true;
                errorText.Text = "Проверьте сумму и дату.";
                errorText.Visibility = Visibility.Visible;
            }
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Parses again after the dialog closes, because the click handler throws its parsed values
        // away.
        if (!TryParseDecimalInput(amountBox.Text, out var amount) || !TryParseOperationDate(dateBox, out var occurredAt, out _))
            return;
        // Caps the payment at the amount still owed. For example, 200 entered against a remaining
        // 150.00 pays 150.00. The stored amount is also rounded to two decimals.
        amount = Math.Min(amount, payable.RemainingAmount.Amount);

        var paymentSaved = false;
        try
        {
            var payment = new SupplierPayment(Guid.NewGuid(), storeId, payable.SupplierId, payable.PurchaseInvoiceId, Money.Somoni(decimal.Round(amount, 2)), occurredAt, currentUser.Id, NullIfWhiteSpace(noteBox.Text));
            await operationalStore.AddSupplierPaymentAsync(payment);
            // Set once the payment is stored, so the catch block can tell a failed payment apart
            // from a later failure in the expense entry or the refresh.
            paymentSaved = true;
            // The expense reuses the payment's amount, note and time, so the finance figures match
            // the supplier payment.
            await operationalStore.AddFinanceEntryAsync(new FinanceEntry(
                Guid.NewGuid(), storeId, FinanceEntryKind.Expense,
                $"Оплата поставщику: {supplierText}", payment.Amount, payment.Note,
                payment.OccurredAtUtc, currentUser.Id));
            AddAudit(AuditAction.SupplierPaymentAdded, nameof(SupplierPayment), payment.Id,
                new { Kind = "SupplierPaymentAdded", payable.SupplierId, payable.PurchaseInvoiceId, payment.Amount.Amount, payment.OccurredAtUtc, payment.Note });
            supplierPayables = (await operationalStore.ListSupplierPayablesAsync(storeId)).ToList();
            await LoadFinanceAsync();
            PlaySuccessAnimation("Поставщик оплачен");
            ShowAction($"Оплачено поставщику: {amount:0.00} TJS.");
        }
        catch (Exception ex) { ShowAction(paymentSaved ? $"Оплата поставщику сохранена, но запись расхода или обновление данных не завершены: {ex.Message}" : $"Оплата поставщику не сохранена: {ex.Message}"); }
    }
}
