using Ixroto.Application.Sync;

namespace Ixroto.Application;

/// <summary>
/// Pending outbox events of one till session, sent to the server (POST /api/sync/logout sends the
/// last batch before the session signs out).
/// </summary>
public sealed record SyncPushRequest(
    Guid StoreId,
    Guid SessionId,
    string DeviceId,
    IReadOnlyList<SyncEventEnvelope> Events);

/// <summary>
/// Accepted false means the server refused the push; RejectedEventIds lists the events it did not
/// take and Messages says why.
/// </summary>
public sealed record SyncPushResult(
    bool Accepted,
    DateTimeOffset ProcessedAt,
    IReadOnlyList<Guid> RejectedEventIds,
    IReadOnlyList<string> Messages);
