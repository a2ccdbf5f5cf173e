using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.UI.Content;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Windows.Foundation;
using Windows.UI;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using Ixroto.Infrastructure.Sqlite;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Finance;
using Ixroto.Domain;
using QRCoder;

namespace Ixroto.App.WinUI;

/// <summary>
/// Главное окно складского приложения: поставщики, накладные и оплаты поставщикам.
/// </summary>
public sealed partial class MainWindow
{
    // Another copy stands in MainWindow.SupplierCard.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async Task ShowSupplierDetailsAsync(Supplier supplier)
    {
        await LoadFinanceAsync();

        var invoices = purchaseInvoices
            .Where(x => x.SupplierId == supplier.Id)
            .OrderByDescending(x => x.CreatedAtUtc)
            .ToList();
        var supplierPayableRows = supplierPayables
            .Where(x => x.SupplierId == supplier.Id)
            .Select(x => new SupplierPayableRow(x, supplier.Name, InvoiceTextFor(x)))
            .ToList();
        var payments = (await operationalStore.ListSupplierPaymentsAsync(storeId, supplier.Id, null, CancellationToken.None)).ToList();

        var activeItems = supplierItems.Count(x => x.SupplierId == supplier.Id && x.IsActive);
        // The purchase total comes from the invoice lines, while paid and debt come from the
        // payables. For example, 3 units at 12.50 add 37.50 to the purchase total.
        var purchased = invoices.Sum(invoice => invoice.Lines.Sum(line => line.QuantityBase * line.UnitCost.Amount));
        var paid = supplierPayables.Where(x => x.SupplierId == supplier.Id).Sum(x => x.PaidAmount.Amount);
        var debt = supplierPayables.Where(x => x.SupplierId == supplier.Id).Sum(x => x.RemainingAmount.Amount);

        var sortBox = new ComboBox { Header = "Сортировка истории" };
        sortBox.SelectedIndex = 0;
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
            ItemsSource = payments.Select(x => SupplierPaymentText(x)).ToList(),
            Height = 110
        };
        var historyList = new ListView
        {
            ItemsSource = SupplierHistoryFor(supplier, payments),
            Height = 150
        };

        sortBox.SelectionChanged += (_, _) =>
        {
            // Each sort starts again from the unsorted rows. Any other index falls back to newest
            // first.
            IEnumerable<SupplierPayableRow> sorted = sortBox.SelectedIndex switch
            {
                1 => supplierPayableRows.OrderByDescending(x => x.Payable.RemainingAmount.Amount),
                2 => supplierPayableRows.OrderByDescending(x => x.Payable.TotalAmount.Amount),
                _ => supplierPayableRows.OrderByDescending(x => x.Payable.CreatedAtUtc)
            };
            payableList.ItemsSource = sorted.ToList();
        };

        if (supplierPayableRows.Count > 0)
        {
            payableList.SelectedIndex = 0;
        }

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
            // With no row selected, the first row that still has a remaining amount is paid. Null
            // means every invoice is fully paid or none exists.
            var row = payableList.SelectedItem as SupplierPayableRow
                ?? supplierPayableRows.FirstOrDefault(x => x.Payable.RemainingAmount.Amount > 0);
            if (row is null)
            {
                ShowAction("У поставщика нет неоплаченных накладных.");
                return;
            }

            await PaySupplierPayableAsync(row.Payable, row.SupplierText, row.InvoiceText);
        }
        else if (result == ContentDialogResult.Secondary)
        {
            await ReturnToSupplierAsync(supplier);
        }
    }
#endif

    /// <summary>
    /// Asks how much of a new invoice was paid now. Returns null on cancel. The paid amount uses
    /// the invoice's currency.
    /// </summary>
    private async Task<SupplierPayable?> ShowSupplierPaymentDialogAsync(Supplier supplier, Money invoiceTotal)
    {
        var stateBox = new ComboBox { Header = "Оплата накладной" };
        stateBox.SelectedIndex = 0;
        stateBox.Items.Add("Не оплачено");
        stateBox.Items.Add("Частично оплачено");
        stateBox.Items.Add("Оплачено полностью");
        var paidBox = new TextBox { Header = "Оплачено сейчас (TJS)", Text = "0" };
        var noteBox = new TextBox { Header = "Заметка" };
        var hint = new TextBlock
        {
            Text = $"{supplier.Name}: сумма накладной {invoiceTotal.Amount:0.00} {invoiceTotal.Currency}",
            TextWrapping = TextWrapping.Wrap
        };

        var panel = new StackPanel { Spacing = 10, Width = 420 };
        panel.Children.Add(hint);
        panel.Children.Add(stateBox);
        panel.Children.Add(paidBox);
        panel.Children.Add(noteBox);

        stateBox.SelectionChanged += (_, _) =>
        {
            // "Partially paid" keeps whatever amount is already typed. The other two states
            // overwrite it with 0 or with the full total.
            paidBox.Text = stateBox.SelectedIndex switch
            {
                0 => "0",
                2 => invoiceTotal.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                _ => paidBox.Text
            };
        };

        // Rejects text that is not a number, a negative amount, or more than the total, as well as
        // an amount that does not match the chosen state.
        bool TryBuildPayable(out SupplierPayable? payable, out string error)
        {
            payable = null;
            // A comma is taken as the decimal separator, so "12,5" and "12.5" both give 12.5. A
            // value such as "1,234.5" becomes "1.234.5" and fails to parse.
            var text = (paidBox.Text ?? string.Empty).Trim().Replace(',', '.');
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var paidNow) || paidNow < 0)
            {
                error = "Введите сумму оплаты числом.";
                return false;
            }

            if (paidNow > invoiceTotal.Amount)
            {
                error = "Оплата не может быть больше суммы накладной.";
                return false;
            }

            if (stateBox.SelectedIndex == 0 && paidNow != 0)
            {
                error = "Для неоплаченной накладной сумма оплаты должна быть 0.";
                return false;
            }

            // A partial payment must be strictly between 0 and the total. For a total of 100.00, 0
            // and 100.00 are rejected and 40.00 is accepted.
            if (stateBox.SelectedIndex == 1 && (paidNow == 0 || paidNow == invoiceTotal.Amount))
            {
                error = "Для частичной оплаты укажите сумму меньше суммы накладной.";
                return false;
            }

            // "Paid in full" always records the whole total, even if the box was edited after
            // choosing that state.
            if (stateBox.SelectedIndex == 2)
            {
                paidNow = invoiceTotal.Amount;
            }

            payable = new SupplierPayable(Guid.NewGuid(), storeId, supplier.Id, Guid.Empty, invoiceTotal, new Money(paidNow, invoiceTotal.Currency),
                new Money(invoiceTotal.Amount - paidNow, invoiceTotal.Currency),
                paidNow == 0m ? InvoicePaymentStatus.Unpaid : paidNow == invoiceTotal.Amount ? InvoicePaymentStatus.Paid : InvoicePaymentStatus.PartiallyPaid,
                DateTimeOffset.UtcNow, string.IsNullOrWhiteSpace(noteBox.Text) ? null : noteBox.Text.Trim());
            error = string.Empty;
            return true;
        }

        var dialog = new ContentDialog
        {
            Title = "Оплата поставщику",
            Content = panel,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (!TryBuildPayable(out SupplierPayable? _, out var error))
            {
                // Keeps the dialog open and shows the error in place of the invoice-total hint.
                args.Cancel = true;
                hint.Text = error;
            }
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return null;
        }

        // The payable built during validation in the click handler is discarded, so it is rebuilt
        // here from the same fields; they cannot change once the dialog has closed, so this
        // repeats a check that already passed.
        return TryBuildPayable(out var payable, out _) ? payable : null;
    }

    private async Task<Supplier?> PickSupplierForInvoiceAsync()
    {
        // An invoice needs a supplier, so creation stops here when there are none.
        if (suppliers.Count == 0)
        {
            ShowAction("Накладная не создана: сначала добавьте поставщика.");
            return null;
        }

        var rows = suppliers
            .OrderBy(x => x.Name)
            .Select(x => new SupplierRow(x, supplierItems.Count(item => item.SupplierId == x.Id && item.IsActive)))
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
            Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 85, 99))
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
        dialog.PrimaryButtonClick += (_, _) => accepted = true;
        list.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter && list.SelectedItem is SupplierRow)
            {
                // Hide() makes ShowAsync return None rather than Primary, so this flag is what
                // marks an Enter press as a choice.
                accepted = true;
                e.Handled = true;
                dialog.Hide();
            }
        };
        // Queued so that focus moves to the list once the dialog is showing; arrow keys and Enter
        // then act on the list at once.
        DispatcherQueue.TryEnqueue(() => list.Focus(FocusState.Programmatic));

        var result = await dialog.ShowAsync();
        // A choice also needs a selected row, so accepting with nothing selected ends as a cancel.
        if ((accepted || result == ContentDialogResult.Primary) && list.SelectedItem is SupplierRow selected)
        {
            return selected.Supplier;
        }

        ShowAction("Накладная отменена.");
        return null;
    }
}
