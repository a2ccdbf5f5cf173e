using System.Collections.ObjectModel;
using System.Globalization;
using Ixroto.Application.Catalog;
using Ixroto.Application.Importing;
using Ixroto.Domain;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Network;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Ixroto.App.WinUI;

/// <summary>
/// The products, stock and supplier members no file of the tree holds, written from their callers,
/// and the handlers the layout wires, pointed at the methods that do their jobs.
/// </summary>
public sealed partial class MainWindow
{
    private string? productSearchFilter;
    private string? supplierItemFilter;
    private UnitKind selectedUnit;
    private decimal selectedQuantity = 1m;
    private readonly HashSet<string> submittedCatalogNames = new(StringComparer.Ordinal);
    private ProductCatalog? productCatalog;
    private readonly InventoryImportService inventoryImportService = new();
    private Dictionary<Guid, object> savedReferenceData = [];

    public ObservableCollection<SupplierPayableRow> SupplierPayableRows { get; } = [];

    public ObservableCollection<string> AuditRows { get; } = [];

    /// <summary>The shared catalogue the product dialog searches (the central server's).</summary>
    private ProductCatalog _productCatalog => productCatalog ??= new ProductCatalog(syncClient, Path.Combine(AppDataPath, "catalog-images"));

    // ---- Loading and saving the store's data ----

    /// <summary>
    /// Loads what the local database holds beyond the core's data: the suppliers' price lists and
    /// the purchase invoices, then the customers, finance entries, debts, payables and transfers of
    /// the operational store. What was loaded is remembered, so a later save writes only changes.
    /// </summary>
    private async Task LoadStockAndFinanceDataAsync()
    {
        supplierItems = [.. await localStore.ListSupplierCatalogItemsAsync(storeId)];
        purchaseInvoices = [.. await localStore.ListPurchaseInvoicesAsync(storeId)];
        await LoadTransfersAsync();
        await LoadCustomersAsync();
        await LoadFinanceAsync();
        RememberSavedReferenceData();
    }

    private void RememberSavedReferenceData()
    {
        savedReferenceData = products.Select(x => (x.Id, (object)x))
            .Concat(suppliers.Select(x => (x.Id, (object)x)))
            .Concat(supplierItems.Select(x => (x.Id, (object)x)))
            .Concat(purchaseInvoices.Select(x => (x.Id, (object)x)))
            .Concat(CartFreeLots().Select(x => (x.Id, (object)x)))
            .ToDictionary(x => x.Item1, x => x.Item2);
    }

    /// <summary>
    /// The lots as the database holds them: the cart's lines have taken (or, for returns, put back)
    /// stock in memory that the checkout records with the sale, so that is undone here.
    /// </summary>
    private IEnumerable<InventoryLot> CartFreeLots()
    {
        var held = currentLineMovements.Values.SelectMany(x => x)
            .Where(x => x.LotId is not null)
            .GroupBy(x => x.LotId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.QuantityBase));
        return lots.Select(lot => held.TryGetValue(lot.Id, out var quantity) ? lot with { QuantityBase = lot.QuantityBase - quantity } : lot);
    }

    /// <summary>
    /// Writes the products, suppliers, price-list rows, purchase invoices and lots changed since
    /// they were loaded or last saved. A lot is written without the stock the cart holds, so a sale
    /// still in the cart never reaches the saved lots ahead of its checkout.
    /// </summary>
    private async Task SaveChangedReferenceDataAsync()
    {
        bool Changed(Guid id, object value) => !savedReferenceData.TryGetValue(id, out var saved) || !Equals(saved, value);
        foreach (var product in products.Where(x => x.StoreId == storeId && Changed(x.Id, x)).ToList())
        {
            await localStore.UpsertProductAsync(product);
        }

        foreach (var supplier in suppliers.Where(x => Changed(x.Id, x)).ToList())
        {
            await localStore.UpsertSupplierAsync(supplier);
        }

        foreach (var item in supplierItems.Where(x => Changed(x.Id, x)).ToList())
        {
            await localStore.UpsertSupplierCatalogItemAsync(item);
        }

        foreach (var invoice in purchaseInvoices.Where(x => Changed(x.Id, x)).ToList())
        {
            await localStore.UpsertPurchaseInvoiceAsync(invoice);
        }

        foreach (var lot in CartFreeLots().Where(x => Changed(x.Id, x)).ToList())
        {
            await localStore.UpsertLotAsync(lot);
        }

        RememberSavedReferenceData();
    }

    private async Task LoadCustomersAsync()
    {
        customers = [.. await operationalStore.ListCustomersAsync(storeId)];
        CustomerRows.Clear();
        foreach (var customer in customers.OrderBy(x => x.Name))
        {
            CustomerRows.Add(new CustomerRow(customer));
        }
    }

    /// <summary>
    /// Reloads the finance ledger of the current month, the customers' debts and the suppliers'
    /// payables, and shows them.
    /// </summary>
    private async Task LoadFinanceAsync()
    {
        var now = DateTimeOffset.Now;
        var fromUtc = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset).ToUniversalTime();
        var toUtc = DateTimeOffset.UtcNow.AddMinutes(1);
        financeEntries = [.. await operationalStore.ListFinanceEntriesAsync(storeId, fromUtc, toUtc)];
        customerDebts = [.. await operationalStore.ListCustomerDebtsAsync(storeId)];
        supplierPayables = [.. await operationalStore.ListSupplierPayablesAsync(storeId)];
        RefreshFinanceRows(fromUtc, toUtc);
        RefreshCustomerDebtRows();
    }

    private void RefreshCustomerDebtRows()
    {
        CustomerDebtRows.Clear();
        foreach (var debt in customerDebts.OrderByDescending(x => x.RemainingAmount.Amount).ThenByDescending(x => x.CreatedAtUtc))
        {
            CustomerDebtRows.Add(new CustomerDebtRow(debt, customers.FirstOrDefault(x => x.Id == debt.CustomerId)?.Name ?? string.Empty));
        }
    }

    /// <summary>
    /// Copies a photo chosen for a product into the program's image folder (named by the product)
    /// and gives its path; a source that is not a readable file gives null.
    /// </summary>
    private static string? CopyProductImage(Guid productId, string source)
    {
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
        {
            return null;
        }

        var folder = Path.Combine(AppDataPath, "product-images");
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, productId.ToString("N") + Path.GetExtension(source).ToLowerInvariant());
        File.Copy(source, target, overwrite: true);
        return target;
    }

    // ---- Suppliers and purchasing ----

    private void AddSupplier_Click(object sender, RoutedEventArgs e) => AddSup_Click(sender, e);

    private async void CreatePurchaseInvoice_Click(object sender, RoutedEventArgs e) => await RunInvoice();

    // ---- Products ----

    private void AddProduct_Click(object sender, RoutedEventArgs e) => AddOrEditSupplierCatalogItem_Click(sender, e);

    private void AddSupplierItem_Click(object sender, RoutedEventArgs e) => AddOrEditSupplierCatalogItem_Click(sender, e);

    private void EditProductMeasurements_Click(object sender, RoutedEventArgs e) => EditProductMeasurementsAsync(sender);

    private void PickProductImage_Click(object sender, RoutedEventArgs e) => AttachProductPhotoAsync(sender);

    private void ProductSearch_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        productSearchFilter = sender.Text;
        RefreshProductCatalog();
    }

    /// <summary>
    /// The products panel lists the catalogue (all products, favourites first) matching the search,
    /// with the stock of each; the categories the POS offers come from the same products.
    /// </summary>
    private void RefreshProductCatalog()
    {
        ProductCatalogRows.Clear();
        foreach (var product in products
                     .Where(x => ProductMatchesFilter(x, productSearchFilter ?? string.Empty))
                     .OrderByDescending(x => x.IsFavorite)
                     .ThenBy(x => x.NameRu))
        {
            ProductCatalogRows.Add(ProductRow.From(product, TotalStock(product.Id)));
        }

        var categories = Ixroto.Application.ProductPresentation.ProductPresentationService.Categories.Concat(products.Select(Ixroto.Application.ProductPresentation.ProductPresentationService.CategoryFor))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (!categories.SequenceEqual(ProductCategories))
        {
            ProductCategories.Clear();
            foreach (var category in categories)
            {
                ProductCategories.Add(category);
            }
        }
    }

    /// <summary>
    /// The product the measurement buttons and the products panel act on.
    /// </summary>
    private void UpdateMeasurementBar()
    {
        var text = selectedProduct is null ? "Товар не выбран" : $"{selectedProduct.NameRu}: {MeasurementSummary(selectedProduct)}";
        ToolTipService.SetToolTip(InventoryMeasurementsButton, text);
        ToolTipService.SetToolTip(EditProductMeasurementsButton, text);
    }

    // ---- Stock ----

    private async void EnterStock_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit())
        {
            return;
        }

        try
        {
            await EnterStockAsync();
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось внести остатки: " + ex.Message);
        }
    }

    private void MoveToFloor_Click(object sender, RoutedEventArgs e) => MoveToFloor(MoveToFloorButton, e);

    private void InventoryCorrection_Click(object sender, RoutedEventArgs e) => CorrectInventoryButton_Click(sender, e);

    /// <summary>
    /// The reminder row of a product: its earliest-expiring lot with stock, when that lot expires
    /// within the reminder window and the product is on the sales floor.
    /// </summary>
    private ExpiryReminderRow? ExpiryReminderForProduct(Product product, DateOnly today)
    {
        var lot = NextExpiringLot(product.Id);
        if (lot is null)
        {
            return null;
        }

        var daysLeft = lot.ExpirationDate.DayNumber - today.DayNumber;
        if (daysLeft > posFeatures.ExpiryReminderDays)
        {
            return null;
        }

        var floor = SalesFloorQuantity(product.Id);
        return floor > 0m ? new ExpiryReminderRow(product, lot, floor, daysLeft) : null;
    }

    /// <summary>
    /// Sets how many days before expiry a lot on the sales floor is reminded of.
    /// </summary>
    private async void ExpiryReminderAdd_Click(object sender, RoutedEventArgs e)
    {
        var daysBox = new TextBox { Header = "Напоминать за, дней", Text = posFeatures.ExpiryReminderDays.ToString(CultureInfo.InvariantCulture) };
        var dialog = new ContentDialog
        {
            Title = "Напоминание о сроке годности",
            Content = daysBox,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        if (!int.TryParse(daysBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var days) || days is < 1 or > 3650)
        {
            ShowAction("Напоминание не сохранено: укажите число дней от 1 до 3650.");
            return;
        }

        posFeatures.ExpiryReminderDays = days;
        try
        {
            posFeatures.Save(posFeaturesPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowAction("Напоминание не сохранено: " + ex.Message);
            return;
        }

        RefreshAll(ScanBox.Text);
        ShowAction($"Напоминание о сроке: за {days} дн. Сейчас в списке: {ExpiringSoonRows.Count}.");
    }

    // ---- Purchase invoice (MainWindow.IncomingInvoice.cs RunInvoice) ----

    private static bool TryParseMoney(string? text, out Money money)
    {
        var parsed = TryParseDecimalInput(text, out var amount);
        money = Money.Somoni(parsed ? amount : 0m);
        return parsed;
    }

    private static string Normalize(string? text) => CatalogNormalization.Normalize(text);

    /// <summary>
    /// Refills the invoice's product choices from the search box when the user typed (text set by
    /// code is left alone); no row is selected.
    /// </summary>
    private void UpdateInventoryAutoCompleteSuggestions(AutoSuggestBox searchBox, ObservableCollection<InvoiceProductChoice> choices, AutoSuggestionBoxTextChangeReason reason)
    {
        if (reason != AutoSuggestionBoxTextChangeReason.UserInput)
        {
            return;
        }

        FillInvoiceProductChoices(choices, searchBox.Text);
    }

    /// <summary>
    /// Fills the invoice's product choices with the store's products matching the query (the first
    /// 80 while it is empty), each labelled with its reference purchase price and barcode.
    /// </summary>
    private void FillInvoiceProductChoices(ObservableCollection<InvoiceProductChoice> productChoices, string query)
    {
        productChoices.Clear();
        // Empty queries show only the first 80 products.
        var localMatches = string.IsNullOrWhiteSpace(query)
            ? products.Take(80)
            : products.Where(p => ProductMatchesFilter(p, query));
        // ProductMatchesFilter intentionally returns true for an empty query. Show a compact list until
        // the operator starts searching, so the invoice opens instantly even with thousands of SKUs.
        foreach (var p in localMatches) productChoices.Add(new InvoiceProductChoice(p, $"{p.NameRu} — {Money.Somoni(ReferencePurchasePrice(p.Id)).Format()}{(string.IsNullOrWhiteSpace(p.Barcode) ? string.Empty : " — " + p.Barcode)}"));
    }

    /// <summary>
    /// Shows the shared catalogue's products for the invoice search (signed in, when the text is a
    /// barcode, SKU or category); choosing one adds it to the store's products, so it can be put on
    /// the invoice.
    /// </summary>
    private async Task InvoiceCatalogSearchAsync(string query, ObservableCollection<CatalogSuggestionRow> choices, TextBlock header, ListView list, bool canLoadCatalog)
    {
        choices.Clear();
        var hits = canLoadCatalog && syncClient.IsAuthenticated
            ? await syncClient.SearchCatalogAsync(query.Trim(), 12, CancellationToken.None)
            : [];
        var localNames = products.Select(p => CatalogNormalization.Normalize(p.NameRu)).ToHashSet();
        foreach (var hit in hits.Where(hit => !localNames.Contains(CatalogNormalization.Normalize(hit.Name))))
        {
            choices.Add(new CatalogSuggestionRow(hit));
        }

        header.Visibility = list.Visibility = choices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        list.SelectionChanged -= AdoptInvoiceCatalogItem;
        list.SelectionChanged += AdoptInvoiceCatalogItem;
    }

    private void AdoptInvoiceCatalogItem(object sender, SelectionChangedEventArgs e)
    {
        if ((sender as ListView)?.SelectedItem is not CatalogSuggestionRow row)
        {
            return;
        }

        var product = FindOrCreateProductFromSupplierItem(row.Item.Name, string.Empty, row.Item.PackSize > 1 ? $"Упаковка №{row.Item.PackSize}" : "Штука",
            Money.Somoni(row.Item.ReferencePrice), row.Item.Manufacturer);
        ShowAction($"«{product.NameRu}» добавлен из общего каталога: найдите его в списке товаров накладной.");
    }

    // ---- Suppliers: payables and payments ----

    private SupplierPayableRow BuildSupplierPayableRow(SupplierPayable payable) =>
        new(payable,
            suppliers.FirstOrDefault(x => x.Id == payable.SupplierId)?.Name ?? "Поставщик",
            purchaseInvoices.FirstOrDefault(x => x.Id == payable.PurchaseInvoiceId)?.Number ?? payable.PurchaseInvoiceId.ToString("N")[..8]);

    private string FormatSupplierPayment(SupplierPayment payment)
    {
        var invoice = purchaseInvoices.FirstOrDefault(x => x.Id == payment.PurchaseInvoiceId)?.Number ?? payment.PurchaseInvoiceId.ToString("N")[..8];
        return $"{payment.OccurredAtUtc.LocalDateTime:dd.MM.yyyy HH:mm} · накладная {invoice} · {payment.Amount.Amount:0.00} {payment.Amount.Currency} · {payment.Note ?? "без заметки"}";
    }

    // ---- Stock intake and imports ----

    private void CsvImport_Click(object sender, RoutedEventArgs e) => ImportInventoryFromFile();

    private Task<DetectedColumnMap?> ShowImportColumnMappingDialogAsync(InventoryImportParseResult parse) =>
        ConfirmColumnMappingIfNeededAsync(parse);

    private Task<ImportReviewOutcome?> ShowImportReviewDialogAsync(IReadOnlyList<ImportReviewRow> rows, IReadOnlyList<ImportWarning> warnings, Supplier? supplier, bool requireIncomingSupply) =>
        ConfirmStructuredImportReviewAsync(rows, warnings, requireIncomingSupply, supplier);

    /// <summary>
    /// Commits reviewed stock rows (the enter-stock form, an imported file) through the flexible
    /// import: each ready row finds or creates its product and supplier and adds a lot. The row's
    /// category goes onto its product; with moveToSalesFloor the new lots are moved to the sales
    /// floor at once.
    /// </summary>
    private async Task<FlexibleImportCommitResult> CommitFlexibleImportRowsAsync(IReadOnlyList<ImportReviewRow> rows, string sourceFileName, bool moveToSalesFloor = false)
    {
        var productsBefore = products.Select(x => x.Id).ToHashSet();
        var lotsBefore = lots.Select(x => x.Id).ToHashSet();
        var flexibleRows = rows.Select(row => new FlexibleImportReviewRow
        {
            SourceRow = row.SourceRow,
            Name = row.Name,
            Barcode = row.Barcode,
            Measurement = row.Measurement,
            SalePriceText = row.SalePriceText,
            PurchasePriceText = row.PurchasePriceText,
            ExpirationText = row.ExpirationText,
            AmountText = row.AmountText,
            SupplierName = string.IsNullOrWhiteSpace(row.SupplierName) ? "Excel импорт" : row.SupplierName,
            BatchNumber = row.BatchNumber
        }).ToList();
        var result = await CommitFlexibleImportRowsAsync(flexibleRows, sourceFileName, persist: false);
        foreach (var row in rows.Where(x => !string.IsNullOrWhiteSpace(x.Category)))
        {
            var index = products.FindIndex(x => string.Equals(x.NameRu, row.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                products[index] = products[index] with { Category = row.Category.Trim() };
            }
        }

        var newLots = lots.Where(x => !lotsBefore.Contains(x.Id)).ToList();
        // The one save of this import (the inner commit leaves it here), so the products go out
        // with their categories; the moves below are written to the operational store.
        await PersistReferenceDataChangeAsync();
        if (moveToSalesFloor)
        {
            foreach (var lot in newLots)
            {
                await MoveToSalesFloorAsync(lot.ProductId, products.First(x => x.Id == lot.ProductId).NameRu, lot.QuantityBase, TransferStatus.Accepted, DateTimeOffset.UtcNow);
            }
        }

        var touched = newLots.Select(x => x.ProductId).Distinct().ToList();
        var created = touched.Count(x => !productsBefore.Contains(x));
        return result with { CreatedProducts = created, UpdatedProducts = touched.Count - created };
    }

    private bool HasPositiveImportQuantity(ImportReviewRow row) => inventoryImportService.HasPositiveQuantity(row);

    private static string BuildImportReviewSummary(IEnumerable<ImportReviewRow> rows, IReadOnlyList<ImportWarning> warnings) =>
        BuildImportReviewSummary(rows, row => row.IsReady, warnings.Select(x => x.Message).ToList());

    /// <summary>
    /// The product a reviewed supplier row stands for: the one the review matched it to, else one
    /// found or created by its name and barcode (priced at the row's sale price).
    /// </summary>
    private Product ProductForImportRow(ImportReviewRow row, Supplier supplier)
    {
        if (!row.ForceCreateNewProduct && row.MatchedProductId is Guid id && products.FirstOrDefault(x => x.Id == id) is { } matched)
        {
            return matched;
        }

        return FindOrCreateProductFromSupplierItem(
            row.Name.Trim(),
            NullIfWhiteSpace(row.Barcode) ?? string.Empty,
            DefaultIfEmpty(row.Measurement, "Штука"),
            Money.Somoni(decimal.Round(row.ReadSalePrice() ?? row.ReadPurchasePrice() ?? 0m, 2)),
            DefaultIfEmpty(row.Manufacturer, supplier.Name));
    }

    /// <summary>The supplier's price-list row for the product, added or given the new price.</summary>
    private SupplierCatalogItem UpsertSupplierLink(Supplier supplier, Product product, decimal purchasePrice)
    {
        var index = supplierItems.FindIndex(x => x.SupplierId == supplier.Id && x.ProductId == product.Id);
        var item = new SupplierCatalogItem(index >= 0 ? supplierItems[index].Id : Guid.NewGuid(), storeId, supplier.Id, product.Id, product.NameRu,
            Money.Somoni(decimal.Round(purchasePrice, 2)), true);
        if (index >= 0)
        {
            supplierItems[index] = item;
        }
        else
        {
            supplierItems.Add(item);
        }

        return item;
    }

    /// <summary>
    /// A supplier's price list: each ready row becomes (or updates) a product and its row in the
    /// supplier's price list. No stock, invoice or debt is added.
    /// </summary>
    private async Task<SupplierCatalogImportCommitResult> CommitSupplierCatalogImportRowsAsync(IReadOnlyList<ImportReviewRow> rows, Supplier supplier, string sourceFileName)
    {
        var touchedProducts = new HashSet<Guid>();
        var items = 0;
        var skipped = 0;
        foreach (var row in rows)
        {
            if (!row.IsReady)
            {
                skipped++;
                continue;
            }

            var product = ProductForImportRow(row, supplier);
            touchedProducts.Add(product.Id);
            UpsertSupplierLink(supplier, product, row.ReadPurchasePrice() ?? 0m);
            items++;
        }

        AddAudit(AuditAction.SupplierCatalogImported, nameof(Supplier), supplier.Id, new { supplier.Name, file = sourceFileName, products = touchedProducts.Count, items });
        await PersistReferenceDataChangeAsync();
        return new SupplierCatalogImportCommitResult(touchedProducts.Count, items, skipped);
    }

    /// <summary>
    /// An incoming supply: each ready row with a quantity becomes a lot (batch and expiry from the
    /// row) and a line of one purchase invoice from the supplier, whose total the store now owes
    /// (an unpaid payable). With moveToSalesFloor the lots go to the sales floor at once.
    /// </summary>
    private async Task<SupplierInvoiceImportCommitResult> CommitSupplierInvoiceImportRowsAsync(IReadOnlyList<ImportReviewRow> rows, Supplier supplier, string sourceFileName, bool moveToSalesFloor)
    {
        var invoiceId = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        var lines = new List<PurchaseInvoiceLine>();
        var touchedProducts = new HashSet<Guid>();
        var skipped = 0;
        foreach (var row in rows)
        {
            if (!row.IsReady || row.ReadQuantity() is not > 0m || row.ReadExpiration() is not { } expiration)
            {
                skipped++;
                continue;
            }

            var quantity = row.ReadQuantity()!.Value;
            var cost = row.ReadPurchasePrice() ?? 0m;
            var product = ProductForImportRow(row, supplier);
            touchedProducts.Add(product.Id);
            UpsertSupplierLink(supplier, product, cost);
            var batch = DefaultIfEmpty(row.BatchNumber, $"IMP-{DateTimeOffset.Now:MMddHHmm}-{lines.Count + 1}");
            var lot = new InventoryLot(Guid.NewGuid(), storeId, product.Id, batch, expiration, quantity, Money.Somoni(decimal.Round(cost, 2)), now);
            lots.Add(lot);
            lines.Add(new PurchaseInvoiceLine(Guid.NewGuid(), invoiceId, product.Id, batch, expiration, quantity, lot.UnitCost, product.BasePrice));
            if (moveToSalesFloor)
            {
                await MoveToSalesFloorAsync(product.Id, product.NameRu, quantity, TransferStatus.Accepted, now);
            }
        }

        if (lines.Count > 0)
        {
            var invoice = new PurchaseInvoice(invoiceId, storeId, supplier.Id, $"IMP-{DateTimeOffset.Now:yyMMddHHmm}", DateOnly.FromDateTime(DateTime.Today), now, lines);
            purchaseInvoices.Add(invoice);
            var total = Money.Somoni(decimal.Round(lines.Sum(x => x.QuantityBase * x.UnitCost.Amount), 2));
            if (total.Amount > 0m)
            {
                var payable = new SupplierPayable(Guid.NewGuid(), storeId, supplier.Id, invoiceId, total, Money.Zero(total.Currency), total, InvoicePaymentStatus.Unpaid, now, sourceFileName);
                await operationalStore.UpsertSupplierPayableAsync(payable);
                supplierPayables.Add(payable);
            }

            AddAudit(AuditAction.PurchaseReceived, nameof(PurchaseInvoice), invoiceId, new { supplier.Name, file = sourceFileName, lines = lines.Count, total = total.Amount });
        }

        await PersistReferenceDataChangeAsync();
        return new SupplierInvoiceImportCommitResult(touchedProducts.Count, 1, touchedProducts.Count, lines.Count, skipped) { InvoiceLines = lines.Count };
    }

    /// <summary>The column with the highest score (the leftmost on a tie), or none when all are 0.</summary>
    private static int? MaxIndex(decimal[] scores)
    {
        int? best = null;
        for (var i = 0; i < scores.Length; i++)
        {
            if (scores[i] > 0m && (best is null || scores[i] > scores[best.Value]))
            {
                best = i;
            }
        }

        return best;
    }

    private static void TrimTrailingEmpty(List<string> values)
    {
        while (values.Count > 0 && string.IsNullOrWhiteSpace(values[^1]))
        {
            values.RemoveAt(values.Count - 1);
        }
    }

    /// <summary>The fields the review-list editor keeps (the other half of its class in MainWindow.ReviewAndDebtDialogStates.cs).</summary>
    private sealed partial class ImportReviewListState
    {
        public ObservableCollection<ImportReviewRow> reviewRows = null!;
        public ListView list = null!;
    }

    /// <summary>
    /// The enter-stock form's behaviour (its fields stand in MainWindow.EnterStockDialog.cs): a list of rows edited
    /// one at a time in the boxes below it, each with an optional photo, saved to stock together.
    /// </summary>
    private sealed partial class EnterStockForm
    {
        public ImportReviewRow NewRow() => new()
        {
            SourceRow = (Rows?.Count ?? 0) + 1,
            Source = "Внести остатки",
            Measurement = "Штука",
            SupplierName = "Остатки"
        };

        public void ShowSelectedRow()
        {
            if (List.SelectedItem is not ImportReviewRow row)
            {
                return;
            }

            NameBox.Text = row.Name;
            BarcodeBox.Text = row.Barcode;
            CategoryBox.Text = row.Category;
            MeasurementBox.Text = row.Measurement;
            AmountBox.Text = row.AmountText;
            ExpirationBox.Text = row.ExpirationText;
            SalePriceBox.Text = row.SalePriceText;
            PurchasePriceBox.Text = row.PurchasePriceText;
            PackageCountBox.Text = row.PackageCountText;
            PhotoLabel.Text = RowPhotos.TryGetValue(row, out var photo) ? Path.GetFileName(photo) : "Без фото";
            UpdateSummary();
        }

        public void OnRowSelected(object sender, SelectionChangedEventArgs e) => ShowSelectedRow();

        public void OnAddRow(object sender, RoutedEventArgs e)
        {
            SaveSelectedRow();
            var row = NewRow();
            Rows.Add(row);
            List.SelectedItem = row;
        }

        public void OnSaveRow(object sender, RoutedEventArgs e) => SaveSelectedRow();

        public void OnDeleteRow(object sender, RoutedEventArgs e)
        {
            if (List.SelectedItem is not ImportReviewRow row)
            {
                return;
            }

            var index = Rows.IndexOf(row);
            Rows.Remove(row);
            RowPhotos.Remove(row);
            if (Rows.Count == 0)
            {
                Rows.Add(NewRow());
            }

            List.SelectedIndex = Math.Min(index, Rows.Count - 1);
        }

        public async void OnPickPhoto(object sender, RoutedEventArgs e)
        {
            if (List.SelectedItem is not ImportReviewRow row)
            {
                return;
            }

            var picker = new FileOpenPicker { FileTypeFilter = { ".png", ".jpg", ".jpeg" } };
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(Owner));
            var file = await picker.PickSingleFileAsync();
            if (file is null)
            {
                return;
            }

            RowPhotos[row] = file.Path;
            PhotoLabel.Text = file.Name;
        }

        /// <summary>The dialog closes to save only when every row that has a name can be saved.</summary>
        public void OnSaveToStock(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            SaveSelectedRow();
            foreach (var empty in Rows.Where(x => string.IsNullOrWhiteSpace(x.Name)).ToList())
            {
                Rows.Remove(empty);
            }

            if (Rows.Count == 0 || Rows.Any(x => !x.IsReady))
            {
                args.Cancel = true;
                if (Rows.Count == 0)
                {
                    Rows.Add(NewRow());
                }

                SummaryText.Text = Rows.Count == 0 || Rows.All(x => string.IsNullOrWhiteSpace(x.Name))
                    ? "Добавьте хотя бы один товар."
                    : InventoryImportService.DescribeNotReadyRows(Rows);
            }
        }

        private void SaveSelectedRow()
        {
            if (List.SelectedItem is not ImportReviewRow row)
            {
                return;
            }

            row.Name = NameBox.Text.Trim();
            row.Barcode = BarcodeBox.Text.Trim();
            row.Category = (CategoryBox.SelectedItem as string ?? CategoryBox.Text ?? string.Empty).Trim();
            row.Measurement = string.IsNullOrWhiteSpace(MeasurementBox.Text) ? "Штука" : MeasurementBox.Text.Trim();
            row.AmountText = AmountBox.Text.Trim();
            row.ExpirationText = ExpirationBox.Text.Trim();
            row.SalePriceText = SalePriceBox.Text.Trim();
            row.PurchasePriceText = PurchasePriceBox.Text.Trim();
            row.PackageCountText = PackageCountBox.Text.Trim();
            Owner.inventoryImportService.RefreshRowStatus(row, Owner.products);
            var index = Rows.IndexOf(row);
            Rows[index] = row;
            List.SelectedIndex = index;
            UpdateSummary();
        }

        private void UpdateSummary() =>
            SummaryText.Text = $"Строк: {Rows.Count}, готово к сохранению: {Rows.Count(x => x.IsReady)}.";
    }
}
