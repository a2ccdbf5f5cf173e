/*
 * Exercises account, shift, sync-push and staff-management routes of the central server through
 * HTTP clients from the shared fixture, so every test runs against one server instance and its
 * accumulated state. Each test signs in the owner and creates a fresh store first, so the lists
 * and counts it asserts belong to that store alone. Refusals surface as CentralSyncException from
 * the client, and some tests check the HTTP status code carried in its message.
 */
using System.Text.Json;
using Ixroto.Application;
using Ixroto.Application.Recommendations;
using Ixroto.Application.Sessions;
using Ixroto.Application.Sync;
using Ixroto.Domain;

namespace Ixroto.Tests.CentralServer;

/// <summary>
/// All test classes in this collection reuse one running server, so tests filter by their own store
/// or ids rather than relying on global totals.
/// </summary>
[Collection(CentralServerCollection.Name)]
public class AccountTests(CentralServerFixture server)
{
    [Fact]
    public async Task Owner_signs_in_while_a_wrong_password_and_a_cashier_in_ERP_are_refused()
    {
        var owner = await server.OwnerAsync();
        Assert.True(owner.IsAuthenticated);
        var store = await server.NewStoreAsync(owner);

        var stranger = server.NewClient();
        // A wrong password yields 401 in the exception message and leaves the client
        // unauthenticated, so the pharmacy listing below is refused as well.
        var wrong = await Assert.ThrowsAsync<CentralSyncException>(() =>
            stranger.LoginErpAsync(new ErpLoginRequest(server.BusinessId, CentralServerFixture.OwnerLogin, "nope", "pc"), default));
        Assert.Contains("401", wrong.Message);
        Assert.False(stranger.IsAuthenticated);
        await Assert.ThrowsAsync<CentralSyncException>(() => stranger.GetPharmaciesAsync(default));

        // StaffAsync creates the user with password "pass-1" and signs them in at the till; the
        // same credentials at the ERP login are refused with 403, so the role decides which entry
        // point is open.
        var (cashier, user) = await server.StaffAsync(owner, store.Id, UserRole.Cashier);
        Assert.True(cashier.IsAuthenticated);
        var erp = await Assert.ThrowsAsync<CentralSyncException>(() =>
            server.NewClient().LoginErpAsync(new ErpLoginRequest(server.BusinessId, user.UserName, "pass-1", "pc"), default));
        Assert.Contains("403", erp.Message);
    }

    [Fact]
    public async Task Cashier_shift_is_started_kept_alive_ended_and_shows_in_the_shift_reports()
    {
        var owner = await server.OwnerAsync();
        var store = await server.NewStoreAsync(owner);
        var (cashier, user) = await server.StaffAsync(owner, store.Id, UserRole.Cashier);
        // The client chooses the session id itself, and every later heartbeat and end call refers
        // to it.
        var sessionId = Guid.NewGuid();

        var started = await cashier.StartSessionAsync(new StartCashierSessionRequest(store.Id, sessionId, "dev-1", "Till 1"), default);
        // The heartbeat reports 3 pending events and the server echoes that count back as
        // PendingEventCount.
        var alive = await cashier.HeartbeatSessionAsync(new CashierSessionHeartbeatRequest(sessionId, 3), default);
        var ended = await cashier.EndSessionAsync(new EndCashierSessionRequest(sessionId, 0), default);

        Assert.Equal((CashierSessionStatus.Active, user.Id), (started.Session.Status, started.Session.UserId));
        Assert.Equal(3, alive.PendingEventCount);
        Assert.Equal(CashierSessionStatus.Closed, ended.Status);
        Assert.NotNull(ended.ClosedAtUtc);
        // Once closed, the session no longer accepts heartbeats.
        await Assert.ThrowsAsync<CentralSyncException>(() => cashier.HeartbeatSessionAsync(new CashierSessionHeartbeatRequest(sessionId, 0), default));

        var sessions = await owner.GetCashierSessionsAsync(store.Id, 1, default);
        Assert.Equal(CashierSessionStatus.Closed, Assert.Single(sessions).Status);
        var analytics = Assert.Single(await owner.GetCashierAnalyticsAsync(store.Id, 1, default));
        // One session in total, none still active and one closed early: the session ended above.
        Assert.Equal((user.Id, 1, 0, 1), (analytics.CashierId, analytics.SessionCount, analytics.ActiveSessionCount, analytics.EarlyCloseCount));
        Assert.Empty(await owner.GetSpecialOperationsAsync(store.Id, 1, default));
    }

    [Fact]
    public async Task Logout_push_stores_events_once_and_feeds_visitor_counts()
    {
        var owner = await server.OwnerAsync();
        var store = await server.NewStoreAsync(owner);
        var (cashier, _) = await server.StaffAsync(owner, store.Id, UserRole.Cashier);
        var sessionId = Guid.NewGuid();
        // Truncates to the start of the previous UTC hour, e.g. 14:37 becomes 13:00, so the sample
        // sits on an hour boundary and can be looked up by hour in VisitorsByHour.
        var hour = DateTimeOffset.UtcNow.AddHours(-1);
        hour = new DateTimeOffset(hour.Year, hour.Month, hour.Day, hour.Hour, 0, 0, TimeSpan.Zero);
        var sample = new VisitorHourlySample(store.Id, hour, 17, null);
        // The event id is built from store, hour and count, so the same sample always carries the
        // same id.
        var eventId = VisitorHourlySample.BuildEventId(store.Id, hour, 17);
        var push = new SyncPushRequest(store.Id, sessionId, "dev-1", [new SyncEventEnvelope(Guid.NewGuid(), store.Id, sessionId,
            SyncEventType.VisitorHourlyAdded, nameof(VisitorHourlySample), eventId, JsonSerializer.Serialize(sample),
            $"{store.Id:N}:{sessionId:N}:VisitorHourlyAdded:{eventId:N}", DateTimeOffset.UtcNow)]);

        var first = await cashier.PushLogoutAsync(push, default);
        // The identical request is pushed again; the server reports the event as already stored
        // instead of storing it twice.
        var again = await cashier.PushLogoutAsync(push, default);
        // Without a login the push comes back not accepted rather than throwing.
        var anonymous = await server.NewClient().PushLogoutAsync(push, default);

        Assert.True(first.Accepted);
        Assert.Empty(first.RejectedEventIds);
        Assert.StartsWith("1 event(s) stored, 0 already", first.Messages[0]);
        Assert.StartsWith("0 event(s) stored, 1 already", again.Messages[0]);
        Assert.False(anonymous.Accepted);
        // The 17 visitors pushed by the cashier show up in the owner's ERP analytics, both as the
        // store total and under the sample's hour.
        var analytics = await owner.GetErpAnalyticsAsync(7, default);
        var row = analytics.Stores.Single(s => s.StoreId == store.Id);
        Assert.Equal((17, true), (row.Visitors, row.HasVisitorCamera));
        Assert.Equal(17, row.VisitorsByHour![hour.Hour]);
    }

    [Fact]
    public async Task Users_and_employees_are_created_listed_updated_and_disabled()
    {
        var owner = await server.OwnerAsync();
        var store = await server.NewStoreAsync(owner);

        // Logins get a random six-character suffix so they don't collide on the shared server; the
        // call below reuses the exact login and is refused.
        var user = await owner.CreateUserAsync(new CreateStoreUserRequest(store.Id, "kassa-" + Guid.NewGuid().ToString("N")[..6], "Kassa", "pw-1", UserRole.Cashier), default);
        var employee = await owner.CreateEmployeeAsync(new CreateStoreUserRequest(store.Id, "sklad-" + Guid.NewGuid().ToString("N")[..6], "Sklad",
            "pw-2", UserRole.Warehouse, Phone: "+992 1", Salary: 3000m, SalaryCurrency: "TJS"), default);
        await Assert.ThrowsAsync<CentralSyncException>(() =>
            owner.CreateUserAsync(new CreateStoreUserRequest(store.Id, user.UserName, "Again", "pw", UserRole.Cashier), default));

        var listed = await owner.GetUsersAsync(store.Id, default);
        // Only the two accounts made here appear under this fresh store; the employee is listed
        // among users too.
        Assert.Equal(new[] { "Kassa", "Sklad" }, listed.Select(u => u.DisplayName));

        // After disabling, a till login with the old password is refused.
        var disabled = await owner.UpdateUserAsync(user.Id, new UpdateStoreUserRequest(false, null), default);
        Assert.False(disabled.IsActive);
        await Assert.ThrowsAsync<CentralSyncException>(() =>
            server.NewClient().LoginAsync(new LoginRequest(user.UserName, "pw-1", store.Id, "till"), default));

        // Reactivating with a new password and salary takes effect at once: the new password works
        // at the till and the roster shows 3500.
        await owner.UpdateEmployeeAsync(employee.Id, new UpdateStoreUserRequest(true, "pw-3", Salary: 3500m), default);
        await server.NewClient().LoginAsync(new LoginRequest(employee.UserName, "pw-3", store.Id, "till"), default);
        var roster = await owner.GetStaffRosterAsync(30, default);
        var rosterStore = roster.Stores.Single(s => s.StoreId == store.Id);
        Assert.Equal((3500m, "+992 1"), (rosterStore.Staff.Single(s => s.Id == employee.Id).Salary, rosterStore.Staff.Single(s => s.Id == employee.Id).Phone));
        // Only the employee was given a salary, so the store's monthly payroll equals it.
        Assert.Equal(3500m, rosterStore.MonthlyPayroll);
    }
}
