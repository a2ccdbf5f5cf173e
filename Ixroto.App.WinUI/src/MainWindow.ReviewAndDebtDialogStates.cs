/*
 * Holds the small state objects behind the main window's import-review, lot-edit and customer-debt
 * dialogs, and the flow that accepts a payment on a customer debt. The review states copy the
 * selected row into text boxes, write edited text back into that row, and re-insert the row so the
 * list shows the new values. They also block the dialog from closing while any row is not ready.
 * Match classes hold one captured entity and expose id-comparison predicates that can be passed to
 * LINQ. The payment flow picks a debt and shows a validated dialog with its payment history. It
 * then saves the payment, a matching income entry and an audit record, and reloads debts and
 * finance.
 */
using Ixroto.Application.Importing;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using Windows.ApplicationModel.DataTransfer;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using QRCoder;
using Microsoft.UI.Xaml.Media.Imaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Ixroto.Application;
using Ixroto.Application.Security;
using Ixroto.Domain;
using Ixroto.Domain.Security;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Sales;
using Sqlite = Ixroto.Infrastructure.Sqlite;
using VlcMedia = LibVLCSharp.Shared.Media;
using VlcMediaPlayer = LibVLCSharp.Shared.MediaPlayer;
using VlcMediaParseOptions = LibVLCSharp.Shared.MediaParseOptions;
using VlcMediaParsedStatus = LibVLCSharp.Shared.MediaParsedStatus;

namespace Ixroto.App.WinUI;
public sealed partial class MainWindow
{
    private sealed partial class ImportReviewListState
    {
        /// <summary>
        /// Removing the row and inserting it again at the same index makes the ObservableCollection
        /// raise change notifications, so the ListView redraws the edited row. Removing the
        /// selected item clears the selection, so the index is selected again afterwards. A row
        /// that is no longer in the collection is ignored.
        /// </summary>
        internal void RefreshRow(ImportReviewRow row)
        {
            var index = reviewRows.IndexOf(row);
            if (index < 0)
            {
                return;
            }

            reviewRows.RemoveAt(index);
            reviewRows.Insert(index, row);
            list.SelectedIndex = index;
        }
    }
    private sealed class FlexibleImportReviewState
    {
        public TextBlock summaryText = null!;
        public ObservableCollection<FlexibleImportReviewRow> reviewRows = null!;
        public IReadOnlyList<string> warnings = null!;
        public ListView list = null!;
        public TextBox nameBox = null!;
        public TextBox salePriceBox = null!;
        public TextBox purchasePriceBox = null!;
        public TextBox amountBox = null!;
        public TextBox expirationBox = null!;
        public TextBox supplierBox = null!;
        public TextBox measurementBox = null!;
        public TextBox barcodeBox = null!;
        public TextBox batchBox = null!;
        /// <summary>
        /// This also fires when RefreshRow re-selects a row after a save. The boxes are then
        /// reloaded with the stored values, so a blank supplier box shows "Excel импорт" again.
        /// </summary>
        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => LoadSelectedRow();
        internal void OnApplyClick(object sender, RoutedEventArgs e)
        {
            // Saves the pending box text before the summary is rebuilt, so the summary counts the
            // current edits.
            SaveSelectedRow();
            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
        }
        internal void OnRemoveClick(object sender, RoutedEventArgs e)
        {
            if (list.SelectedItem is not FlexibleImportReviewRow selected)
            {
                return;
            }

            // Aims at the row above the removed one, floored at 0. Removing index 3 selects index
            // 2. Removing index 0 selects the row that moves up into index 0.
            var selectedIndex = Math.Max(0, list.SelectedIndex - 1);
            reviewRows.Remove(selected);
            if (reviewRows.Count > 0)
            {
                // Clamps the target to the last remaining index. When the list becomes empty,
                // nothing is selected.
                list.SelectedIndex = Math.Min(selectedIndex, reviewRows.Count - 1);
            }

            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
        }
        internal void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Writes back the selected row first, so edits not yet applied are also checked by
            // IsImportRowReady.
            SaveSelectedRow();
            var invalidRow = reviewRows.FirstOrDefault(row => !IsImportRowReady(row));
            if (invalidRow is not null)
            {
                // Cancelling keeps the dialog open. The first failing row is selected, so its
                // fields load into the boxes for correction.
                args.Cancel = true;
                list.SelectedItem = invalidRow;
                summaryText.Text = "Есть строка с ошибкой. Исправьте ее или удалите перед импортом.";
            }
        }
        internal void LoadSelectedRow()
        {
            if (list.SelectedItem is not FlexibleImportReviewRow selected)
            {
                return;
            }

            nameBox.Text = selected.Name;
            salePriceBox.Text = selected.SalePriceText;
            purchasePriceBox.Text = selected.PurchasePriceText;
            amountBox.Text = selected.AmountText;
            expirationBox.Text = selected.ExpirationText;
            supplierBox.Text = selected.SupplierName;
            measurementBox.Text = selected.Measurement;
            barcodeBox.Text = selected.Barcode;
            batchBox.Text = selected.BatchNumber;
        }
        internal void SaveSelectedRow()
        {
            if (list.SelectedItem is not FlexibleImportReviewRow selected)
            {
                return;
            }

            // Text is trimmed before it is stored. Supplier and measurement fall back to defaults
            // when left blank instead of being stored empty.
            selected.Name = nameBox.Text.Trim();
            selected.SalePriceText = salePriceBox.Text.Trim();
            selected.PurchasePriceText = purchasePriceBox.Text.Trim();
            selected.AmountText = amountBox.Text.Trim();
            selected.ExpirationText = expirationBox.Text.Trim();
            selected.SupplierName = DefaultIfEmpty(supplierBox.Text, "Excel импорт");
            selected.Measurement = DefaultIfEmpty(measurementBox.Text, "Штука");
            selected.Barcode = barcodeBox.Text.Trim();
            selected.BatchNumber = batchBox.Text.Trim();
            // The status is recomputed from the values just saved, before RefreshRow redraws the
            // row.
            selected.Status = BuildImportRowStatus(selected);
            RefreshRow(selected);
        }
        internal void RefreshRow(FlexibleImportReviewRow row)
        {
            var index = reviewRows.IndexOf(row);
            if (index < 0)
            {
                return;
            }

            reviewRows.RemoveAt(index);
            reviewRows.Insert(index, row);
            list.SelectedIndex = index;
        }
    }
    /// <summary>
    /// Holds the lot being edited and the product chosen for it. IsSelectedProduct dereferences
    /// product with the null-forgiving operator, so product must be set before it is used as a
    /// predicate.
    /// </summary>
    private sealed class LotEditState
    {
        public InventoryLot lot = null!;
        public bool formattingExpiryText;
        public TextBox expiryBox = null!;
        public Product? product;
        internal bool IsLotProduct(Product x) => x.Id == lot.ProductId;
        internal void OnExpiryTextChanged(object sender, TextChangedEventArgs e)
        {
            // Assigning Text inside this handler raises TextChanged again. The flag makes that
            // nested call do nothing, so the reformatted text is not formatted a second time.
            if (!formattingExpiryText)
            {
                var formatted = FormatExpiryDateInput(expiryBox.Text);
                if (formatted != expiryBox.Text)
                {
                    formattingExpiryText = true;
                    expiryBox.Text = formatted;
                    // Replacing the text would otherwise move the caret, so it is placed after the
                    // last character to let typing continue.
                    expiryBox.Select(expiryBox.Text.Length, 0);
                    formattingExpiryText = false;
                }
            }
        }
        internal bool IsSelectedProduct(Product x) => x.Id == product!.Id;
        internal bool IsEditedLot(InventoryLot x) => x.Id == lot.Id;
    }
    /// <summary>
    /// Each match class captures one entity, so its methods can be passed as predicates, for
    /// example to FirstOrDefault, without a lambda.
    /// </summary>
    private sealed class ProductMatch
    {
        public Product product = null!;
        internal bool Matches(Product p) => p.Id == product.Id;
    }
    private sealed class SelectedProductMatch
    {
        public Product? product;
        internal bool Matches(Product p) => p.Id == product!.Id;
    }
    private sealed class SaleLineMatch
    {
        public SaleLine line = null!;
        internal bool IsSameLine(SaleLine l) => l.Id == line.Id;
        internal bool IsLineProduct(Product p) => p.Id == line.ProductId;
        /// <summary>
        /// Matches only a line whose Kind is Sale and whose id equals this line's SourceSaleLineId.
        /// A source id that points at a line of another kind finds nothing.
        /// </summary>
        internal bool IsSourceSaleLine(SaleLine x) => x.Id == line.SourceSaleLineId && x.Kind == SaleLineKind.Sale;
    }
    private sealed class MovementLotMatch
    {
        public InventoryMovement movement = null!;
        internal bool IsMovementLot(InventoryLot x) => x.Id == movement.LotId;
    }
    private sealed class SaleLineIdMatch
    {
        public SaleLine line = null!;
        internal bool IsSameLine(SaleLine l) => l.Id == line.Id;
    }
    private sealed class CustomerDebtSearchState
    {
        public AutoSuggestBox searchBox = null!;
        public ObservableCollection<CustomerDebtRow> visibleRows = null!;
        public List<CustomerDebtRow> rows = null!;
        public ListView list = null!;
        internal void OnSearchTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs e)
        {
            // The visible collection is rebuilt from the full row list on every keystroke. An
            // empty filter therefore restores the rows that SearchMatches accepts.
            var filter = searchBox.Text;
            visibleRows.Clear();
            foreach (var row in rows.Where(row =>
                         SearchMatches(row.DebtorText, filter) ||
                         SearchMatches(row.RemainingText, filter) ||
                         SearchMatches(row.CreatedText, filter)))
            {
                visibleRows.Add(row);
            }

            // Selects the first match when there is one. With no matches the list is empty, so no
            // selection is set.
            if (visibleRows.Count > 0)
            {
                list.SelectedIndex = 0;
            }
        }
    }
    private sealed class DebtPaymentValidation
    {
        public TextBox amountBox = null!;
        public TextBox dateBox = null!;
        public TextBlock errorText = null!;
        /// <summary>
        /// Collects every problem before reporting, so a zero amount and a bad date show together.
        /// The message then reads "Оплата не сохранена: укажите сумму больше 0; " followed by the
        /// date error and a period.
        /// </summary>
        internal void OnPrimaryButtonClick(ContentDialog dialogSender, ContentDialogButtonClickEventArgs args)
        {
            var issues = new List<string>();
            if (!TryParseDecimalInput(amountBox.Text, out var amount) || amount <= 0)
            {
                issues.Add("укажите сумму больше 0");
            }

            if (!TryParseOperationDate(dateBox, out _, out var dateError))
            {
                issues.Add(dateError!);
            }

            if (issues.Count > 0)
            {
                errorText.Text = "Оплата не сохранена: " + string.Join("; ", issues) + ".";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        }
    }

    private async Task AcceptCustomerDebtPaymentAsync(CustomerDebtAccount? selectedDebt)
    {
        // A debt passed in is used directly. Otherwise the user picks one, and cancelling the
        // picker ends the flow.
        var debt = selectedDebt ?? await PickCustomerDebtAsync();
        if (debt is null)
        {
            return;
        }

        // The debtor name comes first from the shown debt row, then from the customer list, then
        // from the name stored on the debt itself.
        var debtorName = CustomerDebtRows.FirstOrDefault(x => x.Debt.Id == debt.Id)?.DebtorText
            ?? customers.FirstOrDefault(x => x.Id == debt.CustomerId)?.Name
            ?? debt.DebtorName;
        // A debt with no remaining amount is refused before the dialog opens.
        if (debt.RemainingAmount.Amount <= 0)
        {
            ShowAction("Этот долг уже закрыт.");
            return;
        }

        var payments = await operationalStore.ListCustomerDebtPaymentsAsync(storeId, debt.Id, CancellationToken.None);
        // Each payment becomes one line of date, amount with currency, and note. DefaultIfEmpty
        // supplies a single placeholder line when there are no payments.
        var history = payments
            .Select(payment => $"{payment.OccurredAtUtc.LocalDateTime:dd.MM.yyyy} · {payment.Amount.Amount:0.00} {payment.Amount.Currency} · {payment.Note ?? "без заметки"}")
            .DefaultIfEmpty("Оплат по этому долгу пока нет.")
            .ToList();

        // Prefilled with the full remaining amount in invariant "0.00" form, so paying the debt
        // off needs no typing.
        var amountBox = new TextBox
        {
            Header = "Сумма оплаты (TJS)",
            Text = debt.RemainingAmount.Amount.ToString("0.00", CultureInfo.InvariantCulture)
        };
        var dateBox = CreateSlashDateBox("Дата оплаты", null);
        var noteBox = new TextBox { Header = "Заметка" };
        var errorText = new TextBlock
        {
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 212, 73, 73)),
            TextWrapping = TextWrapping.WrapWholeWords,
            Visibility = Visibility.Collapsed
        };

        var panel = new StackPanel { Spacing = 10, Width = 400 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{debtorName}: остаток {debt.RemainingAmount.Amount:0.00} {debt.RemainingAmount.Currency}",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(amountBox);
        panel.Children.Add(dateBox);
        panel.Children.Add(noteBox);
        panel.Children.Add(new TextBlock { Text = "История оплат", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new ListView { ItemsSource = history, Height = 120 });
        panel.Children.Add(errorText);

        var dialog = new ContentDialog
        {
            Title = "Оплата долга покупателя",
            Content = panel,
            PrimaryButtonText = "Принять",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // The dialog stays open while the amount is not a positive number or the date is invalid,
        // and all the problems are listed in errorText.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            var issues = new List<string>();
            if (!TryParseDecimalInput(amountBox.Text, out var enteredAmount) || enteredAmount <= 0)
            {
                issues.Add("укажите сумму больше 0");
            }

            if (!TryParseOperationDate(dateBox, out DateTimeOffset _, out var dateError))
            {
                issues.Add(dateError!);
            }

            if (issues.Count > 0)
            {
                errorText.Text = "Оплата не сохранена: " + string.Join("; ", issues) + ".";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        };

        // The primary-button check has already passed, but parsing again yields the amount and the
        // date. Any other result, such as Cancel, leaves everything unchanged.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary
            || !TryParseDecimalInput(amountBox.Text, out var amount)
            || !TryParseOperationDate(dateBox, out var occurredAt, out _))
        {
            return;
        }

        // Overpayment is capped at what is owed. Entering 150 against a remaining 120.50 records
        // 120.50.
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
            await operationalStore.AddCustomerDebtPaymentAsync(payment, CancellationToken.None);
            // Each debt payment is also recorded as an income entry with the same amount, note and
            // time, labelled with the debtor name.
            await operationalStore.AddFinanceEntryAsync(
                new FinanceEntry(
                    Guid.NewGuid(),
                    storeId,
                    FinanceEntryKind.Income,
                    "Оплата долга: " + debtorName,
                    payment.Amount,
                    payment.Note,
                    payment.OccurredAtUtc,
                    currentUser.Id),
                CancellationToken.None);
            AddAudit(AuditAction.CustomerDebtPaymentAdded, "CustomerDebtPayment", payment.Id, new
            {
                Action = "CustomerDebtPaymentAdded",
                DebtId = debt.Id,
                Debtor = debtorName,
                Amount = payment.Amount.Amount,
                payment.OccurredAtUtc
            });
            // Debts are reloaded from the store after the payment is saved, then finance is
            // loaded, then the debt rows are rebuilt from the fresh list.
            customerDebts = (await operationalStore.ListCustomerDebtsAsync(storeId, CancellationToken.None)).ToList();
            await LoadFinanceAsync();
            RefreshCustomerDebtRows();
            PlaySuccessAnimation("Оплата принята");
            ShowAction($"Принята оплата долга: {amount:0.00} TJS.");
        }
        catch (Exception ex)
        {
            // Any failure during saving or reloading is reported in the action message, with the
            // exception text appended.
            ShowAction("Оплата долга не сохранена: " + ex.Message);
        }
    }
}
