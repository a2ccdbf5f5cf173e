using Ixroto.Application;
using Ixroto.Application.Security;
using Ixroto.Application.Sessions;
using Ixroto.Domain;
using Ixroto.Domain.Security;
using Ixroto.Tests.CentralServer;

namespace Ixroto.Tests.Pos;

/// <summary>
/// The POS jobs that talk to the central server (the stand-in), each through the calls its
/// handler in MainWindow makes.
/// </summary>
[Collection(CentralServerCollection.Name)]
public sealed class TillServerTests(CentralServerFixture server) : IDisposable
{
    private readonly List<Till> tills = [];

    public void Dispose() => tills.ForEach(t => t.Dispose());

    /// <summary>
    /// A store user made by the owner, signed in at a new till as TryLoginWithCredentialsAsync
    /// does online: POST /api/auth/login, the local copy of the account with the password's hash,
    /// a new session id and the Login audit entry.
    /// </summary>
    private async Task<(Till Till, UserAccount Account)> SignInAsync(UserRole role)
    {
        var owner = await server.OwnerAsync();
        var store = await server.NewStoreAsync(owner);
        var login = $"{role}-{Guid.NewGuid():N}"[..20];
        await owner.CreateUserAsync(new CreateStoreUserRequest(store.Id, login, "Till user", "pass-1", role), default);
        var till = await Till.OpenAsync(store.Id);
        tills.Add(till);
        till.Client = server.NewClient();

        var result = await till.Client.LoginAsync(new LoginRequest(login, "pass-1", till.StoreId, Environment.MachineName), CancellationToken.None);
        var account = new UserAccount(result.User.Id, till.StoreId, result.User.UserName, result.User.DisplayName, result.User.Role, result.User.IsActive, PasswordHasher.Hash("pass-1"));
        await till.Store.UpsertUserAsync(account);
        till.SessionId = Guid.NewGuid();
        await till.AuditAsync(AuditAction.Login, nameof(UserAccount), account.Id, new { account.UserName, Online = true, Device = till.DeviceId }, account.Id);
        return (till, account);
    }

    private static Task<StartCashierSessionResult> StartShiftAsync(Till till) =>
        till.Client.StartSessionAsync(new StartCashierSessionRequest(till.StoreId, till.SessionId, till.DeviceId, Environment.MachineName));

    [Fact]
    public async Task Sign_in_at_the_till_saves_an_account_that_signs_in_offline_with_its_password_only()
    {
        var (till, account) = await SignInAsync(UserRole.Cashier);
        Assert.True(till.Client.IsAuthenticated);

        // FindLocalAccount, used when the server can't be reached: the saved accounts of this store.
        var saved = await till.Store.ListUsersAsync(till.StoreId);
        UserAccount? Offline(string userName, string password) => saved.FirstOrDefault(x => x.StoreId == till.StoreId
            && x.UserName.Equals(userName, StringComparison.OrdinalIgnoreCase) && PasswordHasher.Verify(password, x.PasswordHash));

        Assert.Equal(account, Offline(account.UserName.ToUpperInvariant(), "pass-1"));
        Assert.Null(Offline(account.UserName, "pass-2"));
        Assert.Equal(AuditAction.Login, Assert.Single(await till.Store.ListAuditEventsAsync(till.StoreId)).Action);
    }

    [Fact]
    public async Task Logout_waits_for_pending_events_and_goes_ahead_once_they_are_pushed()
    {
        var (till, account) = await SignInAsync(UserRole.Manager);

        // ConfirmLogoutBeforeLeavingAsync: pending events hold the logout until a sync leaves none.
        Assert.Equal(1, (await till.SummaryAsync()).PendingCount);
        await till.SynchronizeAsync();
        Assert.Equal(0, (await till.SummaryAsync()).PendingCount);

        // LogoutAsync: the logout entry waits for the next sync and the server sign-in is forgotten.
        await till.AuditAsync(AuditAction.LogoutSync, nameof(UserAccount), account.Id, new { account.UserName, Pending = 0 }, account.Id);
        till.Client.ClearAuth();

        Assert.Equal(1, (await till.SummaryAsync()).PendingCount);
        Assert.Equal((false, 0, (string?)null), await till.PushPendingAsync());
    }

    [Fact]
    public async Task Shift_closes_after_its_events_are_sent_and_one_left_with_pending_events_waits()
    {
        var (till, account) = await SignInAsync(UserRole.Cashier);
        var started = await StartShiftAsync(till);
        Assert.Equal((CashierSessionStatus.Active, account.Id), (started.Session.Status, started.Session.UserId));

        // EndSession_Click (SynchronizePendingEventsAsync(true)): the events first, then the shift.
        await till.SynchronizeAsync();
        var closed = await till.Client.EndSessionAsync(new EndCashierSessionRequest(till.SessionId, (await till.SummaryAsync()).PendingCount), CancellationToken.None);
        Assert.Equal(CashierSessionStatus.Closed, closed.Status);
        Assert.NotNull(closed.ClosedAtUtc);

        // LogoutAsync after "leave without syncing" (a non-cashier with a shift open) ends the
        // shift with the events still pending.
        var (managerTill, _) = await SignInAsync(UserRole.Manager);
        await StartShiftAsync(managerTill);
        var left = await managerTill.Client.EndSessionAsync(
            new EndCashierSessionRequest(managerTill.SessionId, (await managerTill.SummaryAsync()).PendingCount, "logout"), CancellationToken.None);
        Assert.Equal((CashierSessionStatus.PendingClose, 1), (left.Status, left.PendingEventCount));
    }

    [Fact]
    public async Task Synchronising_sends_the_outbox_to_the_server_and_marks_it_synced()
    {
        var (till, account) = await SignInAsync(UserRole.Cashier);
        await till.AuditAsync(AuditAction.SaleCompleted, "SaleTransaction", Guid.NewGuid(), new { Total = 12.5m }, account.Id);
        var queued = await till.Store.ListPendingOutboxAsync(till.StoreId, 200);

        Assert.Equal(2, await till.SynchronizeAsync());

        var summary = await till.SummaryAsync();
        Assert.Equal((0, 0), (summary.PendingCount, summary.FailedCount));
        Assert.NotNull(summary.LastSyncedAtUtc);
        lock (server.State)
        {
            var received = server.State.BusinessOfStore(till.StoreId)!.SyncEvents;
            Assert.All(queued, e => Assert.Equal(e.Id, received[e.IdempotencyKey].Id));
        }

        // The automatic push (TryAutoFlushPendingAsync) then finds nothing to send.
        Assert.Equal((true, 0, (string?)null), await till.PushPendingAsync());
    }
}
