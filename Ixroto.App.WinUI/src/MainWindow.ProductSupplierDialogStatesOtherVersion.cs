/*
 * Holds the per-dialog state and event handlers that `MainWindow` wires to its product, supplier
 * and purchase-invoice dialogs, plus small predicate objects that capture one row or set for LINQ
 * filters. Each state object keeps a reference to its owning `MainWindow` and to the dialog
 * controls it reads and writes, so the handlers work directly on the window's lists (`products`,
 * `purchaseInvoices`) and its `syncClient`. Catalog lookups use a debounce: a text change stores
 * the query and restarts a `DispatcherTimer`, and the tick stops the timer, searches, and discards
 * results if the box text has since changed. Unit changes flow through `ApplyProductChangeAsync`,
 * which swaps the product in memory, writes an audit entry, persists, and refreshes the views.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Ixroto.Application.Catalog;
using Ixroto.Domain;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Ixroto.Domain.Security;
using Ixroto.Licensing;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private sealed partial class ProductUnitsEditor
    {
        /// <summary>
        /// Refuses to delete when nothing is selected, or when the deletion would leave the product
        /// without any unit that can be sold at the register. Otherwise it rebuilds the product
        /// without that unit and saves it.
        /// </summary>
        internal async void DeleteSelectedUnit()
        {
            var row = unitList.SelectedItem as MeasurementRow;
            if (row == null)
            {
                owner.ShowAction("Удаление не выполнено: выберите единицу.");
                return;
            }

            // Example: units A (sellable) and B (not sellable). Deleting A leaves only [B], which
            // has no sellable unit, so the deletion is refused. Deleting B leaves [A] and goes
            // ahead.
            var remainingUnits = currentProduct.Units.Where(x => x.Id != row.Unit.Id).ToList();
            if (remainingUnits.Count == 0 || remainingUnits.All(x => !x.IsSellable))
            {
                owner.ShowAction("Удаление не выполнено: у товара должна остаться хотя бы одна единица для кассы.");
                return;
            }

            // The "delete" label is passed through to the audit entry as its Action value.
            await ApplyProductChangeAsync(BuildProductWithUnits(remainingUnits), "delete");
            // By this point `ApplyProductChangeAsync` has replaced `currentProduct` with the
            // updated product, so the product name comes from the saved version.
            owner.ShowAction($"Единица удалена: {row.Unit.DisplayNameRu} для {currentProduct.NameRu}.");
        }

        /// <summary>
        /// Expects a product with the same Id to already be in `owner.products`, and overwrites it
        /// in place. The editor's current product and the window's selected product are then
        /// pointed at the new instance, so later edits start from it. Saving and refreshing happen
        /// only after this in-memory swap.
        /// </summary>
        internal async Task ApplyProductChangeAsync(Product updatedProduct, string action)
        {
            var index = owner.products.FindIndex(x => x.Id == updatedProduct.Id);
            owner.products[index] = updatedProduct;
            currentProduct = updatedProduct;
            owner.selectedProduct = updatedProduct;
            // If the window's selected unit is missing from the product or is no longer sellable,
            // it falls back to the first sellable unit, or to the base unit if none is sellable.
            // Example: the selected unit "box" was just deleted and "piece" is sellable, so
            // "piece" becomes selected.
            if (updatedProduct.Units.All(x => x.Unit != owner.selectedUnit || !x.IsSellable))
            {
                owner.selectedUnit = updatedProduct.Units.FirstOrDefault(x => x.IsSellable)?.Unit ?? updatedProduct.BaseUnit;
            }

            owner.AddAudit(AuditAction.Updated, "Product", updatedProduct.Id, new { updatedProduct.Sku, Action = action });
            await owner.PersistReferenceDataChangeAsync();
            owner.PlaySuccessAnimation("Сохранено");
            // Passes the current scan text so the refreshed views keep the user's filter.
            owner.RefreshAll(owner.ScanBox.Text);
            RefreshUnitList();
        }
    }

    /// <summary>
    /// Captures one measurement row so a `ProductUnit` can be matched to it by unit Id.
    /// </summary>
    private sealed class MeasurementRowMatch
    {
        public MeasurementRow row;

        internal bool Matches(ProductUnit x) => x.Id == row.Unit.Id;
    }

    /// <summary>
    /// Filter that keeps only the unit kinds not already in `used`.
    /// </summary>
    private sealed class UnusedUnitKindFilter
    {
        public HashSet<UnitKind> used;

        internal bool IsUnused(UnitKind x) => !used.Contains(x);
    }

    /// <summary>
    /// Backing state for the product dialog: the chosen image path, the debounced catalog name
    /// search, and the catalog item the user adopted from the suggestions.
    /// </summary>
    private sealed class ProductDialogState
    {
        public MainWindow owner;
        public string pickedImageSource;
        public TextBlock imagePreview;
        public DispatcherTimer catalogSearchTimer;
        public string pendingCatalogQuery;
        public AutoSuggestBox nameBox;
        public CatalogSearchItemDto adoptedCatalogItem;
        public TextBox salePriceBox;
        public Product product;
        public Supplier supplier;

        /// <summary>
        /// The picker must be tied to the window handle before it is shown, as WinUI desktop apps
        /// require. Cancelling returns null and leaves any earlier choice in place. The full path
        /// is kept for saving, while the preview shows only the file name.
        /// </summary>
        internal async void PickImageClick(object sender, RoutedEventArgs e)
        {
            var picker = new FileOpenPicker { FileTypeFilter = { ".png", ".jpg", ".jpeg" } };
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(owner));
            var file = await picker.PickSingleFileAsync();
            if (file != null)
            {
                pickedImageSource = file.Path;
                imagePreview.Text = Path.GetFileName(file.Path);
            }
        }

        internal async void CatalogSearchTimerTick(object sender, object e)
        {
            // Stopping first makes the timer fire once per pause in typing, not repeatedly.
            catalogSearchTimer.Stop();
            var query = pendingCatalogQuery;
            // Queries shorter than two characters, or made while the sync client is signed out,
            // clear the suggestions without calling the server.
            if (string.IsNullOrWhiteSpace(query) || query.Length < 2 || !owner.syncClient.IsAuthenticated)
            {
                nameBox.ItemsSource = null;
                return;
            }

            var results = await owner.syncClient.SearchCatalogAsync(query, 20, CancellationToken.None);
            // The user may have kept typing while the search was awaited. If the box no longer
            // holds this query, the results are stale and are dropped.
            if (nameBox.Text != query)
            {
                return;
            }

            var suggestions = results.Select(r => new CatalogSuggestionRow(r)).ToList();
            nameBox.ItemsSource = suggestions.Count > 0 ? suggestions : null;
            nameBox.IsSuggestionListOpen = suggestions.Count > 0;
        }

        internal void NameBoxTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            // Ignores text set by code or by picking a suggestion, so only typing starts a new
            // search.
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
            {
                return;
            }

            // Editing the name by hand breaks the link to a previously adopted catalog item.
            adoptedCatalogItem = null;
            pendingCatalogQuery = nameBox.Text;
            // Stop then Start restarts the interval, so a search runs only after the user pauses.
            catalogSearchTimer.Stop();
            catalogSearchTimer.Start();
        }

        internal void NameBoxSuggestionChosen(AutoSuggestBox sender, AutoSuggestBoxSuggestionChosenEventArgs args)
        {
            var choice = args.SelectedItem as CatalogSuggestionRow;
            if (choice == null)
            {
                return;
            }

            adoptedCatalogItem = choice.Item;
            // Copies the reference price only when it is positive, formatted in the invariant
            // culture; for example, 12.5 becomes "12.50". A zero price leaves the user's own price
            // untouched.
            if (choice.Item.ReferencePrice > 0m)
            {
                salePriceBox.Text = choice.Item.ReferencePrice.ToString("0.00", CultureInfo.InvariantCulture);
            }
        }

        internal bool IsSameProduct(Product p) => p.Id == product.Id;

        internal bool IsSupplierCatalogItemForProduct(SupplierCatalogItem x) => x.SupplierId == supplier.Id && x.ProductId == product.Id;
    }

    private sealed class SupplierItemRowMatch
    {
        public SupplierItemRow row;

        internal bool IsRowProduct(Product x) => x.Id == row.Item.ProductId;

        internal bool IsRowItem(SupplierCatalogItem x) => x.Id == row.Item.Id;
    }

    /// <summary>
    /// State for a supplier's card: filters for that supplier's invoices, payables and active
    /// catalog items, formatting of payment lines, and re-sorting of the payable list.
    /// </summary>
    private sealed class SupplierCardState
    {
        public Supplier supplier;
        public MainWindow owner;
        public ComboBox sortBox;
        public List<SupplierPayableRow> supplierPayableRows;
        public ListView payableList;

        internal bool IsSupplierInvoice(PurchaseInvoice x) => x.SupplierId == supplier.Id;

        internal bool IsSupplierPayable(SupplierPayable x) => x.SupplierId == supplier.Id;

        internal SupplierPayableRow ToPayableRow(SupplierPayable x)
        {
            // Falls back to the first 8 hex digits of the invoice Guid (format "N" has 32 hex
            // digits and no hyphens) when no invoice with that Id is loaded.
            var invoiceNumber = owner.purchaseInvoices.FirstOrDefault(invoice => invoice.Id == x.PurchaseInvoiceId)?.Number
                ?? x.PurchaseInvoiceId.ToString("N").Substring(0, 8);
            return new SupplierPayableRow(x, supplier.Name, invoiceNumber);
        }

        internal bool IsActiveSupplierItem(SupplierCatalogItem x) => x.SupplierId == supplier.Id && x.IsActive;

        internal bool IsSupplierPayableForDebt(SupplierPayable x) => x.SupplierId == supplier.Id;

        internal bool IsSupplierPayableForHistory(SupplierPayable x) => x.SupplierId == supplier.Id;

        internal string FormatPayment(SupplierPayment payment)
        {
            // Produces a line of the form "date · amount currency · накладная number · note", with
            // a fixed placeholder when the note is null.
            return $"{payment.OccurredAtUtc.LocalDateTime:dd.MM.yyyy} · {payment.Amount.Amount:0.00} {payment.Amount.Currency} · накладная {InvoiceNumber(payment.PurchaseInvoiceId)} · {payment.Note ?? "без заметки"}";
        }

        internal void SortBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 1 sorts by remaining debt and index 2 by original amount. Any other index
            // sorts by creation time. All three sort newest or largest first.
            var sorted = sortBox.SelectedIndex switch
            {
                1 => supplierPayableRows.OrderByDescending(x => x.Payable.RemainingAmount.Amount).ToList(),
                2 => supplierPayableRows.OrderByDescending(x => x.Payable.OriginalAmount.Amount).ToList(),
                _ => supplierPayableRows.OrderByDescending(x => x.Payable.CreatedAtUtc).ToList()
            };
            payableList.ItemsSource = sorted;
            // Selects the first row only when the list is not empty.
            if (sorted.Count > 0)
            {
                payableList.SelectedIndex = 0;
            }
        }

        internal string InvoiceNumber(Guid invoiceId)
        {
            return owner.purchaseInvoices.FirstOrDefault(invoice => invoice.Id == invoiceId)?.Number
                ?? invoiceId.ToString("N").Substring(0, 8);
        }
    }

    /// <summary>
    /// State for the supplier return dialog: the lots that can be returned, the suggested credit
    /// amount, and the checks run before the dialog may close.
    /// </summary>
    private sealed class SupplierReturnDialogState
    {
        public Supplier supplier;
        public HashSet<Guid> supplierProductIds;
        public MainWindow owner;
        public ListView lotList;
        public TextBox quantityBox;
        public TextBox creditAmountBox;
        public ComboBox payableBox;
        public List<SupplierPayableRow> payableRows;
        public TextBox dateBox;
        public TextBox reasonBox;
        public CheckBox reduceDebtBox;
        public TextBlock validationText;
        public SupplierReturnLotRow selectedLot;

        internal bool IsSupplierCatalogItem(SupplierCatalogItem x) => x.SupplierId == supplier.Id;

        internal bool IsSupplierInvoice(PurchaseInvoice x) => x.SupplierId == supplier.Id;

        /// <summary>
        /// A lot can be returned only if it still has stock and its product is one this supplier
        /// supplies.
        /// </summary>
        internal bool IsReturnableLot(InventoryLot lot) => lot.QuantityBase > 0m && supplierProductIds.Contains(lot.ProductId);

        internal SupplierReturnLotRow ToLotRow(InventoryLot lot)
        {
            return new SupplierReturnLotRow(lot, owner.products.FirstOrDefault(product => product.Id == lot.ProductId));
        }

        internal bool IsOpenPayable(SupplierPayable x) => x.SupplierId == supplier.Id && x.RemainingAmount.Amount > 0m;

        internal SupplierPayableRow ToPayableRow(SupplierPayable x)
        {
            var invoiceNumber = owner.purchaseInvoices.FirstOrDefault(invoice => invoice.Id == x.PurchaseInvoiceId)?.Number
                ?? x.PurchaseInvoiceId.ToString("N").Substring(0, 8);
            return new SupplierPayableRow(x, supplier.Name, invoiceNumber);
        }

        internal void UpdateCreditSuggestion()
        {
            var lot = lotList.SelectedItem as SupplierReturnLotRow;
            // Invalid or non-positive input leaves the placeholder and the amount unchanged.
            if (lot == null || !TryParseDecimalInput(quantityBox.Text, out var quantity) || quantity <= 0m)
            {
                return;
            }

            // Suggests a credit at purchase cost, rounded to 2 decimals. For example, 3 × 4.25 =
            // 12.75.
            var credit = decimal.Round(quantity * lot.Lot.UnitCost.Amount, 2);
            creditAmountBox.PlaceholderText = $"По закупочной цене: {credit:0.00} TJS";
            // Fills the amount only when it is empty or "0", so a value the user typed is not
            // overwritten.
            if (string.IsNullOrWhiteSpace(creditAmountBox.Text) || creditAmountBox.Text == "0")
            {
                creditAmountBox.Text = credit.ToString("0.00", CultureInfo.InvariantCulture);
            }
        }

        internal void LotListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateCreditSuggestion();
        }

        internal void QuantityBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateCreditSuggestion();
        }

        internal void ReduceDebtChecked(object sender, RoutedEventArgs e)
        {
            // The invoice picker is enabled only when this supplier has open payables.
            payableBox.IsEnabled = payableRows.Count > 0;
            creditAmountBox.IsEnabled = true;
        }

        internal void ReduceDebtUnchecked(object sender, RoutedEventArgs e)
        {
            payableBox.IsEnabled = false;
            creditAmountBox.IsEnabled = false;
        }

        /// <summary>
        /// Collects every problem at once rather than stopping at the first, shows them joined by
        /// "; ", and sets Cancel so the dialog stays open. When there are no errors, the dialog
        /// closes normally.
        /// </summary>
        internal void PrimaryButtonClick(ContentDialog dialogSender, ContentDialogButtonClickEventArgs args)
        {
            var errors = new List<string>();
            if (!(lotList.SelectedItem is SupplierReturnLotRow))
            {
                errors.Add("выберите товар/партию");
            }

            if (!TryParseDecimalInput(quantityBox.Text, out var quantity) || quantity <= 0m)
            {
                errors.Add("укажите количество больше 0");
            }
            else
            {
                var lot = lotList.SelectedItem as SupplierReturnLotRow;
                // The entered quantity is compared with the selected lot's `QuantityBase`.
                if (lot != null && quantity > lot.Lot.QuantityBase)
                {
                    errors.Add($"на складе только {lot.Lot.QuantityBase:0.###}");
                }
            }

            // The date is parsed here only to validate it; the parsed value is discarded.
            if (!TryParseOperationDate(dateBox, out DateTimeOffset _, out string dateError))
            {
                errors.Add(dateError);
            }

            if (string.IsNullOrWhiteSpace(reasonBox.Text))
            {
                errors.Add("укажите причину возврата");
            }

            // The invoice and credit checks apply only when the debt reduction is ticked.
            if (reduceDebtBox.IsChecked == true)
            {
                if (!(payableBox.SelectedItem is SupplierPayableRow))
                {
                    errors.Add("выберите накладную для уменьшения долга");
                }

                if (!TryParseDecimalInput(creditAmountBox.Text, out var creditAmount) || creditAmount <= 0m)
                {
                    errors.Add("укажите сумму зачета больше 0");
                }
            }

            if (errors.Count > 0)
            {
                validationText.Text = "Возврат не сохранен: " + string.Join("; ", errors) + ".";
                validationText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        }

        /// <summary>
        /// Requires `selectedLot` to be set before use.
        /// </summary>
        internal bool IsSelectedLot(InventoryLot x) => x.Id == selectedLot.Lot.Id;
    }

    private sealed partial class PurchaseInvoiceDialogState
    {
        public ObservableCollection<CatalogSuggestionRow> catalogChoices;
        public TextBlock catalogHeader;
        public ListView catalogList;
        public DispatcherTimer catalogSearchTimer;
        public string pendingCatalogQuery;
        public MainWindow owner;
        public AutoSuggestBox searchBox;
        public ObservableCollection<InvoiceProductChoice> productChoices;
        public ListView productList;
        public TextBox salePriceBox;
        public TextBox packageCountBox;
        public TextBox expiryBox;
        public TextBlock validationText;
        public bool formattingExpiryText;
        public ListView lineList;
        public ObservableCollection<InvoiceDraftLineRow> invoiceLines;
        public ObservableCollection<SupplierOfferChoice> offerChoices;
        public TextBox piecePriceHintBox;
        public ListView offerList;
        public TextBox purchasePriceBox;
        public ComboBox supplierBox;
        public string lastAutoPiecePriceText;
        public TextBox quantityBox;
        public Microsoft.UI.Xaml.Controls.Primitives.ToggleButton longTermExpiryButton;
        public TextBox batchBox;
        public TextBlock totalText;

        internal void SearchBoxTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs e)
        {
            UpdateSearch();
        }

        /// <summary>
        /// Clears the suggestions and collapses both the catalog header and the catalog list, so no
        /// empty section remains visible.
        /// </summary>
        internal void HideCatalogChoices()
        {
            catalogChoices.Clear();
            catalogHeader.Visibility = Visibility.Collapsed;
            catalogList.Visibility = Visibility.Collapsed;
        }

        internal async void CatalogSearchTimerTick(object sender, object e)
        {
            catalogSearchTimer.Stop();
            var query = pendingCatalogQuery;
            // Short queries or a signed-out client hide the catalog section without calling the
            // server.
            if (string.IsNullOrWhiteSpace(query) || query.Length < 2 || !owner.syncClient.IsAuthenticated)
            {
                HideCatalogChoices();
                return;
            }

            var results = await owner.syncClient.SearchCatalogAsync(query, CatalogPageSize, CancellationToken.None);
            // Drops results that arrive after the search text has changed.
            if (searchBox.Text != query)
            {
                return;
            }

            // Refills the observable collection in place, so a list bound to it updates without
            // its source being reassigned.
            catalogChoices.Clear();
            foreach (var item in results)
            {
                catalogChoices.Add(new CatalogSuggestionRow(item));
            }

            // The header and the list are shown together, and only when there is at least one
            // result.
            var hasChoices = catalogChoices.Count > 0;
            catalogHeader.Visibility = hasChoices ? Visibility.Visible : Visibility.Collapsed;
            catalogList.Visibility = hasChoices ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
