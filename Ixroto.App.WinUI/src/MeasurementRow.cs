/*
 * Shows one unit of a product with its price, tagged "касса" when the unit is sellable and
 * "скрыто" otherwise.
 */
using Ixroto.Domain.Inventory;

namespace Ixroto.App.WinUI;

public sealed class MeasurementRow
{
    public MeasurementRow(Product product, ProductUnit unit)
    {
        Product = product;
        Unit = unit;
    }

    public Product Product { get; }
    public ProductUnit Unit { get; }
    public string DisplayText => $"[{(Unit.IsSellable ? "касса" : "скрыто")}] {Unit.DisplayNameRu}: {Unit.Price.Amount:0.00} {Unit.Price.Currency}";
}
