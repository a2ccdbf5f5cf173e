namespace Ixroto.Domain.Inventory;

/// <summary>
/// One received batch of a product with its expiry date; QuantityBase is in the product's base unit.
/// </summary>
public sealed record InventoryLot(
    Guid Id,
    Guid StoreId,
    Guid ProductId,
    string BatchNumber,
    DateOnly ExpirationDate,
    decimal QuantityBase,
    Money UnitCost,
    DateTimeOffset ReceivedAtUtc)
{
    /// <summary>A lot may still be sold on its expiry date and is expired from the day after.</summary>
    public bool IsExpired(DateOnly today) => ExpirationDate < today;
}

public sealed record InventoryMovement(
    Guid Id,
    Guid StoreId,
    Guid ProductId,
    Guid? LotId,
    decimal QuantityBase,
    InventoryMovementReason Reason,
    Guid? SaleId,
    Guid? UserId,
    DateTimeOffset OccurredAtUtc,
    string Note);

public sealed record InventoryDeduction(
    IReadOnlyList<InventoryLot> UpdatedLots,
    IReadOnlyList<InventoryMovement> Movements);

public sealed record InventoryReconciliation(
    Guid Id,
    Guid StoreId,
    Guid ProductId,
    decimal LocalQuantityBase,
    decimal ServerQuantityBase,
    string Reason,
    DateTimeOffset CreatedAtUtc);
