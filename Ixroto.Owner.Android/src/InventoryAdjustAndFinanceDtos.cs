/*
 * Immutable records carrying an inventory adjustment request and its result, a queued goods
 * receipt stamped with its creation time, and a point-in-time finance summary.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Ixroto.Owner.Android;

public sealed record PendingReceipt(Guid Id, GoodsReceiptRequest Request, DateTimeOffset CreatedAtUtc);

/// <summary>
/// MovementId defaults to null, so callers can build a request without supplying one.
/// </summary>
public sealed record InventoryAdjustRequest(
    Guid StoreId,
    Guid ProductId,
    Guid LotId,
    decimal QuantityDeltaBase,
    string Reason,
    string Note,
    Guid? MovementId = null);

public sealed record InventoryAdjustResult(
    Guid MovementId,
    string Message);

public sealed record FinanceSummaryDto(
    DateTimeOffset GeneratedAtUtc,
    decimal CustomerDebtTotal,
    decimal SupplierDebtTotal,
    decimal ManualIncome,
    decimal ManualExpense,
    string Currency);
