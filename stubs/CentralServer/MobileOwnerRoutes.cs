// Stand-in for the Ixroto central server, which is not in this repo: the owner phone app's
// sign-in, health check, password change, POS snapshot and sale posting, and the owner's home
// dashboard, sales summary and receipt history computed from the stored sales, shifts, stock
// thresholds and lots. No app download is served.
using System.Security.Cryptography;
using System.Text.Json;

namespace Ixroto.Stubs.CentralServer;

public static class MobileOwnerRoutes
{
    public const string AmbiguousUserName = "AMBIGUOUS_USERNAME";

    public static void MapMobileOwnerRoutes(this WebApplication app)
    {
        app.MapGet("/api/health", (ServerState state) => Results.Ok(new { status = "ok", time = state.Now }));

        // No download is served: the ERP phone app is not in this repo.
        app.MapGet("/api/downloads/client/{fileName}", (string fileName) =>
            Results.NotFound(new { message = $"No download here: the stand-in server has no '{fileName}'." }));

        // Owner (e-mail) or store user (login). A login that several stores use needs the store;
        // the store-bound account opens the till when it is a cashier, anyone else the owner shell.
        app.MapPost("/api/mobile/auth/login", (MobileLoginRequest request, ServerState state) => state.Run(() =>
        {
            var storeId = request.StoreId is { } s && s != Guid.Empty ? s : (Guid?)null;
            var matching = state.FindAccounts(NetworkRoutes.Required(request.UserName, "Login"))
                .Where(a => !a.IsPortalSupplier && a.CheckPassword(request.Password ?? ""))
                .Where(a => storeId is null || a.StoreId == storeId || a.StoreId == Guid.Empty && state.Businesses[a.BusinessId].Pharmacies.ContainsKey(storeId.Value))
                .ToList();
            if (matching.Count > 1)
                throw new ApiError(400, $"{AmbiguousUserName}: this login is used at several stores; give the Store ID.");
            var account = AuthRoutes.CheckPassword(matching.SingleOrDefault(), request.Password);
            var business = state.Businesses[account.BusinessId];
            var store = account.StoreId != Guid.Empty ? business.Store(account.StoreId)
                : storeId is { } chosen ? business.Store(chosen)
                : business.Pharmacies.Values.OrderBy(p => p.CreatedAtUtc).FirstOrDefault();
            if (store is { IsEnabled: false }) throw new ApiError(403, $"Store '{store.Name}' is disabled.");
            var storeKey = store?.Id ?? Guid.Empty;
            return Results.Ok(new MobileLoginResult(IssueToken(state, account, storeKey), new MobileBusinessInfo(business.Id, business.Name),
                storeKey, store?.Name ?? "", account.ToDto(), account.Role, [.. account.DisabledFeatures],
                account.Role == UserRole.Cashier ? "CashierPos" : "Owner",
                store is null ? MobileSnapshot.Empty : business.Mobile(store.Id).Snapshot()));
        }));

        app.MapPut("/api/mobile/owner/password", (MobilePasswordRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            me.Demand(me.Account.Role == UserRole.Owner, "change the owner's password");
            return ChangePassword(me.Account, request);
        }));
        app.MapPut("/api/mobile/users/me/password", (MobilePasswordRequest request, Caller me, ServerState state) =>
            state.Run(() => ChangePassword(me.Account, request)));

        app.MapGet("/api/mobile/pos/snapshot", (Guid? storeId, Caller me, ServerState state) => state.Run(() =>
            Results.Ok(me.Business.Mobile(MobileScope.StoreOf(me, storeId).Id).Snapshot())));

        // A batch is kept whole or refused whole; a receipt already received is skipped.
        app.MapPost("/api/mobile/pos/sales", (MobileSaleBatchRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var store = MobileScope.StoreOf(me, request.StoreId);
            var sales = request.Sales ?? [];
            foreach (var sale in sales)
            {
                var problem = sale.Id == Guid.Empty ? "A receipt has no id."
                    : sale.StoreId != store.Id ? $"Receipt {sale.Id} belongs to store {sale.StoreId}."
                    : sale.Lines is not { Count: > 0 } ? $"Receipt {sale.Id} has no lines."
                    : sale.Lines.Any(l => l.ProductId == Guid.Empty || l.Quantity <= 0 || l.UnitPrice < 0) ? $"Receipt {sale.Id} has a line without product, quantity or price."
                    : string.IsNullOrWhiteSpace(sale.PaymentMethod) ? $"Receipt {sale.Id} has no payment method."
                    // A refund (a negative total) pays money back, so its payment is negative too.
                    : sale.Discount < 0 || sale.Paid < 0 && sale.Total >= 0 ? $"Receipt {sale.Id} has a negative discount or payment."
                    : null;
                if (problem is not null) throw new ApiError(400, problem);
            }

            var stored = 0;
            foreach (var sale in sales.DistinctBy(s => s.Id))
            {
                if (me.Business.RecordSale(new MobileSale(sale.Id, store.Id, sale.CompletedAtUtc, sale.Lines!, sale.Total, sale.SessionId,
                    sale.Paid, sale.PaymentMethod!.Trim(), sale.Discount, me.UserId, me.Name, state.Now)))
                    stored++;
            }

            return Results.Ok(new MobileSaleBatchResult(stored, sales.Count - stored));
        }));

        app.MapGet("/api/mobile/sales/recent", (Guid? storeId, int? days, Caller me, ServerState state) => state.Run(() =>
        {
            var store = MobileScope.StoreOf(me, storeId);
            return Results.Ok(me.Business.SalesOf([store.Id], MobileScope.Days(Math.Clamp(days ?? 7, 1, 90), state.Now))
                .OrderByDescending(s => s.CompletedAtUtc)
                .Select(s => new RecentSaleDto(s.Id, s.CompletedAtUtc, s.Total, s.Paid, s.Discount, s.PaymentMethod, s.SessionId ?? Guid.Empty,
                    [.. s.Lines.Select(l => new RecentSaleLineDto(l.ProductId, l.ProductName, l.UnitName, l.Quantity, l.QuantityBase, l.UnitPrice, l.Kind))]))
                .ToList());
        }));

        app.MapGet("/api/mobile/owner/home", (string? period, Caller me, ServerState state) => state.Run(() => Results.Ok(Home(state, me, period))));
        app.MapGet("/api/mobile/owner/sales", (string? period, Caller me, ServerState state) => state.Run(() => Results.Ok(Sales(state, me, period))));
    }

    /// <summary>
    /// Stand-in token: JWT-shaped (header.payload. with an empty signature) because the app reads
    /// `sub` and `business_id` from its payload; it is unsigned and grants nothing by itself — the
    /// server looks the whole string up in its token table like any other bearer token.
    /// </summary>
    private static string IssueToken(ServerState state, Account account, Guid storeId)
    {
        if (state.Businesses[account.BusinessId].IsSuspended) throw new ApiError(403, "This business is suspended by the platform administrator.");
        static string Part(object value) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var token = Part(new { alg = "none", typ = "JWT" }) + "." + Part(new Dictionary<string, object>
        {
            ["sub"] = account.Id.ToString(), ["business_id"] = account.BusinessId.ToString(), ["store_id"] = storeId.ToString(),
            ["role"] = (int)account.Role, ["jti"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
        }) + ".";
        state.Tokens[token] = new SignIn(account.Id, storeId);
        return token;
    }

    // The app shows the `error` of a refused change.
    private static IResult ChangePassword(Account account, MobilePasswordRequest request)
    {
        if (!account.CheckPassword(request.CurrentPassword ?? "")) return Results.BadRequest(new { error = "The current password is wrong." });
        if (string.IsNullOrEmpty(request.NewPassword)) return Results.BadRequest(new { error = "The new password is required." });
        account.SetPassword(request.NewPassword);
        return Results.Ok(new { message = "Password changed." });
    }

    /// <summary>
    /// Revenue and receipts from the stored sales of the period; staff online and pending events
    /// from the open shifts; low stock from the active thresholds; expiring soon from the lots
    /// within <see cref="StockRoutes.ExpiringSoonDays"/> days.
    /// </summary>
    private static MobileHomeResponse Home(ServerState state, Caller me, string? period)
    {
        var (_, from) = MobileScope.Period(period, state.Now);
        var business = me.Business;
        var stores = MobileScope.VisibleStores(me);
        var storeIds = stores.Select(s => s.Id).ToHashSet();
        var sales = business.SalesOf(storeIds, from).ToList();
        var shifts = Shifts(business, storeIds, from);
        var open = shifts.Where(s => s.Status is CashierSessionStatus.Active or CashierSessionStatus.PendingClose).ToList();

        var alerts = new List<MobileAlert>();
        foreach (var shift in open.Where(s => s.PendingEventCount > 0))
            alerts.Add(new("warning", "Not yet synced", $"{shift.CashierName} at {business.StoreName(shift.StoreId)}: {shift.PendingEventCount} event(s) waiting to be sent."));
        var low = business.Thresholds.Values
            .Where(t => t.IsActive && storeIds.Contains(t.StoreId))
            .Select(t => (t, held: business.StockOf(t.StoreId, t.ProductId)))
            .Where(x => x.held < x.t.MinimumQuantityBase).ToList();
        foreach (var (t, held) in low)
            alerts.Add(new(held <= 0 ? "critical" : "warning", held <= 0 ? "Out of stock" : "Low stock",
                $"{ProductName(business, state, t.StoreId, t.ProductId)} at {business.StoreName(t.StoreId)}: {held:0.###} left, minimum {t.MinimumQuantityBase:0.###}."));
        var today = DateOnly.FromDateTime(state.Now.UtcDateTime);
        var expiring = Expiring(business, storeIds, today.AddDays(StockRoutes.ExpiringSoonDays));
        foreach (var (storeId, productId, expires) in expiring)
            alerts.Add(new(expires < today ? "critical" : "warning", expires < today ? "Expired" : "Expiring soon",
                $"{ProductName(business, state, storeId, productId)} at {business.StoreName(storeId)}: {(expires < today ? "expired" : "expires")} {expires:yyyy-MM-dd}."));

        return new MobileHomeResponse(state.Now, period ?? "7d",
            new MobileHomeMetrics(sales.Sum(s => s.Total), sales.Count, open.Where(s => s.Status == CashierSessionStatus.Active).Select(s => s.UserId).Distinct().Count(),
                low.Count, expiring.Count, open.Sum(s => s.PendingEventCount)),
            [.. alerts.OrderBy(a => a.Severity == "critical" ? 0 : 1)],
            [.. shifts.Select(s => StaffStatus(business, s))]);
    }

    /// <summary>The shifts of these stores still open or started since <paramref name="from"/>: active ones first, then the latest started.</summary>
    internal static List<CashierSessionDto> Shifts(Business business, HashSet<Guid> storeIds, DateTimeOffset from) =>
        business.Sessions.Values
            .Where(s => storeIds.Contains(s.StoreId) && (s.Status is CashierSessionStatus.Active or CashierSessionStatus.PendingClose || s.StartedAtUtc >= from))
            .OrderByDescending(s => s.Status == CashierSessionStatus.Active).ThenByDescending(s => s.StartedAtUtc).ToList();

    internal static MobileStaffStatus StaffStatus(Business business, CashierSessionDto s) =>
        new(business.StoreName(s.StoreId), s.CashierName, s.Status == CashierSessionStatus.Active, s.StartedAtUtc, s.PendingEventCount);

    /// <summary>
    /// Totals, top products, cashiers and the daily trend of the period's stored sales. The profit
    /// estimate takes each line's cost from the store's lots; a line of a product with no lot is
    /// counted at cost equal to its amount, so only known margins add to it.
    /// </summary>
    private static MobileSalesResponse Sales(ServerState state, Caller me, string? period)
    {
        var (_, from) = MobileScope.Period(period, state.Now);
        var business = me.Business;
        var sold = new StoreSales([.. business.SalesOf(MobileScope.VisibleStores(me).Select(s => s.Id), from)]);
        var sales = sold.Sales;
        var profit = sales.Sum(s => s.Total - s.Lines.Sum(l =>
            business.Mobile(s.StoreId).UnitCost(l.ProductId) is { } cost ? l.NetQuantityBase * cost : l.Amount));
        var top = sold.TopProducts(int.MaxValue).Select(p => new MobileTopProduct(p.Name, p.Qty, p.Revenue)).ToList();
        var cashiers = sales.GroupBy(s => s.CashierId).Select(g => new MobileCashierSales(g.First().CashierName, g.Count(), g.Sum(s => s.Total)))
            .OrderByDescending(c => c.Revenue).ToList();
        var trend = sold.ByDay(from, state.Now).Select(d => new MobileTrendPoint(d.Day, d.Revenue, d.Receipts)).ToList();
        return new MobileSalesResponse(state.Now, period ?? "7d",
            new MobileSalesMetrics(sold.Revenue, Math.Round(profit, 2), sold.Receipts, sold.AverageReceipt),
            top, cashiers, trend);
    }

    /// <summary>Products of these stores with stock expiring by <paramref name="soon"/>: the earliest date of each.</summary>
    internal static List<(Guid StoreId, Guid ProductId, DateOnly Expires)> Expiring(Business business, HashSet<Guid> storeIds, DateOnly soon) =>
        business.MobileStores.Where(m => storeIds.Contains(m.Key)).SelectMany(m => m.Value.Lots.Values)
            .Where(l => l.QuantityBase > 0 && l.ExpirationDate <= soon).Select(l => (l.StoreId, l.ProductId, Expires: l.ExpirationDate))
            .GroupBy(x => (x.StoreId, x.ProductId)).Select(g => (g.Key.StoreId, g.Key.ProductId, g.Min(x => x.Expires)))
            .OrderBy(x => x.Item3).ToList();

    /// <summary>The product's name in the store's catalogue, else its name elsewhere in the business, else its id.</summary>
    internal static string ProductName(Business business, ServerState state, Guid storeId, Guid productId) =>
        business.MobileStores.TryGetValue(storeId, out var mobile) && mobile.Products.TryGetValue(productId, out var product)
            ? product.NameRu
            : business.ProductName(productId, state) is { Length: > 0 } name ? name : productId.ToString();
}

public sealed record MobileLoginRequest(string? UserName, string? Password, Guid? StoreId, string? DeviceName, string? DeviceId, string? PreferredMode);

public sealed record MobileBusinessInfo(Guid Id, string Name);

/// <summary>Role as its number; Mode "CashierPos" opens the till, anything else the owner shell.</summary>
public sealed record MobileLoginResult(
    string AccessToken, MobileBusinessInfo Business, Guid StoreId, string StoreName, UserManagementDto User, UserRole Role,
    List<string> DisabledFeatures, string Mode, MobileSnapshot Snapshot);

public sealed record MobilePasswordRequest(string? CurrentPassword, string? NewPassword);

public sealed record MobileSaleBatchRequest(Guid StoreId, List<MobileSaleRequest>? Sales);

public sealed record MobileSaleBatchResult(int Stored, int Repeated);

public sealed record RecentSaleLineDto(Guid ProductId, string ProductName, string Unit, decimal Quantity, decimal QuantityBase, decimal UnitPrice, string Kind);

public sealed record RecentSaleDto(
    Guid Id, DateTimeOffset CompletedAtUtc, decimal Total, decimal Paid, decimal Discount, string PaymentMethod, Guid SessionId, List<RecentSaleLineDto> Lines);

public sealed record MobileAlert(string Severity, string Title, string Message);

public sealed record MobileStaffStatus(string StoreName, string CashierName, bool IsOnline, DateTimeOffset StartedAtUtc, int PendingEventCount);

public sealed record MobileHomeMetrics(decimal Revenue, int ReceiptCount, int OnlineStaffCount, int LowStockCount, int ExpiringSoonCount, int PendingSyncCount);

public sealed record MobileHomeResponse(DateTimeOffset GeneratedAtUtc, string Period, MobileHomeMetrics Metrics, List<MobileAlert> Alerts, List<MobileStaffStatus> Staff);

public sealed record MobileSalesMetrics(decimal Revenue, decimal EstimatedProfit, int ReceiptCount, decimal AverageReceipt);

public sealed record MobileTopProduct(string ProductName, decimal Quantity, decimal Revenue);

public sealed record MobileCashierSales(string CashierName, int ReceiptCount, decimal Revenue);

public sealed record MobileTrendPoint(DateOnly Date, decimal Revenue, int ReceiptCount);

public sealed record MobileSalesResponse(
    DateTimeOffset GeneratedAtUtc, string Period, MobileSalesMetrics Metrics, List<MobileTopProduct> TopProducts, List<MobileCashierSales> Cashiers,
    List<MobileTrendPoint> Trend);
