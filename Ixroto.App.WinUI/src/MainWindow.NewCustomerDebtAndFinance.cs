/*
 * Runs three dialog-driven actions on the main window: taking a payment against a customer debt,
 * adding a customer, and adding a manual income or expense entry. Each action builds a
 * ContentDialog in code and awaits ShowAsync. On the primary button it writes through
 * operationalStore, reloads the affected data and reports the outcome through ShowAction. A debt
 * payment is stored first, then mirrored as an income finance entry and audited, and then the
 * cached debts and finance views are reloaded. Exceptions thrown inside each try block become a
 * status message and are not rethrown.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Ixroto.Domain;
using Ixroto.Domain.Customers;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Sales;
using Ixroto.Licensing;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.Storage.Pickers;
using WinRT;
using WinRT.Interop;
using System.Linq;
using System.Collections.Concurrent;
using System.Text.Json;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using Windows.Devices.Enumeration;
using Windows.Graphics.Printing;
using Windows.Media.Capture;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Core;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task RegisterCustomerDebtAsync(CustomerDebtAccount? selectedDebt = null)
    {
        // With no debt passed in, the user picks one; a null pick ends the flow without any
        // message.
        var debt = selectedDebt ?? await PickCustomerDebtAsync();
        if (debt is null)
        {
            return;
        }
        // The debtor label falls back in order: the text of the displayed debt row, then the name
        // of the customer matching CustomerId, then the name stored on the debt.
        var debtorText = CustomerDebtRows.FirstOrDefault(row => row.Debt.Id == debt.Id)?.DebtorText
            ?? customers.FirstOrDefault(customer => customer.Id == debt.CustomerId)?.Name
            ?? debt.DebtorName;

        var remaining = debt.RemainingAmount;
        // A zero or negative remaining amount counts as closed, so no dialog is shown.
        if (remaining.Amount <= 0)
        {
            ShowAction("Этот долг уже закрыт.");
            return;
        }

        var payments = await operationalStore.ListCustomerDebtPaymentsAsync(storeId, debt.Id);
        // Each payment becomes one text line. DefaultIfEmpty adds a single placeholder line when
        // there are no payments, so the history list always has content.
        var historyRows = payments
            .Select(payment => $"{payment.OccurredAtUtc.LocalDateTime:dd.MM.yyyy} · {payment.Amount.Amount:0.00} {payment.Amount.Currency} · {payment.Note ?? "без заметки"}")
            .DefaultIfEmpty("Оплат по этому долгу пока нет.")
            .ToList();

        // The amount is prefilled with the full remaining balance in invariant format with two
        // decimals, so a remaining 150.5 shows as "150.50".
        var amountBox = new TextBox { Header = "Сумма оплаты (TJS)", Text = debt.RemainingAmount.Amount.ToString("0.00", CultureInfo.InvariantCulture) };
        var dateBox = CreateSlashDateBox("Дата оплаты", null);
        var noteBox = new TextBox { Header = "Заметка" };
        var errorText = new TextBlock { Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 212, 73, 73)), TextWrapping = TextWrapping.WrapWholeWords, Visibility = Visibility.Collapsed };
        var content = new StackPanel
        {
            Spacing = 10,
            Width = 400,
            Children =
            {
                new TextBlock { Text = $"{debtorText}: остаток {debt.RemainingAmount.Amount:0.00} {debt.RemainingAmount.Currency}", TextWrapping = TextWrapping.Wrap },
                amountBox,
                dateBox,
                noteBox,
                new TextBlock { Text = "История оплат", FontWeight = FontWeights.SemiBold },
                new ListView { ItemsSource = historyRows, Height = 120 },
                errorText
            }
        };

        var dialog = new ContentDialog
        {
            Title = "Оплата долга покупателя",
            Content = content,
            PrimaryButtonText = "Принять",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // The deferral-wrapped handler validates before the dialog closes. Setting args.Cancel
        // keeps the dialog open when the amount fails to parse, is not above zero, or the date is
        // invalid. The error text is always assigned but shown only when hasError is set.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            var deferral = args.GetDeferral();
            var hasError = !TryParseDecimalInput(amountBox.Text, out var paymentAmount);
            if (paymentAmount <= 0)
            {
                hasError = true;
            }
            if (!TryParseOperationDate(dateBox, out DateTimeOffset _, out string _))
            {
                hasError = true;
            }

            errorText.Text = "Проверьте сумму и дату оплаты.";
            errorText.Visibility = hasError ? Visibility.Visible : Visibility.Collapsed;
            args.Cancel = hasError;
            deferral.Complete();
        };

        // Amount and date are parsed again after the dialog closes because the handler's parsed
        // values are local to the lambda. Any result other than Primary ends the flow.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || !TryParseDecimalInput(amountBox.Text, out var amount) || !TryParseOperationDate(dateBox, out var occurredAt, out _))
        {
            return;
        }

        // Overpayment is capped at the balance: entering 200 against a remaining 150.00 records
        // 150.00. The value is then rounded to two decimals when the Money is built.
        amount = Math.Min(amount, debt.RemainingAmount.Amount);
        try
        {
            var payment = new CustomerDebtPayment(
                Guid.NewGuid(),
                storeId,
                debt.Id,
                Money.Somoni(decimal.Round(amount, 2)),
                occurredAt,
                currentUser.Id,
                NullIfWhiteSpace(noteBox.Text));

            await operationalStore.AddCustomerDebtPaymentAsync(payment);
            // The income entry reuses the payment's amount, note and timestamp, so finance totals
            // include debt repayments.
            await operationalStore.AddFinanceEntryAsync(new FinanceEntry(
                Guid.NewGuid(),
                storeId,
                FinanceEntryKind.Income,
                $"Оплата долга: {debtorText}",
                payment.Amount,
                payment.Note,
                payment.OccurredAtUtc,
                currentUser.Id));
            AddAudit(AuditAction.CustomerDebtPaymentAdded, nameof(CustomerDebtPayment), payment.Id, new { Action = "CustomerDebtPaymentAdded", DebtId = debt.Id, debtorText, Amount = payment.Amount.Amount, payment.OccurredAtUtc });
            // The debts are re-read from the store so the cached customerDebts list holds the new
            // remaining amounts before the rows are refreshed.
            var updatedDebts = await operationalStore.ListCustomerDebtsAsync(storeId);
            customerDebts = updatedDebts.ToList();

            await LoadFinanceAsync();
            RefreshCustomerDebtRows();
            PlaySuccessAnimation("Оплата принята");
            ShowAction($"Принята оплата долга: {amount:0.00} TJS.");
        }
        catch (Exception exception)
        {
            ShowAction($"Оплата долга не сохранена: {exception.Message}");
        }
    }

    private async void AddCustomer_Click(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace name closes the flow silently with nothing saved. Phone and note
        // are passed to CustomerService.CreateNew as typed, with the current UTC time.
        var name = new TextBox { Header = "Имя" };
        var phone = new TextBox { Header = "Телефон" };
        var note = new TextBox { Header = "Заметка" };
        var content = new StackPanel { Spacing = 10, Children = { name, phone, note } };
        var dialog = new ContentDialog
        {
            Title = "Новый клиент",
            Content = content,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(name.Text))
        {
            return;
        }

        try
        {
            var customer = Ixroto.Application.Customers.CustomerService.CreateNew(
                storeId,
                name.Text,
                phone.Text,
                note.Text,
                DateTimeOffset.UtcNow);
            // The customer is upserted and then the customer list is reloaded, so the new entry
            // appears only after the reload.
            await operationalStore.UpsertCustomerAsync(customer);
            await LoadCustomersAsync();
            ShowAction($"Клиент «{customer.Name}» добавлен.");
        }
        catch (Exception exception)
        {
            ShowAction($"Клиент не сохранён: {exception.Message}");
        }
    }

    private async void AddFinance_Click(object sender, RoutedEventArgs e)
    {
        // Index 1 maps to Expense and any other selection to Income, so the default index 0
        // creates an income entry.
        var kind = new ComboBox { Header = "Тип", SelectedIndex = 0 };
        kind.Items.Add("Доход");
        kind.Items.Add("Расход");
        var category = new TextBox { Header = "Категория", PlaceholderText = "Аренда, зарплата, прочее" };
        var amount = new TextBox { Header = "Сумма (TJS)", Text = "0" };
        var note = new TextBox { Header = "Заметка" };
        var content = new StackPanel { Spacing = 10, Children = { kind, category, amount, note } };
        var dialog = new ContentDialog
        {
            Title = "Финансовая запись",
            Content = content,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // Category is required; a blank category cancels without a message, while the amount is
        // not checked here.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(category.Text))
        {
            return;
        }

        try
        {
            var entryKind = kind.SelectedIndex == 1 ? FinanceEntryKind.Expense : FinanceEntryKind.Income;
            // The amount is parsed inside the try, so an exception from ParseDecimal or from
            // Money.Somoni is reported as an unsaved entry. The note is trimmed and becomes null
            // when blank. The timestamp is always the current UTC time, since this dialog offers
            // no date field.
            var entry = new FinanceEntry(
                Guid.NewGuid(),
                storeId,
                entryKind,
                category.Text.Trim(),
                Money.Somoni(ParseDecimal(amount.Text)),
                string.IsNullOrWhiteSpace(note.Text) ? null : note.Text.Trim(),
                DateTimeOffset.UtcNow,
                currentUser.Id);
            await operationalStore.AddFinanceEntryAsync(entry);
            await LoadFinanceAsync();
            ShowAction("Финансовая запись добавлена.");
        }
        catch (Exception exception)
        {
            ShowAction($"Запись не сохранена: {exception.Message}");
        }
    }
}
