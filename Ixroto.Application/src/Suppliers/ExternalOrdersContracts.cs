/*
 * Request and response records for external orders: create requests carry a recipient and lines,
 * and returned orders add status, currency, total and timestamps.
 */
namespace Ixroto.Application.Suppliers;

/// <summary>
/// Name and barcode may be null on input, unlike the non-null strings of the returned line.
/// </summary>
public sealed record ExternalOrderLineRequest(
    string? ProductName,
    string? Barcode,
    decimal QuantityBase,
    decimal UnitPrice);

public sealed record CreateExternalOrderRequest(
    Guid RecipientId,
    string? Note,
    List<ExternalOrderLineRequest> Lines);

public sealed record ExternalOrderLineDto(
    Guid Id,
    string ProductName,
    string Barcode,
    decimal QuantityBase,
    decimal UnitPrice);

public sealed record ExternalOrderDto(
    Guid Id,
    Guid RecipientId,
    string RecipientName,
    string Status,
    string? Note,
    string Currency,
    decimal Total,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? DeliveredAtUtc,
    List<ExternalOrderLineDto> Lines);
