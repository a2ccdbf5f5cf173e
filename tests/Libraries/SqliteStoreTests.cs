using Ixroto.Application.FaceRecognition;
using Ixroto.Domain;
using Ixroto.Domain.Customers;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Network;
using Ixroto.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Ixroto.Tests.Libraries;

public sealed class SqliteStoreTests : IDisposable
{
    private static readonly Guid Store = Guid.NewGuid();
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"ixroto-test-{Guid.NewGuid():N}.db");
    private readonly string _cs;
    private readonly SqliteOperationalStore _store;
    private static readonly CancellationToken Ct = CancellationToken.None;

    public SqliteStoreTests()
    {
        _cs = $"Data Source={_path};Pooling=False";
        _store = new SqliteOperationalStore(_cs);
    }

    public void Dispose()
    {
        foreach (var file in new[] { _path, _path + "-wal", _path + "-shm" })
        {
            File.Delete(file);
        }
    }

    private long Scalar(string sql)
    {
        using var connection = new SqliteConnection(_cs);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt64(command.ExecuteScalar());
    }

    [Fact]
    public async Task Local_database_is_created_and_an_older_one_is_upgraded()
    {
        using (var connection = new SqliteConnection(_cs))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "create table products(id text primary key, store_id text not null, sku text not null, name_ru text not null, barcode text, base_unit text not null, base_price text not null, currency text not null, prescription_required integer not null, dosage text not null, manufacturer text not null, form text not null, storage text not null);";
            command.ExecuteNonQuery();
        }

        await new SqliteLocalIxrotoStore(_cs).InitializeAsync(Ct);
        await new SqliteLocalIxrotoStore(_cs).InitializeAsync(Ct);

        Assert.Equal(1, Scalar("select count(*) from pragma_table_info('products') where name = 'image_path'"));
        Assert.Equal(1, Scalar("select count(*) from sqlite_master where name = 'sync_outbox'"));
    }

    [Fact]
    public async Task Customers_are_saved_updated_and_deleted()
    {
        var customer = new Customer(Guid.NewGuid(), Store, "Азиз", "+992", null, 0, DateTimeOffset.UtcNow);
        await _store.UpsertCustomerAsync(customer, Ct);
        await _store.UpsertCustomerAsync(customer with { LoyaltyPoints = 12 }, Ct);
        Assert.Equal(12, (await _store.ListCustomersAsync(Store, Ct)).Single().LoyaltyPoints);

        await _store.DeleteCustomerAsync(customer.Id, Ct);
        Assert.Empty(await _store.ListCustomersAsync(Store, Ct));
        await Assert.ThrowsAsync<IxrotoDomainException>(() => _store.UpsertCustomerAsync(customer with { Name = " " }, Ct));
    }

    [Fact]
    public async Task Cash_book_lists_entries_of_the_period_and_refuses_an_empty_amount()
    {
        var now = DateTimeOffset.UtcNow;
        var rent = new FinanceEntry(Guid.NewGuid(), Store, FinanceEntryKind.Expense, "Аренда", Money.Somoni(1500m), null, now, null);
        await _store.AddFinanceEntryAsync(rent, Ct);
        await _store.AddFinanceEntryAsync(rent with { Id = Guid.NewGuid(), OccurredAtUtc = now.AddDays(-40) }, Ct);

        var listed = await _store.ListFinanceEntriesAsync(Store, now.AddDays(-1), now.AddDays(1), Ct);
        Assert.Equal(Money.Somoni(1500m), listed.Single().Amount);

        await _store.DeleteFinanceEntryAsync(rent.Id, Ct);
        Assert.Empty(await _store.ListFinanceEntriesAsync(Store, now.AddDays(-1), now.AddDays(1), Ct));
        await Assert.ThrowsAsync<IxrotoDomainException>(() => _store.AddFinanceEntryAsync(rent with { Amount = Money.Somoni(0m) }, Ct));
    }

    [Fact]
    public async Task A_debt_payment_reduces_the_debt_and_the_last_one_closes_it()
    {
        var debt = new CustomerDebtAccount(Guid.NewGuid(), Store, Guid.NewGuid(), null, "Фарход", null,
            Money.Somoni(100m), Money.Somoni(0m), Money.Somoni(100m), DateTimeOffset.UtcNow, null, Guid.NewGuid());
        await _store.UpsertCustomerDebtAsync(debt, Ct);

        await _store.AddCustomerDebtPaymentAsync(new CustomerDebtPayment(Guid.NewGuid(), Store, debt.Id, Money.Somoni(40.25m), DateTimeOffset.UtcNow, null, null), Ct);
        var open = (await _store.ListCustomerDebtsAsync(Store, Ct)).Single();
        Assert.Equal((40.25m, 59.75m), (open.PaidAmount.Amount, open.RemainingAmount.Amount));
        Assert.Null(open.ClosedAtUtc);

        await _store.AddCustomerDebtPaymentAsync(new CustomerDebtPayment(Guid.NewGuid(), Store, debt.Id, Money.Somoni(59.75m), DateTimeOffset.UtcNow, null, null), Ct);
        var closed = (await _store.ListCustomerDebtsAsync(Store, Ct)).Single();
        Assert.False(closed.HasRemaining);
        Assert.NotNull(closed.ClosedAtUtc);
        Assert.Equal(2, (await _store.ListCustomerDebtPaymentsAsync(Store, debt.Id, Ct)).Count);
    }

    [Fact]
    public async Task A_supplier_payment_moves_the_payable_to_partly_paid_then_paid()
    {
        var supplier = Guid.NewGuid();
        var invoice = Guid.NewGuid();
        var payable = new SupplierPayable(Guid.NewGuid(), Store, supplier, invoice, Money.Somoni(300m), Money.Somoni(0m), Money.Somoni(300m), InvoicePaymentStatus.Unpaid, DateTimeOffset.UtcNow, null);
        await _store.UpsertSupplierPayableAsync(payable, Ct);

        await _store.AddSupplierPaymentAsync(new SupplierPayment(Guid.NewGuid(), Store, supplier, invoice, Money.Somoni(100m), DateTimeOffset.UtcNow, null, null), Ct);
        Assert.Equal(InvoicePaymentStatus.PartiallyPaid, (await _store.ListSupplierPayablesAsync(Store, Ct)).Single().Status);

        await _store.AddSupplierPaymentAsync(new SupplierPayment(Guid.NewGuid(), Store, supplier, invoice, Money.Somoni(200m), DateTimeOffset.UtcNow, null, null), Ct);
        var paid = (await _store.ListSupplierPayablesAsync(Store, Ct)).Single();
        Assert.Equal((InvoicePaymentStatus.Paid, 0m), (paid.Status, paid.RemainingAmount.Amount));
        Assert.Equal(2, (await _store.ListSupplierPaymentsAsync(Store, supplier, invoice, Ct)).Count);
    }

    [Fact]
    public async Task A_stock_move_is_recorded_and_completed()
    {
        var move = new StockTransfer(Guid.NewGuid(), Store, Guid.NewGuid(), "Аспирин", StockLocation.Warehouse, StockLocation.SalesFloor, 12m, TransferStatus.Requested, DateTimeOffset.UtcNow, null, null);
        await _store.UpsertTransferAsync(move, Ct);
        await _store.UpsertTransferAsync(move with { Status = TransferStatus.Accepted, CompletedAtUtc = DateTimeOffset.UtcNow }, Ct);

        var stored = (await _store.ListTransfersAsync(Store, Ct)).Single();
        Assert.Equal((TransferStatus.Accepted, 12m, StockLocation.SalesFloor), (stored.Status, stored.QuantityBase, stored.ToLocation));
        Assert.NotNull(stored.CompletedAtUtc);
    }

    [Fact]
    public async Task Hourly_visitor_counts_are_queued_once_for_sync()
    {
        var hour = new DateTimeOffset(2026, 6, 1, 14, 37, 0, TimeSpan.FromHours(3));
        var session = Guid.NewGuid();
        await _store.UpsertVisitorHourAsync(Store, session, null, hour, 8, Ct);
        await _store.UpsertVisitorHourAsync(Store, session, null, hour.AddMinutes(5), 8, Ct);

        Assert.Equal(8, await _store.GetVisitorHourAsync(Store, hour, Ct));
        Assert.Equal(1, Scalar("select count(*) from sync_outbox where type = 'VisitorHourlyAdded' and status = 'Pending'"));

        await _store.UpsertVisitorHourAsync(Store, session, null, hour, 11, Ct);
        var points = await _store.ListVisitorHoursAsync(Store, hour.AddHours(-1), Ct);
        Assert.Equal(11, points.Single().VisitorsIn);
        Assert.Equal(2, Scalar("select count(*) from sync_outbox"));
    }

    [Fact]
    public async Task Face_templates_round_trip_and_sightings_make_attendance()
    {
        var faces = new SqliteFaceStore(_cs);
        var user = Guid.NewGuid();
        await faces.UpsertFaceTemplatesAsync(user, "Мадина", new PersonTemplates(user, [[0.25f, -1f, 3f], [1f, 2f, 3f]]), Ct);

        var record = (await faces.ListFaceTemplatesAsync(Ct)).Single();
        Assert.Equal(new[] { 0.25f, -1f, 3f }, record.Templates.Descriptors[0]);
        Assert.Throws<InvalidDataException>(() => PersonTemplates.FromBytes(user, record.Templates.ToBytes()[..^1]));

        var now = DateTimeOffset.UtcNow;
        await faces.RecordSightingAsync(user, now, Ct);
        await faces.RecordSightingAsync(user, now.AddMinutes(1), Ct);
        var day = DateOnly.FromDateTime(now.ToLocalTime().DateTime);
        var attendance = (await faces.ListAttendanceAsync(day, Ct)).Single();
        Assert.Equal(("Мадина", 2), (attendance.DisplayName, attendance.Sightings));
    }
}
