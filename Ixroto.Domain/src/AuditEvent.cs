namespace Ixroto.Domain;

/// <summary>
/// One entry of the store's audit journal (a row of the local audit_events table). Hash chains
/// the entry to the one before it (StableHash.Sha256 of the entry with PreviousHash).
/// </summary>
public sealed record AuditEvent(
    Guid Id,
    Guid StoreId,
    Guid? UserId,
    Guid? SessionId,
    AuditAction Action,
    string EntityType,
    string? EntityId,
    DateTimeOffset OccurredAtUtc,
    string PayloadJson,
    string? PreviousHash,
    string Hash);
