/*
 * Describes one backup snapshot: its store, reason, creation time, path and item counts.
 */
namespace Ixroto.Domain.Network;

public sealed record BackupSnapshotMetadata(
    string Id,
    Guid StoreId,
    string Reason,
    DateTimeOffset CreatedAtUtc,
    string Path,
    int ProductCount,
    int LotCount,
    int SaleCount,
    int PendingOutboxCount);
