// Stand-in for the Ixroto central server, which is not in this repo: what the owner phone app's
// inventory routes (MobileInventoryRoutes.cs) keep in a store's mobile data beside its catalogue —
// product photos and categories, the stock movements they book, the goods receipts (with the
// supplier debt they ask for) and the answers given to requests the phone may send again.
namespace Ixroto.Stubs.CentralServer;

public sealed partial class MobileStore
{
    /// <summary>Product photos (JPEG) by product id.</summary>
    public Dictionary<Guid, byte[]> ProductImages { get; } = [];

    /// <summary>The category the phone gave a product; the phone's product shape carries none.</summary>
    public Dictionary<Guid, string> ProductCategories { get; } = [];

    /// <summary>Stock booked in or out by the inventory routes; sales are read from <see cref="Sales"/>.</summary>
    public List<MobileMovement> Movements { get; } = [];

    /// <summary>
    /// Deliveries booked from supplier invoices and imports, by receipt id. One with CreatePayable
    /// is owed to its supplier: Total is the purchase sum.
    /// </summary>
    public Dictionary<Guid, MobileGoodsReceipt> GoodsReceipts { get; } = [];

    /// <summary>The answer already given to a request carrying this key (stock intake, correction).</summary>
    public Dictionary<Guid, object> Replies { get; } = [];

    /// <summary>The product of this store; 404 for another.</summary>
    public MobileProduct Product(Guid productId) =>
        Products.TryGetValue(productId, out var product) ? product : throw new ApiError(404, $"Товар {productId} не найден в этой аптеке.");

    /// <summary>What the store's lots hold of a product, in base units (as the phone counts it).</summary>
    public decimal HeldInLots(Guid productId) => Lots.Values.Where(l => l.ProductId == productId).Sum(l => l.QuantityBase);

    /// <summary>
    /// How much of the held stock lies on the sales floor: completed moves to it less those from it,
    /// kept between 0 and what the lots hold (as the phone's snapshot counts it).
    /// </summary>
    public decimal OnSalesFloor(Guid productId)
    {
        var moved = StockTransfers.Values.Where(t => t.ProductId == productId && t.Status == TransferStatus.Completed)
            .Sum(t => (t.ToLocation == StockLocation.SalesFloor ? t.QuantityBase : 0m) - (t.FromLocation == StockLocation.SalesFloor ? t.QuantityBase : 0m));
        return Math.Clamp(moved, 0m, HeldInLots(productId));
    }
}

/// <summary>One booking of stock; QuantityBase is negative when stock goes out. Reason is Purchase or Correction.</summary>
public sealed record MobileMovement(Guid Id, Guid ProductId, Guid? LotId, decimal QuantityBase, string Reason, DateTimeOffset OccurredAtUtc, string? Note);

public sealed record MobileGoodsReceipt(
    Guid Id, Guid SupplierId, string SupplierName, string InvoiceNumber, DateOnly InvoiceDate, decimal Total, bool CreatePayable, string? Note,
    Guid ReceivedByUserId, DateTimeOffset ReceivedAtUtc);
