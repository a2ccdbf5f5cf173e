/*
 * Describes an inventory lot by batch, remaining base quantity, expiry and unit cost, with an
 * optional product for the name.
 */
using Ixroto.Domain.Inventory;

namespace Ixroto.App.WinUI;

public sealed class SupplierReturnLotRow
{
    public SupplierReturnLotRow(InventoryLot lot, Product? product)
    {
        Lot = lot;
        Product = product;
    }

    public InventoryLot Lot { get; }
    public Product? Product { get; }
    /// <summary>
    /// A null product shows the generic "Товар" in place of a name.
    /// </summary>
    public string ProductName => Product?.NameRu ?? "Товар";
    public string ExpiryText => MainWindow.FormatExpirationDate(Lot.ExpirationDate);
    public string DisplayText => $"{ProductName} · партия {Lot.BatchNumber} · остаток {Lot.QuantityBase:0.###} · срок {ExpiryText} · себ. {Lot.UnitCost.Amount:0.00} {Lot.UnitCost.Currency}";
}
