/*
 * Lets a user return stock from one inventory lot to a supplier through a dialog, and optionally
 * offset the return against one of that supplier's payables. The method collects the supplier's
 * products, lists lots of those products that still have stock, and builds the dialog. A local
 * function recomputes the suggested credit whenever the lot, quantity or checkbox changes. The
 * primary button checks the input and keeps the dialog open on error. After confirmation the
 * method backs up, lowers the lot quantity in memory, may store a supplier payment, writes an
 * audit entry, then persists and reloads finance data before refreshing the UI.
 */
using Ixroto.Application.Importing;
using Ixroto.Application.Security;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Finance;
using Ixroto.Infrastructure.Sqlite;
using Ixroto.Licensing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Input;
using System.Globalization;
using Windows.Foundation;
using Windows.Storage;
using WinRT.Interop;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task CreateSupplierReturnAsync(Supplier supplier)
    {
        // Returns before any dialog appears when RequireDirectInventoryEdit reports false.
        if (RequireDirectInventoryEdit() is false)
        {
            return;
        }

        // A product counts as the supplier's if it is in the supplier's item list or on any line
        // of the supplier's purchase invoices. The HashSet drops duplicates between the two
        // sources.
        var supplierProductIds = supplierItems.Where(x => x.SupplierId == supplier.Id).Select(x => x.ProductId).ToHashSet();
        foreach (var invoice in purchaseInvoices.Where(x => x.SupplierId == supplier.Id))
        {
            foreach (var line in invoice.Lines)
            {
                supplierProductIds.Add(line.ProductId);
            }
        }

        // Only lots with a positive base quantity qualify. Rows whose product is not found in
        // products are dropped after being built. The rest sort by product name, then by expiry
        // text.
        var lotRows = lots
            .Where(x => x.QuantityBase > 0m
                && supplierProductIds.Contains(x.ProductId))
            .Select(x => new SupplierReturnLotRow(x, products.FirstOrDefault(p => p.Id == x.ProductId)))
            .Where(row => row.Product is not null)
            .OrderBy(row => row.ProductName)
            .ThenBy(row => row.ExpiryText)
            .ToList();
        if (lotRows.Count == 0)
        {
            ShowAction($"Возврат поставщику невозможен: по {supplier.Name} нет доступных остатков.");
            return;
        }

        // Every payable of this supplier in the in-memory list becomes a row, whatever its
        // remaining amount.
        var payableRows = supplierPayables
            .Where(x => x.SupplierId == supplier.Id)
            .Select(x => BuildSupplierPayableRow(x))
            .ToList();

        var lotList = new ListView
        {
            Header = "Что вернуть поставщику",
            ItemsSource = lotRows,
            DisplayMemberPath = nameof(SupplierReturnLotRow.DisplayText),
            SelectionMode = ListViewSelectionMode.Single,
            SelectedIndex = 0,
            Height = 180
        };
        var quantityBox = new TextBox { Header = "Количество в базовых единицах", Text = "1" };
        var dateBox = CreateSlashDateBox("Дата возврата");
        var reasonBox = new TextBox { Header = "Причина", PlaceholderText = "Брак, пересорт, договоренность с поставщиком" };
        // The checkbox starts ticked, and the payable picker enabled with its first row selected,
        // only when at least one payable row exists.
        var reduceDebtBox = new CheckBox { Content = "Уменьшить долг поставщика этим возвратом", IsChecked = payableRows.Count > 0 };
        var payableBox = new ComboBox
        {
            Header = "Накладная / долг для зачета",
            ItemsSource = payableRows,
            DisplayMemberPath = nameof(SupplierPayableRow.DisplayText),
            SelectedIndex = payableRows.Count > 0 ? 0 : -1,
            IsEnabled = payableRows.Count > 0
        };
        var creditAmountBox = new TextBox { Header = "Сумма зачета TJS", Text = "0" };
        var validationText = new TextBlock
        {
            TextWrapping = TextWrapping.WrapWholeWords,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 212, 73, 73)),
            Visibility = Visibility.Collapsed
        };

        // Writes "0" unless the checkbox is ticked, a lot and a payable are selected, and both the
        // quantity and the date parse. The parsed date itself is not used here.
        void SyncDebtCredit()
        {
            if (reduceDebtBox.IsChecked is not true)
            {
                creditAmountBox.Text = "0";
                return;
            }

            if (lotList.SelectedItem is not SupplierReturnLotRow selectedLot
                || payableBox.SelectedItem is not SupplierPayableRow selected
                || !TryParseDecimalInput(quantityBox.Text, out var quantity)
                || !TryParseOperationDate(dateBox, out var suggestedDate, out _))
            {
                creditAmountBox.Text = "0";
                return;
            }

            // The credit is quantity times lot unit cost, rounded to two decimals and capped at
            // the payable's remaining amount. For example, 3 units at 12.50 give 37.50; with 20.00
            // remaining, the field shows 20.00. A result of zero or less shows "0".
            var amount = decimal.Min(Math.Round(quantity * selectedLot.Lot.UnitCost.Amount, 2), selected.Payable.RemainingAmount.Amount);
            creditAmountBox.Text = amount > 0m ? amount.ToString("0.00", CultureInfo.CurrentCulture) : "0";
        }

        lotList.SelectionChanged += (_, _) => SyncDebtCredit();
        quantityBox.TextChanged += (_, _) => SyncDebtCredit();
        reduceDebtBox.Checked += (_, _) => SyncDebtCredit();
        reduceDebtBox.Unchecked += (_, _) => SyncDebtCredit();
        // Runs once so the credit field matches the initial selection before the dialog is shown.
        SyncDebtCredit();

        var content = new StackPanel { Width = 620, Spacing = 10 };
        content.Children.Add(lotList);
        content.Children.Add(quantityBox);
        content.Children.Add(dateBox);
        content.Children.Add(reasonBox);
        content.Children.Add(reduceDebtBox);
        content.Children.Add(payableBox);
        content.Children.Add(creditAmountBox);
        content.Children.Add(validationText);

        var dialog = new ContentDialog
        {
            Title = $"Возврат поставщику: {supplier.Name}",
            Content = new ScrollViewer { Content = content, MaxHeight = 640 },
            PrimaryButtonText = "Оформить возврат",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // Rejects a missing lot, an unparsable quantity, a quantity of zero or less, one above the
        // lot's base quantity, or a bad date. A date error message takes precedence over the
        // generic one. Setting Cancel keeps the dialog open.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            string? supplierReturnDateError = null;
            if (lotList.SelectedItem is not SupplierReturnLotRow validatedLot
                || !TryParseDecimalInput(quantityBox.Text, out var enteredQuantity)
                || enteredQuantity <= 0m
                || enteredQuantity > validatedLot.Lot.QuantityBase
                || !TryParseOperationDate(dateBox, out DateTimeOffset _, out supplierReturnDateError))
            {
                validationText.Text = supplierReturnDateError ?? "Проверьте партию и количество.";
                validationText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        };
        var result = await dialog.ShowAsync();
        // Closing or cancelling returns with nothing changed. The fields are parsed again because
        // the click handler's results are local to it.
        if (result != ContentDialogResult.Primary
            || lotList.SelectedItem is not SupplierReturnLotRow selectedLot
            || !TryParseDecimalInput(quantityBox.Text, out var quantity)
            || !TryParseOperationDate(dateBox, out var supplierReturnDate, out _))
        {
            return;
        }

        // The backup is taken before any data is modified.
        await CreateLocalBackupAsync("before-supplier-return", false);
        // The lot is looked up again by id in the live list. If it is gone, nothing is saved,
        // although the backup already exists.
        var index = this.lots.FindIndex(x => x.Id == selectedLot.Lot.Id);
        if (index < 0)
        {
            ShowAction("Возврат не сохранен: партия уже отсутствует.");
            return;
        }

        // Records are immutable, so a copy with the reduced quantity replaces the list entry.
        this.lots[index] = this.lots[index] with { QuantityBase = this.lots[index].QuantityBase - quantity };
        SupplierPayment? supplierCredit = null;
        if (reduceDebtBox.IsChecked is true
            && payableBox.SelectedItem is SupplierPayableRow selectedPayable)
        {
            // The credit is re-read from the editable text box, so a user's own amount is used. It
            // is rounded to two decimals and capped at the remaining amount again. Zero or less
            // writes no payment.
            var creditAmount = Math.Min(decimal.Round(ParseDecimal(creditAmountBox.Text), 2), selectedPayable.Payable.RemainingAmount.Amount);
            if (creditAmount > 0m)
            {
                supplierCredit = new SupplierPayment(
                    Guid.NewGuid(),
                    storeId,
                    supplier.Id,
                    selectedPayable.Payable.PurchaseInvoiceId,
                    Money.Somoni(creditAmount),
                    supplierReturnDate,
                    currentUser.Id,
                    "Возврат поставщику: " + reasonBox.Text.Trim());
                // The payment is stored right away. The lot change is persisted later with the
                // reference data.
                await operationalStore.AddSupplierPaymentAsync(supplierCredit);
            }
        }

        // DebtCredit is logged as 0 when no payment was created.
        AddAudit(AuditAction.ReturnCreated, nameof(InventoryLot), selectedLot.Lot.Id, new
        {
            Event = "SupplierReturnCreated",
            SupplierId = supplier.Id,
            SupplierName = supplier.Name,
            ProductId = selectedLot.Lot.ProductId,
            ProductName = selectedLot.ProductName,
            selectedLot.Lot.BatchNumber,
            ReturnedQuantity = quantity,
            DebtCredit = supplierCredit?.Amount.Amount ?? 0m,
            Reason = reasonBox.Text.Trim(),
            ReturnDate = supplierReturnDate
        });
        await PersistReferenceDataChangeAsync();
        // Payables are reloaded from the store so their remaining amounts include the new payment.
        var remainingPayables = await operationalStore.ListSupplierPayablesAsync(storeId);
        supplierPayables = remainingPayables.ToList();
        await LoadFinanceAsync();
        RefreshAll();
        PlaySuccessAnimation("Возврат поставщику");
        // Quantity is shown with up to three decimals, and the credit with exactly two.
        ShowAction($"Возврат поставщику оформлен: {supplier.Name} · {selectedLot.ProductName} · {quantity:0.###}. Зачет долга: {(supplierCredit?.Amount.Amount ?? 0m):0.00} TJS.");
    }
}
