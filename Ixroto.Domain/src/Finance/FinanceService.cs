using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;

namespace Ixroto.Domain.Finance;

/// <summary>
/// The store's cash book for a period: sales revenue, the cost of the goods sold, the income and
/// expense entries, and what is left.
/// </summary>
public sealed record FinanceSummary(Money SalesRevenue, Money CostOfGoods, Money ManualIncome, Money ManualExpense, Money Net);

public static class FinanceService
{
    /// <summary>
    /// The purchase cost of one base unit of each product: the average of its lots' unit costs
    /// weighted by their quantity (lots sold out count with weight 1, so a product whose stock is
    /// gone still has a cost).
    /// </summary>
    public static IReadOnlyDictionary<Guid, decimal> UnitCostByProduct(IEnumerable<InventoryLot> lots) =>
        lots.GroupBy(x => x.ProductId).ToDictionary(
            g => g.Key,
            g =>
            {
                var weight = g.Sum(x => Math.Max(x.QuantityBase, 1m));
                return weight == 0m ? 0m : g.Sum(x => x.UnitCost.Amount * Math.Max(x.QuantityBase, 1m)) / weight;
            });

    /// <summary>
    /// Sums the receipts completed and the entries made between fromUtc and toUtc (inclusive):
    /// revenue is the receipts' totals, the cost of goods is the base quantity sold (less returned)
    /// at the unit costs, and Net is revenue − cost + income − expense. Transfers between the
    /// store's own accounts are left out.
    /// </summary>
    public static FinanceSummary Summarize(
        IEnumerable<SaleTransaction> sales,
        IEnumerable<FinanceEntry> entries,
        IReadOnlyDictionary<Guid, decimal> unitCosts,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        string currency)
    {
        var periodSales = sales.Where(x => x.CompletedAtUtc >= fromUtc && x.CompletedAtUtc <= toUtc).ToList();
        var revenue = periodSales.Sum(x => x.Total.Amount);
        var cost = periodSales.SelectMany(x => x.Lines).Sum(line =>
        {
            var unitCost = unitCosts.TryGetValue(line.ProductId, out var value) ? value : 0m;
            return line.Kind switch
            {
                SaleLineKind.Return => -line.QuantityBase * unitCost,
                _ => line.QuantityBase * unitCost
            };
        });
        var periodEntries = entries.Where(x => x.OccurredAtUtc >= fromUtc && x.OccurredAtUtc <= toUtc).ToList();
        var income = periodEntries.Where(x => x.Kind == FinanceEntryKind.Income).Sum(x => x.Amount.Amount);
        var expense = periodEntries.Where(x => x.Kind == FinanceEntryKind.Expense).Sum(x => x.Amount.Amount);
        return new FinanceSummary(
            new Money(Math.Round(revenue, 2), currency),
            new Money(Math.Round(cost, 2), currency),
            new Money(Math.Round(income, 2), currency),
            new Money(Math.Round(expense, 2), currency),
            new Money(Math.Round(revenue - cost + income - expense, 2), currency));
    }
}
