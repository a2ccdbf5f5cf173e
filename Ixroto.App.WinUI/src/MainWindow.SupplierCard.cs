using System.Threading;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Finance;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Windows.System;
namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the supplier card: totals, open invoices, payments and change history, then runs Pay
    /// or Return from the dialog result. Finance data is reloaded first so the figures and the pay
    /// action work on current payables.
    /// </summary>
    private async Task ShowSupplierDetailsAsync(Supplier supplier)
    {
        await LoadFinanceAsync();

        var invoices = purchaseInvoices
            .Where(x => x.SupplierId == supplier.Id)
            .OrderByDescending(x => x.CreatedAtUtc)
            .ToList();
        var supplierPayableRows = supplierPayables
            .Where(x => x.SupplierId == supplier.Id)
            .Select(x => BuildSupplierPayableRow(x))
            .ToList();
        var payments = (await operationalStore.ListSupplierPaymentsAsync(storeId, supplier.Id, null, CancellationToken.None)).ToList();

        var activeItems = supplierItems.Count(i => i.SupplierId == supplier.Id && i.IsActive);
        // Purchased is the sum of quantity times unit cost over all invoice lines. For example,
        // lines 3 × 10.50 and 2 × 4.00 give 39.50. This figure comes from invoices, while paid and
        // debt come from payables, so the three need not add up.
        var purchased = invoices.Sum(invoice => invoice.Lines.Sum(line => line.QuantityBase * line.UnitCost.Amount));
        var paid = supplierPayables.Where(p => p.SupplierId == supplier.Id).Sum(x => x.PaidAmount.Amount);
        var debt = supplierPayables.Where(p => p.SupplierId == supplier.Id).Sum(x => x.RemainingAmount.Amount);

        var sortBox = new ComboBox { Header = "Сортировка истории", SelectedIndex = 0 };
        sortBox.Items.Add("Сначала новые");
        sortBox.Items.Add("Остаток долга");
        sortBox.Items.Add("Сумма накладной");

        var payableList = new ListView
        {
            ItemsSource = supplierPayableRows,
            DisplayMemberPath = "DisplayText",
            SelectionMode = ListViewSelectionMode.Single,
            Height = 150
        };
        var paymentList = new ListView
        {
            ItemsSource = payments.Select(x => FormatSupplierPayment(x)).ToList(),
            Height = 110
        };
        var historyList = new ListView
        {
            ItemsSource = SupplierHistoryFor(supplier, payments),
            Height = 150
        };

        // Re-sorting builds a new list for ItemsSource from the same row objects, so the selection
        // resets but Pay still receives a SupplierPayableRow.
        sortBox.SelectionChanged += (_, _) =>
        {
            IEnumerable<SupplierPayableRow> sorted = sortBox.SelectedIndex switch
            {
                1 => supplierPayableRows.OrderByDescending(x => x.Payable.RemainingAmount.Amount),
                2 => supplierPayableRows.OrderByDescending(x => x.Payable.OriginalAmount.Amount),
                _ => supplierPayableRows.OrderByDescending(x => x.Payable.CreatedAtUtc)
            };
            payableList.ItemsSource = sorted.ToList();
        };

        // Preselecting the first row means Pay acts on it when the user does not choose another.
        if (supplierPayableRows.Count > 0)
            payableList.SelectedIndex = 0;

        var panel = new StackPanel { Spacing = 10, Width = 680 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{supplier.Name} · телефон: {supplier.Phone ?? "нет"} · контакт: {supplier.ContactPerson ?? "нет"}",
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"Каталог: {activeItems} активных товаров · закуплено {purchased:0.00} TJS · оплачено {paid:0.00} TJS · долг {debt:0.00} TJS",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(sortBox);
        panel.Children.Add(new TextBlock { Text = "Накладные и долги", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(payableList);
        panel.Children.Add(new TextBlock { Text = "История оплат", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(paymentList);
        panel.Children.Add(new TextBlock { Text = "История изменений и возвратов", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(historyList);

        var dialog = new ContentDialog
        {
            Title = "Информация о поставщике",
            Content = new ScrollViewer { Content = panel, MaxHeight = 660 },
            PrimaryButtonText = "Оплатить",
            SecondaryButtonText = "Возврат поставщику",
            CloseButtonText = "Закрыть",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // The user's selected row wins; with nothing selected it falls back to the first row
            // that still has a remaining balance. The list preselects index 0 whenever rows exist,
            // so the fallback runs only when the user clears the selection.
            var row = payableList.SelectedItem as SupplierPayableRow
                ?? supplierPayableRows.FirstOrDefault(x => x.Payable.RemainingAmount.Amount > 0);
            if (row is null)
            {
                ShowAction("У поставщика нет неоплаченных накладных.");
                return;
            }

            // The chosen row can be one that is already fully paid, because the selection is not
            // checked for a remaining balance.
            await SettleSupplierPayableAsync(row.Payable, row.SupplierText, row.InvoiceText);
        }
        else if (result == ContentDialogResult.Secondary)
        {
            await CreateSupplierReturnAsync(supplier);
        }
    }

    // Another version of the supplier choice and payment dialog of an invoice (MainWindow.PurchaseComparisonExport.cs and
    // MainWindow.SupplierCard.cs each hold one); the built purchase invoice asks in MainWindow.IncomingInvoice.cs (RunInvoice).
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Returns the supplier for a new delivery invoice, or null if the user cancels or no suppliers
    /// exist. Each path that returns null also tells the user why.
    /// </summary>
    private async Task<Supplier?> ChooseSupplierForDeliveryAsync()
    {
        if (suppliers.Count == 0)
        {
            ShowAction("Накладная не создана: сначала добавьте поставщика.");
            return null;
        }

        // Debt and active catalogue count are computed for each supplier, so building the list
        // scans payables and items once per supplier.
        var rows = suppliers
            .OrderBy(x => x.Name)
            .Select(x =>
            {
                var debt = supplierPayables.Where(p => p.SupplierId == x.Id).Sum(p => p.RemainingAmount.Amount);
                var activeItems = supplierItems.Count(i => i.SupplierId == x.Id && i.IsActive);
                return new SupplierRow(x, $"{x.Name} · телефон {x.Phone ?? "нет"} · каталог {activeItems} · долг {debt:0.00} TJS");
            })
            .ToList();

        var accepted = false;
        var list = new ListView
        {
            ItemsSource = rows,
            DisplayMemberPath = "DisplayText",
            SelectedIndex = 0,
            Height = 260,
            Width = 520
        };

        var panel = new StackPanel { Spacing = 10, Width = 540 };
        panel.Children.Add(new TextBlock
        {
            Text = "Выберите поставщика стрелками и нажмите Enter.",
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 85, 99))
        });
        panel.Children.Add(list);

        var dialog = new ContentDialog
        {
            Title = "Поставщик для накладной",
            Content = panel,
            PrimaryButtonText = "Далее",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        dialog.PrimaryButtonClick += (_, _) =>
        {
            accepted = true;
        };
        // Pressing Enter in the list accepts and closes the dialog. The dialog then reports None,
        // not Primary, so the accepted flag is what carries the choice through.
        list.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter && list.SelectedItem is SupplierRow)
            {
                accepted = true;
                e.Handled = true;
                dialog.Hide();
            }
        };
        // Focus is queued on the dispatcher because the list is not in the visual tree until
        // ShowAsync has opened the dialog, and arrow keys need the list focused.
        DispatcherQueue.TryEnqueue(() => list.Focus(FocusState.Programmatic));

        var result = await dialog.ShowAsync();
        // A supplier is returned only when a row is actually selected, even if the user accepted.
        if ((accepted || result == ContentDialogResult.Primary) && list.SelectedItem is SupplierRow row)
            return row.Supplier;

        ShowAction("Накладная отменена.");
        return null;
    }
#endif

    // Another version of the supplier choice and payment dialog of an invoice (MainWindow.PurchaseComparisonExport.cs and
    // MainWindow.SupplierCard.cs each hold one); the built purchase invoice asks in MainWindow.IncomingInvoice.cs (RunInvoice).
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Asks how much of the invoice is paid now and builds an unsaved SupplierPayable. Returns null
    /// on cancel.
    /// </summary>
    private async Task<SupplierPayable?> OpenPayableDialogAsync(Supplier supplier, Money invoiceTotal)
    {
        var stateBox = new ComboBox { Header = "Оплата накладной", SelectedIndex = 0 };
        stateBox.Items.Add("Не оплачено");
        stateBox.Items.Add("Частично оплачено");
        stateBox.Items.Add("Оплачено полностью");

        var paidBox = new TextBox { Header = "Оплачено сейчас (TJS)", Text = "0" };
        var noteBox = new TextBox { Header = "Заметка" };
        var hint = new TextBlock { Text = $"{supplier.Name}: сумма накладной {invoiceTotal.Amount:0.00} {invoiceTotal.Currency}", TextWrapping = TextWrapping.Wrap };

        var panel = new StackPanel { Spacing = 10, Width = 420 };
        panel.Children.Add(hint);
        panel.Children.Add(stateBox);
        panel.Children.Add(paidBox);
        panel.Children.Add(noteBox);

        // The amount box is meant for the "partial" state only. It starts enabled while the state
        // is "unpaid", but that state ignores its text.
        stateBox.SelectionChanged += (_, _) =>
        {
            paidBox.IsEnabled = stateBox.SelectedIndex == 1;
        };

        var dialog = new ContentDialog
        {
            Title = "Оплата поставщику",
            Content = panel,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // Validation runs before the dialog closes, so a bad entry keeps the dialog open and shows
        // the error in place of the hint.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (!TryBuildPayable(out _, out var error))
            {
                args.Cancel = true;
                hint.Text = error ?? string.Empty;
            }
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return null;

        // The payable is rebuilt after closing from the same control values that passed
        // validation, so this normally succeeds.
        return TryBuildPayable(out var payable, out _) ? payable : null;

        bool TryBuildPayable(out SupplierPayable? payable, out string? error)
        {
            payable = null;
            error = null;
            var state = stateBox.SelectedIndex switch
            {
                0 => SupplierPaymentState.Unpaid,
                1 => SupplierPaymentState.Partial,
                2 => SupplierPaymentState.Paid,
                _ => SupplierPaymentState.Unpaid
            };

            Money paidAmount;
            if (state == SupplierPaymentState.Paid)
            {
                // Fully paid always records the whole invoice total, whatever is typed in the box.
                paidAmount = new Money(invoiceTotal.Amount, "TJS");
            }
            else if (state == SupplierPaymentState.Partial)
            {
                var paidText = paidBox.Text;
                // Parsing tries the current culture first and then the invariant culture, so both
                // "12,50" and "12.50" can be read, depending on the culture.
                if (!decimal.TryParse(paidText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var partialAmount)
                    && !decimal.TryParse(paidText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out partialAmount))
                {
                    error = "Введите частичную сумму оплаты.";
                    return false;
                }

                // Rounding happens before the checks. For example, 12.345 becomes 12.35, and
                // 99.999 against a total of 100.00 becomes 100.00 and is rejected as a full
                // payment.
                partialAmount = Math.Round(partialAmount, 2, MidpointRounding.AwayFromZero);
                if (partialAmount < 0)
                {
                    error = "Сумма не может быть отрицательной.";
                    return false;
                }

                // A partial amount must be strictly below the total. Zero is allowed.
                if (partialAmount >= invoiceTotal.Amount)
                {
                    error = "Для полной оплаты выберите «Оплачено полностью».";
                    return false;
                }

                paidAmount = new Money(partialAmount, "TJS");
            }
            else
            {
                paidAmount = new Money(0, "TJS");
            }

            payable = new SupplierPayable
            {
                OrganizationId = App.CurrentAccess?.OrganizationId ?? Guid.Empty,
                StoreId = storeId,
                SupplierId = supplier.Id,
                RecordedAtUtc = DateTimeOffset.UtcNow,
                TotalAmount = invoiceTotal,
                PaidAmount = paidAmount,
                State = state,
                Note = string.IsNullOrWhiteSpace(noteBox.Text) ? null : noteBox.Text,
                AccountedByUserId = App.CurrentAccess?.UserId
            };
            return true;
        }
    }
#endif
}
