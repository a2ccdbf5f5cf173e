using System.Globalization;
using Ixroto.Domain.Analytics;
using Ixroto.Domain.Inventory;

namespace Ixroto.Application.Recommendations;

/// <summary>
/// Builds the reorder list from the till's own data: the order is forecast daily sales × cover
/// days − stock, in whole purchase packs from the cheapest active supplier, with flags for
/// stock-outs, rising demand, near-expiry and dead stock.
/// </summary>
public static class ReorderEngine
{
    /// <summary>
    /// One line per product that has stock or sales in the history; lines with nothing to order
    /// are kept, since their flags still matter. dailySales maps a product to its sales per day.
    /// </summary>
    public static IReadOnlyList<ReorderSuggestion> Build(
        IReadOnlyList<Product> products,
        IReadOnlyList<Supplier> suppliers,
        IReadOnlyList<SupplierCatalogItem> supplierItems,
        IReadOnlyList<InventoryLot> lots,
        IReadOnlyDictionary<Guid, IReadOnlyList<DailySalesPoint>> dailySales,
        ReorderPolicy policy,
        DateOnly asOf)
    {
        var supplierNames = suppliers.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First().Name);
        var cheapestOffer = supplierItems
            .Where(i => i.IsActive)
            .GroupBy(i => i.ProductId)
            .ToDictionary(g => g.Key, g => g.OrderBy(i => i.PurchasePrice.Amount).First());
        var lotsByProduct = lots.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.ToList());
        var historyFrom = asOf.AddDays(1 - policy.HistoryDays);

        var result = new List<ReorderSuggestion>();
        foreach (var product in products)
        {
            var productLots = lotsByProduct.GetValueOrDefault(product.Id) ?? [];
            var onHand = productLots.Where(l => l.QuantityBase > 0m).ToList();
            // Expired lots cannot be sold, so they are not stock; they still raise NearExpiry.
            var sellable = onHand.Where(l => !l.IsExpired(asOf)).OrderBy(l => l.ExpirationDate).ToList();
            var expiredQty = (double)onHand.Where(l => l.IsExpired(asOf)).Sum(l => l.QuantityBase);
            var stock = (double)sellable.Sum(l => l.QuantityBase);
            var history = (dailySales.GetValueOrDefault(product.Id) ?? [])
                .Where(p => p.Day >= historyFrom && p.Day <= asOf && p.QuantityBase > 0)
                .ToList();
            if (stock <= 0 && expiredQty <= 0 && history.Count == 0)
            {
                continue;
            }

            var flags = new List<ReorderFlag>();
            var reasons = new List<string>();

            // Forecast: the average over the days observed, or the recent rate when it clearly
            // outsells the weeks before it.
            var forecast = 0d;
            if (history.Count > 0)
            {
                var observed = Math.Clamp(asOf.DayNumber - history.Min(p => p.Day).DayNumber + 1, policy.MinHistoryDays, policy.HistoryDays);
                var total = history.Sum(p => p.QuantityBase);
                forecast = total / observed;
                var recentDays = Math.Min(policy.TrendDays, observed);
                var recentFrom = asOf.AddDays(1 - recentDays);
                var recent = history.Where(p => p.Day >= recentFrom).Sum(p => p.QuantityBase);
                var earlierDays = observed - recentDays;
                if (earlierDays >= policy.TrendDays)
                {
                    var recentRate = recent / recentDays;
                    var earlierRate = (total - recent) / earlierDays;
                    if (recent >= 3 && recentRate >= earlierRate * policy.TrendRatio)
                    {
                        forecast = recentRate;
                        flags.Add(ReorderFlag.TrendingUp);
                        reasons.Add($"Спрос растёт: {Fmt(recentRate)} шт/день против {Fmt(earlierRate)}");
                    }
                }

                reasons.Add($"Продажи ≈ {Fmt(forecast)} шт/день");
            }

            var daysLeft = forecast > 0 ? stock / forecast : double.PositiveInfinity;
            reasons.Add(forecast > 0 ? $"Остаток {Fmt(stock)} шт — на {Math.Floor(daysLeft)} дн." : $"Остаток {Fmt(stock)} шт");
            if (forecast > 0 && daysLeft <= policy.LeadTimeDays)
            {
                flags.Add(ReorderFlag.Stockout);
            }

            // Expiry risk: lots are sold first-expiring-first at the forecast rate; what a lot
            // cannot sell before its date is at risk.
            var atRisk = expiredQty;
            var soldBefore = 0d;
            foreach (var lot in sellable.Where(l => l.ExpirationDate <= asOf.AddDays(policy.NearExpiryDays)))
            {
                var days = lot.ExpirationDate.DayNumber - asOf.DayNumber + 1;
                var sells = Math.Clamp(forecast * days - soldBefore, 0, (double)lot.QuantityBase);
                soldBefore += sells;
                atRisk += (double)lot.QuantityBase - sells;
            }

            if (atRisk > 1e-6)
            {
                flags.Add(ReorderFlag.NearExpiry);
                reasons.Add($"{Fmt(atRisk)} шт не успеют продаться до конца срока годности");
            }

            // Dead stock: on the shelf at least DeadStockDays with no sale in that time.
            var deadFrom = asOf.AddDays(1 - policy.DeadStockDays);
            var stockedSince = sellable.Count > 0 ? DateOnly.FromDateTime(sellable.Min(l => l.ReceivedAtUtc).UtcDateTime) : asOf;
            if (stock > 0 && stockedSince <= deadFrom && !history.Any(p => p.Day >= deadFrom))
            {
                flags.Add(ReorderFlag.DeadStock);
                reasons.Add($"Нет продаж {policy.DeadStockDays}+ дн.");
            }

            var target = forecast * policy.CoverDays;
            // A product with a short usual shelf life is ordered only for what sells in time.
            var shelfLife = TypicalShelfLifeDays(productLots);
            if (shelfLife is { } life && forecast > 0)
            {
                var sellWithin = Math.Max(0, life - policy.ShelfLifeReserveDays);
                if (sellWithin < policy.CoverDays && target > stock)
                {
                    target = forecast * sellWithin;
                    flags.Add(ReorderFlag.ShelfLifeLimited);
                    reasons.Add($"Заказ ограничен сроком годности (~{life} дн.)");
                }
            }

            var pack = (double)ReorderPlanner.PurchasePackBase(product);
            var need = target - stock;
            var packs = need > 0 ? (int)Math.Ceiling(need / pack - 1e-9) : 0;
            var qtyBase = packs * pack;

            cheapestOffer.TryGetValue(product.Id, out var offer);
            var cost = offer?.PurchasePrice.Amount ?? WeightedLotCost(sellable);
            if (offer is null)
            {
                reasons.Add("Нет поставщика в прайс-листах");
            }

            var urgency = 0d;
            if (forecast > 0)
            {
                urgency = stock <= 0 ? 100 : 100 * Math.Clamp(1 - daysLeft / (policy.LeadTimeDays + policy.CoverDays), 0, 1);
                if (flags.Contains(ReorderFlag.TrendingUp))
                {
                    urgency = Math.Min(100, urgency + 10);
                }
            }

            if (flags.Contains(ReorderFlag.NearExpiry))
            {
                urgency = Math.Max(urgency, 40);
            }

            if (flags.Contains(ReorderFlag.DeadStock))
            {
                urgency = Math.Max(urgency, 15);
            }

            result.Add(new ReorderSuggestion(
                product.Id,
                product.NameRu,
                offer?.SupplierId,
                offer is null ? null : supplierNames.GetValueOrDefault(offer.SupplierId),
                qtyBase,
                packs,
                cost,
                product.BasePrice.Amount,
                qtyBase * (double)cost,
                daysLeft,
                urgency,
                PriorityOf(urgency),
                flags,
                reasons));
        }

        return result;
    }

    /// <summary>The text priority of an urgency score, on the ERP's scale.</summary>
    internal static string PriorityOf(double urgency) => urgency switch
    {
        >= 80 => "Critical",
        >= 50 => "High",
        >= 25 => "Medium",
        _ => "Low"
    };

    /// <summary>
    /// The median days from receipt to expiry of the product's lots; null without lots.
    /// </summary>
    private static int? TypicalShelfLifeDays(IReadOnlyList<InventoryLot> lots)
    {
        var lives = lots
            .Select(l => l.ExpirationDate.DayNumber - DateOnly.FromDateTime(l.ReceivedAtUtc.UtcDateTime).DayNumber)
            .Where(d => d > 0)
            .OrderBy(d => d)
            .ToList();
        return lives.Count == 0 ? null : lives[lives.Count / 2];
    }

    private static decimal WeightedLotCost(IReadOnlyList<InventoryLot> lots)
    {
        var quantity = lots.Sum(l => l.QuantityBase);
        return quantity > 0m ? Math.Round(lots.Sum(l => l.QuantityBase * l.UnitCost.Amount) / quantity, 2) : 0m;
    }

    private static string Fmt(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
}
