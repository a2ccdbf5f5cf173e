// Stand-in for the Ixroto central server, which is not in this repo: the owner phone app's "More"
// section — a store's users and the period's shifts, the advisor (reorder list, insights and the
// summary, computed from the store's stored sales, catalogue, lots and supplier prices by the
// till's own engine in Ixroto.Application.Recommendations, and the draft order made from it), the
// sales figures the staff analytics, special operations and chain summaries count, and the remote
// cameras the till shares (registry and latest relayed frame).
using Ixroto.Application.Recommendations;
using Ixroto.Domain.Inventory;

namespace Ixroto.Stubs.CentralServer;

public static class MobileMoreRoutes
{
    /// <summary>Sales over this many days feed the advice; expiry is weighed this far ahead.</summary>
    public const int InsightsWindowDays = 30, InsightsHistoryDays = 60;

    /// <summary>A relayed frame older than this is no signal: the till has stopped sending.</summary>
    public static readonly TimeSpan RelayFrameFreshness = TimeSpan.FromSeconds(30);

    public static void MapMobileMoreRoutes(this WebApplication app)
    {
        app.MapGet("/api/mobile/users", (Guid? storeId, Caller me, ServerState state) => state.Run(() =>
            Results.Ok(SessionRoutes.StoreUsers(state, me, MobileScope.StoreOf(me, storeId).Id))));

        // The period's shifts of the stores the caller sees, open ones first.
        app.MapGet("/api/mobile/owner/staff", (string? period, Caller me, ServerState state) => state.Run(() =>
        {
            me.Demand(me.Account.ManagesStaff, "view shifts");
            var (_, from) = MobileScope.Period(period, state.Now);
            var storeIds = MobileScope.VisibleStores(me).Select(s => s.Id).ToHashSet();
            return Results.Ok(new MobileStaffListResponse([.. MobileOwnerRoutes.Shifts(me.Business, storeIds, from)
                .Select(s => MobileOwnerRoutes.StaffStatus(me.Business, s))]));
        }));

        app.MapGet("/api/mobile/ai/insights", (Guid? storeId, Caller me, ServerState state) => state.Run(() =>
        {
            var advice = Advise(state, me, storeId);
            if (advice.Collection is { } collecting) return Results.Ok(new AiInsightsResponse(InsightsWindowDays, 0m, [], collecting));
            return Results.Ok(new AiInsightsResponse(InsightsWindowDays, Round(advice.Insights.Sum(i => i.EstimatedImpactTjs)),
                [.. advice.Insights.Select(i => new AiInsight(Category(i.Title), i.Severity == "Info" ? "Suggestion" : i.Severity, i.Title, i.Detail, Round(i.EstimatedImpactTjs)))]));
        }));

        // Lines with nothing to order stay when flagged; one group per supplier, the most urgent first.
        app.MapGet("/api/mobile/ai/reorder", (Guid? storeId, Caller me, ServerState state) => state.Run(() =>
        {
            var advice = Advise(state, me, storeId);
            var lines = advice.Reorder.Where(s => s.SuggestedQtyBase > 0 || s.Flags.Count > 0).ToList();
            int Flagged(ReorderFlag flag) => lines.Count(s => s.Flags.Contains(flag));
            var summary = new AiReorderSummary(lines.Count(s => s.SuggestedQtyPacks > 0), Round(lines.Sum(s => s.EstimatedCost)),
                Flagged(ReorderFlag.Stockout), Flagged(ReorderFlag.DeadStock), Flagged(ReorderFlag.NearExpiry), Flagged(ReorderFlag.TrendingUp));
            var groups = lines.GroupBy(s => s.SupplierId).Select(g =>
                {
                    var items = g.OrderByDescending(s => s.UrgencyScore).ThenBy(s => s.DaysOfStockLeft).ToList();
                    return new AiReorderSupplierGroup(g.Key ?? Guid.Empty, items.Select(s => s.SupplierName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "Без поставщика",
                        Round(items.Sum(s => s.EstimatedCost)), [.. items.Select(ToSuggestion)]);
                })
                .OrderByDescending(g => g.Items.Count == 0 ? 0 : lines.Where(s => (s.SupplierId ?? Guid.Empty) == g.SupplierId).Max(s => s.UrgencyScore))
                .ThenByDescending(g => g.TotalCost).ToList();
            return Results.Ok(new AiReorderResponse(summary, groups, advice.Collection));
        }));

        app.MapGet("/api/mobile/ai/summary", (Guid? storeId, Caller me, ServerState state) => state.Run(() =>
        {
            var advice = Advise(state, me, storeId);
            var result = RecommendationSummary.Build(advice.Reorder, advice.Insights, Ixroto.Domain.Money.SomoniCode, 5);
            return Results.Ok(new AiSummaryResponse(result.TotalItemsToReorder, Round(result.TotalOrderCost), Round(result.TotalOpportunityTjs),
                [.. result.TopActions.Select(a => new AiSummaryAction(a.Kind == SummaryActionKind.Reorder ? "reorder" : Category(a.Title), a.Title, a.Detail, a.Priority, Round(a.ImpactTjs)))],
                advice.Collection));
        }));

        // A draft order to one of the store's suppliers, with the chosen lines at their purchase price.
        app.MapPost("/api/mobile/ai/reorder/apply", (AiReorderApplyRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var store = MobileScope.StoreOf(me, request.StoreId);
            var mobile = me.Business.Mobile(store.Id);
            if (!mobile.Suppliers.TryGetValue(request.SupplierId, out var supplier))
                throw new ApiError(400, "Choose a supplier of this store: these lines have none in the price lists.");
            var lines = request.Lines ?? [];
            if (lines.Count == 0 || lines.Any(l => l.QuantityBase <= 0 || l.UnitPrice < 0))
                throw new ApiError(400, "At least one line with a positive quantity is required.");
            if (lines.FirstOrDefault(l => !mobile.Products.ContainsKey(l.ProductId)) is { } unknown)
                throw new ApiError(404, $"Product {unknown.ProductId} is not in this store's catalogue.");
            var order = new AdvisorOrder(Guid.NewGuid(), store.Id, supplier.Id, supplier.Name,
                [.. lines.Select(l => new AdvisorOrderLine(l.ProductId, mobile.Products[l.ProductId].NameRu, l.QuantityBase, l.UnitPrice))], me.UserId, state.Now);
            mobile.AdvisorOrders[order.Id] = order;
            return Results.Ok(new AiReorderApplyResult(order.Id,
                $"Draft order to {supplier.Name}: {order.Lines.Count} line(s), {order.Total:0.##} {Ixroto.Domain.Money.SomoniCode}."));
        }));

        app.MapGet("/api/mobile/cameras/registry", (Guid? storeId, Caller me, ServerState state) => state.Run(() =>
            Results.Ok(me.Business.Cameras.GetValueOrDefault(MobileScope.StoreOf(me, storeId).Id) ?? [])));

        // The latest frame the till relayed for a registered camera; 404 while there is none fresh.
        app.MapGet("/api/mobile/cameras/relay/{cameraId:guid}", (Guid cameraId, Guid? storeId, Caller me, ServerState state) => state.Run(() =>
        {
            var store = MobileScope.StoreOf(me, storeId);
            if (!me.Business.Cameras.TryGetValue(store.Id, out var cameras) || cameras.All(c => c.CameraId != cameraId))
                throw new ApiError(404, $"Camera {cameraId} is not registered for this store.");
            return me.Business.CameraFrames.TryGetValue(cameraId, out var frame) && frame.StoreId == store.Id && state.Now - frame.ReceivedAtUtc <= RelayFrameFreshness
                ? Results.File(frame.Jpeg, "image/jpeg")
                : throw new ApiError(404, "No signal: the till has sent no recent frame of this camera.");
        }));
    }

    /// <summary>
    /// Sales of one store in [from, now]: revenue and receipts, by day, by hour, per product and
    /// per cashier. The staff analytics, special operations and the chain summaries count them.
    /// </summary>
    public static StoreSales SalesOf(Business business, Guid storeId, DateTimeOffset from) => new([.. business.SalesOf([storeId], from)]);

    /// <summary>The returns and discounts of a store's stored sales, newest first.</summary>
    public static IEnumerable<SpecialOperationDto> SpecialOperations(Business business, Guid storeId, DateTimeOffset from) =>
        business.SalesOf([storeId], from).SelectMany(s =>
                s.Lines.Where(l => l.IsReturn).Select(l => new SpecialOperationDto(s.SessionId ?? Guid.Empty, s.CompletedAtUtc, s.CashierName, "Return",
                    l.ProductName, l.Quantity, l.Quantity * l.UnitPrice, null))
                .Concat(s.Discount > 0
                    ? [new SpecialOperationDto(s.SessionId ?? Guid.Empty, s.CompletedAtUtc, s.CashierName, "Discount",
                        string.Join(", ", s.Lines.Where(l => !l.IsReturn).Select(l => l.ProductName)), s.Lines.Count, s.Discount, null)]
                    : []))
            .OrderByDescending(o => o.OccurredAtUtc);

    /// <summary>What the advisor's three answers are computed from, or the collection progress while it waits.</summary>
    private sealed record Advice(IReadOnlyList<ReorderSuggestion> Reorder, IReadOnlyList<InsightRecommendation> Insights, AiCollectionProgress? Collection);

    /// <summary>
    /// Runs the till's engine on the store's stored data: the catalogue, lots and supplier prices
    /// of the phone's snapshot and the receipts the phones posted. Advice waits for a week of
    /// sales (DataCollectionPolicy), as on the till.
    /// </summary>
    private static Advice Advise(ServerState state, Caller me, Guid? storeId)
    {
        var store = MobileScope.StoreOf(me, storeId);
        var business = me.Business;
        var mobile = business.Mobile(store.Id);
        var now = state.Now;
        var asOf = DateOnly.FromDateTime(now.UtcDateTime);
        var allSales = business.SalesOf([store.Id], DateTimeOffset.MinValue).ToList();
        var observed = DataCollectionPolicy.ObservedDays(allSales.Count == 0 ? null : allSales.Min(s => s.CompletedAtUtc), now);
        if (DataCollectionPolicy.IsCollecting(observed))
            return new Advice([], [], new AiCollectionProgress(DataCollectionPolicy.DayN(observed), DataCollectionPolicy.RequiredDays));

        var products = mobile.Products.Values.Select(p => new Product(p.Id, p.StoreId, p.Sku, p.NameRu, p.Barcode, (UnitKind)p.BaseUnit,
            Money(p.BasePrice), p.PrescriptionRequired, p.Dosage, p.Manufacturer, (ProductForm)p.Form, (StorageCondition)p.Storage,
            [.. p.Units.Select(u => new ProductUnit(u.Id, u.ProductId, (UnitKind)u.Unit, u.DisplayNameRu, u.FactorToBase, u.IsSellable, Money(u.Price)))])).ToList();
        var suppliers = mobile.Suppliers.Values.Select(s => s.ToDomain()).ToList();
        var offers = mobile.SupplierItems.Values.Select(i => new SupplierCatalogItem(i.Id, i.StoreId, i.SupplierId, i.ProductId, i.ProductNameRu,
            Money(i.PurchasePrice), i.IsActive)).ToList();
        var lots = mobile.Lots.Values.Select(l => new InventoryLot(l.Id, l.StoreId, l.ProductId, l.BatchNumber, l.ExpirationDate, l.QuantityBase,
            Money(l.UnitCost), l.ReceivedAtUtc)).ToList();
        var sold = allSales.SelectMany(s => s.Lines.Select(l => (s.CompletedAtUtc, Line: l))).ToList();
        var daily = sold.GroupBy(x => x.Line.ProductId).ToDictionary(g => g.Key, g => (IReadOnlyList<DailySalesPoint>)g
            .GroupBy(x => DateOnly.FromDateTime(x.CompletedAtUtc.UtcDateTime))
            .Select(d => new DailySalesPoint(d.Key, (double)d.Sum(x => x.Line.NetQuantityBase))).ToList());

        var reorder = ReorderEngine.Build(products, suppliers, offers, lots, daily, ReorderPolicy.Default, asOf);
        var inputs = InsightsInputs(business, mobile, store.Id, products, suppliers, offers, lots, allSales, asOf);
        return new Advice(reorder, BusinessInsights.Generate(inputs, InsightsHistoryDays, InsightsWindowDays), null);
    }

    /// <summary>The insights window's figures, gathered as the till gathers them.</summary>
    private static InsightsInputs InsightsInputs(Business business, MobileStore mobile, Guid storeId, List<Product> products, List<Supplier> suppliers,
        List<SupplierCatalogItem> offers, List<InventoryLot> lots, List<MobileSale> allSales, DateOnly asOf)
    {
        var windowFrom = asOf.AddDays(1 - InsightsWindowDays);
        var sales = allSales.Where(s => DateOnly.FromDateTime(s.CompletedAtUtc.UtcDateTime) >= windowFrom).ToList();
        var aggregates = products.Select(p =>
        {
            var lines = sales.SelectMany(s => s.Lines.Where(l => l.ProductId == p.Id).Select(l => (s.CompletedAtUtc, Line: l))).ToList();
            var units = lines.Sum(x => x.Line.NetQuantityBase);
            var cost = mobile.UnitCost(p.Id) ?? 0m;
            var held = lots.Where(l => l.ProductId == p.Id && l.QuantityBase > 0).ToList();
            var last = lines.Where(x => !x.Line.IsReturn).Select(x => (DateTimeOffset?)x.CompletedAtUtc).Max();
            return new ProductAggregate(p.Id, p.NameRu, (double)lines.Sum(x => x.Line.Amount), (double)(units * cost), (double)units,
                (double)held.Sum(l => l.QuantityBase), (double)held.Sum(l => l.QuantityBase * l.UnitCost.Amount),
                last is { } at ? asOf.DayNumber - DateOnly.FromDateTime(at.UtcDateTime).DayNumber : 999);
        }).ToList();
        var dead = aggregates.Where(a => a.QtyOnHand > 0 && a.DaysSinceLastSale >= InsightsWindowDays
                && lots.Where(l => l.ProductId == a.ProductId && l.QuantityBase > 0).Min(l => DateOnly.FromDateTime(l.ReceivedAtUtc.UtcDateTime)) <= windowFrom)
            .Select(a => new DeadStockItem(a.ProductId, a.Name, a.QtyOnHand, a.StockValue, a.DaysSinceLastSale)).ToList();
        var nearExpiry = lots.Where(l => l.QuantityBase > 0 && l.ExpirationDate <= asOf.AddDays(InsightsHistoryDays)).OrderBy(l => l.ExpirationDate)
            .Select(l => new NearExpiryItem(l.ProductId, products.FirstOrDefault(p => p.Id == l.ProductId)?.NameRu ?? "Товар", l.QuantityBase, l.UnitCost.Amount,
                Math.Max(0, l.ExpirationDate.DayNumber - asOf.DayNumber))).ToList();
        var unitsSold = aggregates.ToDictionary(a => a.ProductId, a => a.UnitsSoldBase);
        var deltas = offers.Where(o => o.IsActive).GroupBy(o => o.ProductId).Where(g => g.Count() >= 2).Select(g =>
        {
            var cheapest = g.OrderBy(o => o.PurchasePrice.Amount).First();
            return new SupplierPriceDelta(g.Key, cheapest.ProductNameRu, g.Average(o => (double)o.PurchasePrice.Amount), (double)cheapest.PurchasePrice.Amount,
                suppliers.FirstOrDefault(s => s.Id == cheapest.SupplierId)?.Name ?? "Поставщик", unitsSold.GetValueOrDefault(g.Key) * 365d / InsightsWindowDays);
        }).ToList();
        var visitors = business.Visitors.Where(v => v.Key.StoreId == storeId && DateOnly.FromDateTime(v.Key.HourUtc.UtcDateTime) >= windowFrom)
            .Select(v => new VisitorHourPoint(v.Key.HourUtc, v.Value)).ToList();
        return new InsightsInputs(asOf, InsightsWindowDays, aggregates.Sum(a => a.Revenue), aggregates.Sum(a => a.Cogs), aggregates, nearExpiry, dead,
            [.. sales.GroupBy(s => s.CashierId).Select(g => new CashierBasket(g.Key, g.Sum(s => s.Total), g.Count()))],
            deltas,
            [.. sales.GroupBy(s => (int)s.CompletedAtUtc.UtcDateTime.DayOfWeek).Select(g => new WeekdayRevenue(g.Key, (double)g.Sum(s => s.Total), g.Count()))],
            // Customer debts are not among the stored data these routes read.
            0d, [], Ixroto.Domain.Money.SomoniCode, null, null,
            visitors.Count > 0 ? visitors : null,
            visitors.Count > 0 ? [.. sales.GroupBy(s => Hour(s.CompletedAtUtc)).Select(g => new ReceiptHourPoint(g.Key, g.Count()))] : null);
    }

    private static AiReorderSuggestion ToSuggestion(ReorderSuggestion s) => new(s.ProductId, s.Name, s.Priority,
        double.IsFinite(s.DaysOfStockLeft) ? Math.Min(999m, Round(s.DaysOfStockLeft)) : 999m, (decimal)s.SuggestedQtyBase, s.SuggestedQtyPacks,
        s.CostPriceTjs, Round(s.EstimatedCost), [.. s.Flags.Select(f => f switch
        {
            ReorderFlag.Stockout => "StockoutImminent",
            ReorderFlag.DeadStock => "Dead",
            ReorderFlag.ShelfLifeLimited => "ExpiryCapped",
            _ => f.ToString(),
        })]);

    /// <summary>The kind of advice, from the fixed start of its title (BusinessInsights words them).</summary>
    private static string Category(string title) => title switch
    {
        _ when title.StartsWith("Риск списания", StringComparison.Ordinal) => "Expiry",
        _ when title.StartsWith("Неликвид", StringComparison.Ordinal) => "DeadStock",
        _ when title.StartsWith("Продажи ниже", StringComparison.Ordinal) => "Pricing",
        _ when title.StartsWith("Закупайте", StringComparison.Ordinal) => "Supplier",
        _ when title.StartsWith("Просроченные долги", StringComparison.Ordinal) => "Debt",
        _ when title.StartsWith("Низкий средний чек", StringComparison.Ordinal) => "Staff",
        _ => "Sales",
    };

    private static Ixroto.Domain.Money Money(MobileMoney money) => new(money.Amount, money.Currency);

    private static decimal Round(double value) => Math.Round((decimal)value, 2);

    private static DateTimeOffset Hour(DateTimeOffset at)
    {
        var u = at.UtcDateTime;
        return new DateTimeOffset(u.Year, u.Month, u.Day, u.Hour, 0, 0, TimeSpan.Zero);
    }
}

/// <summary>One store's sales of a period (or the owner's stores', for the sales page), as the summaries count them.</summary>
public sealed class StoreSales(IReadOnlyList<MobileSale> sales)
{
    public IReadOnlyList<MobileSale> Sales { get; } = sales;
    public decimal Revenue => Sales.Sum(s => s.Total);
    public int Receipts => Sales.Count;
    public decimal Discounts => Sales.Sum(s => s.Discount);
    public decimal AverageReceipt => Receipts == 0 ? 0m : Math.Round(Revenue / Receipts, 2);

    public StoreSales Of(Guid cashierId) => new([.. Sales.Where(s => s.CashierId == cashierId)]);

    /// <summary>Each UTC day from the one of <paramref name="from"/> to the one of <paramref name="now"/>.</summary>
    public List<ErpAnalyticsDayDto> ByDay(DateTimeOffset from, DateTimeOffset now) =>
        [.. Enumerable.Range(0, (now.UtcDateTime.Date - from.UtcDateTime.Date).Days + 1).Select(i => DateOnly.FromDateTime(from.UtcDateTime).AddDays(i)).Select(day =>
        {
            var ofDay = Sales.Where(s => DateOnly.FromDateTime(s.CompletedAtUtc.UtcDateTime) == day).ToList();
            return new ErpAnalyticsDayDto(day, ofDay.Sum(s => s.Total), ofDay.Count);
        })];

    public List<int> ReceiptsByHour() => [.. Enumerable.Range(0, 24).Select(h => Sales.Count(s => s.CompletedAtUtc.UtcDateTime.Hour == h))];

    public List<ErpAnalyticsProductDto> TopProducts(int top) =>
        [.. Sales.SelectMany(s => s.Lines).GroupBy(l => l.ProductId)
            .Select(g => new ErpAnalyticsProductDto(g.Key, g.First().ProductName, g.Sum(l => l.IsReturn ? -l.Quantity : l.Quantity), g.Sum(l => l.Amount)))
            .OrderByDescending(p => p.Revenue).ThenBy(p => p.Name).Take(top)];
}

public sealed record MobileStaffListResponse(List<MobileStaffStatus> Staff);

public sealed record AiCollectionProgress(int DayN, int RequiredDays);

public sealed record AiInsight(string Category, string Severity, string Title, string Detail, decimal EstimatedImpactTjs);

public sealed record AiInsightsResponse(int WindowDays, decimal TotalEstimatedImpactTjs, List<AiInsight> Insights, AiCollectionProgress? Collection = null);

public sealed record AiReorderSummary(int TotalItemsToOrder, decimal TotalCost, int StockoutImminentCount, int DeadCount, int NearExpiryCount, int TrendingUpCount);

public sealed record AiReorderSuggestion(
    Guid ProductId, string Name, string Priority, decimal DaysOfStockLeft, decimal SuggestedQtyBase, int SuggestedQtyPacks, decimal UnitPrice,
    decimal EstimatedCost, List<string> Flags);

public sealed record AiReorderSupplierGroup(Guid SupplierId, string SupplierName, decimal TotalCost, List<AiReorderSuggestion> Items);

public sealed record AiReorderResponse(AiReorderSummary Summary, List<AiReorderSupplierGroup> Groups, AiCollectionProgress? Collection = null);

public sealed record AiSummaryAction(string Kind, string Title, string Detail, string Priority, decimal ImpactTjs);

public sealed record AiSummaryResponse(
    int TotalItemsToReorder, decimal TotalOrderCost, decimal TotalOpportunityTjs, List<AiSummaryAction> TopActions, AiCollectionProgress? Collection = null);

public sealed record AiReorderApplyLine(Guid ProductId, decimal QuantityBase, decimal UnitPrice);

public sealed record AiReorderApplyRequest(Guid StoreId, Guid SupplierId, List<AiReorderApplyLine>? Lines);

public sealed record AiReorderApplyResult(Guid OrderId, string? Message);
