/*
 * Checks the recommendations page end to end on fixed data. ReorderEngine.Build turns products,
 * suppliers, price-list offers, lots and daily sales into per-product reorder suggestions.
 * BusinessInsights.Generate turns aggregated figures into ranked advice.
 * RecommendationSummary.Build then combines the preview and the advice, so the summary's totals
 * come from the first two steps' results.
 */
using Ixroto.Application.Recommendations;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;

namespace Ixroto.Tests.Pos;

/// <summary>
/// The recommendations page: the reorder list, the advice and the summary card, as
/// MainWindow.ComputeRecommendations builds them.
/// </summary>
public sealed class InsightsTests
{
    /// <summary>
    /// A fixed as-of date, so lot receipt dates, expiry and sales days are all measured from the
    /// same day.
    /// </summary>
    private static readonly DateOnly AsOf = new(2026, 6, 1);
    private static readonly Guid StoreId = Guid.NewGuid();

    /// <summary>
    /// The base unit is the piece at price; the single sellable box holds boxOf pieces and costs
    /// price × boxOf.
    /// </summary>
    private static Product NewProduct(string name, decimal price, decimal boxOf)
    {
        var id = Guid.NewGuid();
        return new Product(id, StoreId, name, name, null, UnitKind.Piece, Money.Somoni(price), false, null, null, ProductForm.Tablet, StorageCondition.RoomTemperature,
            [new ProductUnit(Guid.NewGuid(), id, UnitKind.Box, "Коробка", boxOf, true, Money.Somoni(price * boxOf))]);
    }

    /// <summary>
    /// Each lot expires a year after AsOf and was received receivedDaysAgo days earlier, at
    /// midnight UTC.
    /// </summary>
    private static InventoryLot Lot(Product product, decimal quantity, decimal cost, int receivedDaysAgo) =>
        new(Guid.NewGuid(), StoreId, product.Id, "B1", AsOf.AddDays(365), quantity, Money.Somoni(cost),
            new DateTimeOffset(AsOf.AddDays(-receivedDaysAgo).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero));

    [Fact]
    public void Fast_seller_is_reordered_from_the_cheapest_supplier_and_dead_stock_and_overdue_debt_become_advice()
    {
        var fast = NewProduct("Парацетамол", 5m, 10m);
        var idle = NewProduct("Витамин C", 8m, 20m);
        var dear = new Supplier(Guid.NewGuid(), StoreId, "Фарм-А", null, null);
        var cheap = new Supplier(Guid.NewGuid(), StoreId, "Фарм-Б", null, null);
        SupplierCatalogItem Offer(Supplier supplier, decimal price) => new(Guid.NewGuid(), StoreId, supplier.Id, fast.Id, fast.NameRu, Money.Somoni(price), true);
        // Two a day for four weeks, 5 left: gone in 2.5 days, before a delivery (3 days).
        var sales = new Dictionary<Guid, IReadOnlyList<DailySalesPoint>>
        {
            [fast.Id] = Enumerable.Range(0, 28).Select(d => new DailySalesPoint(AsOf.AddDays(-d), 2)).ToList()
        };

        // Both suppliers offer the fast seller, at 3 and 2.5; the idle product has no sales entry
        // and 40 units received 90 days ago.
        var preview = ReorderEngine.Build([fast, idle], [dear, cheap], [Offer(dear, 3m), Offer(cheap, 2.5m)],
            [Lot(fast, 5m, 2.5m, 100), Lot(idle, 40m, 1m, 90)], sales, ReorderPolicy.Default, AsOf);

        // 2/day × 14 cover days − 5 in stock = 23, rounded up to boxes of 10.
        var order = Assert.Single(preview, s => s.ProductId == fast.Id);
        // 30 base units is 3 boxes of 10, bought at the cheaper offer: 30 × 2.5 = 75.
        Assert.Equal((30d, 3, (Guid?)cheap.Id, 75d), (order.SuggestedQtyBase, order.SuggestedQtyPacks, order.SupplierId, order.EstimatedCost));
        Assert.Equal(new[] { ReorderFlag.Stockout }, order.Flags);
        var dead = Assert.Single(preview, s => s.ProductId == idle.Id);
        // With no sales, nothing is ordered for the idle product and it is flagged only as dead
        // stock.
        Assert.Equal(0d, dead.SuggestedQtyBase);
        Assert.Equal(new[] { ReorderFlag.DeadStock }, dead.Flags);

        // The inputs are built by hand rather than from the preview: one overdue debt of 300, 45
        // days late, and dead stock worth 40.
        var inputs = new InsightsInputs(AsOf, 30, 1680, 1400,
            [new ProductAggregate(fast.Id, fast.NameRu, 280, 140, 56, 5, 12.5, 0), new ProductAggregate(idle.Id, idle.NameRu, 0, 0, 0, 40, 40, 999)],
            [], [new DeadStockItem(idle.Id, idle.NameRu, 40, 40, 999)], [], [], [], 500,
            [new OverdueDebt(Guid.NewGuid(), "Иванов", 300, 45)], "TJS", null, null, null, null);
        var insights = BusinessInsights.Generate(inputs, historyDays: 60, windowDays: 30);

        // The advice is ordered by impact, so the debt (300) comes before the dead stock (40).
        Assert.Equal(new[] { 300d, 40d }, insights.Select(i => i.EstimatedImpactTjs));
        Assert.Contains("Иванов, 45 дн.", insights[0].Detail);

        var summary = RecommendationSummary.Build(preview, insights, "TJS", 5);
        // One item to reorder at the preview's cost of 75; the opportunity is 300 + 40 = 340.
        Assert.Equal((1, 75d, 340d), (summary.TotalItemsToReorder, summary.TotalOrderCost, summary.TotalOpportunityTjs));
        // The reorder action leads, followed by the two insights.
        Assert.Equal(new[] { SummaryActionKind.Reorder, SummaryActionKind.Insight, SummaryActionKind.Insight }, summary.TopActions.Select(a => a.Kind));
        Assert.StartsWith("Заказать у «Фарм-Б»: 1 поз.", summary.TopActions[0].Title);
    }
}
