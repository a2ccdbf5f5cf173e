using Ixroto.Domain;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Security;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Network;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using System.Globalization;
using WinBinding = Microsoft.UI.Xaml.Data.Binding;
using WinGrid = Microsoft.UI.Xaml.Controls.Grid;
using WinGridLength = Microsoft.UI.Xaml.GridLength;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private void RefreshAll(string? filter = null)
    {
        var filtered = products
            .Where(x => string.IsNullOrWhiteSpace(filter) || SearchMatches(x.NameRu, filter) || SearchMatches(x.Barcode, filter) || SearchMatches(x.Sku, filter))
            .Where(ProductMatchesSelectedCategory)
            .OrderBy(x => x.NameRu)
            .ToList();
        var hasFilter = !string.IsNullOrWhiteSpace(filter);
        var shelfProducts = new List<(Product Product, decimal Qty)>();
        var reserveProducts = new List<(Product Product, decimal Qty)>();
        foreach (var product in filtered)
        {
            // A product with any sales-floor stock is listed only with its floor quantity. Its
            // warehouse remainder is not shown, and it appears only once.
            var floor = SalesFloorQuantity(product.Id);
            var reserve = TotalStock(product.Id) - floor;
            if (floor > 0)
                shelfProducts.Add((product, floor));
            else if (reserve > 0)
                reserveProducts.Add((product, reserve));
        }

        var filteredCatalogProducts = new List<(Product Product, decimal Qty, bool IsReserveOnly)>();
        filteredCatalogProducts.AddRange(shelfProducts.Select(x => (x.Product, x.Qty, false)));
        // Reserve-only products are added after the shelf products, and only while a search is
        // active or nothing is on the shelf.
        if (hasFilter || shelfProducts.Count == 0)
            filteredCatalogProducts.AddRange(reserveProducts.Select(x => (x.Product, x.Qty, true)));
        // There is always at least one page, so an empty list reads "1 / 1". For example, 25 items
        // make 3 pages.
        var catalogPageCount = Math.Max(1, (int)Math.Ceiling(filteredCatalogProducts.Count / (double)CatalogPageSize));
        // The stored page may be past the end after the filter narrows the list, so it is pulled
        // back into range.
        if (catalogPage >= catalogPageCount)
            catalogPage = catalogPageCount - 1;
        if (catalogPage < 0)
            catalogPage = 0;
        CatalogRows.Clear();
        foreach (var item in filteredCatalogProducts.Skip(catalogPage * CatalogPageSize).Take(CatalogPageSize))
            CatalogRows.Add(ProductRow.From(item.Product, item.Qty, item.IsReserveOnly));
        RefreshExpiryReminderRows();
        if (CatalogPageText != null) CatalogPageText.Text = $"{catalogPage + 1} / {catalogPageCount}";
        RefreshProductCatalog();
        InventoryRows.Clear();
        foreach (var lot in lots.OrderBy(x => x.ExpirationDate))
        {
            // Single throws if a lot's product id matches no product or more than one.
            var product = products.Single(x => x.Id == lot.ProductId);
            InventoryRows.Add(new InventoryRow(
                lot,
                product,
                lot.BatchNumber,
                FormatExpirationDate(lot.ExpirationDate),
                FormatStockBreakdown(product, lot.QuantityBase),
                MeasurementSummary(product)));
        }
        StockLocationRows.Clear();
        foreach (var product in products.Where(p => TotalStock(p.Id) > 0).OrderBy(p => p.NameRu))
        {
            var warehouseStock = TotalStock(product.Id);
            var floor = SalesFloorQuantity(product.Id);
            // The arguments are total stock, then the warehouse share (total minus floor), then
            // the floor share.
            StockLocationRows.Add(new StockLocationRow(product, warehouseStock, warehouseStock - floor, floor));
        }
        CartRows.Clear();
        foreach (var line in currentLines)
            CartRows.Add(CartRow.From(line, products.FirstOrDefault(product => product.Id == line.ProductId)));
        var allSubtotal = currentLines.Aggregate(Money.Zero("TJS"), (sum, line) => sum.Add(line.LineTotal));
        // The discount comes off the whole cart. The displayed total is floored at zero, while the
        // summary still shows the full discount.
        var subtotal = allSubtotal.Amount - (currentDiscount?.Amount ?? 0);
        SummaryText.Text = $"Позиций: {currentLines.Count}   Скидка: {currentDiscount?.Amount ?? 0:0.00} TJS";
        TotalText.Text = $"{Math.Max(0, subtotal):0.00}";
        // An existing selection is kept. Only a missing one falls back to the first product, and
        // stays null when there are no products.
        selectedProduct ??= products.FirstOrDefault();
        UpdateMeasurementBar();
        ActionFeedbackText.Text = lastActionMessage;
        RefreshSupplierRows();
        RefreshPurchaseRows();
        RefreshCustomerDebtRows();
        RefreshSupplierPayableRows();
        RefreshReportsAndAnalytics();
        RefreshDashboardRows();
        RefreshSalesHistoryRows();
        RefreshTransferRows();
        AuditRows.Clear();
        foreach (var audit in auditEvents.OrderByDescending(x => x.OccurredAtUtc).Take(50))
            AuditRows.Add($"{audit.OccurredAtUtc:HH:mm:ss} {audit.Action} {audit.EntityType} {audit.Hash[..10]}");
    }

    private bool ProductMatchesSelectedCategory(Product product)
    {
        return Ixroto.Application.ProductPresentation.ProductPresentationService.Matches(product, selectedCategory);
    }

    /// <summary>
    /// This sums every lot of the product, whatever its location. Floor and warehouse are split
    /// elsewhere from transfers.
    /// </summary>
    private decimal TotalStock(Guid productId) => lots.Where(l => l.ProductId == productId).Sum(l => l.QuantityBase);

    private void RefreshExpiryReminderRows()
    {
        ExpiringSoonRows.Clear();
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Only the six soonest-expiring reminders are kept. Ties on days left are ordered by name.
        foreach (var row in products.Select(product => ExpiryReminderForProduct(product, today))
                     .Where(x => x is not null)
                     .Select(x => x!)
                     .OrderBy(x => x.DaysLeft)
                     .ThenBy(x => x.ProductName)
                     .Take(6)
                     .ToList())
        {
            ExpiringSoonRows.Add(row);
        }

        if (ExpiryReminderPanel != null)
            ExpiryReminderPanel.Visibility = ExpiringSoonRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Only ChargedToIssuedBox lines add and Return lines subtract. Every other line kind is
    /// ignored here.
    /// </summary>
    private decimal NetCustomerSoldBase(Guid productId)
    {
        decimal sold = 0;
        foreach (var sale in completedSales)
            foreach (var line in sale.Lines.Where(line => line.ProductId == productId))
            {
                if (line.Kind == SaleLineKind.ChargedToIssuedBox) sold += line.QuantityBase;
                else if (line.Kind == SaleLineKind.Return) sold -= line.QuantityBase;
            }
        return sold;
    }

    /// <summary>
    /// Unlike NetCustomerSoldBase, every non-Return line counts as sold.
    /// </summary>
    private decimal NetSold(Guid productId)
    {
        decimal sold = 0;
        foreach (var sale in completedSales)
            foreach (var line in sale.Lines.Where(line => line.ProductId == productId))
                sold += line.Kind == SaleLineKind.Return ? -line.QuantityBase : line.QuantityBase;
        return sold;
    }

    /// <summary>
    /// Floor stock is accepted transfers in minus out, less net sales, clamped to 0..total stock.
    /// For example, 10 in, 3 out and 4 sold give 3. If total stock is only 2, the result is 2.
    /// </summary>
    private decimal SalesFloorQuantity(Guid productId)
    {
        return Math.Clamp(MovedToSalesFloor(productId) - NetSold(productId), 0, TotalStock(productId));
    }

    /// <summary>
    /// What accepted transfers moved onto the sales floor less what they moved off it, before any
    /// sale is taken off and unclamped.
    /// </summary>
    private decimal MovedToSalesFloor(Guid productId)
    {
        decimal floor = 0;
        foreach (var transfer in transfers.Where(t => t.Status == TransferStatus.Accepted && t.ProductId == productId))
        {
            if (transfer.ToLocation == StockLocation.SalesFloor) floor += transfer.QuantityBase;
            if (transfer.FromLocation == StockLocation.SalesFloor) floor -= transfer.QuantityBase;
        }
        return floor;
    }

    /// <summary>
    /// Records goods moved from the warehouse to the sales floor: the transfer is written to the
    /// operational store, then added to the in-memory list (not added when the write fails).
    /// </summary>
    private async Task MoveToSalesFloorAsync(Guid productId, string productName, decimal quantity, TransferStatus status, DateTimeOffset now)
    {
        var transfer = new StockTransfer(Guid.NewGuid(), storeId, productId, productName, StockLocation.Warehouse, StockLocation.SalesFloor, quantity, status, now, currentUser.Id, now);
        await operationalStore.UpsertTransferAsync(transfer);
        transfers.Add(transfer);
    }

    private static string LocationName(StockLocation location) => location == StockLocation.SalesFloor ? "Витрина" : "Склад";

    // Another copy stands in MainWindow.Features.cs (MoveToFloor), the one built.
#if IXROTO_OTHER_VERSION
    private async void MoveToFloor_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var product = SelectedProduct;
            if (product is null || TotalStock(product.Id) - SalesFloorQuantity(product.Id) <= 0) throw new DomainException("Выберите товар со складским остатком.");
            if (!reportService.CanManage(currentActor, product)) { ShowError("Нет права перемещать остаток."); return; }
            // The prompt is capped at 999 or the product's warehouse remainder, whichever is smaller.
            var maximum = Math.Min(999m, TotalStock(product.Id) - SalesFloorQuantity(product.Id));
            var quantity = await AskNumberWithDefaultUnitAsync("Переместить", $"Сколько {maximum:0.###} {product.Unit} на витрину?", 1m, 0m, maximum);
            // Zero or less means nothing is moved and nothing is recorded.
            if (quantity <= 0) return;
            // The transfer is created already Accepted so SalesFloorQuantity counts it at once.
            // The Guid makes the reference unique on every click.
            transfers.Add(new StockTransfer(storeId, product.Id, StockLocation.Warehouse, StockLocation.SalesFloor, quantity, $"manual:\u0432\u0438\u0442\u0440\u0438\u043d\u0430:{Guid.NewGuid():N}", DateTimeOffset.UtcNow) { Status = TransferStatus.Accepted });
            auditEvents.Add(new AuditEvent(storeId, currentActor.UserId, "StockMovedToSalesFloor", "Product", product.Id.ToString("N"), product.NameRu, DateTimeOffset.UtcNow));
            lastActionMessage = $"{product.NameRu}: {quantity:0.###} {product.Unit} на витрине.";
            // Passing the current search text keeps the user's filter after the refresh.
            RefreshAll(txtSearch.Text);
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }
#endif

    private void RefreshDashboardRows()
    {
        var now = DateTimeOffset.UtcNow;
        // The day comes from the UTC date, so near midnight it can differ from the local day used
        // for expiry reminders.
        var today = DateOnly.FromDateTime(now.Date);
        var report = reportService.DailySales(today, completedSales);
        var cashierCount = users.Count(x => x.StoreId == storeId && x.IsActive && x.Role == UserRole.Cashier);
        // Stock at or below 5 base units counts as low, including products with no lots at all
        // (stock 0).
        var lowStock = products
            .Select(product => new { Product = product, Stock = lots.Where(lot => lot.ProductId == product.Id).Sum(lot => lot.QuantityBase) })
            .Where(x => x.Stock <= 5)
            .OrderBy(x => x.Stock)
            .Take(8)
            .ToList();

        DashboardMetrics.Clear();
        DashboardMetrics.Add(new DashboardMetricRow("Выручка сегодня", $"{report.NetSales.Amount:0.00} TJS", "по оплаченным чекам", "Revenue"));
        DashboardMetrics.Add(new DashboardMetricRow("Продажи", report.ReceiptCount.ToString(CultureInfo.InvariantCulture), "чеков сегодня", "Sales"));
        DashboardMetrics.Add(new DashboardMetricRow("Товары", products.Count.ToString(CultureInfo.InvariantCulture), "наименований", "Products"));
        DashboardMetrics.Add(new DashboardMetricRow("Низкий остаток", lowStock.Count.ToString(CultureInfo.InvariantCulture), "товаров до 5 баз. ед.", "LowStock"));
        DashboardMetrics.Add(new DashboardMetricRow("Кассиры", cashierCount.ToString(CultureInfo.InvariantCulture), "активных аккаунтов", "Cashiers"));
        DashboardMetrics.Add(new DashboardMetricRow("Pending sync", lastKnownPendingSyncCount.ToString(CultureInfo.InvariantCulture), "ожидает отправки", "Sync"));

        DashboardRecentSales.Clear();
        foreach (var sale in completedSales.OrderByDescending(x => x.CompletedAtUtc).Take(8))
        {
            var firstLine = sale.Lines.FirstOrDefault();
            var (total, currency) = SafeSaleTotal(sale);
            DashboardRecentSales.Add(new DashboardTableRow(
                sale.CompletedAtUtc.LocalDateTime.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture),
                firstLine?.ProductNameRu ?? "Чек",
                $"{sale.Lines.Count} поз.",
                $"{total:0.00} {currency}"));
        }
        // A placeholder row is shown so the table is never empty.
        if (DashboardRecentSales.Count == 0)
            DashboardRecentSales.Add(new DashboardTableRow("-", "Продаж пока нет", "0", "0.00 TJS"));

        DashboardLowStock.Clear();
        foreach (var item in lowStock)
        {
            DashboardLowStock.Add(new DashboardTableRow(
                item.Product.Sku,
                item.Product.NameRu,
                $"{item.Stock:0.###}",
                NextExpiration(item.Product.Id)?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "нет партии"));
        }
        if (DashboardLowStock.Count == 0)
            DashboardLowStock.Add(new DashboardTableRow("-", "Критичных остатков нет", "-", "-"));
    }

    private void RefreshSupplierRows()
    {
        // The selected supplier id is read before the rows are rebuilt, so the same supplier can
        // be reselected afterwards.
        var selectedId = (SupplierList?.SelectedItem as SupplierRow)?.Supplier.Id;
        SupplierRows.Clear();
        foreach (var supplier in suppliers.OrderBy(x => x.Name))
        {
            SupplierRows.Add(new SupplierRow(
                supplier,
                supplierItems.Count(x => x.SupplierId == supplier.Id && x.IsActive)));
        }
        if (SupplierRows.Count > 0 && SupplierList != null)
            SupplierList.SelectedItem = SupplierRows.FirstOrDefault(x => x.Supplier.Id == selectedId) ?? SupplierRows[0];
        RefreshSupplierItemRows();
    }

    private void RefreshSupplierItemRows()
    {
        SupplierItemRows.Clear();
        // With no selection, the first supplier by name is used, which matches the list's default
        // order.
        var supplier = (SupplierList?.SelectedItem as SupplierRow)?.Supplier
            ?? suppliers.OrderBy(x => x.Name).FirstOrDefault();
        if (supplier is null)
        {
            // Payables are refreshed even when there are no suppliers.
            RefreshSupplierPayableRows();
            return;
        }

        foreach (var item in supplierItems
                     .Where(x => x.SupplierId == supplier.Id && x.IsActive)
                     .Where(SupplierItemMatchesFilter)
                     .OrderBy(x => x.ProductNameRu))
        {
            SupplierItemRows.Add(new SupplierItemRow(supplier, item));
        }
        RefreshSupplierPayableRows();
    }

    private bool SupplierItemMatchesFilter(SupplierCatalogItem item)
    {
        // An empty or whitespace filter matches every item.
        if (string.IsNullOrWhiteSpace(supplierItemFilter))
            return true;
        var product = products.FirstOrDefault(x => x.Id == item.ProductId);
        var supplier = suppliers.FirstOrDefault(x => x.Id == item.SupplierId);
        // The price is formatted invariantly as "0.##", so a search for "12.5" matches a price of
        // 12.50.
        return new[]
        {
            item.ProductNameRu,
            supplier?.Name,
            product?.NameRu,
            product?.Sku,
            product?.Barcode,
            product?.Manufacturer,
            product?.Dosage,
            product?.Category,
            item.PurchasePrice.Amount.ToString("0.##", CultureInfo.InvariantCulture)
        }.Any(value => !string.IsNullOrWhiteSpace(value) && value!.Contains(supplierItemFilter, StringComparison.OrdinalIgnoreCase));
    }

    private void SupplierItemSearch_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        supplierItemFilter = sender.Text;
        RefreshSupplierItemRows();
    }

    private void RefreshPurchaseRows()
    {
        PurchaseRows.Clear();
        foreach (var invoice in purchaseInvoices.OrderByDescending(x => x.CreatedAtUtc))
        {
            var supplier = suppliers.FirstOrDefault(x => x.Id == invoice.SupplierId)?.Name ?? "Поставщик";
            // The cost is each line's base quantity times its unit cost. For example, 10 × 1.50 +
            // 4 × 3.00 = 27.00.
            var purchaseTotal = invoice.Lines.Sum(x => x.QuantityBase * x.UnitCost.Amount);
            var quantity = invoice.Lines.Sum(x => x.QuantityBase);
            PurchaseRows.Add(new PurchaseRow(invoice, supplier, purchaseTotal, quantity));
        }
        if (PurchaseSummaryLabel != null) PurchaseSummaryLabel.Text = PurchaseSummaryText();
    }
}
