/*
 * Immutable records that hold debt and supplier-payable data, plus the inputs for creating a debt
 * and for a payment amount with an optional note.
 */
using System;

namespace Ixroto.Owner.Android;

/// <summary>
/// RemainingAmount is stored as its own value; the record does not compute it from OriginalAmount
/// and PaidAmount.
/// </summary>
public sealed record DebtDto(
    Guid Id,
    Guid StoreId,
    string StoreName,
    string DebtorName,
    string? DebtorPhone,
    decimal OriginalAmount,
    decimal PaidAmount,
    decimal RemainingAmount,
    string Currency,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ClosedAtUtc
);

/// <summary>
/// SaleId and Note default to null, so callers may leave them out.
/// </summary>
public sealed record DebtCreateRequest(
    Guid StoreId,
    string DebtorName,
    string? DebtorPhone,
    decimal Amount,
    Guid? SaleId = null,
    string? Note = null
);

public sealed record PayableDto(
    Guid Id,
    Guid StoreId,
    string StoreName,
    string SupplierName,
    decimal OriginalAmount,
    decimal PaidAmount,
    decimal RemainingAmount,
    string Currency,
    string Status,
    DateTimeOffset CreatedAtUtc
);

/// <summary>
/// Holds no debt or payable id, so the target must come from elsewhere.
/// </summary>
public sealed record FinancePaymentRequest(
    decimal Amount,
    string? Note = null
);
