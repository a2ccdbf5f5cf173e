/*
 * Turns recent sales and stock data into reorder recommendations and business insights.
 * ComputeRecommendations is static and uses only its arguments: it builds per-product daily
 * demand, passes it to ReorderEngine, groups the suggestions into supplier buckets and counts
 * their flags, then adds insights and a summary digest.
 */
using Ixroto.Application.Recommendations;
using Ixroto.Domain;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Security;
using Microsoft.UI.Xaml;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Insights use a 30-day window inside the 60-day history passed below.
    /// </summary>
    private const int RecoInsightsWindowDays = 30;
    private List<Product> products = [];

    private List<Supplier> suppliers = [];

    private List<SupplierCatalogItem> supplierItems = [];

    private List<InventoryLot> lots = [];

    private List<UserAccount> users = [];

    private static RecoResult ComputeRecommendations(DateOnly asOf, IReadOnlyList<Product> products, IReadOnlyList<Supplier> suppliers, IReadOnlyList<SupplierCatalogItem> supplierItems, IReadOnlyList<InventoryLot> lots, IReadOnlyList<SaleTransaction> sales, IReadOnlyList<UserAccount> users, IReadOnlyList<CustomerDebtAccount> debts, IReadOnlyList<VisitorHourPoint> visitorHours)
    {
        // Subtracting 89 days gives a 90-day window that includes asOf itself; for example, asOf
        // March 31 in a non-leap year starts the window on January 1.
        var reorderFrom = asOf.AddDays(-89);
        // Only product lines count, and each is dated by its sale's local completion day; sales of
        // 3 and 2 units on one day become one point of 5.
        var demandHistory = sales
            .SelectMany(t => t.Lines.Where(l => l.Kind == SaleLineKind.Product).Select(l => (l.ProductId, Date: DateOnly.FromDateTime(t.CompletedAtUtc.LocalDateTime), l.QuantityBase)))
            .Where(x => x.Date >= reorderFrom)
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<DailySalesPoint>)g.GroupBy(x => x.Date).Select(d => new DailySalesPoint(d.Key, (double)d.Sum(x => x.QuantityBase))).ToList());

        var reorderResult = ReorderEngine.Build(products, suppliers, supplierItems, lots, demandHistory, ReorderPolicy.Default, asOf);
        // Zero-quantity suggestions stay if flagged, so problems such as a missing supplier still
        // appear.
        var reorderSuggestions = reorderResult
            .Where(s => s.SuggestedQtyBase > 0 || s.Flags.Count > 0)
            .ToList();
        // Buckets are ranked by their most urgent item, then by higher total cost.
        var buckets = reorderSuggestions
            .GroupBy(s => s.SupplierId)
            .Select(g =>
            {
                // Ties in urgency go to the item with fewer days of stock left.
                var itemsInBucket = g.OrderByDescending(s => s.UrgencyScore).ThenBy(s => s.DaysOfStockLeft).ToList();
                // The first non-blank supplier name is used, otherwise a fixed "no supplier"
                // label.
                var name = g.Select(s => s.SupplierName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "Без поставщика";
                return new RecoOrderGroup(g.Key, name, itemsInBucket, itemsInBucket.Sum(i => i.EstimatedCost));
            })
            .OrderByDescending(grp => grp.Items.Count == 0 ? 0 : grp.Items.Max(i => i.UrgencyScore))
            .ThenByDescending(grp => grp.TotalCost)
            .ToList();
        var summary = new RecoSummary(
            OrdersReady: reorderSuggestions.Count(s => s.SuggestedQtyPacks > 0),
            TotalCost: reorderSuggestions.Sum(s => s.EstimatedCost),
            NeedsConfirmCount: reorderSuggestions.Count(s => s.Flags.Contains(ReorderFlag.NeedsConfirm)),
            NoSupplierCount: reorderSuggestions.Count(s => s.Flags.Contains(ReorderFlag.NoSupplier)),
            NoCostCount: reorderSuggestions.Count(s => s.Flags.Contains(ReorderFlag.NoCost)),
            IsLowConfidenceCount: reorderSuggestions.Count(s => s.Flags.Contains(ReorderFlag.IsLowConfidence)));
        var insights = BusinessInsights.Generate(
            BuildInsightsInputs(asOf, products, suppliers, supplierItems, lots, sales, users, debts, visitorHours),
            historyDays: 60,
            windowDays: RecoInsightsWindowDays);
        // This summary gets the unfiltered reorder result, not the filtered suggestions.
        var recoSummary = RecommendationSummary.Build(
            reorderResult,
            insights,
            currencyIso: "TJS",
            top: 5);
        return new RecoResult(buckets, summary, insights, recoSummary);
    }
}
