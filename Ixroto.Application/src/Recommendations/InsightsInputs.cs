namespace Ixroto.Application.Recommendations;

/// <summary>
/// One product over the insights window: sales revenue and cost of goods sold, base units sold,
/// stock on hand with its value, and days since its last sale (999 when none in the window).
/// </summary>
public sealed record ProductAggregate(
    Guid ProductId,
    string Name,
    double Revenue,
    double Cogs,
    double UnitsSoldBase,
    double QtyOnHand,
    double StockValue,
    int DaysSinceLastSale);

/// <summary>A lot expiring soon: base units, cost per base unit, days left (0 once expired).</summary>
public sealed record NearExpiryItem(Guid ProductId, string Name, decimal QuantityBase, decimal UnitCost, int DaysLeft);

/// <summary>Stock with no sale in the window, and its value at cost.</summary>
public sealed record DeadStockItem(Guid ProductId, string Name, double QtyOnHand, double StockValue, int DaysSinceLastSale);

/// <summary>One cashier's sales over the window.</summary>
public sealed record CashierBasket(Guid CashierId, decimal Revenue, int Receipts);

/// <summary>Revenue and receipts of one weekday (0 = Sunday, as DayOfWeek) over the window.</summary>
public sealed record WeekdayRevenue(int DayOfWeek, double Revenue, int Receipts);

/// <summary>
/// A product several suppliers offer: the average and the cheapest purchase price, who offers the
/// cheapest, and the base units a year the till sells at its current pace.
/// </summary>
public sealed record SupplierPriceDelta(
    Guid ProductId,
    string ProductName,
    double AveragePrice,
    double CheapestPrice,
    string CheapestSupplierName,
    double AnnualUnits);

/// <summary>A customer debt unpaid for at least the window: what remains and its age in days.</summary>
public sealed record OverdueDebt(Guid DebtId, string DebtorName, double Remaining, int DaysOutstanding);

/// <summary>Receipts completed in one UTC hour.</summary>
public sealed record ReceiptHourPoint(DateTimeOffset HourUtc, int Receipts);

/// <summary>
/// What the insights are computed from, as the till gathers it for the WindowDays ending on
/// AsOfDay. Money is in CurrencyCode. The visitor and receipt hour series come together, from the
/// door camera's counter, or are both null. Stockouts and CategoryRevenue are not gathered by the
/// till yet and stay null.
/// </summary>
public sealed record InsightsInputs(
    DateOnly AsOfDay,
    int WindowDays,
    double TotalRevenue,
    double TotalCogs,
    IReadOnlyList<ProductAggregate> Products,
    IReadOnlyList<NearExpiryItem> NearExpiry,
    IReadOnlyList<DeadStockItem> DeadStock,
    IReadOnlyList<CashierBasket> Baskets,
    IReadOnlyList<SupplierPriceDelta> Suppliers,
    IReadOnlyList<WeekdayRevenue> WeekdayRevenue,
    double DebtTotalOutstanding,
    IReadOnlyList<OverdueDebt> Overdue,
    string CurrencyCode,
    IReadOnlyList<Guid>? Stockouts,
    IReadOnlyDictionary<string, double>? CategoryRevenue,
    IReadOnlyList<VisitorHourPoint>? VisitorDwellHours,
    IReadOnlyList<ReceiptHourPoint>? ReceiptHourSeries);
