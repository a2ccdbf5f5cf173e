/*
 * Immutable records for a chain dashboard summary: chain-wide revenue, receipt, stock and staff
 * totals, the best and worst store, and one row per store.
 */
namespace Ixroto.Owner.Android;

/// <summary>
/// Best and worst store ids and names may be null, but their revenues cannot.
/// </summary>
public sealed record ChainSummaryResponse(
    int StoreCount,
    int PeriodDays,
    decimal TotalRevenueToday,
    decimal TotalRevenuePeriod,
    int TotalReceipts,
    int ChainLowStockCount,
    int ChainExpiringSoonCount,
    int TotalStaff,
    Guid? BestStoreId,
    string? BestStoreName,
    decimal BestStoreRevenue,
    Guid? WorstStoreId,
    string? WorstStoreName,
    decimal WorstStoreRevenue,
    List<ChainStoreSummaryRow> Stores);

public sealed record ChainStoreSummaryRow(
    Guid StoreId,
    string Name,
    string Type,
    decimal RevenueToday,
    decimal RevenuePeriod,
    int ReceiptsCount,
    int LowStockCount,
    int ExpiringSoonCount,
    int StaffCount);
