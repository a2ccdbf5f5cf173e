// Stand-in for the Ixroto central server, which is not in this repo: chain stock (each store's lots
// and catalogue, Business.Mobile), thresholds, replenishment, price push, and the chain summary and
// analytics computed from it. Revenue and receipts come from the receipts
// the phones posted (MobileMoreRoutes.SalesOf); visitors from the tills' pushed VisitorHourlyAdded events.
namespace Ixroto.Stubs.CentralServer;

public static class StockRoutes
{
    /// <summary>Stock expiring within this many days counts as expiring soon (the till's amber band).</summary>
    public const int ExpiringSoonDays = 45;

    public static void MapStockRoutes(this WebApplication app)
    {
        app.MapGet("/api/erp/thresholds", (Caller me, ServerState state) => state.Run(() =>
            Results.Ok(me.Business.Thresholds.Values.OrderBy(t => t.StoreId).ThenBy(t => t.ProductId).ToList())));
        app.MapPost("/api/erp/thresholds", (UpsertStockThresholdRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            NetworkRoutes.OwnStore(me, request.StoreId);
            if (request.MinimumQuantityBase < 0 || request.SuggestedReorderQuantityBase < 0)
                throw new ApiError(400, "Threshold quantities cannot be negative.");
            var id = me.Business.Thresholds.Values.FirstOrDefault(t => t.StoreId == request.StoreId && t.ProductId == request.ProductId)?.Id ?? Guid.NewGuid();
            return Results.Ok(me.Business.Thresholds[id] = new StockThresholdDto(id, request.StoreId, request.ProductId,
                request.MinimumQuantityBase, request.SuggestedReorderQuantityBase, request.IsActive));
        }));

        app.MapGet("/api/erp/stock/search", (string q, int? limit, Caller me, ServerState state) => state.Run(() =>
        {
            var business = me.Business;
            var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return Results.Ok(business.MobileStores.Values.SelectMany(m => m.Products.Values.Select(p => (p, m, held: m.HeldInLots(p.Id))))
                .Where(s => business.Pharmacies.ContainsKey(s.p.StoreId) && s.held > 0
                    && (words.All(w => s.p.NameRu.Contains(w, StringComparison.OrdinalIgnoreCase)) || s.p.Barcode == q.Trim()))
                .OrderBy(s => s.p.NameRu).ThenBy(s => business.StoreName(s.p.StoreId)).Take(Math.Clamp(limit ?? 50, 1, 500))
                .Select(s =>
                {
                    var store = business.Pharmacies[s.p.StoreId];
                    return new StockSearchItemDto(s.p.Id, s.p.NameRu, store.Id, store.Name, store.Type, s.held,
                        s.m.Lots.Values.Where(l => l.ProductId == s.p.Id && l.QuantityBase > 0).Min(l => (DateOnly?)l.ExpirationDate));
                }).ToList());
        }));

        // For each enabled pharmacy: what it sold (net of returns) in the last days beyond what it
        // holds, and under an active threshold at least enough to bring it back up (to at least the
        // suggested reorder quantity), as far as the warehouse holds the product.
        app.MapGet("/api/erp/replenishment", (Guid warehouseId, int days, Caller me, ServerState state) => state.Run(() =>
        {
            var business = me.Business;
            business.Store(warehouseId);
            if (days < 1) throw new ApiError(400, "days must be at least 1.");
            var pharmacies = new List<ReplenishmentPharmacyDto>();
            foreach (var store in NetworkRoutes.Stores(business).Where(s => s.Id != warehouseId && s.IsEnabled && !s.IsWarehouse))
            {
                var lines = new List<ReplenishmentLineDto>();
                var sold = business.SalesOf([store.Id], MobileScope.Days(days, state.Now)).SelectMany(s => s.Lines)
                    .GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.NetQuantityBase));
                var thresholds = business.Thresholds.Values.Where(t => t.StoreId == store.Id && t.IsActive).ToDictionary(t => t.ProductId);
                foreach (var productId in sold.Keys.Union(thresholds.Keys))
                {
                    var stock = business.StockOf(store.Id, productId);
                    var available = business.StockOf(warehouseId, productId);
                    var minimum = thresholds.GetValueOrDefault(productId)?.MinimumQuantityBase ?? 0m;
                    var need = Math.Max(sold.GetValueOrDefault(productId) - stock,
                        stock < minimum ? Math.Max(thresholds[productId].SuggestedReorderQuantityBase, minimum - stock) : 0m);
                    if (need <= 0 || available <= 0) continue;
                    var target = Math.Max(sold.GetValueOrDefault(productId), minimum);
                    var urgency = target <= 0 ? 1d : (double)((target - stock) / target);
                    lines.Add(new ReplenishmentLineDto(productId, business.ProductName(productId, state), Math.Min(need, available), stock, available,
                        urgency, stock <= 0 ? "Critical" : urgency >= 0.5 ? "High" : "Medium"));
                }

                if (lines.Count > 0) pharmacies.Add(new ReplenishmentPharmacyDto(store.Id, store.Name, [.. lines.OrderByDescending(l => l.Urgency)]));
            }

            var all = pharmacies.SelectMany(p => p.Lines).ToList();
            return Results.Ok(new ReplenishmentPlanDto(new ReplenishmentSummaryDto(warehouseId, pharmacies.Count, all.Count, all.Sum(l => l.SuggestQtyBase)), pharmacies));
        }));

        // One transfer (Requested) per pharmacy, from the warehouse.
        app.MapPost("/api/erp/replenishment/apply", (ApplyReplenishmentRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var business = me.Business;
            business.Store(request.WarehouseId);
            var lines = request.Lines ?? [];
            if (lines.Count == 0 || lines.Any(l => l.QuantityBase <= 0)) throw new ApiError(400, "At least one line with a positive quantity is required.");
            foreach (var line in lines)
            {
                if (business.Store(line.PharmacyId).Id == request.WarehouseId) throw new ApiError(400, "A line cannot go to the warehouse itself.");
            }

            var groups = lines.GroupBy(l => l.PharmacyId).ToList();
            foreach (var group in groups)
            {
                TransferRoutes.NewTransfer(business, me.UserId, request.WarehouseId, group.Key, state.Now,
                    group.Select(l => new TransferLineDto(Guid.NewGuid(), l.ProductId, null, l.QuantityBase)).ToList());
            }

            return Results.Ok(new ApplyReplenishmentResult(groups.Count, lines.Count, $"{groups.Count} transfer(s) requested."));
        }));

        // Sets the selling price (base unit) of each product in the named stores' catalogues.
        app.MapPost("/api/erp/price-push", (PricePushRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            NetworkRoutes.DemandOwner(me);
            var business = me.Business;
            var storeIds = (request.StoreIds ?? []).Distinct().ToList();
            if (storeIds.Count == 0 || (request.Items ?? []).Count == 0) throw new ApiError(400, "Stores and items are required.");
            if (request.Items!.Any(i => i.SalePrice < 0)) throw new ApiError(400, "A price cannot be negative.");
            foreach (var id in storeIds) business.Store(id);
            var results = storeIds.Select(storeId =>
            {
                var applied = 0;
                foreach (var item in request.Items!)
                {
                    var mobile = business.Mobile(storeId);
                    if (!mobile.Products.TryGetValue(item.ProductId, out var product)) continue;
                    mobile.Products[item.ProductId] = MobileInventoryRoutes.WithPrice(product, item.SalePrice);
                    applied++;
                }

                return new PricePushStoreResult(storeId, applied);
            }).ToList();
            return Results.Ok(new PricePushResult(results.Sum(r => r.AppliedCount), results));
        }));

        app.MapGet("/api/erp/chain/summary", (int days, Caller me, ServerState state) => state.Run(() =>
        {
            var business = me.Business;
            var period = Math.Max(1, days);
            var soon = DateOnly.FromDateTime(state.Now.UtcDateTime).AddDays(ExpiringSoonDays);
            var (today, from) = (MobileScope.Days(1, state.Now), MobileScope.Days(period, state.Now));
            var stores = NetworkRoutes.Stores(business).Where(s => s.IsEnabled).Select(s =>
            {
                var sold = MobileMoreRoutes.SalesOf(business, s.Id, from);
                return new ChainStoreSummaryDto(s.Id, s.Name, s.Type, MobileMoreRoutes.SalesOf(business, s.Id, today).Revenue, sold.Revenue, sold.Receipts,
                    LowStockCount: business.Thresholds.Values.Count(t => t.StoreId == s.Id && t.IsActive && business.StockOf(s.Id, t.ProductId) < t.MinimumQuantityBase),
                    ExpiringSoonCount: MobileOwnerRoutes.Expiring(business, [s.Id], soon).Count,
                    StaffCount: state.Accounts.Values.Count(a => a.StoreId == s.Id && a.IsActive));
            }).ToList();
            // Only stores with revenue are ranked.
            var ranked = stores.Where(s => s.RevenuePeriod > 0).OrderByDescending(s => s.RevenuePeriod).ToList();
            var best = ranked.FirstOrDefault();
            var worst = ranked.LastOrDefault();
            return Results.Ok(new ChainSummaryDto(stores.Count, period, stores.Sum(s => s.RevenueToday), stores.Sum(s => s.RevenuePeriod),
                stores.Sum(s => s.ReceiptsCount), stores.Sum(s => s.LowStockCount), stores.Sum(s => s.ExpiringSoonCount), stores.Sum(s => s.StaffCount),
                best?.StoreId, best?.Name, best?.RevenuePeriod ?? 0m, worst?.StoreId, worst?.Name, worst?.RevenuePeriod ?? 0m, stores));
        }));

        app.MapGet("/api/erp/analytics/summary", (int days, Caller me, ServerState state) => state.Run(() =>
        {
            var business = me.Business;
            var period = Math.Max(1, days);
            var from = state.Now.AddDays(-period);
            var stores = NetworkRoutes.Stores(business).Select(s =>
            {
                var sold = MobileMoreRoutes.SalesOf(business, s.Id, from);
                var hours = business.Visitors.Where(v => v.Key.StoreId == s.Id && v.Key.HourUtc >= from).ToList();
                var hasCamera = business.Visitors.Keys.Any(k => k.StoreId == s.Id);
                var visitors = hours.Sum(v => v.Value);
                var staff = state.Accounts.Values.Where(a => a.StoreId == s.Id && a.IsActive).OrderBy(a => a.DisplayName)
                    .Select(a => (a, sold: sold.Of(a.Id))).Select(x => new ErpAnalyticsStaffDto(x.a.Id, x.a.DisplayName, x.sold.Revenue, x.sold.Receipts,
                        x.sold.AverageReceipt, hasCamera && visitors > 0 ? (double)x.sold.Receipts / visitors : null)).ToList();
                return new ErpAnalyticsStoreDto(s.Id, s.Name, s.Type, sold.Revenue, sold.Receipts, visitors, hasCamera,
                    sold.ByDay(from, state.Now), sold.ReceiptsByHour(),
                    VisitorsByHour: hasCamera ? [.. Enumerable.Range(0, 24).Select(h => hours.Where(v => v.Key.HourUtc.Hour == h).Sum(v => v.Value))] : null,
                    sold.TopProducts(5), staff);
            }).ToList();
            var totalVisitors = stores.Sum(s => s.Visitors);
            var receipts = stores.Sum(s => s.Receipts);
            var totals = new ErpAnalyticsTotalsDto(stores.Sum(s => s.Revenue), receipts, receipts == 0 ? 0m : Math.Round(stores.Sum(s => s.Revenue) / receipts, 2), totalVisitors,
                stores.Any(s => s.HasVisitorCamera) && totalVisitors > 0 ? receipts * 100d / totalVisitors : null);
            // The network is still collecting while it is younger than the asked period.
            var dayN = (int)(state.Now - business.CreatedAtUtc).TotalDays + 1;
            return Results.Ok(new ErpAnalyticsSummaryDto(period, totals, stores, dayN < period ? new ErpAnalyticsCollectionDto(dayN, period) : null));
        }));
    }
}
