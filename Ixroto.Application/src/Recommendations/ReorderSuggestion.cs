namespace Ixroto.Application.Recommendations;

/// <summary>Why a product shows up on the reorder list.</summary>
public enum ReorderFlag
{
    /// <summary>Out of stock, or the stock runs out before a new delivery could arrive.</summary>
    Stockout,

    /// <summary>The last weeks sell clearly faster than the weeks before.</summary>
    TrendingUp,

    /// <summary>Stock that will not sell before its expiry date, or is already expired.</summary>
    NearExpiry,

    /// <summary>Stock on the shelf with no sale for a long time.</summary>
    DeadStock,

    /// <summary>The order was cut so it can sell within the product's usual shelf life.</summary>
    ShelfLifeLimited
}

/// <summary>Base units of one product sold on one local day.</summary>
public sealed record DailySalesPoint(DateOnly Day, double QuantityBase);

/// <summary>
/// The rules of the reorder calculation, in days: an order covers CoverDays of forecast sales;
/// stock lasting less than LeadTimeDays runs out before a delivery; the forecast looks back
/// HistoryDays (at least MinHistoryDays, so one early sale is not taken as a daily rate) and
/// calls a product trending when its last TrendDays sell TrendRatio times faster than before.
/// Stock expiring within NearExpiryDays that will not sell by then is flagged, and so is stock
/// with no sale for DeadStockDays. An order is kept sellable ShelfLifeReserveDays before expiry.
/// </summary>
public sealed record ReorderPolicy(
    int CoverDays,
    int LeadTimeDays,
    int HistoryDays,
    int MinHistoryDays,
    int TrendDays,
    double TrendRatio,
    int NearExpiryDays,
    int DeadStockDays,
    int ShelfLifeReserveDays)
{
    public static ReorderPolicy Default { get; } = new(
        CoverDays: 14,
        LeadTimeDays: 3,
        HistoryDays: 90,
        MinHistoryDays: 7,
        TrendDays: 14,
        TrendRatio: 1.5,
        NearExpiryDays: 60,
        DeadStockDays: 60,
        ShelfLifeReserveDays: 30);
}

/// <summary>
/// One product's line on the reorder list. Quantities are in base units (SuggestedQtyPacks whole
/// purchase packs); prices are per base unit and EstimatedCost is the order at CostPriceTjs.
/// SupplierId is null when no supplier lists the product. UrgencyScore runs 0-100 and Priority is
/// its text ("Critical", "High", "Medium", "Low"), as on the ERP's replenishment lines.
/// </summary>
public sealed record ReorderSuggestion(
    Guid ProductId,
    string Name,
    Guid? SupplierId,
    string? SupplierName,
    double SuggestedQtyBase,
    int SuggestedQtyPacks,
    decimal CostPriceTjs,
    decimal SalesPriceTjs,
    double EstimatedCost,
    double DaysOfStockLeft,
    double UrgencyScore,
    string Priority,
    IReadOnlyList<ReorderFlag> Flags,
    IReadOnlyList<string> ReasonText);
