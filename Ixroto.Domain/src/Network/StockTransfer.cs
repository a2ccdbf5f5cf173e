/*
 * Records a move of one product's base-unit quantity between two stock locations; the creator and
 * the completion time are optional.
 */
namespace Ixroto.Domain.Network;

public sealed record StockTransfer(
    Guid Id,
    Guid StoreId,
    Guid ProductId,
    string ProductNameRu,
    StockLocation FromLocation,
    StockLocation ToLocation,
    decimal QuantityBase,
    TransferStatus Status,
    DateTimeOffset CreatedAtUtc,
    Guid? CreatedByUserId,
    DateTimeOffset? CompletedAtUtc);
