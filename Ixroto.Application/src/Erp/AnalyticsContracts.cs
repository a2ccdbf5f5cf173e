namespace Ixroto.Application.Erp;

/// <summary>
/// Network summary over PeriodDays. The best and worst store ids and names are null when there is
/// no store to rank.
/// </summary>
public sealed record ChainSummaryDto(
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
    List<ChainStoreSummaryDto> Stores);

public sealed record ChainStoreSummaryDto(
    Guid StoreId,
    string Name,
    string Type,
    decimal RevenueToday,
    decimal RevenuePeriod,
    int ReceiptsCount,
    int LowStockCount,
    int ExpiringSoonCount,
    int StaffCount);

/// <summary>
/// Analytics over the last Days days. Collection is set while the network is still gathering its
/// first days of data.
/// </summary>
public sealed record ErpAnalyticsSummaryDto(
    int Days,
    ErpAnalyticsTotalsDto Totals,
    List<ErpAnalyticsStoreDto> Stores,
    ErpAnalyticsCollectionDto? Collection = null);

/// <summary>
/// ConversionPct is receipts per visitor in percent, null without a visitor-counting camera.
/// </summary>
public sealed record ErpAnalyticsTotalsDto(
    decimal Revenue,
    int Receipts,
    decimal AvgReceipt,
    int Visitors,
    double? ConversionPct);

/// <summary>
/// ReceiptsByHour and VisitorsByHour hold one value per hour of the day; VisitorsByHour is null
/// for a store without a visitor-counting camera.
/// </summary>
public sealed record ErpAnalyticsStoreDto(
    Guid StoreId,
    string Name,
    string Type,
    decimal Revenue,
    int Receipts,
    int Visitors,
    bool HasVisitorCamera,
    List<ErpAnalyticsDayDto> RevenueByDay,
    List<int> ReceiptsByHour,
    List<int>? VisitorsByHour,
    List<ErpAnalyticsProductDto> TopProducts,
    List<ErpAnalyticsStaffDto> Staff);

public sealed record ErpAnalyticsDayDto(DateOnly Day, decimal Revenue, int Receipts);

/// <summary>
/// TopProducts arrive ranked, best first.
/// </summary>
public sealed record ErpAnalyticsProductDto(Guid ProductId, string Name, decimal Qty, decimal Revenue);

/// <summary>
/// ReceiptsPerVisitor is null without a visitor-counting camera.
/// </summary>
public sealed record ErpAnalyticsStaffDto(
    Guid UserId,
    string Name,
    decimal Revenue,
    int Receipts,
    decimal AvgReceipt,
    double? ReceiptsPerVisitor);

/// <summary>
/// Data collection progress: day DayN of RequiredDays.
/// </summary>
public sealed record ErpAnalyticsCollectionDto(int DayN, int RequiredDays);
