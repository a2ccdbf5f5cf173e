/*
 * Builds the sales report and analytics views of the main window from the in-memory completed
 * sales, stock lots, products and supplier items. RefreshReportsAndAnalytics clears and refills
 * each bound row collection in turn, reusing a few figures it computes once at the top. The
 * helpers below estimate profit against the lowest active supplier purchase price, find a
 * product's nearest expiry date, and total sales per product. All amounts are labelled TJS.
 */
using Ixroto.Domain;
using Ixroto.Domain.Sales;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    private void RefreshReportsAndAnalytics()
    {
        ReportRows.Clear();

        // Today is the UTC calendar date here, while the expiry counts further down use the local
        // DateTime.Today.
        var day = reportService.DailySales(DateOnly.FromDateTime(DateTimeOffset.UtcNow.Date), completedSales);
        var now = DateTimeOffset.UtcNow;
        var month = reportService.MonthlySales(now.Year, now.Month, completedSales, 0.25m);
        var yearSales = completedSales
            .Where(x => x.CompletedAtUtc.Year == now.Year)
            .ToList();
        // Starting the fold at a zero TJS amount lets a year with no sales give zero rather than
        // fail.
        var yearRevenue = yearSales.Aggregate(Money.Zero("TJS"), (sum, sale) => sum.Add(sale.Total));
        var yearProfit = EstimateProfit(yearSales);
        var monthProfit = EstimateProfit(completedSales.Where(x => x.CompletedAtUtc.Year == now.Year && x.CompletedAtUtc.Month == now.Month));
        // Average throws on an empty sequence, so the zero guard is needed. The average covers all
        // completed sales, not just this month or year, yet the month card shows it too.
        var averageReceipt = completedSales.Count == 0 ? 0m : completedSales.Average(x => x.Total.Amount);
        // Materialized once so the analytics rows, bars and counts all use the same top-10 list.
        // The report loop below calls TopSellingProducts(5) again and re-runs the query.
        var topProducts = TopSellingProducts(10).ToList();
        var suppliers = SupplierSalesAnalytics().Take(8).ToList();

        ReportRows.Add($"Сегодня: чеков {day.ReceiptCount}, выручка {day.NetSales.Amount:0.00} {day.NetSales.Currency}, скидки {day.Discounts.Amount:0.00}");
        ReportRows.Add($"Этот месяц: {month.NetSales.Amount:0.00} {month.NetSales.Currency}, оценка прибыли {monthProfit:0.00} TJS");
        ReportRows.Add($"Этот год: чеков {yearSales.Count}, выручка {yearRevenue.Amount:0.00} {yearRevenue.Currency}, оценка прибыли {yearProfit:0.00} TJS");
        ReportRows.Add($"Средний чек: {averageReceipt:0.00} TJS");
        // A lot counts as expired according to IsExpired against the local date, whatever quantity
        // it still holds.
        ReportRows.Add($"Списания по сроку годности: {lots.Count(x => x.IsExpired(DateOnly.FromDateTime(DateTime.Today)))} партий");
        foreach (var product in TopSellingProducts(5))
        {
            ReportRows.Add($"Топ продаж: {product.Name} · {product.Quantity:0.###} ед. · {product.Revenue:0.00} TJS");
        }

        AnalyticsRows.Clear();
        AnalyticsRows.Add($"Месяц {now:MM.yyyy}: продажи {month.NetSales.Amount:0.00} TJS, средний чек {averageReceipt:0.00} TJS");
        AnalyticsRows.Add($"Год {now:yyyy}: продажи {yearRevenue.Amount:0.00} TJS, чеков {yearSales.Count}");
        foreach (var product in topProducts)
        {
            AnalyticsRows.Add($"Лучшие товары: {product.Name} · продано {product.Quantity:0.###} · выручка {product.Revenue:0.00} · прибыль {product.Profit:0.00} TJS");
        }

        foreach (var supplier in suppliers)
        {
            AnalyticsRows.Add($"Поставщик: {supplier.Name} · продано товаров {supplier.Quantity:0.###} · выручка {supplier.Revenue:0.00} · оценка прибыли {supplier.Profit:0.00} TJS");
        }

        // Products with no qualifying lot sort last through DateOnly.MaxValue. OrderBy is stable,
        // so tied products keep catalogue order.
        var expiringProducts = products
            .OrderBy(x => NextExpiration(x.Id) ?? DateOnly.MaxValue)
            .Take(5);
        foreach (var product in expiringProducts)
        {
            AnalyticsRows.Add($"Сроки: {product.NameRu} · ближайший срок {NextExpiration(product.Id)?.ToString("dd.MM.yyyy") ?? "нет партии"} · остаток {lots.Where(x => x.ProductId == product.Id).Sum(x => x.QuantityBase):0.###}");
        }

        AnalyticsCards.Clear();
        AnalyticsCards.Add(new AnalyticsCardRow("Сегодня", $"{day.NetSales.Amount:0.00} TJS", $"чеков {day.ReceiptCount}, скидки {day.Discounts.Amount:0.00}"));
        AnalyticsCards.Add(new AnalyticsCardRow("Месяц", $"{month.NetSales.Amount:0.00} TJS", $"прибыль {monthProfit:0.00}, средний чек {averageReceipt:0.00}"));
        AnalyticsCards.Add(new AnalyticsCardRow("Год", $"{yearRevenue.Amount:0.00} TJS", $"чеков {yearSales.Count}, прибыль {yearProfit:0.00}"));
        AnalyticsCards.Add(new AnalyticsCardRow("Склад", $"{lots.Sum(x => x.QuantityBase):0.###}", $"партий {lots.Count}, просрочено {lots.Count(x => x.IsExpired(DateOnly.FromDateTime(DateTime.Today)))}"));

        SpecialOperationRows.Clear();
        // Only the 100 most recent sales are scanned, so older discounts and returns drop out of
        // this list.
        foreach (var sale in completedSales.OrderByDescending(x => x.CompletedAtUtc).Take(100))
        {
            if (sale.Discount is not null && sale.Discount.Amount > 0)
            {
                SpecialOperationRows.Add($"{sale.CompletedAtUtc.ToLocalTime():dd.MM HH:mm} · скидка · {sale.Discount.Amount:0.00} TJS · {sale.Discount.Reason} · кассир {CashierLabel(sale.CashierId)}");
            }

            // One sale can add a discount row plus one row for each owner-consumption or return
            // line.
            foreach (var line in sale.Lines.Where(x => x.Kind is SaleLineKind.OwnerConsumption or SaleLineKind.Return))
            {
                var kind = line.Kind == SaleLineKind.OwnerConsumption ? "взято владельцем" : "возврат";
                SpecialOperationRows.Add($"{sale.CompletedAtUtc.ToLocalTime():dd.MM HH:mm} · {kind} · {line.ProductNameRu} · {line.Quantity:0.###} {SaleLineUnitDisplay(line)} · кассир {CashierLabel(sale.CashierId)}");
            }
        }

        if (SpecialOperationRows.Count == 0)
        {
            SpecialOperationRows.Add("Пока нет скидок, возвратов или списаний владельцу.");
        }

        MonthlySalesRows.Clear();
        var monthlyLast = MonthlySalesMetrics(12).ToList();
        // DefaultIfEmpty(0m) stops Max from throwing when no months are returned. In that case
        // Percent is given a zero maximum.
        var monthlyRevenueMax = monthlyLast.Select(x => x.Revenue).DefaultIfEmpty(0m).Max();
        foreach (var item in monthlyLast)
        {
            MonthlySalesRows.Add(new MetricBarRow(item.Label, $"{item.Revenue:0.00} TJS", Percent(item.Revenue, monthlyRevenueMax), $"чеков {item.ReceiptCount}, прибыль {item.Profit:0.00} TJS"));
        }

        ProductSalesRows.Clear();
        var productRevenueMax = topProducts.Select(x => x.Revenue).DefaultIfEmpty(0m).Max();
        // The placeholder is added first. The loop then adds nothing, because the list is empty.
        if (topProducts.Count == 0)
        {
            ProductSalesRows.Add(new MetricBarRow("Нет продаж", "0.00 TJS", 0, "После первых продаж здесь появятся лидеры."));
        }

        // topProducts holds up to 10 entries, but only the first 8 become bars.
        foreach (var item in topProducts.Take(8))
        {
            ProductSalesRows.Add(new MetricBarRow(item.Name, $"{item.Revenue:0.00} TJS", Percent(item.Revenue, productRevenueMax), $"продано {item.Quantity:0.###}, прибыль {item.Profit:0.00} TJS"));
        }

        SupplierSalesRows.Clear();
        var supplierRevenueMax = suppliers.Select(x => x.Revenue).DefaultIfEmpty(0m).Max();
        if (suppliers.Count == 0)
        {
            SupplierSalesRows.Add(new MetricBarRow("Нет продаж", "0.00 TJS", 0, "Продажи появятся после чеков по товарам поставщиков."));
        }

        foreach (var item in suppliers)
        {
            SupplierSalesRows.Add(new MetricBarRow(item.Name, $"{item.Revenue:0.00} TJS", Percent(item.Revenue, supplierRevenueMax), $"кол-во {item.Quantity:0.###}, прибыль {item.Profit:0.00} TJS"));
        }

        ExpiryRiskRows.Clear();
        foreach (var metric in ExpiryRiskMetrics(6))
        {
            ExpiryRiskRows.Add(metric);
        }
    }

    private string MeasurementSummary(Ixroto.Domain.Inventory.Product product)
    {
        // Non-sellable units are skipped, giving text such as "unit 5.00 / box 50.00".
        var sellable = product.Units.Where(x => x.IsSellable).Select(x => $"{x.DisplayNameRu} {x.Price.Amount:0.00}");
        return string.Join(" / ", sellable);
    }

    /// <summary>
    /// Only Sale lines count, so returns and owner consumption never lower the estimate. Example:
    /// price 12, reference 8, quantity 3 gives 12. A product with no active supplier item has a
    /// reference of 0, so its whole price counts as profit.
    /// </summary>
    private decimal EstimateProfit(IEnumerable<SaleTransaction> sales)
    {
        return sales
            .SelectMany(x => x.Lines)
            .Where(x => x.Kind == SaleLineKind.Sale)
            .Sum(line =>
            {
                var reference = ReferencePurchasePrice(line.ProductId);
                return (line.UnitPrice.Amount - reference) * line.Quantity;
            });
    }

    private decimal ReferencePurchasePrice(Guid productId)
    {
        // This takes the cheapest price across all active supplier items for the product, and
        // inactive ones are ignored. When none match, DefaultIfEmpty makes the result 0 instead of
        // Min throwing.
        return supplierItems
            .Where(x => x.ProductId == productId && x.IsActive)
            .Select(x => x.PurchasePrice.Amount)
            .DefaultIfEmpty(0m)
            .Min();
    }

    private DateOnly? NextExpiration(Guid productId)
    {
        // The chosen lot must still hold stock and must not have a long-term expiration date.
        // Casting to DateOnly? makes FirstOrDefault return null when no lot qualifies, rather than
        // DateOnly's default value.
        return lots
            .Where(x => x.ProductId == productId && x.QuantityBase > 0 && !IsLongTermExpiration(x.ExpirationDate))
            .OrderBy(x => x.ExpirationDate)
            .Select(x => (DateOnly?)x.ExpirationDate)
            .FirstOrDefault();
    }

    private IEnumerable<ProductSalesMetric> TopSellingProducts(int count)
    {
        // Sale lines are grouped by product, and the groups are ranked by quantity, not revenue.
        // The name comes from the current catalogue, or from the first line's stored name if the
        // product is gone. Revenue sums LineTotal, while profit is rebuilt from UnitPrice ×
        // Quantity, so the two can disagree when a line total differs from that product. The query
        // is lazy, so every enumeration recomputes it.
        return completedSales
            .SelectMany(x => x.Lines)
            .Where(x => x.Kind == SaleLineKind.Sale)
            .GroupBy(x => x.ProductId)
            .Select(group => new ProductSalesMetric(
                group.Key,
                products.FirstOrDefault(x => x.Id == group.Key)?.NameRu ?? group.First().ProductNameRu,
                group.Sum(x => x.Quantity),
                group.Sum(x => x.LineTotal.Amount),
                group.Sum(x => (x.UnitPrice.Amount - ReferencePurchasePrice(x.ProductId)) * x.Quantity)))
            .OrderByDescending(x => x.Quantity)
            .Take(count);
    }
}
