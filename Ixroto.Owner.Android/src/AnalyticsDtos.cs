namespace Ixroto.Owner.Android;

/// <summary>
/// The chain's analytics for the ERP dashboard (GET /api/erp/analytics/summary?days=). Collection
/// is set while the network is still gathering its first days of data.
/// </summary>
public sealed record AnalyticsSummaryResponse(
    int Days,
    AnalyticsTotalsDto Totals,
    List<AnalyticsStoreDto> Stores,
    CollectionProgressDto? Collection = null);

/// <summary>ConversionPct is receipts per visitor in percent, null without a visitor camera.</summary>
public sealed record AnalyticsTotalsDto(
    decimal Revenue,
    int Receipts,
    decimal AvgReceipt,
    int? Visitors,
    double? ConversionPct);

/// <summary>
/// ReceiptsByHour and VisitorsByHour hold one value per hour of the day; VisitorsByHour is null
/// without a visitor camera.
/// </summary>
public sealed record AnalyticsStoreDto(
    Guid StoreId,
    string Name,
    string Type,
    decimal Revenue,
    int Receipts,
    decimal AvgReceipt,
    int Visitors,
    double? ConversionPct,
    List<AnalyticsDayDto> RevenueByDay,
    List<int> ReceiptsByHour,
    List<int>? VisitorsByHour,
    List<AnalyticsTopProductDto> TopProducts,
    List<AnalyticsStaffDto> Staff);

public sealed record AnalyticsDayDto(DateOnly Day, decimal Revenue, int Receipts);

public sealed record AnalyticsTopProductDto(Guid ProductId, string Name, decimal Qty, decimal Revenue);

public sealed record AnalyticsStaffDto(Guid UserId, string Name, decimal Revenue, int Receipts, decimal AvgReceipt, double? ReceiptsPerVisitor);
