/*
 * Turns in-memory lists of products, suppliers, catalog items, inventory lots, sales, debts and
 * visitor hours into one InsightsInputs snapshot for the recommendations engine, with every amount
 * converted to double and labelled TJS. Completed sales from a 30-day window ending at asOf feed
 * the per-product figures, cashier baskets, weekday revenue and hourly receipt counts. Lots feed
 * stock value, dead stock and near-expiry, and active catalog entries feed unit cost and supplier
 * price gaps. RenderMainSummary does not use BuildInsightsInputs; it rebuilds the «Главное» card
 * from a finished RecommendationSummaryResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Ixroto.Application.Recommendations;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Security;
using Ixroto.Domain.Finance;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    // ----- Insights / Recommendations page ------------------------------

    /// <summary>
    /// Builds <see cref="InsightsInputs"/> from MainWindow's in-memory caches.
    /// </summary>
    private static Ixroto.Application.Recommendations.InsightsInputs BuildInsightsInputs(
        DateOnly asOf,
        IReadOnlyList<Product> products,
        IReadOnlyList<Supplier> suppliers,
        IReadOnlyList<SupplierCatalogItem> supplierItems,
        IReadOnlyList<InventoryLot> lots,
        IReadOnlyList<SaleTransaction> sales,
        IReadOnlyList<UserAccount> users,
        IReadOnlyList<CustomerDebtAccount> debts,
        IReadOnlyList<VisitorHourPoint> visitorHours)
    {
        // The window counts asOf itself, so windowFrom is 29 days back: with asOf at day number
        // 100, sales completed from local day 71 onward qualify, which makes 30 calendar days.
        var window = 30;
        var windowFrom = asOf.AddDays(-(window - 1));

        // 1) Per-product aggregates from SaleLines in window.
        var inWindowSales = sales.Where(t => t.Status == SaleTransactionStatus.Completed
                && DateOnly.FromDateTime(t.CompletedAtUtc.LocalDateTime) >= windowFrom).ToList();
        // Only Sale-kind lines count. Units come from QuantityBase, but revenue is Quantity times
        // UnitPrice. LastMovement keeps each product's latest completion time, which later drives
        // days-since-movement.
        var saleByProduct = inWindowSales
            .SelectMany(t => t.Lines.Where(l => l.Kind == SaleLineKind.Sale)
                .Select(l => (CompletedAt: t.CompletedAtUtc, Line: l)))
            .GroupBy(x => x.Line.ProductId)
            .ToDictionary(g => g.Key, g => (
                UnitsBase: g.Sum(x => (double)x.Line.QuantityBase),
                Revenue: g.Sum(x => (double)(x.Line.Quantity * x.Line.UnitPrice.Amount)),
                LastMovement: g.Max(x => x.CompletedAt)));

        // Every lot counts here whatever its stock state. AvgUnitCost is weighted by quantity:
        // lots of 10 at 5 and 30 at 7 give 260 / 40 = 6.5. When the quantities sum to zero, the
        // plain mean of the lots' unit costs is used instead.
        var costByProduct = lots
            .GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => (
                QtyOnHand: g.Sum(l => (double)l.QuantityBase),
                StockValue: g.Sum(l => (double)(l.QuantityBase * l.UnitCost.Amount)),
                AvgUnitCost: g.Sum(l => (double)l.QuantityBase) > 0
                    ? g.Sum(l => (double)(l.QuantityBase * l.UnitCost.Amount))
                        / g.Sum(l => (double)l.QuantityBase)
                    : g.Average(l => (double)l.UnitCost.Amount)));

        // Keeps the cheapest purchase price among active catalog entries for each product.
        var supplierAgg = supplierItems
            .Where(i => i.IsActive)
            .GroupBy(i => i.ProductId)
            .ToDictionary(g => g.Key, g => (double)g.Min(i => i.PurchasePrice.Amount));

        // 2) ProductAggregate list.
        var aggs = new List<ProductAggregate>();
        var deadStock = new List<DeadStockItem>();
        foreach (var p in products)
        {
            // saleByProduct tuple = (UnitsBase, Revenue, LastMovement).
            saleByProduct.TryGetValue(p.Id, out var s);
            // A product with no sales in the window is missing from the dictionary, so TryGetValue
            // leaves s as the default tuple and revenue and units are both zero.
            var revenue = s.Revenue;
            var unitsBase = s.UnitsBase;

            // costByProduct tuple = (QtyOnHand, StockValue, AvgUnitCost).
            var costTuple = costByProduct.TryGetValue(p.Id, out var c) ? c : (0d, 0d, 0d);
            var remainingQty = costTuple.Item1;
            var stockValueTjs = costTuple.Item2;

            // Unit cost prefers the cheapest active supplier price, then the lot-weighted average,
            // then 0. With 12 units sold and a supplier price of 4, COGS is 48.
            var unitCostTjs = supplierAgg.TryGetValue(p.Id, out var uc)
                ? uc
                : costByProduct.TryGetValue(p.Id, out var costAgg) ? costAgg.AvgUnitCost : 0d;
            var cogs = unitsBase * unitCostTjs;

            var lastMove = saleByProduct.TryGetValue(p.Id, out var st) ? st.LastMovement : DateTimeOffset.MinValue;
            // A product with no sale in the window gets Math.Max(30, 999) = 999 days. Otherwise
            // the gap is counted in local calendar days and clamped at 0.
            var daysSince = lastMove == DateTimeOffset.MinValue
                ? Math.Max(window, 999)
                : Math.Max(0, asOf.DayNumber - DateOnly.FromDateTime(lastMove.LocalDateTime).DayNumber);

            aggs.Add(new ProductAggregate(p.Id, p.NameRu, revenue, cogs, unitsBase, remainingQty, stockValueTjs, daysSince));

            // Dead stock means units on hand with positive value and no sales in the window. Such
            // items also stay in the aggregates list.
            if (remainingQty > 0 && unitsBase <= 0 && stockValueTjs > 0)
            {
                deadStock.Add(new DeadStockItem(p.Id, p.NameRu, remainingQty, stockValueTjs, daysSince));
            }
        }

        // 3) Near-expiry: lots with expiration in the next 60 days.
        var nearExpiryCutoff = asOf.AddDays(60);
        // The cutoff has no lower bound, so Available lots that have already expired are included
        // with a negative days-left value. The list is sorted by earliest expiry and capped at
        // 200. A lot whose product is not in the list gets the fallback name.
        var nearExpiry = lots
            .Where(l => l.ExpirationDate <= nearExpiryCutoff && l.StockState == InventoryStockState.Available)
            .OrderBy(l => l.ExpirationDate)
            .Take(200)
            .Select(l => new NearExpiryItem(l.ProductId, products.FirstOrDefault(p => p.Id == l.ProductId)?.NameRu ?? "Товар",
                (double)l.QuantityBase, (double)l.UnitCost.Amount, (double)(l.QuantityBase * l.UnitCost.Amount),
                l.ExpirationDate, l.ExpirationDate.DayNumber - asOf.DayNumber))
            .ToList();

        // 4) Cashier baskets.
        var cashierBaskets = inWindowSales
            .GroupBy(t => t.CashierId)
            .Select(g => new CashierBasket(g.Key, userName: null, g.Count(), g.Sum(t => t.Total.Amount)))
            .ToList();

        // 5) Weekday revenue (day-of-week). Revenue in TJS.
        var byWeekday = inWindowSales
            .GroupBy(t => (int)t.CompletedAtUtc.LocalDateTime.DayOfWeek)
            .Select(g => new WeekdayRevenue(g.Key, g.Sum(t => (double)t.Total.Amount), g.Count()))
            .ToList();

        // 6) Price mismatch: average purchase price across active suppliers vs cheapest supplier.
        var unitsByProduct = aggs.ToDictionary(a => a.ProductId, a => a.UnitsSoldBase);
        // Gaps are measured only for products with at least two active catalog entries. The
        // average of all their prices is compared with the cheapest one.
        var supplierByProduct = supplierItems.Where(i => i.IsActive).GroupBy(i => i.ProductId);
        var priceDeltas = new List<SupplierPriceDelta>();
        var windowDays = 30d;
        foreach (var g in supplierByProduct)
        {
            var entries = g.ToList();
            if (entries.Count < 2) continue;
            var avgPricing = entries.Average(e => (double)e.PurchasePrice.Amount);
            var cheapest = entries.OrderBy(e => e.PurchasePrice.Amount).First();
            var cheapestSupplierName = suppliers.FirstOrDefault(s => s.Id == cheapest.SupplierId)?.Name ?? "Поставщик";
            var unitsInWindow = unitsByProduct.TryGetValue(g.Key, out var su) ? su : 0d;
            // Window sales are scaled to a year: 60 units in 30 days gives 60 × 365 / 30 = 730
            // units.
            var annualUnits = unitsInWindow * 365d / windowDays;
            priceDeltas.Add(new SupplierPriceDelta(g.Key, products.FirstOrDefault(p => p.Id == g.Key)?.NameRu ?? "Товар",
                avgPricing, (double)cheapest.PurchasePrice.Amount, cheapestSupplierName, annualUnits));
        }

        // 7) Overdue debts: unpaid for at least the window length.
        double totalDebt = 0;
        var overdue = new List<OverdueDebt>();
        // totalDebt adds up every outstanding balance. Only balances created at least 30 local
        // days before asOf go into the overdue list.
        foreach (var d in debts.Where(d => d.RemainingAmount.Amount > 0))
        {
            var amt = (double)d.RemainingAmount.Amount;
            totalDebt += amt;
            var daysOverdue = asOf.DayNumber - DateOnly.FromDateTime(d.CreatedAtUtc.LocalDateTime).DayNumber;
            if (daysOverdue >= 30) overdue.Add(new OverdueDebt(d.Id, d.DebtorName, amt, daysOverdue));
        }

        // 8) Receipts per hour — convert SaleTransaction rows to ReceiptHourPoint
        //    grouped by UTC hour bucket.
        IReadOnlyList<ReceiptHourPoint>? hourly = null;
        // Hourly receipt counts are built only when visitor hours exist, and each bucket is the
        // UTC hour. The weekday grouping above uses local time instead.
        if (visitorHours.Count > 0)
        {
            hourly = inWindowSales
                .GroupBy(t => new DateTimeOffset(
                    t.CompletedAtUtc.ToUniversalTime().Year,
                    t.CompletedAtUtc.ToUniversalTime().Month,
                    t.CompletedAtUtc.ToUniversalTime().Day,
                    t.CompletedAtUtc.ToUniversalTime().Hour, 0, 0, TimeSpan.Zero))
                .Select(g => new ReceiptHourPoint(g.Key, g.Count()))
                .ToList();
        }

        // The totals add up the per-product aggregates, so sales lines for products missing from
        // the products list do not count.
        var totalRevenue = aggs.Sum(a => a.Revenue);
        var totalCogs = aggs.Sum(a => a.Cogs);
        return new InsightsInputs(
            AsOfDate: asOf,
            WindowDays: window,
            TotalRevenue: totalRevenue,
            TotalCogs: totalCogs,
            Products: aggs,
            NearExpiry: nearExpiry,
            DeadStock: deadStock,
            CashierBaskets: cashierBaskets,
            SupplierPrices: priceDeltas,
            WeekdayRevenue: byWeekday,
            OverdueDebtTotal: totalDebt,
            OverdueDebts: overdue,
            CurrencyCode: "TJS",
            Stockouts: null,
            CategoryRevenue: null,
            VisitorHours: visitorHours.Count > 0 ? visitorHours : null,
            HourlyResponses: hourly);
    }

    /// <summary>
    /// Renders the main «Главное» summary card with TopActions.
    /// </summary>
    private void RenderMainSummary(RecommendationSummaryResult summary)
    {
        // The method does nothing when the card element is absent.
        if (recoMainCard is null) return;
        // With no top actions, the old content is cleared and the card is collapsed instead of
        // showing an empty panel.
        if (summary.TopActions.Count == 0)
        {
            recoMainCard.Child = null;
            recoMainCard.Visibility = Visibility.Collapsed;
            return;
        }

        var body = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12 };

        var header = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 4 };
        header.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = "Главное",
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            FontSize = 18,
            Foreground = Res("IxrotoTextBrush"),
        });
        // The subtitle shows the reorder count, the order cost and the opportunity amount, each
        // formatted by FmtMoney.
        header.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = $"К заказу: {summary.TotalItemsToReorder} позиций · Сумма {FmtMoney(summary.TotalOrderCost)} · Потенциал {FmtMoney(summary.TotalOpportunityTjs)}",
            Foreground = Res("IxrotoMutedTextBrush"),
            FontSize = 13,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        });
        body.Children.Add(header);

        var topStack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 8 };
        // One row is added per action, in the order the summary gives them.
        foreach (var act in summary.TopActions)
            topStack.Children.Add(BuildSummaryActionRow(act));
        body.Children.Add(topStack);

        // The card becomes visible only after its new content is attached.
        recoMainCard.Child = WrapCard(body);
        recoMainCard.Visibility = Visibility.Visible;
    }
}
