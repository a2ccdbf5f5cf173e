/*
 * Immutable record of one product batch in a store: expiry date, base-unit quantity and unit cost.
 */
namespace Ixroto.Owner.Android;

public sealed record LotDto(
    Guid Id,
    Guid StoreId,
    Guid ProductId,
    string BatchNumber,
    DateOnly ExpirationDate,
    decimal QuantityBase,
    MoneyDto UnitCost,
    DateTimeOffset ReceivedAtUtc);
