/*
 * Holds one inventory lot and its product together with text columns that the caller formats in
 * advance. Only the product name is taken from the product itself.
 */
using Ixroto.Domain.Inventory;

namespace Ixroto.App.WinUI;

public sealed class InventoryRow
{
    public InventoryRow(
        InventoryLot lot,
        Product product,
        string batch,
        string expiration,
        string quantity,
        string measurements)
    {
        Lot = lot;
        Product = product;
        ProductName = product.NameRu;
        Batch = batch;
        Expiration = expiration;
        Quantity = quantity;
        Measurements = measurements;
    }

    public InventoryLot Lot { get; }
    public Product Product { get; }
    /// <summary>
    /// These text properties are settable, so what a row shows can change after it is built while
    /// Lot and Product stay fixed.
    /// </summary>
    public string ProductName { get; set; }
    public string Batch { get; set; }
    public string Expiration { get; set; }
    public string Quantity { get; set; }
    public string Measurements { get; set; }
}
