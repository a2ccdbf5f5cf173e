/*
 * Derives per-product sold and sales-floor quantities from completed sales and received transfers,
 * and uses them when moving stock from storage to the sales floor. The same figures and the lots,
 * users, suppliers and purchase invoices feed methods that rebuild the observable row collections
 * behind the dashboard, supplier, supplier-catalog and purchase views. Refreshing suppliers
 * cascades into their catalog items and then payable rows. The supplier item search stores its
 * text in supplierItemFilter before refreshing, so the filter applies to every later rebuild.
 */
using System.Globalization;
using Ixroto.Application.Reports;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Reports;
using Ixroto.Domain.Customers;
using Ixroto.Domain.Network;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Security;
using Ixroto.Infrastructure.Sqlite;
using Ixroto.Infrastructure.Http;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Media.Core;
using Windows.System;
using Windows.UI;
using Microsoft.UI.Xaml.Input;
using Microsoft.Win32;
using WinRT.Interop;
using LibVLCSharp.Shared;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Counts only CustomerSold lines as sales and subtracts Return lines; any other line kind is
    /// ignored. Example: 5 sold and 2 returned gives 3.
    /// </summary>
    private decimal NetCustomerSoldBase(Guid productId)
    {
        decimal total = 0;
        foreach (var sale in completedSales)
        foreach (var line in sale.Lines)
        {
            if (line.ProductId != productId) continue;
            if (line.Kind == SaleLineKind.CustomerSold) total += line.QuantityBase;
            if (line.Kind == SaleLineKind.Return) total -= line.QuantityBase;
        }
        return total;
    }

    /// <summary>
    /// Unlike NetCustomerSoldBase, every non-Return line adds to the total. Example: 5
    /// CustomerSold, 1 line of another kind and 2 returned gives 4.
    /// </summary>
    private decimal NetSold(Guid productId)
    {
        decimal total = 0;
        foreach (var sale in completedSales)
        foreach (var line in sale.Lines)
        {
            if (line.ProductId != productId) continue;
            total += line.Kind == SaleLineKind.Return ? -line.QuantityBase : line.QuantityBase;
        }
        return total;
    }

    /// <summary>
    /// Only Received transfers count, so pending ones leave the floor unchanged. The floor balance
    /// is transfers in minus transfers out minus NetSold, clamped to between zero and TotalStock.
    /// Example: 10 in, 2 out, 3 sold gives 5, or 4 if TotalStock is 4. TotalStock must not be
    /// negative, since Math.Clamp throws when max is below min.
    /// </summary>
    private decimal SalesFloorQuantity(Guid productId)
    {
        decimal total = 0;
        foreach (var transfer in transfers)
        {
            if (transfer.Status != TransferStatus.Received || transfer.ProductId != productId) continue;
            if (transfer.ToLocation == StockLocation.SalesFloor) total += transfer.QuantityBase;
            if (transfer.FromLocation == StockLocation.SalesFloor) total -= transfer.QuantityBase;
        }
        return Math.Clamp(total - NetSold(productId), 0, TotalStock(productId));
    }

    /// <summary>
    /// Every location other than SalesFloor is labelled as storage.
    /// </summary>
    private static string LocationName(StockLocation location) =>
        location == StockLocation.SalesFloor ? "Витрина" : "Склад";

    /// <summary>
    /// Offers to move all whole retail units still in storage to the floor. It checks permission
    /// first, then reads the product id from the clicked element's Tag, then asks for confirmation
    /// before recording.
    /// </summary>
    private async void MoveToFloor_Click(object sender, RoutedEventArgs e)
    {
        if (!HasPermission(AppPermission.RestockSalesFloor))
        {
            ShowWorkflowMessage("Доступ запрещён", "У текущего пользователя нет права RestockSalesFloor.");
            return;
        }
        // The Tag must hold a boxed Guid. Any other value, or a null sender, stops here.
        if ((sender as FrameworkElement)?.Tag is not Guid productId)
        {
            ShowWorkflowMessage("Перемещение", "Выберите товар в строке витрины.");
            return;
        }
        var product = products.FirstOrDefault(item => item.Id == productId);
        // Storage stock is whatever part of the total is not already counted on the floor.
        var availableStorage = TotalStock(productId) - SalesFloorQuantity(productId);
        if (product is null || availableStorage <= 0)
        {
            ShowWorkflowMessage("Нельзя переместить", "На складе нет доступного остатка.");
            return;
        }
        var target = product.RetailUnit.Code;
        var base10 = IxrotoMeasurement.Round10(availableStorage / product.BaseQuantityPerRetailUnit);
        // Only whole units move. Example: if base10 is 25, units is floor(2.5) = 2.
        var units = decimal.Floor(base10 / 10m);
        if (units <= 0)
        {
            ShowWorkflowMessage("Минимальное перемещение", "Перемещение выполняется только целыми видимыми единицами, которых нет в наличии.");
            return;
        }
        // The form fields are filled before the dialog, so they stay filled even if the user
        // cancels.
        UnitComboBox.SelectedItem = product;
        QuantityTextBox.Text = units.ToString(CultureInfo.InvariantCulture);
        // The shown remainder divides availableStorage by BaseQuantityPerRetailUnit, as units
        // above does. The two figures are in the same scale.
        var memo = new TextBox { Text = $"Витрина: +{units:0.0} {target}; остаток {availableStorage / product.BaseQuantityPerRetailUnit:0.000} {target}", IsReadOnly = true };
        var confirmed = await ConfirmAsync("Переместить на витрину?", memo);
        if (!confirmed) return;
        await RecordTransferAsync(StockLocation.SalesFloor, StockLocation.Storage, units, null, "Перемещение склад → витрина", Guid.Parse("31000000-0000-0000-0000-000000000401"));
    }

    /// <summary>
    /// Today is the UTC date, so receipts near local midnight can fall on the neighbouring day.
    /// </summary>
    private void RefreshDashboardRows()
    {
        var today = DateOnly.FromDateTime(DateTimeOffset.UtcNow.Date);
        var daily = reportService.DailySales(today, completedSales);
        var cashiers = users.Count(x => x.StoreId == storeId && x.IsActive && x.Role == UserRole.Cashier);
        // Stock sums lot quantities, so a product with no lots counts as 0. At most 8 products at
        // or below 5 base units are kept, lowest first.
        var lowStock = products.Select(product => new
        {
            Product = product,
            Stock = lots.Where(lot => lot.ProductId == product.Id).Sum(lot => lot.QuantityBase)
        }).Where(x => x.Stock <= 5).OrderBy(x => x.Stock).Take(8).ToList();

        // Cards are rebuilt from scratch, and the order of the Add calls is their display order.
        DashboardMetrics.Clear();
        DashboardMetrics.Add(new("Выручка сегодня", $"{daily.NetSales.Amount:0.00} TJS", "по оплаченным чекам", "Revenue"));
        DashboardMetrics.Add(new("Продажи", daily.ReceiptCount.ToString(CultureInfo.InvariantCulture), "чеков сегодня", "Sales"));
        DashboardMetrics.Add(new("Товары", products.Count.ToString(CultureInfo.InvariantCulture), "наименований", "Products"));
        // The count comes from the list trimmed to 8, so it never exceeds 8.
        DashboardMetrics.Add(new("Низкий остаток", lowStock.Count.ToString(CultureInfo.InvariantCulture), "товаров до 5 баз. ед.", "LowStock"));
        DashboardMetrics.Add(new("Кассиры", cashiers.ToString(CultureInfo.InvariantCulture), "активных аккаунтов", "Cashiers"));
        // Shows the last cached pending-sync count; nothing is queried here.
        DashboardMetrics.Add(new("Pending sync", lastKnownPendingSyncCount.ToString(CultureInfo.InvariantCulture), "ожидает отправки", "Sync"));

        DashboardRecentSales.Clear();
        // Lists the eight most recent sales. Each row is titled by its first line's product name
        // and its time is shown in local time.
        foreach (var sale in completedSales.OrderByDescending(x => x.CompletedAtUtc).Take(8))
        {
            var firstLine = sale.Lines.FirstOrDefault();
            var total = SafeSaleTotal(sale);
            DashboardRecentSales.Add(new(
                sale.CompletedAtUtc.LocalDateTime.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture),
                firstLine?.ProductNameRu ?? "Чек",
                $"{sale.Lines.Count} поз.",
                $"{total.Total:0.00} {total.Currency}"));
        }
        // A placeholder row keeps the list from appearing empty.
        if (DashboardRecentSales.Count == 0)
            DashboardRecentSales.Add(new("-", "Продаж пока нет", "0", "0.00 TJS"));

        DashboardLowStock.Clear();
        foreach (var row in lowStock)
            DashboardLowStock.Add(new(
                row.Product.Sku,
                row.Product.NameRu,
                $"{row.Stock:0.###}",
                NextExpiration(row.Product.Id)?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "нет партии"));
        if (DashboardLowStock.Count == 0)
            DashboardLowStock.Add(new("-", "Критичных остатков нет", "-", "-"));
    }

    private void RefreshSupplierRows()
    {
        // The selected id is captured before Clear, which empties the list and drops the
        // selection.
        var selectedId = SupplierList?.SelectedItem is SupplierRow selected ? selected.Supplier.Id : (Guid?)null;
        SupplierRows.Clear();
        foreach (var supplier in suppliers.OrderBy(x => x.Name))
            SupplierRows.Add(new SupplierRow(
                supplier,
                supplierItems.Count(x => x.SupplierId == supplier.Id && x.IsActive)));
        // Restores the previous supplier by id, or falls back to the first row once it is gone.
        if (SupplierRows.Count > 0 && SupplierList is not null)
            SupplierList.SelectedItem = SupplierRows.FirstOrDefault(x => x.Supplier.Id == selectedId) ?? SupplierRows[0];
        RefreshSupplierItemRows();
    }

    private void RefreshSupplierItemRows()
    {
        SupplierItemRows.Clear();
        // Falls back to the alphabetically first supplier when the list has no selection or does
        // not exist yet.
        var supplier = SupplierList?.SelectedItem is SupplierRow row ? row.Supplier : suppliers.OrderBy(x => x.Name).FirstOrDefault();
        if (supplier is null)
        {
            // Payable rows are refreshed even when there is no supplier, so the dependent view
            // still updates.
            RefreshSupplierPayableRows();
            return;
        }
        foreach (var item in supplierItems
                     .Where(x => x.SupplierId == supplier.Id && x.IsActive)
                     .Where(SupplierItemMatchesFilter)
                     .OrderBy(x => x.ProductNameRu))
            SupplierItemRows.Add(new SupplierItemRow(supplier, item));
        RefreshSupplierPayableRows();
    }

    /// <summary>
    /// An empty or whitespace filter passes every item. Otherwise the item matches if any non-empty
    /// field contains the filter text, ignoring case.
    /// </summary>
    private bool SupplierItemMatchesFilter(SupplierCatalogItem item)
    {
        if (string.IsNullOrWhiteSpace(supplierItemFilter)) return true;
        var product = products.FirstOrDefault(x => x.Id == item.ProductId);
        var supplier = suppliers.FirstOrDefault(x => x.Id == item.SupplierId);
        return new[]
            {
                item.ProductNameRu, supplier?.Name, product?.NameRu, product?.Sku, product?.Barcode,
                product?.Manufacturer, product?.Dosage, product?.Category,
                item.PurchasePrice.Amount.ToString("0.##", CultureInfo.InvariantCulture)
            }
            .Any(value => !string.IsNullOrWhiteSpace(value) &&
                          value.Contains(supplierItemFilter, StringComparison.OrdinalIgnoreCase));
    }

    private void SupplierItemSearch_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Every text change rebuilds the item rows at once.
        supplierItemFilter = sender.Text;
        RefreshSupplierItemRows();
    }

    /// <summary>
    /// Invoices are listed newest first. A row's total is quantity times unit cost, summed over
    /// lines. Example: 10 × 2.5 + 4 × 1 = 29.
    /// </summary>
    private void RefreshPurchaseRows()
    {
        PurchaseRows.Clear();
        foreach (var invoice in purchaseInvoices.OrderByDescending(x => x.CreatedAtUtc))
        {
            var supplier = suppliers.FirstOrDefault(x => x.Id == invoice.SupplierId)?.Name ?? "Поставщик";
            var total = invoice.Lines.Sum(x => x.QuantityBase * x.UnitCost.Amount);
            var qty = invoice.Lines.Sum(x => x.QuantityBase);
            PurchaseRows.Add(new PurchaseRow(invoice, supplier, total, qty));
        }
        // The summary text is skipped while PurchaseSummaryLabel is null.
        if (PurchaseSummaryLabel is not null)
            PurchaseSummaryLabel.Text = PurchaseSummaryText();
    }

    private string PurchaseSummaryText()
    {
        if (purchaseInvoices.Count == 0)
            return "Накладных пока нет. Выберите поставщика и создайте первую закупку — товар поступит на склад.";
        // Uses the same quantity-times-cost sum as the rows, taken over all invoices.
        var total = purchaseInvoices.Sum(i => i.Lines.Sum(l => l.QuantityBase * l.UnitCost.Amount));
        return $"Накладных: {purchaseInvoices.Count} · общая закупка {total:0.00} TJS. Новый приход поступает на склад и появляется в кассе после перемещения на витрину.";
    }
}
