/*
 * Labels a product for selection. The POS price is the first sellable unit's price, or the base
 * price when no unit is sellable.
 */
using Ixroto.Domain.Inventory;

namespace Ixroto.App.WinUI;

public sealed class InvoiceProductChoice
{
    public InvoiceProductChoice(Product product)
    {
        Product = product;
    }

    public Product Product { get; }
    public string DisplayText => $"{Product.NameRu} · POS {(Product.Units.FirstOrDefault(x => x.IsSellable)?.Price.Amount ?? Product.BasePrice.Amount):0.00} TJS · {Product.Manufacturer}";
}
