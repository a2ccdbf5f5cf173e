using Ixroto.Domain;

namespace Ixroto.Application.Sync;

/// <summary>
/// One row of the local sync_outbox as it travels to the server. IdempotencyKey lets the server
/// drop an event it has already processed.
/// </summary>
public sealed record SyncEventEnvelope(
    Guid Id,
    Guid StoreId,
    Guid SessionId,
    SyncEventType Type,
    string AggregateType,
    Guid AggregateId,
    string PayloadJson,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc);
