/*
 * Turns thirty days of sales, stock lots, supplier offers, customer debts and visitor hours into
 * one InsightsInputs record for the recommendation engine, and draws the card of top actions.
 * BuildInsightsInputs is static and reads only its arguments. It filters sales to the window,
 * totals them per product together with lot stock, and derives dead stock, near-expiry lots,
 * cashier baskets, weekday revenue, supplier price gaps and overdue debts from those totals.
 * RenderMainSummary rebuilds the content of recoMainCard from a RecommendationSummaryResult and
 * does nothing until that border has been assigned.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO.Compression;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Ixroto.Application.Suppliers;
using Ixroto.Application.Recommendations;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Security;
using Ixroto.Domain;
using Ixroto.Infrastructure.Sqlite;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.UI;
using LibVLCSharp.Shared;
using Globalization = System.Globalization;
using MediaAnimation = Microsoft.UI.Xaml.Media.Animation;
using QRCoder;
using Border = Microsoft.UI.Xaml.Controls.Border;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private const int PosChatPageLimit = 200;
    /// <summary>
    /// Sets the sales window length, the debt age counted as overdue, and the divisor used to scale
    /// window sales to a year.
    /// </summary>
    private const int RecoInsightsWindowDays = 30;
    /// <summary>
    /// Stays null until assigned; while it is null, RenderMainSummary returns without drawing
    /// anything.
    /// </summary>
    private Border? recoMainCard;
    private List<Product> products = [];
    private List<Supplier> suppliers = [];
    private List<SupplierCatalogItem> supplierItems = [];
    private List<InventoryLot> lots = [];
    private List<UserAccount> users = [];

    // -----------------------------------------------------------------
    // Ixroto AI - расчёт входных данных для движка рекомендаций
    // -----------------------------------------------------------------
    private static InsightsInputs BuildInsightsInputs(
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
        // Goes back 29 days so the window covers 30 calendar days including asOf; for example,
        // asOf on the 30th gives a window that starts on the 1st. Sale dates are compared in the
        // machine's local time.
        var windowFrom = asOf.AddDays(-29); // 30-дневное окно включая текущий день
        var filteredSales = sales.Where(s => DateOnly.FromDateTime(s.CompletedAtUtc.LocalDateTime) >= windowFrom
            && DateOnly.FromDateTime(s.CompletedAtUtc.LocalDateTime) <= asOf).ToList();

        // Counts only Item lines. Units are summed in base quantity, but revenue is Quantity times
        // UnitPrice, so the two can use different units.
        var byProduct = filteredSales
            .SelectMany(t => t.Lines.Where(l => l.Kind == SaleLineKind.Item)
                                     .Select(l => (t.CompletedAtUtc, Line: l)))
            .GroupBy(x => x.Line.ProductId)
            .ToDictionary(
                g => g.Key,
                g => (
                    UnitsBase: g.Sum(x => (double)x.Line.QuantityBase),
                    Revenue: g.Sum(x => (double)(x.Line.Quantity * x.Line.UnitPrice.Amount)),
                    LastSale: g.Max(x => x.CompletedAtUtc)));

        var byProductLots = lots.GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key,
                          g =>
                          {
                              var qtyTotal = g.Sum(l => (double)l.QuantityBase);
                              var valueTotal = g.Sum(l => (double)(l.QuantityBase * l.UnitCost.Amount));
                              // Computes a quantity-weighted cost; for example, 10 at 2 plus 30 at
                              // 4 gives 140/40 = 3.5. If the lots hold zero total quantity, it
                              // falls back to the plain average of their unit costs.
                              var unitCost = qtyTotal > 0 ? valueTotal / qtyTotal : g.Average(l => (double)l.UnitCost.Amount);
                              return (QtyOnHand: qtyTotal, Value: valueTotal, UnitCost: unitCost);
                          });

        // Gives the cheapest active supplier price per product. Inactive offers are ignored.
        var minPurchase = supplierItems.Where(i => i.IsActive)
            .GroupBy(i => i.ProductId)
            .ToDictionary(g => g.Key, g => (double)g.Min(i => i.PurchasePrice.Amount));

        var productAggregates = new List<ProductAggregate>();
        var deadStock = new List<DeadStockItem>();

        foreach (var product in products)
        {
            // A product with no sales in the window gets zero units and revenue and a MinValue
            // last-sale time.
            var sale = byProduct.TryGetValue(product.Id, out var s) ? s : (UnitsBase: 0d, Revenue: 0d, LastSale: DateTimeOffset.MinValue);
            var lot = byProductLots.TryGetValue(product.Id, out var l) ? l : (QtyOnHand: 0d, Value: 0d, UnitCost: 0d);
            var unitCost = lot.UnitCost;
            // The cheapest active supplier price takes priority over the lot cost. Without a
            // supplier offer, the lot's weighted cost stays in place.
            if (minPurchase.TryGetValue(product.Id, out var mp))
            {
                unitCost = mp;
            }
            else if (byProductLots.TryGetValue(product.Id, out var lot2))
            {
                unitCost = lot2.UnitCost;
            }

            // Values cost of goods at today's replacement or lot cost, not at the cost of the lots
            // that were actually sold.
            var cogs = sale.UnitsBase * unitCost;
            // Products not sold in the window get 999 days. Otherwise the value is the number of
            // days from the last local sale date to asOf, clamped so it is never negative.
            var daysSince = !byProduct.ContainsKey(product.Id)
                ? Math.Max(RecoInsightsWindowDays, 999)
                : Math.Max(0, asOf.DayNumber - DateOnly.FromDateTime(sale.LastSale.LocalDateTime).DayNumber);

            productAggregates.Add(new ProductAggregate(
                product.Id, product.NameRu, sale.Revenue, cogs, sale.UnitsBase,
                lot.QtyOnHand, lot.Value, daysSince));

            // Dead stock is positive stock with positive value and no units sold in the window.
            if (lot.QtyOnHand > 0 && sale.UnitsBase <= 0 && lot.Value > 0)
            {
                deadStock.Add(new DeadStockItem(product.Id, product.NameRu, lot.QtyOnHand, lot.Value, daysSince));
            }
        }

        // Lots near expiry
        var nearExpiryCutoff = asOf.AddDays(60);
        // Includes lots that have already expired; their days left clamp to 0. Results are sorted
        // earliest first and capped at 200. An unknown product gets a generic fallback name.
        var nearExpiry = lots
            .Where(l => l.ExpirationDate <= nearExpiryCutoff)
            .OrderBy(l => l.ExpirationDate)
            .Take(200)
            .Select(l => new NearExpiryItem(
                l.ProductId,
                products.FirstOrDefault(p => p.Id == l.ProductId)?.NameRu ?? "Товар",
                l.QuantityBase,
                l.UnitCost.Amount,
                Math.Max(0, l.ExpirationDate.DayNumber - asOf.DayNumber)))
            .ToList();

        // Cashier baskets
        var cashierBaskets = filteredSales
            .GroupBy(t => t.CashierId)
            .Select(g => new CashierBasket(
                g.Key,
                g.Sum(t => t.Lines.Where(l => l.Kind == SaleLineKind.Item)
                    .Sum(l => l.Quantity * l.UnitPrice.Amount)),
                g.Count()))
            .ToList();

        // Weekday
        var weekday = filteredSales
            .GroupBy(t => (int)t.CompletedAtUtc.LocalDateTime.DayOfWeek)
            .Select(g => new WeekdayRevenue(g.Key, g.Sum(t => (double)SaleItemRevenue(t)), g.Count()))
            .ToList();

        // ToDictionary throws if the products list contains the same Id twice.
        var unitsLookup = productAggregates.ToDictionary(p => p.ProductId, p => p.UnitsSoldBase);

        var priceDeltas = new List<SupplierPriceDelta>();
        foreach (var group in supplierItems.Where(i => i.IsActive)
                                            .GroupBy(i => i.ProductId))
        {
            var offers = group.ToList();
            // A price gap needs at least two active offers for the same product.
            if (offers.Count < 2) continue;
            var avg = offers.Average(e => (double)e.PurchasePrice.Amount);
            var cheapest = offers.OrderBy(e => e.PurchasePrice.Amount).First();
            var supplierName = suppliers.FirstOrDefault(s => s.Id == cheapest.SupplierId)?.Name ?? "Поставщик";
            // Scales window sales to a year; for example, 60 units in 30 days gives 60 × 365 / 30
            // = 730.
            var annualUnits = (unitsLookup.TryGetValue(group.Key, out var u) ? u : 0d) * 365d / RecoInsightsWindowDays;
            priceDeltas.Add(new SupplierPriceDelta(group.Key, ProductName(group.Key), avg, (double)cheapest.PurchasePrice.Amount, supplierName, annualUnits));
        }

        // Debts
        var debtTotalOutstanding = 0d;
        var overdue = new List<OverdueDebt>();
        // Only debts with a positive remaining amount count toward the total outstanding.
        foreach (var d in debts.Where(d => d.RemainingAmount.Amount > 0))
        {
            var remaining = (double)d.RemainingAmount.Amount;
            debtTotalOutstanding += remaining;
            // Debt age counts from the creation date in local time, not from any due date, so 30
            // days or more marks the debt overdue.
            var days = asOf.DayNumber - DateOnly.FromDateTime(d.CreatedAtUtc.LocalDateTime).DayNumber;
            if (days >= RecoInsightsWindowDays)
            {
                overdue.Add(new OverdueDebt(d.Id, d.DebtorName, remaining, days));
            }
        }

        IReadOnlyList<ReceiptHourPoint>? receiptHours = null;
        // The receipt series is built only when visitor-hour data exists. Both series are then
        // passed together or both left null.
        if (visitorHours.Count > 0)
        {
            receiptHours = filteredSales
                .GroupBy(t =>
                {
                    var u = t.CompletedAtUtc.ToUniversalTime();
                    // Truncates to the UTC hour, so all receipts within the same clock hour share
                    // one bucket.
                    return new DateTimeOffset(u.Year, u.Month, u.Day, u.Hour, 0, 0, TimeSpan.Zero);
                })
                .Select(g => new ReceiptHourPoint(g.Key, g.Count()))
                .ToList();
        }

        // Revenue and COGS totals come from the per-product aggregates, so sales of product ids
        // missing from the products list are left out. Currency is fixed to TJS, and stockouts and
        // category revenue are not supplied.
        return new InsightsInputs(
            AsOfDay: asOf,
            WindowDays: RecoInsightsWindowDays,
            TotalRevenue: productAggregates.Sum(p => p.Revenue),
            TotalCogs: productAggregates.Sum(p => p.Cogs),
            Products: productAggregates,
            NearExpiry: nearExpiry,
            DeadStock: deadStock,
            Baskets: cashierBaskets,
            Suppliers: priceDeltas,
            WeekdayRevenue: weekday,
            DebtTotalOutstanding: debtTotalOutstanding,
            Overdue: overdue,
            CurrencyCode: "TJS",
            Stockouts: null,
            CategoryRevenue: null,
            VisitorDwellHours: visitorHours.Count > 0 ? visitorHours : null,
            ReceiptHourSeries: receiptHours);

        // Returns the same generic fallback name as the near-expiry list when a product is not
        // found.
        string ProductName(Guid productId) =>
            products.FirstOrDefault(p => p.Id == productId)?.NameRu ?? "Товар";
    }


    // ==================== РЕКОМЕНДАЦИИ: РЕНДЕРИНГ ====================

    private void RenderMainSummary(RecommendationSummaryResult summary)
    {
        if (recoMainCard is null) return;
        // With no actions, the card is cleared and collapsed rather than shown empty.
        if (summary.TopActions.Count == 0)
        {
            recoMainCard.Child = null;
            recoMainCard.Visibility = Visibility.Collapsed;
            return;
        }

        var stack = new StackPanel { Spacing = 12 };

        var header = new StackPanel { Spacing = 4 };
        header.Children.Add(new TextBlock { Text = "Главное", FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 18, Foreground = Res("IxrotoTextBrush") });
        // The header shows the reorder count, the order cost and the opportunity total, with both
        // amounts formatted through FmtMoney.
        header.Children.Add(new TextBlock
        {
            Text = $"К заказу: {summary.TotalItemsToReorder} позиций · Сумма {FmtMoney(summary.TotalOrderCost)} · Потенциал {FmtMoney(summary.TotalOpportunityTjs)}",
            Foreground = Res("IxrotoMutedTextBrush"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(header);

        var actionsPanel = new StackPanel { Spacing = 8 };
        foreach (var a in summary.TopActions)
        {
            // Adds one row per top action in the order the summary gives.
            actionsPanel.Children.Add(BuildSummaryActionRow(a));
        }
        stack.Children.Add(actionsPanel);

        // Replaces the whole card content on each call, so earlier rows are dropped before the
        // card is shown again.
        recoMainCard.Child = WrapCard(stack);
        recoMainCard.Visibility = Visibility.Visible;
    }
}
