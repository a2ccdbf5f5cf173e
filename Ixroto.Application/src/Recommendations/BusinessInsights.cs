/*
 * Generate runs a fixed series of independent checks over one InsightsInputs, each adding at most
 * one piece of advice, and then sorts the advice by severity rank and money at stake. The clamped
 * window, the product lookup by id and the pharmacy-wide average receipt are shared between
 * checks. The average receipt, taken from the weekday totals, feeds both the conversion check and
 * the cashier check. Money and Fmt format every number with the invariant culture.
 */
using System.Globalization;

namespace Ixroto.Application.Recommendations;

/// <summary>
/// One piece of advice for the pharmacy. Severity is "Critical", "Warning" or "Info";
/// EstimatedImpactTjs is the money at stake (0 when it can't be put in money).
/// </summary>
public sealed record InsightRecommendation(string Title, string Detail, string Severity, double EstimatedImpactTjs);

/// <summary>
/// Turns the till's figures into advice: stock that will expire unsold, dead stock, sales below
/// cost, cheaper suppliers, overdue customer debts, hours when visitors leave without buying, a
/// weak weekday and a cashier with a low average receipt.
/// </summary>
public static class BusinessInsights
{
    /// <summary>
    /// Indexed by WeekdayRevenue.DayOfWeek, so the order must start with Sunday at index 0, as
    /// System.DayOfWeek does.
    /// </summary>
    private static readonly string[] DayNames = ["воскресенье", "понедельник", "вторник", "среда", "четверг", "пятница", "суббота"];

    /// <summary>
    /// windowDays is the span the sales figures cover (rates per day divide by it); historyDays is
    /// how far ahead expiry is weighed, the cutoff the near-expiry lots were gathered with. The
    /// most severe and costly advice comes first.
    /// </summary>
    public static IReadOnlyList<InsightRecommendation> Generate(InsightsInputs inputs, int historyDays, int windowDays)
    {
        // At least 1, so per-day rates never divide by zero or a negative span.
        var window = Math.Max(1, windowDays);
        var currency = inputs.CurrencyCode;
        // Duplicate product ids keep their first entry, so ToDictionary cannot throw on a repeated
        // key.
        var products = inputs.Products.GroupBy(p => p.ProductId).ToDictionary(g => g.Key, g => g.First());
        var insights = new List<InsightRecommendation>();

        // Expiry: each product's lots sell first-expiring-first at its pace over the window; the
        // part a lot can't sell before its date is lost.
        var riskUnits = 0d;
        var riskValue = 0d;
        var riskProducts = new List<(string Name, int DaysLeft)>();
        // Lots are grouped per product so that one sales pace is shared across all of that
        // product's lots.
        foreach (var group in inputs.NearExpiry.Where(i => i.DaysLeft <= historyDays).GroupBy(i => i.ProductId))
        {
            // A lot whose product has no aggregate gets rate 0, so its whole quantity counts as at
            // risk.
            var rate = products.TryGetValue(group.Key, out var aggregate) ? aggregate.UnitsSoldBase / window : 0d;
            var sold = 0d;
            foreach (var lot in group.OrderBy(i => i.DaysLeft))
            {
                var quantity = (double)lot.QuantityBase;
                // Example: at 2 units a day, a 10-unit lot with 3 days left sells 6 and leaves 4
                // at risk. A 20-unit lot with 10 days left then sells 2×10−6 = 14 and leaves 6 at
                // risk. The lower bound of 0 stops a later lot from "unselling" when earlier lots
                // used up the pace.
                var sells = Math.Clamp(rate * lot.DaysLeft - sold, 0, quantity);
                sold += sells;
                // The tolerance absorbs floating-point leftovers, so a fully sold lot adds no
                // units and names no product.
                if (quantity - sells <= 1e-6)
                {
                    continue;
                }

                riskUnits += quantity - sells;
                riskValue += (quantity - sells) * (double)lot.UnitCost;
                riskProducts.Add((lot.Name, lot.DaysLeft));
            }
        }

        // Gated on value, not units, so lots at risk with zero unit cost alone produce no advice.
        if (riskValue > 0)
        {
            // Among equal DaysLeft, OrderBy is stable and keeps the lot that was added first.
            var first = riskProducts.OrderBy(p => p.DaysLeft).First();
            insights.Add(new InsightRecommendation(
                "Риск списания по сроку годности",
                $"{Fmt(riskUnits)} шт не успеют продаться до конца срока (≈ {Money(riskValue, currency)}). " +
                $"Первым истекает «{first.Name}» через {first.DaysLeft} дн. Сделайте скидку или верните поставщику.",
                riskProducts.Any(p => p.DaysLeft <= 14) ? "Critical" : "Warning",
                riskValue));
        }

        if (inputs.DeadStock.Count > 0)
        {
            var value = inputs.DeadStock.Sum(d => d.StockValue);
            // The null-forgiving operator is sound here because the list is known to be non-empty.
            var largest = inputs.DeadStock.MaxBy(d => d.StockValue)!;
            insights.Add(new InsightRecommendation(
                $"Неликвид: {inputs.DeadStock.Count} поз.",
                $"Без продаж за {window} дн. лежит товара на {Money(value, currency)}. Больше всего — «{largest.Name}». " +
                "Не дозаказывайте, предложите скидку или обмен поставщику.",
                "Warning",
                value));
        }

        // Revenue > 0 leaves out products that did not sell. Sorting by loss makes the three names
        // shown the largest losses.
        var belowCost = inputs.Products.Where(p => p.Revenue > 0 && p.Cogs > p.Revenue).OrderByDescending(p => p.Cogs - p.Revenue).ToList();
        if (belowCost.Count > 0)
        {
            var loss = belowCost.Sum(p => p.Cogs - p.Revenue);
            insights.Add(new InsightRecommendation(
                "Продажи ниже закупочной цены",
                $"{belowCost.Count} поз. продаются дешевле закупки, убыток ≈ {Money(loss, currency)} за {window} дн.: " +
                string.Join(", ", belowCost.Take(3).Select(p => "«" + p.Name + "»")) + ". Проверьте цены.",
                "Critical",
                loss));
        }

        // Yearly savings are (average − cheapest) × annual units; for example, 12 and 9 at 100
        // units gives 300.
        var cheaper = inputs.Suppliers
            .Where(s => s.AveragePrice > s.CheapestPrice && s.AnnualUnits > 0)
            .Select(s => (Delta: s, Savings: (s.AveragePrice - s.CheapestPrice) * s.AnnualUnits))
            .OrderByDescending(x => x.Savings)
            .ToList();
        if (cheaper.Count > 0)
        {
            var savings = cheaper.Sum(x => x.Savings);
            // The top entry is the largest saving. Its percentage is 100 × (1 − cheapest/average),
            // so 9 against 12 shows 25%.
            var top = cheaper[0].Delta;
            insights.Add(new InsightRecommendation(
                "Закупайте дешевле",
                $"«{top.ProductName}» у «{top.CheapestSupplierName}» на {Fmt(100 * (1 - top.CheapestPrice / top.AveragePrice))}% дешевле среднего. " +
                $"Заказывая у самых дешёвых поставщиков, аптека сэкономит ≈ {Money(savings, currency)} в год.",
                "Info",
                savings));
        }

        // The advice becomes Critical when any debt is at least twice the window old; with a
        // 30-day window, that is 60 days.
        if (inputs.Overdue.Count > 0)
        {
            var overdue = inputs.Overdue.Sum(d => d.Remaining);
            var oldest = inputs.Overdue.MaxBy(d => d.DaysOutstanding)!;
            insights.Add(new InsightRecommendation(
                $"Просроченные долги: {inputs.Overdue.Count}",
                $"Не возвращено ≈ {Money(overdue, currency)} дольше {window} дн. (всего долгов {Money(inputs.DebtTotalOutstanding, currency)}). " +
                $"Дольше всех — {oldest.DebtorName}, {oldest.DaysOutstanding} дн.",
                inputs.Overdue.Any(d => d.DaysOutstanding >= 2 * window) ? "Critical" : "Warning",
                overdue));
        }

        var receiptCount = inputs.WeekdayRevenue.Sum(w => w.Receipts);
        // With no receipts the average is 0. That sets the conversion impact to 0 and skips the
        // cashier check.
        var averageReceipt = receiptCount > 0 ? inputs.WeekdayRevenue.Sum(w => w.Revenue) / receiptCount : 0d;
        if (ConversionInsight(inputs, averageReceipt, currency) is { } conversion)
        {
            insights.Add(conversion);
        }

        // At least four weekdays are required. The weakest day is reported only below 70% of the
        // strongest; for example, 600 against 1000 shows "40% ниже". Its impact is 0, so it sorts
        // last among Info advice.
        if (inputs.WeekdayRevenue.Count >= 4)
        {
            var strong = inputs.WeekdayRevenue.MaxBy(w => w.Revenue)!;
            var weak = inputs.WeekdayRevenue.MinBy(w => w.Revenue)!;
            if (strong.Revenue > 0 && weak.Revenue < 0.7 * strong.Revenue)
            {
                insights.Add(new InsightRecommendation(
                    $"Слабый день — {DayNames[weak.DayOfWeek]}",
                    $"Выручка в этот день на {Fmt(100 * (1 - weak.Revenue / strong.Revenue))}% ниже, чем в день «{DayNames[strong.DayOfWeek]}». " +
                    "Запланируйте на него акцию, приёмку или инвентаризацию.",
                    "Info",
                    0));
            }
        }

        // A cashier with enough receipts whose average is well below the pharmacy's.
        var busy = inputs.Baskets.Where(b => b.Receipts >= 20).ToList();
        // At least two cashiers with 20 or more receipts each are needed, so a lone or barely
        // active cashier is never compared.
        if (busy.Count >= 2 && averageReceipt > 0)
        {
            var lowest = busy.MinBy(b => (double)b.Revenue / b.Receipts)!;
            var average = (double)lowest.Revenue / lowest.Receipts;
            // The impact is the shortfall per receipt times that cashier's receipts; for example,
            // 30 against 50 over 100 receipts gives 2000.
            if (average < 0.75 * averageReceipt)
            {
                insights.Add(new InsightRecommendation(
                    "Низкий средний чек у кассира",
                    $"У одного из кассиров средний чек {Money(average, currency)} против {Money(averageReceipt, currency)} по аптеке. " +
                    "Предлагайте сопутствующие товары.",
                    "Info",
                    (averageReceipt - average) * lowest.Receipts));
            }
        }

        // Critical comes before Warning, which comes before Info; within a severity, the larger
        // impact comes first.
        return insights
            .OrderByDescending(i => SeverityRank(i.Severity))
            .ThenByDescending(i => i.EstimatedImpactTjs)
            .ToList();
    }

    /// <summary>
    /// Any unrecognised severity ranks the same as Info.
    /// </summary>
    private static int SeverityRank(string severity) => severity switch
    {
        "Critical" => 3,
        "Warning" => 2,
        _ => 1
    };

    /// <summary>
    /// The local hour of day whose visitors buy at under half the usual rate, with at least ten
    /// visitors; its lost receipts are valued at the average receipt.
    /// </summary>
    private static InsightRecommendation? ConversionInsight(InsightsInputs inputs, double averageReceipt, string currency)
    {
        // Both hour series are needed; without either of them the check yields nothing.
        if (inputs.VisitorDwellHours is not { Count: > 0 } visitors || inputs.ReceiptHourSeries is not { } receipts)
        {
            return null;
        }

        // Hours are bucketed by the machine's local hour of day, summing over all days, so every
        // Monday at 10:00 and every Tuesday at 10:00 share one bucket.
        var visitorsByHour = visitors.GroupBy(v => v.HourUtc.ToLocalTime().Hour).ToDictionary(g => g.Key, g => g.Sum(v => v.VisitorsIn));
        var receiptsByHour = receipts.GroupBy(r => r.HourUtc.ToLocalTime().Hour).ToDictionary(g => g.Key, g => g.Sum(r => r.Receipts));
        var totalVisitors = visitorsByHour.Values.Sum();
        // Receipts are counted only for hours that have visitor counts, so hours the camera missed
        // do not inflate the rate.
        var totalReceipts = visitorsByHour.Keys.Sum(h => receiptsByHour.GetValueOrDefault(h));
        if (totalVisitors == 0 || totalReceipts == 0)
        {
            return null;
        }

        // The rate is capped at 1 because receipts can outnumber the people counted.
        var overall = Math.Min(1, (double)totalReceipts / totalVisitors);
        var worst = visitorsByHour
            .Where(h => h.Value >= 10)
            .Select(h => (Hour: h.Key, Visitors: h.Value, Rate: Math.Min(1, (double)receiptsByHour.GetValueOrDefault(h.Key) / h.Value)))
            .OrderBy(h => h.Rate)
            .FirstOrDefault();
        // When no hour reaches 10 visitors, FirstOrDefault gives a default tuple with Visitors 0.
        // Example: at an overall rate of 0.4, an hour with 20 visitors and 3 receipts (0.15) is
        // below 0.2 and is reported, with impact (0.4−0.15)×20×average receipt.
        if (worst.Visitors == 0 || worst.Rate >= overall / 2)
        {
            return null;
        }

        return new InsightRecommendation(
            $"Посетители уходят без покупки в {worst.Hour}:00",
            $"С {worst.Hour}:00 до {worst.Hour + 1}:00 пришло {worst.Visitors} чел., купили {Fmt(100 * worst.Rate)}% против {Fmt(100 * overall)}% в среднем. " +
            "Поставьте в эти часы второго фармацевта.",
            "Warning",
            (overall - worst.Rate) * worst.Visitors * averageReceipt);
    }

    /// <summary>
    /// The amount is rounded to whole units and followed by a space and the currency code.
    /// </summary>
    private static string Money(double amount, string currency) =>
        Math.Round(amount, 0).ToString("0", CultureInfo.InvariantCulture) + " " + currency;

    /// <summary>
    /// At most one decimal is shown, with any trailing zero dropped; for example, 2.0 prints as
    /// "2".
    /// </summary>
    private static string Fmt(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
}
