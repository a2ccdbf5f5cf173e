/*
 * Immutable report row pairing a product with a base-unit quantity and its movement reason.
 */
namespace Ixroto.Domain.Reports;

public sealed record InventoryMovementReport(
    Guid ProductId,
    string ProductNameRu,
    decimal QuantityBase,
    InventoryMovementReason Reason);
