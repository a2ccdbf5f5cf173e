/*
 * Positional record giving one store's sync timestamps, pending operation count, status and
 * optional alert.
 */
namespace Ixroto.Domain.Network;

public sealed record PharmacySyncHealth(
    Guid StoreId,
    DateTimeOffset? LastOnlineAtUtc,
    DateTimeOffset? LastSyncAtUtc,
    int PendingOperationCount,
    SyncConnectionStatus Status,
    string? Alert);
