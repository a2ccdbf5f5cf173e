namespace Ixroto.Owner.Android;

/// <summary>
/// One line of the till's cart. Quantity is in the chosen unit, QuantityBase in base units;
/// Kind is "Sale" or "Return"; a returned line's total is negative, money paid back.
/// </summary>
public sealed record CartLine(
    Guid ProductId,
    string ProductName,
    string UnitName,
    decimal Quantity,
    decimal UnitPrice,
    decimal QuantityBase,
    string Kind)
{
    public decimal Total => (Kind == "Return" ? -1 : 1) * Quantity * UnitPrice;
}

/// <summary>
/// A sale made on the phone, kept until the server (POST /api/mobile/pos/sales) or the paired
/// desktop till has taken it. SessionId is the cashier shift it belongs to, when one was open.
/// </summary>
public sealed record PendingMobileSale(
    Guid Id,
    Guid StoreId,
    DateTimeOffset CompletedAtUtc,
    IReadOnlyList<CartLine> Lines,
    decimal Total,
    Guid? SessionId,
    decimal Paid,
    string PaymentMethod,
    decimal Discount);

/// <summary>A barcode scanned for the desktop till while it could not be reached.</summary>
public sealed record PendingScan(string Barcode, DateTimeOffset CreatedAtUtc);

/// <summary>A cashier shift start or end recorded offline; Kind is a SessionEventKind value.</summary>
public sealed record PendingSessionEvent(
    Guid SessionId,
    Guid StoreId,
    Guid UserId,
    string DeviceId,
    string DeviceName,
    DateTimeOffset At,
    string Kind);

/// <summary>State of the Wi-Fi link to the desktop till.</summary>
public enum BridgeLinkStatus
{
    Unknown,
    Connected,
    Failed,
    Ok = Connected
}

/// <summary>
/// Outcome of looking for the desktop till: Reason is Connected, FoundByScan, WrongCode, Refused
/// or NotVisible; Host is set when it was reached.
/// </summary>
public sealed record BridgeConnectResult(string Reason, string? Host, string Message);
