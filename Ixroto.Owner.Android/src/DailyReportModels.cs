/*
 * Immutable positional records describing finance entries, a request for creating one, and
 * completed sales that each hold a list of line records.
 */
using System;
using System.Collections.Generic;

namespace Ixroto.Owner.Android;

public sealed record FinanceEntryDto(
    Guid Id,
    Guid StoreId,
    string Kind,
    string Category,
    decimal Amount,
    string Currency,
    string? Note,
    DateTimeOffset OccurredAtUtc);

/// <summary>
/// Unlike the entry record, this has no Id or Currency, and OccurredAtUtc may be omitted, which
/// leaves it null.
/// </summary>
public sealed record FinanceEntryCreateRequest(
    Guid StoreId,
    string Kind,
    string Category,
    decimal Amount,
    string? Note,
    DateTimeOffset? OccurredAtUtc = null);

public sealed record RecentSaleDto(
    Guid Id,
    DateTimeOffset CompletedAtUtc,
    decimal Total,
    decimal Paid,
    decimal Discount,
    string? PaymentMethod,
    Guid SessionId,
    List<RecentSaleLineDto> Lines);

/// <summary>
/// Each instance sits in the Lines list of one sale record.
/// </summary>
public sealed record RecentSaleLineDto(
    Guid ProductId,
    string ProductName,
    string? Unit,
    decimal Quantity,
    decimal QuantityBase,
    decimal UnitPrice,
    string Kind);
