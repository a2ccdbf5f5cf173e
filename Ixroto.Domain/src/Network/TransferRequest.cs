/*
 * Positional record of a transfer between a business's source and destination stores, with status,
 * requester, nullable acceptance time and user, and lines.
 */
namespace Ixroto.Domain.Network;

public sealed record TransferRequest(
    Guid Id,
    Guid BusinessId,
    Guid SourceStoreId,
    Guid DestinationStoreId,
    TransferStatus Status,
    DateTimeOffset RequestedAtUtc,
    Guid RequestedByUserId,
    DateTimeOffset? AcceptedAtUtc,
    Guid? AcceptedByUserId,
    IReadOnlyList<TransferLine> Lines);
