/*
 * Records a return of goods from one stock lot to a supplier, optionally offsetting the returned
 * value against one of that supplier's open debts. The supplier's products are gathered from its
 * supplier items and its purchase invoice lines, and only lots of those products with stock are
 * offered. A modal dialog collects the lot, quantity, date, reason and offset. After confirmation
 * the inputs are re-read and the lot is re-checked against the current lot list. Then a backup is
 * taken, the lot is reduced, a supplier payment may be stored and an audit entry is added. Finally
 * the data is persisted, payables and finance are reloaded, and the screen is refreshed.
 */
using Ixroto.Application.Importing;
using Ixroto.Domain;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Ixroto.Licensing;
using LibVLCSharp.Shared;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.System;
using WinRT.Interop;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task CreateSupplierReturnAsync(Supplier supplier)
    {
        // Stops before any dialog is built if direct inventory editing is not allowed.
        if (!RequireDirectInventoryEdit()) return;
        var supplierProductIds = supplierItems
            .Where(x => x.SupplierId == supplier.Id)
            .Select(x => x.ProductId)
            .ToHashSet();
        // Adds products the supplier has invoiced before, even when they are not in its supplier
        // items; the set ignores duplicates.
        foreach (var invoice in purchaseInvoices.Where(x => x.SupplierId == supplier.Id))
            foreach (var line in invoice.Lines)
                supplierProductIds.Add(line.ProductId);

        // The 0.001 threshold drops empty, negative and near-zero lots. Lots whose product is
        // missing from productLookup are dropped too, so every row has a name to sort by.
        var returnableLots = lots
            .Where(x => supplierProductIds.Contains(x.ProductId) && x.QuantityBase >= 0.001m)
            .Select(x => new SupplierReturnLotRow(x, productLookup.GetValueOrDefault(x.ProductId)))
            .Where(row => row.Product is not null)
            .OrderBy(row => row.ProductName)
            .ThenBy(row => row.ExpiryText)
            .ToList();
        if (returnableLots.Count == 0)
        {
            ShowAction($"Возврат поставщику невозможен: по {supplier.Name} нет доступных остатков.");
            return;
        }

        // Only debts that are not fully paid and still have a positive remainder can take an
        // offset.
        var payableRows = supplierPayables
            .Where(x => x.SupplierId == supplier.Id && x.Status != SupplierPayableStatuses.PaidInFull && x.RemainingAmount.Amount > 0)
            .Select(x => new SupplierPayableRow(x))
            .ToList();
        var lotList = new ListView
        {
            Header = "Что вернуть поставщику",
            ItemsSource = returnableLots,
            DisplayMemberPath = nameof(SupplierReturnLotRow.DisplayText),
            SelectionMode = ListViewSelectionMode.Single,
            SelectedIndex = 0,
            Height = 180,
        };
        var quantityBox = new TextBox { Header = "Количество в базовых единицах", Text = "1" };
        var dateBox = CreateSlashDateBox("Дата возврата");
        var reasonBox = new TextBox { Header = "Причина", PlaceholderText = "Брак, пересорт, договоренность с поставщиком" };
        // Offsetting is ticked by default only when at least one open debt exists.
        var reduceDebtBox = new CheckBox { Content = "Уменьшить долг поставщика этим возвратом", IsChecked = payableRows.Count > 0 };
        var payableBox = new ComboBox
        {
            Header = "Накладная / долг для зачета",
            ItemsSource = payableRows,
            DisplayMemberPath = nameof(SupplierPayableRow.DisplayText),
            SelectedIndex = payableRows.Count > 0 ? 0 : -1,
            IsEnabled = payableRows.Count > 0,
        };
        var creditAmountBox = new TextBox { Header = "Сумма зачета TJS", Text = "0" };
        var validationText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 212, 73, 73)),
            Visibility = Visibility.Collapsed,
        };
        // Resets the offset amount to the selected debt's full remaining amount, rounded to 2
        // decimals in invariant culture; for example, 1234.5678 shows as "1234.57". The box is
        // editable only while offsetting is ticked and a debt is selected. With resetAmount false
        // the typed amount is kept.
        void SyncCredit(bool resetAmount = true)
        {
            var selected = payableBox.SelectedItem as SupplierPayableRow;
            creditAmountBox.IsEnabled = reduceDebtBox.IsChecked == true && selected is not null;
            if (resetAmount) creditAmountBox.Text = selected is null
                ? "0"
                : Math.Round(selected.Payable.RemainingAmount.Amount, 2).ToString("0.00", CultureInfo.InvariantCulture);
        }
        // These handlers pass false, so they only update whether the amount box is enabled and
        // keep the typed amount.
        lotList.SelectionChanged += (_, _) => SyncCredit(false);
        quantityBox.TextChanged += (_, _) => SyncCredit(false);
        reduceDebtBox.Checked += (_, _) => SyncCredit();
        reduceDebtBox.Unchecked += (_, _) => SyncCredit();
        // Sets the starting state: the first debt's full remainder, or "0" when there are no
        // debts.
        SyncCredit();
        var panel = new StackPanel { Spacing = 10, Width = 620 };
        panel.Children.Add(lotList);
        panel.Children.Add(quantityBox);
        panel.Children.Add(dateBox);
        panel.Children.Add(reasonBox);
        panel.Children.Add(reduceDebtBox);
        panel.Children.Add(payableBox);
        panel.Children.Add(creditAmountBox);
        panel.Children.Add(validationText);
        var dialog = new ContentDialog
        {
            Title = $"Возврат поставщику: {supplier.Name}",
            Content = new ScrollViewer { Content = panel, MaxHeight = 640 },
            PrimaryButtonText = "Оформить возврат",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };
        // Setting args.Cancel keeps the dialog open with the message shown. Only the lot, the
        // quantity's format and range, and the date are checked here.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // The dialog itself only records the date; createdAt is parsed again after the dialog
            // closes.
            var lot = (lotList.SelectedItem as SupplierReturnLotRow);
            if (lot is null) { validationText.Text = "Выберите остаток для возврата."; validationText.Visibility = Visibility.Visible; args.Cancel = true; return; }
            if (!TryParseDecimalInput(quantityBox.Text, out var quantity)) { validationText.Text = "Количество не является числом."; validationText.Visibility = Visibility.Visible; args.Cancel = true; return; }
            if (quantity <= 0m || quantity > lot.Lot.QuantityBase) { validationText.Text = "Количество должно быть больше нуля и не больше остатка партии."; validationText.Visibility = Visibility.Visible; args.Cancel = true; return; }
            if (!TryParseOperationDate(dateBox, out var createdAt, out var dateError)) { validationText.Text = dateError!; validationText.Visibility = Visibility.Visible; args.Cancel = true; return; }
        };
        // Cancelling or closing the dialog leaves all data untouched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var selectedLot = lotList.SelectedItem as SupplierReturnLotRow;
        // The values are parsed again because the handler's locals are out of scope here. If any
        // value fails, the method returns without a message.
        if (selectedLot is null || !TryParseDecimalInput(quantityBox.Text, out var returnQuantity) || !TryParseOperationDate(dateBox, out var returnCreatedAt, out _)) return;
        // The backup is taken before the lot list or the payment store is changed.
        await CreateLocalBackupAsync("before-supplier-return");
        // The lot is looked up again by id, and its quantity is checked against the current list
        // rather than the dialog's snapshot, because the list may have changed during the awaits.
        var index = lots.FindIndex(x => x.Id == selectedLot.Lot.Id);
        if (index < 0) { ShowAction("Возврат не сохранен: партия уже отсутствует."); return; }
        if (returnQuantity <= 0m || returnQuantity > lots[index].QuantityBase) { ShowAction("Возврат не сохранен: количество больше остатка партии."); return; }
        // Replaces the element with a copy that has the reduced quantity. For example, a lot of 10
        // with a return of 2.5 leaves 7.5.
        lots[index] = lots[index] with { QuantityBase = lots[index].QuantityBase - returnQuantity };
        SupplierPayment? payment = null;
        if (reduceDebtBox.IsChecked == true && payableBox.SelectedItem is SupplierPayableRow payableRow)
        {
            // The typed amount is rounded to cents and capped at the debt's remainder. For
            // example, 2000 against a remainder of 1500.00 stores a payment of 1500.00. A result
            // of zero or less stores no payment.
            var creditAmount = decimal.Round(ParseDecimal(creditAmountBox.Text), 2);
            var amount = Math.Min(creditAmount, payableRow.Payable.RemainingAmount.Amount);
            if (amount > 0m)
            {
                // The offset is stored as a supplier payment in somoni against the debt's purchase
                // invoice. It is dated with the return date, and the trimmed reason becomes its
                // note.
                payment = new SupplierPayment(Guid.NewGuid(), storeId, supplier.Id, payableRow.Payable.PurchaseInvoiceId, Money.Somoni(amount), returnCreatedAt, currentUser.Id, $"Возврат поставщику: {reasonBox.Text.Trim()}");
                await operationalStore.AddSupplierPaymentAsync(payment);
            }
        }
        // The audit entry is keyed to the lot. DebtReduction is 0 when no payment was made.
        AddAudit(AuditAction.Edited, nameof(InventoryLot), selectedLot.Lot.Id, new { Event = "SupplierReturnCreated", SupplierId = supplier.Id, Supplier = supplier.Name, ProductId = selectedLot.Lot.ProductId, ProductName = selectedLot.ProductName, BatchNumber = selectedLot.Lot.BatchNumber, Quantity = returnQuantity, DebtReduction = payment?.Amount.Amount ?? 0m, Reason = reasonBox.Text.Trim(), At = returnCreatedAt });
        await PersistReferenceDataChangeAsync();
        // Payables are reloaded from the store, so the new payment is reflected without adjusting
        // the in-memory list.
        supplierPayables = (await operationalStore.ListSupplierPayablesAsync(storeId)).ToList();
        await LoadFinanceAsync();
        RefreshAll();
        PlaySuccessAnimation("Возврат поставщику");
        // Quantity shows up to three decimals, so 2.5 shows as "2.5". The offset always shows two
        // decimals, so no offset shows as "0.00".
        ShowAction($"Возврат поставщику оформлен: {supplier.Name} · {selectedLot.ProductName} · {returnQuantity:0.###}. Зачет долга: {payment?.Amount.Amount ?? 0m:0.00} TJS.");
    }
}
