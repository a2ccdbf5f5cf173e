/*
 * Immutable records for stock search results and a replenishment plan, where a plan holds a
 * warehouse summary plus per-pharmacy groups of suggested product lines.
 */
using System;
using System.Collections.Generic;

namespace Ixroto.Owner.Android;
/// <summary>
/// NearestExpiry is nullable, so rows may carry no expiry date.
/// </summary>
public sealed record StockSearchRow(Guid ProductId, string Name, Guid StoreId, string StoreName, string StoreType, decimal QuantityBase, DateOnly? NearestExpiry);

public sealed record ReplenishmentLineRow(Guid ProductId, string Name, decimal SuggestQtyBase, decimal PharmacyStock, decimal WarehouseStock, double Urgency, string Priority);

public sealed record ReplenishmentPharmacyRow(Guid PharmacyId, string Name, List<ReplenishmentLineRow> Lines);

public sealed record ReplenishmentSummaryRow(Guid WarehouseId, int PharmacyCount, int LineCount, decimal TotalUnits);

/// <summary>
/// Record equality compares the List members by reference, not by contents.
/// </summary>
public sealed record ReplenishmentPlanRow(ReplenishmentSummaryRow Summary, List<ReplenishmentPharmacyRow> Pharmacies);
