/*
 * Positional record giving one store's minimum and suggested reorder quantities for a product,
 * plus an active flag.
 */
namespace Ixroto.Domain.Network;

public sealed record StockThreshold(
    Guid Id,
    Guid StoreId,
    Guid ProductId,
    decimal MinimumQuantityBase,
    decimal SuggestedReorderQuantityBase,
    bool IsActive);
