/*
 * Builds the purchase summary text and refills the report, analytics and chart collections from
 * in-memory lists of completed sales, inventory lots, products, suppliers and supplier items.
 * RefreshReportsAndAnalytics clears and rebuilds each bound collection in turn, taking totals from
 * reportService and from the private helpers below. Every profit figure is an estimate: a sold
 * line's unit price minus the lowest active supplier purchase price, times quantity, obtained
 * through ReferencePurchasePrice. Period boundaries use the UTC clock, while expiry checks use the
 * local date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    // ── Purchases summary text ────────────────────────────────

    private string PurchaseSummaryText()
    {
        // With no invoices a prompt is returned instead of a zero total.
        if (purchaseInvoices.Count == 0)
            return "Накладных пока нет. Выберите поставщика и создайте первую закупку — товар поступит на склад.";

        decimal total = purchaseInvoices.Sum(i => i.Lines.Sum(l => l.QuantityBase * l.UnitCost.Amount));
        return $"Накладных: {purchaseInvoices.Count} · общая закупка {total:0.00} TJS. Новый приход поступает на склад и появляется в кассе после перемещения на витрину.";
    }

    // ══════════════════════════════════════════════
    // ANALYTICS & REPORTS ENGINE
    // ══════════════════════════════════════════════

    private void RefreshReportsAndAnalytics()
    {
        // Each collection is cleared before refilling so a refresh rebuilds the rows rather than
        // appending to the previous ones.
        ReportRows.Clear();
        // Today is taken from the UTC date, so near midnight it can differ from the local calendar
        // day.
        var daily = reportService.DailySales(
            DateOnly.FromDateTime(DateTimeOffset.UtcNow.Date),
            completedSales);
        var now = DateTimeOffset.UtcNow;
        // This call passes an extra 0.25m argument; the twelve-month chart below calls
        // MonthlySales without it.
        var monthly = reportService.MonthlySales(
            now.Year,
            now.Month,
            completedSales,
            0.25m);

        // Materialised once because the count, the year total and the year profit all read it.
        var currentYearSales = completedSales
            .Where(x => x.CompletedAtUtc.Year == now.Year)
            .ToList();

        // Folds the sale totals with Money.Add, starting from a zero amount in TJS.
        var yearTotal = currentYearSales
            .Aggregate(Money.Zero("TJS"), (sum, sale) => sum.Add(sale.Total));

        // Covers the completed sales of the current year only.
        var estimatedTotalProfit = EstimateProfit(currentYearSales);
        // Month profit keeps sales whose UTC year and month both match now.
        var estimatedMonthProfit = EstimateProfit(completedSales
            .Where(x => x.CompletedAtUtc.Year == now.Year &&
                        x.CompletedAtUtc.Month == now.Month));
        // The average spans all completed sales, not just this month or year; the zero branch is
        // needed because Average throws on an empty sequence.
        var averageReceipt = completedSales.Count == 0
            ? 0m
            : completedSales.Average(x => x.Total.Amount);

        // Materialised because it feeds both the analytics rows and the product bars; the report
        // rows below call TopSellingProducts(5) again and recompute it.
        var topProducts = TopSellingProducts(10).ToList();
        var supplierSales = SupplierSalesAnalytics().Take(8).ToList();

        ReportRows.Add($"Сегодня: чеков {daily.ReceiptCount}, выручка {daily.NetSales.Amount:0.00} {daily.NetSales.Currency}, скидки {daily.Discounts.Amount:0.00}");
        ReportRows.Add($"Этот месяц: {monthly.NetSales.Amount:0.00} {monthly.NetSales.Currency}, оценка прибыли {estimatedMonthProfit:0.00} TJS");
        ReportRows.Add($"Этот год: чеков {currentYearSales.Count}, выручка {yearTotal.Amount:0.00} {yearTotal.Currency}, оценка прибыли {estimatedTotalProfit:0.00} TJS");
        ReportRows.Add($"Средний чек: {averageReceipt:0.00} TJS");
        // Expiry here is judged against the local date, unlike the UTC-based sales periods.
        ReportRows.Add(
            $"Списания по сроку годности: {lots.Count(x => x.IsExpired(DateOnly.FromDateTime(DateTime.Today)))} партий");
        foreach (var item in TopSellingProducts(5))
        {
            ReportRows.Add($"Топ продаж: {item.Name} · {item.Quantity:0.###} ед. · {item.Revenue:0.00} TJS");
        }

        AnalyticsRows.Clear();
        AnalyticsRows.Add($"Месяц {now:MM.yyyy}: продажи {monthly.NetSales.Amount:0.00} TJS, средний чек {averageReceipt:0.00} TJS");
        AnalyticsRows.Add($"Год {now:yyyy}: продажи {yearTotal.Amount:0.00} TJS, чеков {currentYearSales.Count}");
        foreach (var item in topProducts)
        {
            AnalyticsRows.Add($"Лучшие товары: {item.Name} · продано {item.Quantity:0.###} · выручка {item.Revenue:0.00} · прибыль {item.Profit:0.00} TJS");
        }
        foreach (var item in supplierSales)
        {
            AnalyticsRows.Add($"Поставщик: {item.Name} · продано товаров {item.Quantity:0.###} · выручка {item.Revenue:0.00} · оценка прибыли {item.Profit:0.00} TJS");
        }
        // Products with no qualifying lot get DateOnly.MaxValue, so they sort after every dated
        // product and print "нет партии".
        foreach (var product in products.OrderBy(x => NextExpiration(x.Id) ?? DateOnly.MaxValue).Take(5))
        {
            var date = NextExpiration(product.Id);
            // The remaining quantity sums all lots of the product, including empty or long-term
            // ones that NextExpiringLot skips.
            var qty = lots.Where(x => x.ProductId == product.Id).Sum(x => x.QuantityBase);
            AnalyticsRows.Add($"Сроки: {product.NameRu} · ближайший срок {date?.ToString("dd.MM.yyyy") ?? "нет партии"} · остаток {qty:0.###}");
        }

        AnalyticsCards.Clear();
        AnalyticsCards.Add(new AnalyticsCardRow("Сегодня", $"{daily.NetSales.Amount:0.00} TJS", $"чеков {daily.ReceiptCount}, скидки {daily.Discounts.Amount:0.00}"));
        AnalyticsCards.Add(new AnalyticsCardRow("Месяц", $"{monthly.NetSales.Amount:0.00} TJS", $"прибыль {estimatedMonthProfit:0.00}, средний чек {averageReceipt:0.00}"));
        AnalyticsCards.Add(new AnalyticsCardRow("Год", $"{yearTotal.Amount:0.00} TJS", $"чеков {currentYearSales.Count}, прибыль {estimatedTotalProfit:0.00}"));
        AnalyticsCards.Add(new AnalyticsCardRow("Склад", $"{lots.Sum(x => x.QuantityBase):0.###}", $"партий {lots.Count}, просрочено {lots.Count(x => x.IsExpired(DateOnly.FromDateTime(DateTime.Today)))}"));

        SpecialOperationRows.Clear();
        // Only the 100 most recent sales are scanned for discounts, returns and owner consumption.
        var operationSales = completedSales
            .OrderByDescending(x => x.CompletedAtUtc)
            .Take(100);
        foreach (var sale in operationSales)
        {
            // The property pattern matches only a non-null discount with a positive amount.
            if (sale.Discount is { Amount: > 0 })
                SpecialOperationRows.Add($"{sale.CompletedAtUtc.ToLocalTime():dd.MM HH:mm} · скидка · {sale.Discount.Amount:0.00} TJS · {sale.Discount.Reason} · кассир {CashierLabel(sale.CashierId)}");

            foreach (var line in sale.Lines.Where(x => x.Kind is SaleLineKind.Return or SaleLineKind.ConsumeForward))
            {
                var title = line.Kind == SaleLineKind.ConsumeForward ? "взято владельцем" : "возврат";
                SpecialOperationRows.Add($"{sale.CompletedAtUtc.ToLocalTime():dd.MM HH:mm} · {title} · {line.ProductNameRu} · {line.Quantity:0.###} {SaleLineUnitDisplay(line)} · кассир {CashierLabel(sale.CashierId)}");
            }
        }
        // A single placeholder row is shown when none of the scanned sales had a special
        // operation.
        if (SpecialOperationRows.Count == 0)
            SpecialOperationRows.Add("Пока нет скидок, возвратов или списаний владельцу.");

        MonthlySalesRows.Clear();
        // ToList runs the lazy iterator once. The bar count is 12 months.
        var monthlyMetrics = MonthlySalesMetrics(12).ToList();
        // DefaultIfEmpty(0m) stops Max from throwing on an empty list; the largest month is the
        // denominator, so its bar is the reference length.
        var maxMonthly = monthlyMetrics.Select(x => x.Revenue).DefaultIfEmpty(0m).Max();
        foreach (var item in monthlyMetrics)
        {
            MonthlySalesRows.Add(new MetricBarRow(
                item.Label,
                $"{item.Revenue:0.00} TJS",
                Percent(item.Revenue, maxMonthly),
                $"чеков {item.ReceiptCount}, прибыль {item.Profit:0.00} TJS"));
        }

        ProductSalesRows.Clear();
        var maxProduct = topProducts.Select(x => x.Revenue).DefaultIfEmpty(0m).Max();
        // The placeholder is added only when there are no top products, and the loop below then
        // adds nothing.
        if (topProducts.Count == 0)
        {
            ProductSalesRows.Add(new MetricBarRow("Нет продаж", "0.00 TJS", 0, "После первых продаж здесь появятся лидеры."));
        }

        // At most 8 of the 10 top products get bars, while maxProduct is still taken over all 10.
        foreach (var item in topProducts.Take(8))
        {
            ProductSalesRows.Add(new MetricBarRow(
                item.Name,
                $"{item.Revenue:0.00} TJS",
                Percent(item.Revenue, maxProduct),
                $"продано {item.Quantity:0.###}, прибыль {item.Profit:0.00} TJS"));
        }

        SupplierSalesRows.Clear();
        var maxSupplier = supplierSales.Select(x => x.Revenue).DefaultIfEmpty(0m).Max();
        if (supplierSales.Count == 0)
        {
            SupplierSalesRows.Add(new MetricBarRow("Нет продаж", "0.00 TJS", 0, "Продажи появятся после чеков по товарам поставщиков."));
        }

        foreach (var item in supplierSales)
        {
            SupplierSalesRows.Add(new MetricBarRow(
                item.Name,
                $"{item.Revenue:0.00} TJS",
                Percent(item.Revenue, maxSupplier),
                $"кол-во {item.Quantity:0.###}, прибыль {item.Profit:0.00} TJS"));
        }

        ExpiryRiskRows.Clear();
        // Expiry risk rows come ready-made from ExpiryRiskMetrics(6) and are copied in unchanged.
        foreach (var item in ExpiryRiskMetrics(6))
            ExpiryRiskRows.Add(item);
    }

    private string MeasurementSummary(Product product)
    {
        // Each sellable unit becomes "name price" and the parts are joined with " / "; a product
        // with no sellable unit yields an empty string.
        var sellable = product.Units.Where(x => x.IsSellable).Select(x => $"{x.DisplayNameRu} {x.Price.Amount:0.00}");
        return string.Join(" / ", sellable);
    }

    /// <summary>
    /// Only Sold lines count; returns and owner consumption lines add nothing. Example: unit price
    /// 12, reference cost 9, quantity 3 gives 9.
    /// </summary>
    private decimal EstimateProfit(IEnumerable<SaleTransaction> sales)
    {
        return sales
            .SelectMany(x => x.Lines)
            .Where(x => x.Kind == SaleLineKind.Sold)
            .Sum(line =>
            {
                var purchasePrice = ReferencePurchasePrice(line.ProductId);
                return (line.UnitPrice.Amount - purchasePrice) * line.Quantity;
            });
    }

    private decimal ReferencePurchasePrice(Guid productId)
    {
        // Picks the cheapest active supplier price; with no active supplier item the cost is 0, so
        // the estimated profit equals the full line price.
        var supplierCost = supplierItems
            .Where(x => x.ProductId == productId && x.IsActive)
            .Select(x => x.PurchasePrice.Amount)
            .DefaultIfEmpty(0m)
            .Min();

        return supplierCost;
    }

    private DateOnly? NextExpiration(Guid productId) => NextExpiringLot(productId)?.ExpirationDate;

    /// <summary>
    /// Skips empty lots and lots with a long-term expiration, then returns the earliest expiring
    /// one, or null if none remain.
    /// </summary>
    private InventoryLot? NextExpiringLot(Guid productId)
    {
        return lots
            .Where(x => x.ProductId == productId && x.QuantityBase > 0 && !IsLongTermExpiration(x.ExpirationDate))
            .OrderBy(x => x.ExpirationDate)
            .FirstOrDefault();
    }

    /// <summary>
    /// Groups sold lines by product and ranks by quantity, not revenue; the name comes from the
    /// catalog or, if the product is gone, from the first line's stored name.
    /// </summary>
    private IEnumerable<ProductSalesMetric> TopSellingProducts(int count)
    {
        return completedSales
            .SelectMany(x => x.Lines)
            .Where(x => x.Kind == SaleLineKind.Sold)
            .GroupBy(x => x.ProductId)
            .Select(group =>
            {
                var product = products.FirstOrDefault(x => x.Id == group.Key);
                var quantity = group.Sum(x => x.Quantity);
                var revenue = group.Sum(x => x.LineTotal.Amount);
                // Profit uses each line's own unit price, so sales of the same product at
                // different prices are costed separately.
                var profit = group.Sum(x => (x.UnitPrice.Amount - ReferencePurchasePrice(x.ProductId)) * x.Quantity);
                return new ProductSalesMetric(
                    product?.NameRu ?? group.First().ProductNameRu,
                    group.Key,
                    quantity,
                    revenue,
                    profit);
            })
            .OrderByDescending(x => x.Quantity)
            .Take(count);
    }

    /// <summary>
    /// A product supplied by several suppliers is counted in full for each of them, so supplier
    /// totals can add up to more than total sales.
    /// </summary>
    private IEnumerable<SupplierSalesMetric> SupplierSalesAnalytics()
    {
        return suppliers
            .Select(supplier =>
            {
                // The product set holds only active supplier items, so sales of items since
                // deactivated drop out of that supplier's figures.
                var productIds = supplierItems
                    .Where(x => x.SupplierId == supplier.Id && x.IsActive)
                    .Select(x => x.ProductId)
                    .ToHashSet();
                var lines = completedSales
                    .SelectMany(x => x.Lines)
                    .Where(x => x.Kind == SaleLineKind.Sold && productIds.Contains(x.ProductId))
                    .ToList();
                return new SupplierSalesMetric(
                    supplier.Name,
                    lines.Sum(x => x.Quantity),
                    lines.Sum(x => x.LineTotal.Amount),
                    lines.Sum(x => (x.UnitPrice.Amount - ReferencePurchasePrice(x.ProductId)) * x.Quantity));
            })
            .Where(x => x.Quantity > 0)
            .OrderByDescending(x => x.Quantity);
    }

    /// <summary>
    /// Lazy iterator yielding the oldest month first and the current month last; each enumeration
    /// re-reads the clock and the sales list.
    /// </summary>
    private IEnumerable<MonthlySalesMetric> MonthlySalesMetrics(int months)
    {
        var today = DateTimeOffset.UtcNow;
        for (var offset = months - 1; offset >= 0; offset--)
        {
            // Offsets run from months - 1 down to 0 from the first day of the current UTC month;
            // with 12 months and a current month of March, offset 11 gives April of the previous
            // year.
            var monthStart = new DateTimeOffset(today.Year, today.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(-offset);
            var monthEnd = monthStart.AddMonths(1);
            // The half-open range [monthStart, monthEnd) puts a sale exactly at midnight on the
            // 1st into the new month only.
            var sales = completedSales.Where(x => x.CompletedAtUtc >= monthStart && x.CompletedAtUtc < monthEnd).ToList();
            var report = reportService.MonthlySales(monthStart.Year, monthStart.Month, sales);
            var profit = EstimateProfit(sales);
            yield return new MonthlySalesMetric(
                monthStart.ToString("MM.yyyy"),
                report.NetSales.Amount,
                profit,
                sales.Count);
        }
    }
}
