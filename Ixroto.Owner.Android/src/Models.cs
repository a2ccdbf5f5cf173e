/*
 * Immutable records for stock movements and store-to-store transfers, where each transfer row
 * carries its own list of product and lot quantity lines.
 */
namespace Ixroto.Owner.Android;

public sealed record MovementDto(Guid Id, Guid ProductId, string ProductName, Guid? LotId, decimal QuantityBase, string Reason, DateTimeOffset OccurredAtUtc, string? Note);
/// <summary>
/// Status is a raw integer, and the acceptance time and accepting user are nullable.
/// </summary>
public sealed record TransferRow(Guid Id, Guid BusinessId, Guid SourceStoreId, string SourceStoreName, Guid DestinationStoreId, string DestinationStoreName, int Status, DateTimeOffset RequestedAtUtc, Guid RequestedByUserId, DateTimeOffset? AcceptedAtUtc, Guid? AcceptedByUserId, List<TransferLineRow> Lines);
public sealed record TransferLineRow(Guid Id, Guid ProductId, Guid? LotId, decimal QuantityBase);
