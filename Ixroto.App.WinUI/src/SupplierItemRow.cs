/*
 * Pairs a supplier with one of its catalog items for display, formatting the purchase price with
 * its currency both on its own and after the product name.
 */
using Ixroto.Domain.Inventory;

namespace Ixroto.App.WinUI;

public sealed class SupplierItemRow
{
    public SupplierItemRow(Supplier supplier, SupplierCatalogItem item)
    {
        Supplier = supplier;
        Item = item;
    }

    public Supplier Supplier { get; }
    public SupplierCatalogItem Item { get; }
    public string ProductName => Item.ProductNameRu;
    public string SupplierName => Supplier.Name;
    public string PurchasePriceText => $"{Item.PurchasePrice.Amount:0.00} {Item.PurchasePrice.Currency}";
    public string DisplayText => $"{Item.ProductNameRu} · закупка {Item.PurchasePrice.Amount:0.00} {Item.PurchasePrice.Currency}";
}
