/*
 * Builds the recommendations view. LoadRecommendationsAsync snapshots the window's collections,
 * stops early while too little sales history exists, and optionally fetches visitor counts by
 * hour. It then runs ComputeRecommendations on a worker thread and renders the summary, the
 * reorder groups and the insights. ComputeRecommendations turns recent product sales into daily
 * totals for ReorderEngine, groups its suggestions by supplier, counts flags and generates
 * business insights. The recommendationsLoading flag blocks overlapping runs and is cleared in the
 * finally block.
 */
using Ixroto.Application.Recommendations;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    private async Task LoadRecommendationsAsync()
    {
        // Skips the call when a load is already running or the status text control is missing,
        // since the status text is used without null checks below.
        if (recommendationsLoading || recoStatusText is null) return;

        recommendationsLoading = true;
        recoStatusText.Visibility = Visibility.Visible;
        recoStatusText.Foreground = Res("IxrotoMutedTextBrush");
        recoStatusText.Text = "Анализируем локальные данные…";
        // Old results are cleared first, so a run that stops early never leaves stale groups or
        // checkboxes on screen.
        recoOrderGroupsPanel?.Children.Clear();
        recoInsightsListPanel?.Children.Clear();
        recoOrderChecks.Clear();
        if (recoMainCard is not null) recoMainCard.Visibility = Visibility.Collapsed;

        if (recoCreateDraftButton is not null) recoCreateDraftButton.IsEnabled = false;

        try
        {
            // Each collection is copied to a list here, before Task.Run, so the background
            // computation reads fixed lists rather than the window's live collections.
            var productsSnap = products.ToList();
            var suppliersSnap = suppliers.ToList();
            var supplierItemsSnap = supplierItems.ToList();
            var lotsSnap = lots.ToList();
            var salesSnap = completedSales.ToList();
            var usersSnap = users.ToList();
            var debtsSnap = customerDebts.ToList();
            var asOf = DateOnly.FromDateTime(DateTime.Now);

            // The earliest completed sale starts the observation period; with no sales, null is
            // passed to ObservedDays.
            var firstSaleAt = salesSnap.Count > 0 ? salesSnap.Min(s => s.CompletedAtUtc) : (DateTimeOffset?)null;
            var observedDays = DataCollectionPolicy.ObservedDays(firstSaleAt, DateTimeOffset.UtcNow);

            // While data is still being collected, only a day counter is shown and the summary
            // card is emptied; nothing is computed.
            if (DataCollectionPolicy.IsCollecting(observedDays))
            {
                recoStatusText.Foreground = Res("IxrotoWarnBrush");
                recoStatusText.Text = $"Собираем данные: день {DataCollectionPolicy.DayN(observedDays)} из {DataCollectionPolicy.RequiredDays} — рекомендации появятся после недели наблюдений";
                if (recoOrderSummaryCard is not null) { recoOrderSummaryCard.Child = null; recoOrderSummaryCard.Visibility = Visibility.Collapsed; }
                return;
            }

            IReadOnlyList<VisitorHourPoint> visitorHoursSnap = Array.Empty<VisitorHourPoint>();
            try
            {
                // Midnight of asOf minus (RecoInsightsWindowDays − 1) days, so the window includes
                // asOf: with a 30-day window and asOf on the 30th, it starts on the 1st.
                var fromUtc = DateTime.SpecifyKind(asOf.AddDays(1 - RecoInsightsWindowDays).ToDateTime(TimeOnly.MinValue), DateTimeKind.Utc);
                // Any failure is swallowed and leaves the empty list, so insights are built
                // without visitor data.
                visitorHoursSnap = await operationalStore.ListVisitorHoursAsync(storeId, fromUtc, CancellationToken.None);
            }
            catch
            {
                // visitor counter is optional; recommendations degrade gracefully
            }

            // The computation runs on the thread pool; the render calls come after the await.
            var compute = await Task.Run(() => ComputeRecommendations(asOf, productsSnap, suppliersSnap, supplierItemsSnap, lotsSnap, salesSnap, usersSnap, debtsSnap, visitorHoursSnap));
            RenderMainSummary(compute.TopSummary);
            RenderReorder(compute);
            RenderInsights(compute.Insights);
            var hasReorderGroups = compute.Groups.Count > 0;
            var hasInsights = compute.Insights.Count > 0;
            // With neither groups nor insights, the status text stays visible with an explanation
            // instead of being hidden.
            if (!hasReorderGroups && !hasInsights)
            {
                recoStatusText.Text = "Пока нет рекомендаций. Данных о продажах и остатках недостаточно для анализа.";
                return;
            }

            recoStatusText.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // On any error, the message is shown in the danger brush and partly rendered output is
            // cleared.
            recoStatusText.Visibility = Visibility.Visible;
            recoStatusText.Foreground = Res("IxrotoDangerBrush");
            recoStatusText.Text = "Не удалось построить рекомендации: " + ex.Message;
            if (recoMainCard is not null) recoMainCard.Visibility = Visibility.Collapsed;
            recoOrderGroupsPanel?.Children.Clear();
            recoInsightsListPanel?.Children.Clear();
            recoOrderChecks.Clear();
        }
        finally
        {
            // Reset on every exit path, including the early returns, so later calls are not
            // blocked.
            recommendationsLoading = false;
        }
    }

    private static RecoResult ComputeRecommendations(
        DateOnly asOf,
        IReadOnlyList<Product> products,
        IReadOnlyList<Supplier> suppliers,
        IReadOnlyList<SupplierCatalogItem> supplierItems,
        IReadOnlyList<InventoryLot> lots,
        IReadOnlyList<SaleTransaction> sales,
        IReadOnlyList<Ixroto.Domain.Security.UserAccount> users,
        IReadOnlyList<Ixroto.Domain.Finance.CustomerDebtAccount> debts,
        IReadOnlyList<VisitorHourPoint> visitorHours)
    {
        // Inclusive 90-day window: asOf minus 89 days through asOf.
        var reorderFrom = asOf.AddDays(-89);
        // Only product lines count. Each line is dated by the local day its sale completed and
        // summed per product per day, so three sales of one product on one day give a single point
        // holding their total. Days without sales get no point.
        var dailiesMap = sales
            .SelectMany(t => t.Lines.Where(l => l.Kind == SaleLineKind.Product)
                .Select(l => new { l.ProductId, Day = DateOnly.FromDateTime(t.CompletedAtUtc.LocalDateTime), l.QuantityBase }))
            .Where(x => x.Day >= reorderFrom)
            .GroupBy(x => x.ProductId)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<DailySalesPoint>)g
                    .GroupBy(x => x.Day)
                    .Select(d => new DailySalesPoint(d.Key, (double)d.Sum(x => x.QuantityBase)))
                    .ToList());

        var preview = ReorderEngine.Build(products, suppliers, supplierItems, lots, dailiesMap, ReorderPolicy.Default, asOf);
        // Keeps suggestions that propose a quantity or carry at least one flag.
        var suggestions = preview.Where(s => s.SuggestedQtyBase > 0 || s.Flags.Count > 0).ToList();

        var groups = suggestions
            .GroupBy(s => s.SupplierId)
            .Select(g =>
            {
                // Most urgent first; ties go to the item with fewer days of stock left.
                var items = g.OrderByDescending(s => s.UrgencyScore).ThenBy(s => s.DaysOfStockLeft).ToList();
                // Takes the first non-blank supplier name in the group, else a fixed label.
                var name = g.Select(s => s.SupplierName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "Без поставщика";
                return new RecoOrderGroup(g.Key, name, items, items.Sum(i => i.EstimatedCost));
            })
            .OrderByDescending(grp => grp.Items.Count == 0 ? 0 : grp.Items.Max(i => i.UrgencyScore))
            .ThenByDescending(grp => grp.TotalCost)
            .ToList();

        // A suggestion with several flags is counted under each of them.
        var summary = new RecoSummary(
            suggestions.Count(s => s.SuggestedQtyPacks > 0),
            suggestions.Sum(s => s.EstimatedCost),
            suggestions.Count(s => s.Flags.Contains(ReorderFlag.Stockout)),
            suggestions.Count(s => s.Flags.Contains(ReorderFlag.DeadStock)),
            suggestions.Count(s => s.Flags.Contains(ReorderFlag.NearExpiry)),
            suggestions.Count(s => s.Flags.Contains(ReorderFlag.TrendingUp)));

        var inputs = BuildInsightsInputs(asOf, products, suppliers, supplierItems, lots, sales, users, debts, visitorHours);
        var insights = BusinessInsights.Generate(inputs, 60, RecoInsightsWindowDays);
        // The top summary uses the unfiltered preview, not the filtered suggestions, together with
        // the insights.
        var topSummary = RecommendationSummary.Build(preview, insights, "TJS", 5);

        return new RecoResult(groups, summary, insights, topSummary);
    }
}
