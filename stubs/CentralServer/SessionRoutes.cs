// Stand-in for the Ixroto central server, which is not in this repo: cashier shifts, the logout
// sync push, store users and employees, and the shift analytics computed from stored shifts.
using System.Text.Json;
using Ixroto.Application.Recommendations;
using Ixroto.Domain.Sales;

namespace Ixroto.Stubs.CentralServer;

public static class SessionRoutes
{
    private static readonly JsonSerializerOptions PayloadJson = new(JsonSerializerDefaults.Web);

    public static void MapSessionRoutes(this WebApplication app)
    {
        app.MapPost("/api/sessions/start", (SessionStartRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            me.Business.Store(request.StoreId);
            if (me.Account.StoreId != Guid.Empty && me.Account.StoreId != request.StoreId)
                throw new ApiError(403, "This account works at another store.");
            var sessionId = request.SessionId != Guid.Empty ? request.SessionId : request.LocalSessionId;
            if (sessionId == Guid.Empty) throw new ApiError(400, "SessionId is required.");
            // The till picks the session id, so a repeated start returns the same shift.
            if (me.Business.Sessions.TryGetValue(sessionId, out var existing))
            {
                if (existing.UserId != me.UserId) throw new ApiError(409, "This session id belongs to another cashier.");
                return Results.Ok(new StartCashierSessionResult(existing));
            }

            var session = new CashierSessionDto(sessionId, request.StoreId, me.UserId, me.Name,
                request.DeviceName ?? "", state.Now, null, CashierSessionStatus.Active, 0, null);
            me.Business.Sessions[session.Id] = session;
            return Results.Ok(new StartCashierSessionResult(session));
        }));

        app.MapPost("/api/sessions/heartbeat", (CashierSessionHeartbeatRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var session = OwnSession(me, request.SessionId);
            if (session.Status != CashierSessionStatus.Active) throw new ApiError(409, "The session is closed.");
            return Results.Ok(me.Business.Sessions[session.Id] = session with { PendingEventCount = Math.Max(0, request.PendingSales) });
        }));

        // A shift ended with sales still queued waits in PendingClose until its logout push arrives.
        app.MapPost("/api/sessions/end", (EndCashierSessionRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var session = OwnSession(me, request.SessionId);
            if (session.Status is CashierSessionStatus.Closed) throw new ApiError(409, "The session is already closed.");
            var pending = Math.Max(0, request.PendingSales);
            return Results.Ok(me.Business.Sessions[session.Id] = session with
            {
                ClosedAtUtc = session.ClosedAtUtc ?? state.Now,
                Status = pending == 0 ? CashierSessionStatus.Closed : CashierSessionStatus.PendingClose,
                PendingEventCount = pending,
            });
        }));

        // Stores the pushed events once per idempotency key; VisitorHourlyAdded events feed the
        // visitor counts and SaleCompleted events become sales of their store. A PendingClose shift of this session, or of an event's session, closes.
        app.MapPost("/api/sync/logout", (SyncPushRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var business = me.Business;
            business.Store(request.StoreId);
            var rejected = new List<Guid>();
            var messages = new List<string>();
            int stored = 0, repeated = 0;
            foreach (var e in request.Events ?? [])
            {
                var problem = e.StoreId != request.StoreId ? $"Event {e.Id} belongs to store {e.StoreId}."
                    : string.IsNullOrWhiteSpace(e.IdempotencyKey) ? $"Event {e.Id} has no idempotency key."
                    : null;
                if (problem is null && business.SyncEvents.ContainsKey(e.IdempotencyKey))
                {
                    repeated++;
                    continue;
                }

                if (problem is null && e.Type == SyncEventType.VisitorHourlyAdded) problem = ApplyVisitors(business, e);
                if (problem is null && e.Type == SyncEventType.SaleCompleted) problem = ApplySale(state, business, e);
                if (problem is not null)
                {
                    rejected.Add(e.Id);
                    messages.Add(problem);
                    continue;
                }

                business.SyncEvents[e.IdempotencyKey] = e;
                stored++;
            }

            // The push's own session and the sessions its events were queued in (a later sign-in
            // may carry an earlier shift's events).
            foreach (var sessionId in (request.Events ?? []).Select(e => e.SessionId).Append(request.SessionId).Distinct())
                if (business.Sessions.TryGetValue(sessionId, out var session) && session.Status == CashierSessionStatus.PendingClose)
                    business.Sessions[session.Id] = session with { Status = CashierSessionStatus.Closed, PendingEventCount = 0 };
            messages.Insert(0, $"{stored} event(s) stored, {repeated} already received.");
            return Results.Ok(new SyncPushResult(true, state.Now, rejected, messages));
        }));

        app.MapGet("/api/users", (Guid storeId, Caller me, ServerState state) => state.Run(() =>
            Results.Ok(StoreUsers(state, me, storeId))));
        app.MapPost("/api/users", (CreateStoreUserRequest request, Caller me, ServerState state) =>
            state.Run(() => Results.Ok(CreateUser(state, me, request).ToDto())));
        app.MapPut("/api/users/{userId:guid}", (Guid userId, UpdateStoreUserRequest request, Caller me, ServerState state) =>
            state.Run(() => Results.Ok(UpdateUser(state, me, userId, request).ToDto())));
        app.MapPost("/api/mobile/users", (CreateStoreUserRequest request, Caller me, ServerState state) =>
            state.Run(() => Results.Ok(new MobileCreateUserResult(CreateUser(state, me, request).ToDto()))));
        app.MapPut("/api/mobile/users/{userId:guid}", (Guid userId, UpdateStoreUserRequest request, Caller me, ServerState state) =>
            state.Run(() => Results.Ok(UpdateUser(state, me, userId, request).ToDto())));

        app.MapGet("/api/cashier-sessions", (Guid storeId, int days, Caller me, ServerState state) => state.Run(() =>
            Results.Ok(CashierSessions(state, me, storeId, days))));
        app.MapGet("/api/analytics/cashiers", (Guid storeId, int days, Caller me, ServerState state) => state.Run(() =>
            Results.Ok(CashierAnalytics(state, me, storeId, days))));
        app.MapGet("/api/analytics/special-operations", (Guid storeId, int days, Caller me, ServerState state) => state.Run(() =>
            Results.Ok(SpecialOperations(state, me, storeId, days))));
    }

    // A store's staff and shift reports, also served to the admin console (AdminRoutes).
    internal static List<UserManagementDto> StoreUsers(ServerState state, Caller me, Guid storeId)
    {
        me.Demand(me.Account.ManagesStaff, "list users");
        me.Business.Store(storeId);
        return state.Accounts.Values
            .Where(a => a.BusinessId == me.Business.Id && a.StoreId == storeId)
            .OrderBy(a => a.DisplayName).Select(a => a.ToDto()).ToList();
    }

    internal static List<CashierSessionDto> CashierSessions(ServerState state, Caller me, Guid storeId, int days) =>
        SessionsOf(state, me, storeId, days).OrderByDescending(s => s.StartedAtUtc).ToList();

    /// <summary>
    /// Worked time, overtime and early closes come from the stored shifts against the shift
    /// length; sales figures from the receipts the phones posted (MobileMoreRoutes.SalesOf).
    /// </summary>
    internal static List<CashierAnalyticsDto> CashierAnalytics(ServerState state, Caller me, Guid storeId, int days)
    {
        var sessions = SessionsOf(state, me, storeId, days);
        var storeSales = MobileMoreRoutes.SalesOf(me.Business, storeId, state.Now.AddDays(-Math.Max(1, days)));
        return sessions.GroupBy(s => s.UserId).Select(g =>
        {
            var sold = storeSales.Of(g.Key);
            var lengths = g.Select(s => (s, length: (s.ClosedAtUtc ?? state.Now) - s.StartedAtUtc)).ToList();
            return new CashierAnalyticsDto(g.Key, g.OrderByDescending(s => s.StartedAtUtc).First().CashierName, g.Count(),
                g.Count(s => s.Status == CashierSessionStatus.Active),
                TimeSpan.FromTicks(lengths.Sum(x => x.length.Ticks)),
                TimeSpan.FromTicks(lengths.Sum(x => Math.Max(0, (x.length - state.ShiftLength).Ticks))),
                lengths.Count(x => x.s.ClosedAtUtc is not null && x.length < state.ShiftLength),
                g.Count(s => s.Status == CashierSessionStatus.FailedClose),
                sold.Receipts, sold.Revenue, sold.Discounts, sold.AverageReceipt);
        }).OrderBy(a => a.CashierName).ToList();
    }

    /// <summary>The returns and discounts of the receipts the phones posted (MobileMoreRoutes.SpecialOperations).</summary>
    internal static SpecialOperationDto[] SpecialOperations(ServerState state, Caller me, Guid storeId, int days)
    {
        SessionsOf(state, me, storeId, days);
        return [.. MobileMoreRoutes.SpecialOperations(me.Business, storeId, state.Now.AddDays(-Math.Max(1, days)))];
    }

    private static CashierSessionDto OwnSession(Caller me, Guid sessionId) =>
        me.Business.Sessions.TryGetValue(sessionId, out var session) && session.UserId == me.UserId
            ? session
            : throw new ApiError(404, $"Session {sessionId} is not a session of this account.");

    private static IEnumerable<CashierSessionDto> SessionsOf(ServerState state, Caller me, Guid storeId, int days)
    {
        me.Demand(me.Account.ManagesStaff, "view shift reports");
        me.Business.Store(storeId);
        var from = state.Now.AddDays(-Math.Max(1, days));
        return me.Business.Sessions.Values.Where(s => s.StoreId == storeId && s.StartedAtUtc >= from).ToList();
    }

    private static string? ApplyVisitors(Business business, SyncEventEnvelope e)
    {
        VisitorHourlySample? sample;
        try { sample = JsonSerializer.Deserialize<VisitorHourlySample>(e.PayloadJson, PayloadJson); }
        catch (JsonException) { sample = null; }
        if (sample is null || sample.StoreId != e.StoreId || sample.VisitorsIn < 0) return $"Event {e.Id} has no valid visitor sample.";
        var hour = sample.HourUtc.ToUniversalTime();
        // The till sends each hour's running total, so the count replaces the stored one.
        business.Visitors[(sample.StoreId, new DateTimeOffset(hour.Year, hour.Month, hour.Day, hour.Hour, 0, 0, TimeSpan.Zero))] = sample.VisitorsIn;
        return null;
    }

    /// <summary>
    /// The till's receipt (the local store's RecordSaleAsync SaleTransaction) stored as a sale of its store,
    /// beside the phone's, so the owner's dashboard reads both; its lines take from the store's lots.
    /// </summary>
    private static string? ApplySale(ServerState state, Business business, SyncEventEnvelope e)
    {
        SaleTransaction? sale;
        try { sale = JsonSerializer.Deserialize<SaleTransaction>(e.PayloadJson, PayloadJson); }
        catch (JsonException) { sale = null; }
        if (sale is null || sale.Id == Guid.Empty || sale.StoreId != e.StoreId || sale.Lines is not { Count: > 0 }) return $"Event {e.Id} has no valid sale.";
        // The till records no payment method; a withdrawn line is worth nothing (SaleLine.LineTotal).
        business.RecordSale(new MobileSale(sale.Id, sale.StoreId, sale.CompletedAtUtc,
            [.. sale.Lines.Select(l => new MobileSaleLine(l.ProductId, l.ProductNameRu, l.Unit.ToString(), l.Quantity,
                l.Kind == SaleLineKind.OwnerWithdrawal ? 0m : l.UnitPrice.Amount, l.QuantityBase, l.Kind == SaleLineKind.Return ? "Return" : "Sale"))],
            sale.Total.Amount, sale.SessionId, sale.Paid.Amount, "Cash", sale.Discount?.Amount ?? 0m, sale.CashierId,
            state.Accounts.GetValueOrDefault(sale.CashierId)?.DisplayName ?? "", state.Now));
        return null;
    }

    internal static Account CreateUser(ServerState state, Caller me, CreateStoreUserRequest request)
    {
        CheckStaffAccess(me, request.StoreId, request.Role);
        var account = state.AddAccount(me.Business.Id, request.StoreId, request.UserName, request.DisplayName, request.Password, request.Role);
        account.Phone = request.Phone;
        account.Position = request.Position;
        account.Salary = request.Salary;
        account.SalaryCurrency = request.SalaryCurrency;
        account.WorkSchedule = request.WorkSchedule;
        account.HireDate = request.HireDate;
        account.Comment = request.Comment;
        return account;
    }

    /// <summary>Null profile fields keep their value; a blank NewPassword keeps the password.</summary>
    internal static Account UpdateUser(ServerState state, Caller me, Guid userId, UpdateStoreUserRequest request)
    {
        if (!state.Accounts.TryGetValue(userId, out var account) || account.BusinessId != me.Business.Id)
            throw new ApiError(404, $"User {userId} is not a user of this business.");
        CheckStaffAccess(me, account.StoreId, account.Role);
        if (account.Id == me.UserId && !request.IsActive) throw new ApiError(400, "You cannot disable your own account.");
        account.IsActive = request.IsActive;
        if (!string.IsNullOrWhiteSpace(request.NewPassword)) account.SetPassword(request.NewPassword);
        account.Phone = request.Phone ?? account.Phone;
        account.Position = request.Position ?? account.Position;
        account.Salary = request.Salary ?? account.Salary;
        account.SalaryCurrency = request.SalaryCurrency ?? account.SalaryCurrency;
        account.WorkSchedule = request.WorkSchedule ?? account.WorkSchedule;
        account.HireDate = request.HireDate ?? account.HireDate;
        account.Comment = request.Comment ?? account.Comment;
        if (!account.IsActive)
        {
            foreach (var token in state.Tokens.Where(t => t.Value.AccountId == account.Id).Select(t => t.Key).ToList())
                state.Tokens.Remove(token);
        }

        return account;
    }

    /// <summary>
    /// Owners and administrators manage every store; a manager bound to a store manages that
    /// store only. Only an owner or administrator grants the administrator role, and a manager
    /// cannot grant owner.
    /// </summary>
    private static void CheckStaffAccess(Caller me, Guid storeId, UserRole role)
    {
        var my = me.Account;
        me.Demand(my.ManagesStaff, "manage users");
        if (storeId != Guid.Empty) me.Business.Store(storeId);
        else me.Demand(my.Role is UserRole.Owner or UserRole.Administrator, "manage business-level accounts");
        if (my.StoreId != Guid.Empty && my.StoreId != storeId) throw new ApiError(403, "You manage another store.");
        if (role == UserRole.Administrator && my.Role is not (UserRole.Owner or UserRole.Administrator)
            || role == UserRole.Owner && my.Role == UserRole.Manager)
            throw new ApiError(403, $"{my.Role} may not manage a user with role {role}.");
    }
}

/// <summary>
/// A shift start as the tills send it (StartCashierSessionRequest, with SessionId) and as the
/// phone's offline queue sends a shift opened offline (the id it opened it under as LocalSessionId).
/// </summary>
public sealed record SessionStartRequest(Guid StoreId, Guid SessionId, Guid LocalSessionId, string? DeviceId, string? DeviceName);
