namespace Ixroto.Application;

/// <summary>
/// The local sync outbox of one store: events still to send, events the server refused, and when
/// an event was last accepted (null before the first sync).
/// </summary>
public sealed record PendingSyncSummary(int PendingCount, int FailedCount, DateTimeOffset? LastSyncedAtUtc);
