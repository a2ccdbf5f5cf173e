// Stand-in for the Ixroto central server, which is not in this repo: what the owner phone app's
// "More" routes (MobileMoreRoutes.cs) keep beside the rest — the draft supplier orders the
// advisor's reorder list creates.
namespace Ixroto.Stubs.CentralServer;

public sealed partial class MobileStore
{
    /// <summary>Draft orders to a supplier of this store, created from the advisor's reorder list.</summary>
    public Dictionary<Guid, AdvisorOrder> AdvisorOrders { get; } = [];
}

public sealed record AdvisorOrderLine(Guid ProductId, string ProductName, decimal QuantityBase, decimal UnitPrice);

/// <summary>A draft order to one of the store's suppliers; it waits there until goods are received.</summary>
public sealed record AdvisorOrder(
    Guid Id, Guid StoreId, Guid SupplierId, string SupplierName, IReadOnlyList<AdvisorOrderLine> Lines, Guid CreatedByUserId, DateTimeOffset CreatedAtUtc)
{
    public decimal Total => Lines.Sum(l => l.QuantityBase * l.UnitPrice);
}
