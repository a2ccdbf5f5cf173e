/*
 * Labels a supplier's catalog offer for selection by supplier name and purchase price, and keeps
 * both objects for the caller.
 */
using Ixroto.Domain.Inventory;

namespace Ixroto.App.WinUI;

public sealed class SupplierOfferChoice
{
    public SupplierOfferChoice(Supplier supplier, SupplierCatalogItem item)
    {
        Supplier = supplier;
        Item = item;
    }

    public Supplier Supplier { get; }
    public SupplierCatalogItem Item { get; }
    public string DisplayText => $"{Supplier.Name} · закупка {Item.PurchasePrice.Amount:0.00} {Item.PurchasePrice.Currency}";
}
