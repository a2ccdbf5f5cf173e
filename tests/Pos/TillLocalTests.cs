/*
 * Exercises till jobs that touch only the local SQLite database and files next to it: daily sales
 * totals, the feature-toggle file, a password change with its audit entry, outbox counts, backup
 * and restore, and a full wipe. Each test gets its own Till from InitializeAsync, and tests drive
 * its Store directly. AddSaleAsync writes receipts straight into the sales tables with raw SQL, so
 * the report is tested on rows written without going through the store. Audit calls both record an
 * event and queue an outbox entry, which is what SummaryAsync counts.
 */
using System.Globalization;
using Ixroto.App.WinUI;
using Ixroto.Application;
using Ixroto.Application.Reports;
using Ixroto.Application.Security;
using Ixroto.Domain;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Security;
using Ixroto.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Ixroto.Tests.Pos;

/// <summary>
/// The POS jobs that work on the till's own database and files, each through the calls its
/// handler in MainWindow makes.
/// </summary>
public sealed class TillLocalTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync before each test runs, so the null-forgiving default is never
    /// read by a test.
    /// </summary>
    private Till till = null!;

    /// <summary>
    /// A new Guid per test gives each test its own store id, so rows from one test never match
    /// another's queries.
    /// </summary>
    public async Task InitializeAsync() => till = await Till.OpenAsync(Guid.NewGuid());

    public Task DisposeAsync()
    {
        // Releases the till after every test; the fields and files it opened are not reused.
        till.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds an active account in this till's store; only the password's hash is kept, which the
    /// password tests then verify against.
    /// </summary>
    private UserAccount User(string userName, UserRole role, string password) =>
        new(Guid.NewGuid(), till.StoreId, userName, userName + " display", role, true, PasswordHasher.Hash(password));

    /// <summary>
    /// A completed receipt written to the sales tables.
    /// </summary>
    private async Task AddSaleAsync(Guid storeId, DateTimeOffset completedAtUtc, decimal discount, params (decimal Qty, decimal Price, SaleLineKind Kind)[] lines)
    {
        // Invariant culture keeps the decimal separator a dot whatever the machine culture is,
        // matching how the store reads amounts.
        static string Text(decimal value) => value.ToString(CultureInfo.InvariantCulture);
        var saleId = Guid.NewGuid();
        // Returns subtract and the discount comes off last; for (3×10 Sale, 1×5 Return) with
        // discount 2 this gives 30 − 5 − 2 = 23.
        var total = lines.Sum(l => l.Kind == SaleLineKind.Return ? -l.Qty * l.Price : l.Qty * l.Price) - discount;
        // Opens the till's database file directly, bypassing the store's own write methods.
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = till.DbPath }.ToString());
        await connection.OpenAsync();
        await using var sale = connection.CreateCommand();
        // The paid column takes the same $total parameter, so every inserted receipt is fully
        // paid.
        sale.CommandText = """
insert into sales(id, store_id, cashier_id, session_id, completed_at_utc, subtotal, discount, discount_reason, paid, total, currency)
values($id, $store, $cashier, $session, $at, $subtotal, $discount, null, $total, $total, 'TJS');
""";
        sale.Parameters.AddWithValue("$id", saleId.ToString());
        sale.Parameters.AddWithValue("$store", storeId.ToString());
        // A random cashier id, so no user row is needed for the sale.
        sale.Parameters.AddWithValue("$cashier", Guid.NewGuid().ToString());
        sale.Parameters.AddWithValue("$session", till.SessionId.ToString());
        // Round-trip "O" format keeps the offset with the timestamp.
        sale.Parameters.AddWithValue("$at", completedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        // Subtotal is total plus discount, 23 + 2 = 25 for the example above.
        sale.Parameters.AddWithValue("$subtotal", Text(total + discount));
        sale.Parameters.AddWithValue("$discount", Text(discount));
        sale.Parameters.AddWithValue("$total", Text(total));
        await sale.ExecuteNonQueryAsync();
        // One insert per line; quantity_base equals quantity and each line gets a fresh product
        // id.
        foreach (var (qty, price, kind) in lines)
        {
            await using var line = connection.CreateCommand();
            line.CommandText = """
insert into sale_lines(id, sale_id, product_id, product_name_ru, unit, quantity, quantity_base, unit_price, kind)
values($id, $sale, $product, 'Парацетамол', 'Box', $qty, $qty, $price, $kind);
""";
            line.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
            line.Parameters.AddWithValue("$sale", saleId.ToString());
            line.Parameters.AddWithValue("$product", Guid.NewGuid().ToString());
            line.Parameters.AddWithValue("$qty", Text(qty));
            line.Parameters.AddWithValue("$price", Text(price));
            // The enum is stored by name, such as "Sale" or "Return".
            line.Parameters.AddWithValue("$kind", kind.ToString());
            await line.ExecuteNonQueryAsync();
        }
    }

    [Fact]
    public async Task Home_dashboard_counts_todays_stored_receipts_less_returns_and_discounts()
    {
        // Today is taken as the UTC date, and the receipts below are stamped at 08:00 UTC on it.
        var today = DateOnly.FromDateTime(DateTimeOffset.UtcNow.Date);
        var morning = new DateTimeOffset(today.ToDateTime(new TimeOnly(8, 0)), TimeSpan.Zero);
        // First receipt nets 23 as traced in AddSaleAsync; the second adds 12.5, giving the
        // expected 35.5 over 2 receipts.
        await AddSaleAsync(till.StoreId, morning, 2m, (3m, 10m, SaleLineKind.Sale), (1m, 5m, SaleLineKind.Return));
        await AddSaleAsync(till.StoreId, morning.AddHours(1), 0m, (1m, 12.5m, SaleLineKind.Sale));
        // Dated yesterday, so it falls outside the report's day.
        await AddSaleAsync(till.StoreId, morning.AddDays(-1), 0m, (1m, 99m, SaleLineKind.Sale));
        // Belongs to another store id, so it must not show up in this store's list.
        await AddSaleAsync(Guid.NewGuid(), morning, 0m, (1m, 99m, SaleLineKind.Sale));

        var report = new SalesReportService().DailySales(today, await till.Store.ListSalesAsync(till.StoreId));

        Assert.Equal((2, Money.Somoni(35.5m)), (report.ReceiptCount, report.NetSales));
    }

    [Fact]
    public void Pos_feature_toggles_are_saved_beside_the_database_and_read_back()
    {
        // The toggle file sits in the same folder as the database.
        var path = Path.Combine(Path.GetDirectoryName(till.DbPath)!, "pos-features.json");
        var features = PosFeatureSettings.Load(path);
        // Before anything is saved, loading reports all four toggles on.
        Assert.True(features.DiscountEnabled && features.OwnerWithdrawalEnabled && features.ReturnEnabled && features.LoanSalesEnabled);

        features.DiscountEnabled = false;
        features.LoanSalesEnabled = false;
        // Only two flags change; the read-back checks that the other two stay on.
        features.Save(path);

        var read = PosFeatureSettings.Load(path);
        Assert.Equal((false, true, true, false), (read.DiscountEnabled, read.OwnerWithdrawalEnabled, read.ReturnEnabled, read.LoanSalesEnabled));
    }

    [Fact]
    public async Task Changed_administrator_password_is_saved_as_a_new_hash_and_audited()
    {
        var admin = User("admin", UserRole.Administrator, "old-pass");
        await till.Store.UpsertUserAsync(admin);

        var stored = (await till.Store.ListUsersAsync(till.StoreId)).Single(x => x.Id == admin.Id);
        Assert.True(PasswordHasher.Verify("old-pass", stored.PasswordHash));
        // A copy that differs only in its hash, saved over the same account id.
        var updated = stored with { PasswordHash = PasswordHasher.Hash("new-pass-1") };
        await till.Store.UpsertUserAsync(updated);
        // The payload carries the user name and a change label but no password, which the
        // assertions below rely on.
        await till.AuditAsync(AuditAction.UserUpdated, "UserAccount", updated.Id, new { updated.UserName, Change = "AdminPasswordChanged" }, updated.Id);

        // Single confirms the upsert replaced the account rather than adding a second one.
        var saved = (await till.Store.ListUsersAsync(till.StoreId)).Single();
        Assert.True(PasswordHasher.Verify("new-pass-1", saved.PasswordHash));
        Assert.False(PasswordHasher.Verify("old-pass", saved.PasswordHash));
        var audit = Assert.Single(await till.Store.ListAuditEventsAsync(till.StoreId));
        Assert.Equal(AuditAction.UserUpdated, audit.Action);
        Assert.DoesNotContain("new-pass-1", audit.PayloadJson);
        // The one audit entry also queued exactly one outbox event.
        Assert.Equal(1, (await till.SummaryAsync()).PendingCount);
    }

    [Fact]
    public async Task Diagnostics_count_pending_and_refused_events_and_the_last_sync()
    {
        // Three audit entries queue three pending outbox events.
        for (var i = 0; i < 3; i++)
        {
            await till.AuditAsync(AuditAction.Login, nameof(UserAccount), Guid.NewGuid(), new { i }, null);
        }

        var pending = await till.Store.ListPendingOutboxAsync(till.StoreId, 200);
        var syncedAt = new DateTimeOffset(2026, 6, 1, 12, 30, 0, TimeSpan.FromHours(5));
        // One event is marked synced and one failed, leaving one pending; the summary must show 1
        // pending, 1 failed and this sync time.
        await till.Store.MarkOutboxSyncedAsync([pending[0].Id], syncedAt);
        await till.Store.MarkOutboxFailedAsync([pending[1].Id], "refused");

        Assert.Equal(new PendingSyncSummary(1, 1, syncedAt), await till.SummaryAsync());
    }

    [Fact]
    public async Task Local_backup_holds_the_rows_and_restoring_it_brings_them_back()
    {
        var cashier = User("cashier", UserRole.Cashier, "pass-1");
        await till.Store.UpsertUserAsync(cashier);
        await till.AuditAsync(AuditAction.Login, nameof(UserAccount), cashier.Id, new { cashier.UserName }, cashier.Id);
        var backups = Directory.CreateDirectory(Path.Combine(till.Folder, "backups")).FullName;
        var manual = Path.Combine(backups, $"ixroto-{till.StoreId:N}-20260601-100000-manual.db");
        // The manual backup holds one cashier and one Login audit entry.
        await till.Store.BackupToAsync(manual);

        // Changes made after the backup, so the restore can be told apart from the current state.
        await till.Store.UpsertUserAsync(cashier with { DisplayName = "Renamed" });
        await till.Store.UpsertUserAsync(User("manager", UserRole.Manager, "pass-2"));

        // RestoreLocalBackup_Click: a safety copy first, then the chosen copy over the database
        // with the pools cleared, and the store opened again.
        var safety = Path.Combine(backups, $"ixroto-{till.StoreId:N}-20260601-100500-before-restore.db");
        await till.Store.BackupToAsync(safety);
        // Pooled connections keep the database file open; clearing them lets the copy below
        // overwrite it.
        SqliteConnection.ClearAllPools();
        File.Copy(manual, till.DbPath, true);
        // Reopens the store over the restored file before it is queried.
        await till.Store.InitializeAsync();

        // Only the original, unrenamed cashier comes back.
        Assert.Equal(cashier, Assert.Single(await till.Store.ListUsersAsync(till.StoreId)));
        Assert.Equal(AuditAction.Login, Assert.Single(await till.Store.ListAuditEventsAsync(till.StoreId)).Action);
        Assert.Equal(1, (await till.SummaryAsync()).PendingCount);
        // Pooling is off so this extra store leaves no open pooled connection behind; the safety
        // copy still holds both users added before the restore.
        Assert.Equal(2, (await new SqliteLocalIxrotoStore($"Data Source={safety};Pooling=False").ListUsersAsync(till.StoreId)).Count);
    }

    [Fact]
    public async Task Wiping_the_local_database_empties_its_data_and_the_sync_queue()
    {
        var cashier = User("cashier", UserRole.Cashier, "pass-1");
        await till.Store.UpsertUserAsync(cashier);
        await till.AuditAsync(AuditAction.Login, nameof(UserAccount), cashier.Id, new { cashier.UserName }, cashier.Id);
        await AddSaleAsync(till.StoreId, DateTimeOffset.UtcNow, 0m, (1m, 10m, SaleLineKind.Sale));

        // Initialization after the wipe recreates what the queries below need, so they return
        // empty results instead of failing.
        await till.Store.ResetAllAsync();
        await till.Store.InitializeAsync();

        Assert.Empty(await till.Store.ListUsersAsync(till.StoreId));
        Assert.Empty(await till.Store.ListSalesAsync(till.StoreId));
        Assert.Empty(await till.Store.ListAuditEventsAsync(till.StoreId));
        // The summary shows no pending or failed events and no last sync time.
        Assert.Equal(new PendingSyncSummary(0, 0, null), await till.SummaryAsync());
    }
}
