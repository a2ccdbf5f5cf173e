using System.Text.Json;

namespace Ixroto.Application.Sessions;

public sealed record StartCashierSessionRequest(
    Guid StoreId,
    Guid SessionId,
    string DeviceId,
    string DeviceName);

/// <summary>
/// The opened session and the server's reference data for the store (raw JSON, may be null).
/// </summary>
public sealed record StartCashierSessionResult(
    CashierSessionDto Session,
    JsonElement? Snapshot = null);

/// <summary>
/// PendingSales is the number of sales still queued on the till.
/// </summary>
public sealed record CashierSessionHeartbeatRequest(
    Guid SessionId,
    int PendingSales);

public sealed record EndCashierSessionRequest(
    Guid SessionId,
    int PendingSales,
    string? Note = null);

/// <summary>
/// ClosedAtUtc is null while the session is open. CloseError holds the reason a close failed.
/// </summary>
public sealed record CashierSessionDto(
    Guid Id,
    Guid StoreId,
    Guid UserId,
    string CashierName,
    string DeviceName,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset? ClosedAtUtc,
    CashierSessionStatus Status,
    int PendingEventCount,
    string? CloseError);

public sealed record CashierAnalyticsDto(
    Guid CashierId,
    string CashierName,
    int SessionCount,
    int ActiveSessionCount,
    TimeSpan WorkedTime,
    TimeSpan Overtime,
    int EarlyCloseCount,
    int FailedSyncCount,
    int SaleCount,
    decimal Revenue,
    decimal Discounts,
    decimal AverageReceipt);

/// <summary>
/// Operation is the operation's name as text, e.g. "Discount" or "OwnerWithdrawal".
/// </summary>
public sealed record SpecialOperationDto(
    Guid SessionId,
    DateTimeOffset OccurredAtUtc,
    string CashierName,
    string Operation,
    string Item,
    decimal Quantity,
    decimal Amount,
    string? Reason);
