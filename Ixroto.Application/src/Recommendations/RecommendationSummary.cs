using System.Globalization;

namespace Ixroto.Application.Recommendations;

public enum SummaryActionKind
{
    /// <summary>Place an order with one supplier.</summary>
    Reorder,

    /// <summary>Act on one piece of advice.</summary>
    Insight
}

/// <summary>
/// One line of the "Главное" card. Priority is "Critical", "High", "Medium" or "Low"; ImpactTjs
/// is the order's cost or the advice's money at stake.
/// </summary>
public sealed record SummaryAction(SummaryActionKind Kind, string Priority, string Title, string Detail, double ImpactTjs);

/// <summary>
/// The most important actions, with the totals of the whole reorder list and of the advice.
/// </summary>
public sealed record RecommendationSummaryResult(
    IReadOnlyList<SummaryAction> TopActions,
    int TotalItemsToReorder,
    double TotalOrderCost,
    double TotalOpportunityTjs);

public static class RecommendationSummary
{
    /// <summary>
    /// One order action per supplier of the lines to order and one action per piece of advice,
    /// the most urgent and costly first, top of them kept.
    /// </summary>
    public static RecommendationSummaryResult Build(
        IReadOnlyList<ReorderSuggestion> reorder,
        IReadOnlyList<InsightRecommendation> insights,
        string currencyIso,
        int top)
    {
        var toOrder = reorder.Where(s => s.SuggestedQtyBase > 0).ToList();
        var actions = new List<SummaryAction>();
        foreach (var group in toOrder.GroupBy(s => s.SupplierId))
        {
            var items = group.OrderByDescending(s => s.UrgencyScore).ToList();
            var cost = items.Sum(s => s.EstimatedCost);
            var names = string.Join(", ", items.Take(3).Select(s => "«" + s.Name + "»")) + (items.Count > 3 ? $" и ещё {items.Count - 3}" : string.Empty);
            var supplier = items.Select(s => s.SupplierName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
            actions.Add(new SummaryAction(
                SummaryActionKind.Reorder,
                ReorderEngine.PriorityOf(items[0].UrgencyScore),
                group.Key is null ? $"Найдите поставщика: {items.Count} поз." : $"Заказать у «{supplier ?? "поставщика"}»: {items.Count} поз.",
                $"{names}. Сумма заказа ≈ {Math.Round(cost, 0).ToString("0", CultureInfo.InvariantCulture)} {currencyIso}.",
                cost));
        }

        actions.AddRange(insights.Select(i => new SummaryAction(
            SummaryActionKind.Insight,
            i.Severity switch { "Critical" => "Critical", "Warning" => "High", _ => "Medium" },
            i.Title,
            i.Detail,
            i.EstimatedImpactTjs)));

        return new RecommendationSummaryResult(
            actions
                .OrderByDescending(a => PriorityRank(a.Priority))
                .ThenByDescending(a => a.ImpactTjs)
                .Take(Math.Max(0, top))
                .ToList(),
            toOrder.Count,
            toOrder.Sum(s => s.EstimatedCost),
            insights.Where(i => i.EstimatedImpactTjs > 0).Sum(i => i.EstimatedImpactTjs));
    }

    private static int PriorityRank(string priority) => priority switch
    {
        "Critical" => 4,
        "High" => 3,
        "Medium" => 2,
        _ => 1
    };
}
