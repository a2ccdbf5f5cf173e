/*
 * Stores one retail store's customers, finance entries, customer debts and their payments,
 * supplier payables and their payments, stock transfers and hourly visitor counts in SQLite, and
 * maps rows back into domain records. Every public method runs its body on the thread pool, awaits
 * EnsureSchemaAsync, then opens its own connection from the shared connection string and disposes
 * it before finishing, so no connection outlives a call. Writes go through ExecuteAsync, which
 * uses DbValue to turn Guids into strings and nulls into DBNull. Reads bind the same string forms
 * and parse columns by position. Each payment method, and the visitor upsert, runs two statements
 * in one transaction.
 */
using Ixroto.Application;
using Ixroto.Application.Recommendations;
using Ixroto.Domain;
using Ixroto.Domain.Customers;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Network;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Ixroto.Infrastructure.Sqlite;

public sealed class SqliteOperationalStore
{
    /// <summary>
    /// This string is the only state the class holds. Each call builds a fresh SqliteConnection
    /// from it, so an instance keeps no open handle, and separate calls never share a connection or
    /// a transaction.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// No connection is opened here, so a bad connection string only surfaces when a method first
    /// uses it.
    /// </summary>
    public SqliteOperationalStore(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Every public method awaits this before opening its own connection, so whatever setup
    /// InitializeAsync does on the same connection string is finished before any statement here
    /// runs. It is repeated on each call rather than cached.
    /// </summary>
    private Task EnsureSchemaAsync(CancellationToken cancellationToken)
        => new SqliteLocalIxrotoStore(_connectionString).InitializeAsync(cancellationToken);

    /// <summary>
    /// Returns every customer of one store, sorted by name; an unknown store gives an empty list.
    /// The same token is also passed to Task.Run, so a token that is already cancelled yields a
    /// cancelled task without touching the database.
    /// </summary>
    public Task<IReadOnlyList<Customer>> ListCustomersAsync(Guid storeId, CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<Customer>>(async () =>
        {
            await EnsureSchemaAsync(cancellationToken);
            // The connection, command and reader are all disposed through await using when the
            // body ends, in reverse order of creation.
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await using var command = connection.CreateCommand();
            command.CommandText = """
select id, store_id, name, phone, note, loyalty_points, created_at_utc
from customers
where store_id = $store
order by name;
""";
            // Store ids are bound in Guid.ToString() form, which is the same form DbValue writes.
            // The text equality in the where clause therefore matches rows written by this class.
            command.Parameters.AddWithValue("$store", storeId.ToString());
            var result = new List<Customer>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Constructor arguments follow the select column order by index. Phone and note
                // are the nullable columns, and created_at_utc is parsed back from the round-trip
                // string written on insert.
                result.Add(new Customer(
                    Guid.Parse(reader.GetString(0)),
                    Guid.Parse(reader.GetString(1)),
                    reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.GetInt32(5),
                    DateTimeOffset.Parse(reader.GetString(6))));
            }

            return result;
        }, cancellationToken);

    /// <summary>
    /// Inserts a customer, or, when the id already exists, overwrites only name, phone, note and
    /// loyalty points. On that path store_id and created_at_utc keep the values from the first
    /// insert, so this method cannot move a customer to another store.
    /// </summary>
    public Task UpsertCustomerAsync(Customer customer, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            // Validation runs before the schema step and before any connection is opened, so an
            // invalid customer throws before anything is written.
            customer.Validate();
            await EnsureSchemaAsync(cancellationToken);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await ExecuteAsync(connection, """
insert into customers(id, store_id, name, phone, note, loyalty_points, created_at_utc)
values($id, $store, $name, $phone, $note, $points, $created)
on conflict(id) do update set
    name = excluded.name,
    phone = excluded.phone,
    note = excluded.note,
    loyalty_points = excluded.loyalty_points;
""", cancellationToken,
                ("$id", customer.Id),
                ("$store", customer.StoreId),
                ("$name", customer.Name),
                ("$phone", customer.Phone ?? (object)DBNull.Value),
                ("$note", customer.Note ?? (object)DBNull.Value),
                ("$points", customer.LoyaltyPoints),
                ("$created", customer.CreatedAtUtc.ToString("O")));
        }, cancellationToken);

    /// <summary>
    /// Deleting an id that does not exist affects no rows and raises no error.
    /// </summary>
    public Task DeleteCustomerAsync(Guid customerId, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            await EnsureSchemaAsync(cancellationToken);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await ExecuteAsync(connection, "delete from customers where id = $id;", cancellationToken, ("$id", customerId));
        }, cancellationToken);

    /// <summary>
    /// Returns one store's entries whose occurred_at_utc lies between the two bounds, with both
    /// ends inclusive, newest first.
    /// </summary>
    public Task<IReadOnlyList<FinanceEntry>> ListFinanceEntriesAsync(
        Guid storeId,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<FinanceEntry>>(async () =>
        {
            await EnsureSchemaAsync(cancellationToken);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await using var command = connection.CreateCommand();
            command.CommandText = """
select id, store_id, kind, category, amount, currency, note, occurred_at_utc, user_id
from finance_entries
where store_id = $store and occurred_at_utc >= $from and occurred_at_utc <= $to
order by occurred_at_utc desc;
""";
            command.Parameters.AddWithValue("$store", storeId.ToString());
            // Both bounds are formatted with the round-trip "O" pattern, the same form
            // AddFinanceEntryAsync stores. The where clause compares these strings as text, not as
            // instants.
            command.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
            command.Parameters.AddWithValue("$to", toUtc.ToString("O"));
            var result = new List<FinanceEntry>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Kind is stored as the enum member name, so Enum.Parse throws if a row holds a
                // name FinanceEntryKind does not define. The amount is read through
                // SqliteDecimal.ReadMoney and paired with the row's own currency column.
                result.Add(new FinanceEntry(
                    Guid.Parse(reader.GetString(0)),
                    Guid.Parse(reader.GetString(1)),
                    Enum.Parse<FinanceEntryKind>(reader.GetString(2)),
                    reader.GetString(3),
                    new Money(SqliteDecimal.ReadMoney(reader, 4), reader.GetString(5)),
                    reader.IsDBNull(6) ? null : reader.GetString(6),
                    DateTimeOffset.Parse(reader.GetString(7)),
                    reader.IsDBNull(8) ? null : Guid.Parse(reader.GetString(8))));
            }

            return result;
        }, cancellationToken);

    /// <summary>
    /// This is a plain insert with no conflict clause, so unlike the upsert methods it never
    /// updates an existing row.
    /// </summary>
    public Task AddFinanceEntryAsync(FinanceEntry entry, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            entry.Validate();
            await EnsureSchemaAsync(cancellationToken);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            // Money is split into its numeric amount and a separate currency column, and the pair
            // is rebuilt into Money when listed. Null note and user id become DBNull.
            await ExecuteAsync(connection, """
insert into finance_entries(id, store_id, kind, category, amount, currency, note, occurred_at_utc, user_id)
values($id, $store, $kind, $category, $amount, $currency, $note, $occurred, $user);
""", cancellationToken,
                ("$id", entry.Id),
                ("$store", entry.StoreId),
                ("$kind", entry.Kind.ToString()),
                ("$category", entry.Category),
                ("$amount", entry.Amount.Amount),
                ("$currency", entry.Amount.Currency),
                ("$note", entry.Note ?? (object)DBNull.Value),
                ("$occurred", entry.OccurredAtUtc.ToString("O")),
                ("$user", entry.UserId ?? (object)DBNull.Value));
        }, cancellationToken);

    public Task DeleteFinanceEntryAsync(Guid entryId, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            await EnsureSchemaAsync(cancellationToken);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await ExecuteAsync(connection, "delete from finance_entries where id = $id;", cancellationToken, ("$id", entryId));
        }, cancellationToken);

    /// <summary>
    /// Lists a store's debts with the largest outstanding balance first, and among equal balances
    /// the newest first.
    /// </summary>
    public Task<IReadOnlyList<CustomerDebtAccount>> ListCustomerDebtsAsync(
        Guid storeId,
        CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<CustomerDebtAccount>>(async () =>
        {
            await EnsureSchemaAsync(cancellationToken);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await using var command = connection.CreateCommand();
            // Microsoft.Data.Sqlite binds decimal parameters as text, so amounts may be stored as
            // text and the cast keeps the sort numeric. Compared as text, '9.50' would rank above
            // '10.00'.
            command.CommandText = """
select id, store_id, sale_id, customer_id, debtor_name, debtor_phone, original_amount, paid_amount, remaining_amount, currency, created_at_utc, closed_at_utc, created_by_user_id
from customer_debts
where store_id = $store
order by cast(remaining_amount as real) desc, created_at_utc desc;
""";
            command.Parameters.AddWithValue("$store", storeId.ToString());
            var result = new List<CustomerDebtAccount>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // One currency column serves all three amounts, so the original, paid and
                // remaining Money values of a listed debt always share one currency.
                var currency = reader.GetString(9);
                result.Add(new CustomerDebtAccount(
                    Guid.Parse(reader.GetString(0)),
                    Guid.Parse(reader.GetString(1)),
                    Guid.Parse(reader.GetString(2)),
                    reader.IsDBNull(3) ? null : Guid.Parse(reader.GetString(3)),
                    reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    new Money(SqliteDecimal.ReadMoney(reader, 6), currency),
                    new Money(SqliteDecimal.ReadMoney(reader, 7), currency),
                    new Money(SqliteDecimal.ReadMoney(reader, 8), currency),
                    DateTimeOffset.Parse(reader.GetString(10)),
                    reader.IsDBNull(11) ? null : DateTimeOffset.Parse(reader.GetString(11)),
                    Guid.Parse(reader.GetString(12))));
            }

            return result;
        }, cancellationToken);

    /// <summary>
    /// Inserts a debt or updates the fields that change as it is paid or reassigned. On conflict,
    /// sale_id, original_amount, currency, created_at_utc and created_by_user_id keep their first
    /// values.
    /// </summary>
    public Task UpsertCustomerDebtAsync(CustomerDebtAccount debt, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            debt.Validate();
            await EnsureSchemaAsync(cancellationToken);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            // Only OriginalAmount's currency is written. closed_at_utc is written as NULL whenever
            // ClosedAtUtc is null, so an upsert of an open debt also clears an earlier closing
            // time.
            await ExecuteAsync(connection, """
insert into customer_debts(id, store_id, sale_id, customer_id, debtor_name, debtor_phone, original_amount, paid_amount, remaining_amount, currency, created_at_utc, closed_at_utc, created_by_user_id)
values($id, $store, $sale, $customer, $name, $phone, $original, $paid, $remaining, $currency, $created, $closed, $user)
on conflict(id) do update set
    customer_id = excluded.customer_id,
    debtor_name = excluded.debtor_name,
    debtor_phone = excluded.debtor_phone,
    paid_amount = excluded.paid_amount,
    remaining_amount = excluded.remaining_amount,
    closed_at_utc = excluded.closed_at_utc;
""", cancellationToken,
                ("$id", debt.Id),
                ("$store", debt.StoreId),
                ("$sale", debt.SaleId),
                ("$customer", debt.CustomerId ?? (object)DBNull.Value),
                ("$name", debt.DebtorName),
                ("$phone", debt.DebtorPhone ?? (object)DBNull.Value),
                ("$original", debt.OriginalAmount.Amount),
                ("$paid", debt.PaidAmount.Amount),
                ("$remaining", debt.RemainingAmount.Amount),
                ("$currency", debt.OriginalAmount.Currency),
                ("$created", debt.CreatedAtUtc.ToString("O")),
                ("$closed", debt.ClosedAtUtc?.ToString("O") ?? (object)DBNull.Value),
                ("$user", debt.CreatedByUserId));
        }, cancellationToken);

    /// <summary>
    /// Records a payment and applies it to its debt in one transaction. Both rows change together;
    /// if either statement throws before CommitAsync, disposing the uncommitted transaction rolls
    /// both back.
    /// </summary>
    public Task AddCustomerDebtPaymentAsync(CustomerDebtPayment payment, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            await EnsureSchemaAsync(cancellationToken);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            await ExecuteAsync(connection, """
insert into customer_debt_payments(id, store_id, debt_id, amount, currency, occurred_at_utc, user_id, note)
values($id, $store, $debt, $amount, $currency, $occurred, $user, $note);
""", cancellationToken,
                ("$id", payment.Id),
                ("$store", payment.StoreId),
                ("$debt", payment.DebtId),
                ("$amount", payment.Amount.Amount),
                ("$currency", payment.Amount.Currency),
                ("$occurred", payment.OccurredAtUtc.ToString("O")),
                ("$user", payment.UserId ?? (object)DBNull.Value),
                ("$note", payment.Note ?? (object)DBNull.Value));
            // In an UPDATE, every expression on the right of set reads the row's values from
            // before the update, so the closing test uses the old balance. Example: remaining 100
            // and a payment of 40 give paid +40, remaining 60, and closed_at_utc unchanged. A
            // later payment of 70 gives remaining max(0, -10) = 0 and sets closed_at_utc to that
            // payment's time. An unknown debt id updates no row, yet the payment row is still
            // inserted.
            await ExecuteAsync(connection, """
update customer_debts
set paid_amount = paid_amount + $amount,
    remaining_amount = max(0, remaining_amount - $amount),
    closed_at_utc = case when remaining_amount - $amount <= 0 then $closed else closed_at_utc end
where id = $debt;
""", cancellationToken,
                ("$amount", payment.Amount.Amount),
                ("$closed", payment.OccurredAtUtc.ToString("O")),
                ("$debt", payment.DebtId));
            await transaction.CommitAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Lists one store's debt payments, newest first. A null debtId binds DBNull, which makes
    /// "$debt is null" true, so the result then covers payments of every debt in the store.
    /// </summary>
    public Task<IReadOnlyList<CustomerDebtPayment>> ListCustomerDebtPaymentsAsync(
        Guid storeId,
        Guid? debtId,
        CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<CustomerDebtPayment>>(async () =>
        {
            await EnsureSchemaAsync(cancellationToken);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await using var command = connection.CreateCommand();
            command.CommandText = """
select id, store_id, debt_id, amount, currency, occurred_at_utc, user_id, note
from customer_debt_payments
where store_id = $store
  and ($debt is null or debt_id = $debt)
order by occurred_at_utc desc;
""";
            command.Parameters.AddWithValue("$store", storeId.ToString());
            command.Parameters.AddWithValue("$debt", debtId?.ToString() ?? (object)DBNull.Value);
            var result = new List<CustomerDebtPayment>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var currency = reader.GetString(4);
                result.Add(new CustomerDebtPayment(
                    Guid.Parse(reader.GetString(0)),
                    Guid.Parse(reader.GetString(1)),
                    Guid.Parse(reader.GetString(2)),
                    new Money(SqliteDecimal.ReadMoney(reader, 3), currency),
                    DateTimeOffset.Parse(reader.GetString(5)),
                    reader.IsDBNull(6) ? null : Guid.Parse(reader.GetString(6)),
                    reader.IsDBNull(7) ? null : reader.GetString(7)));
            }

            return result;
        }, cancellationToken);

    /// <summary>
    /// Uses the same ordering as the debt list, largest remaining balance first and then newest,
    /// and the cast is there for the same numeric reason.
    /// </summary>
    public Task<IReadOnlyList<SupplierPayable>> ListSupplierPayablesAsync(
        Guid storeId,
        CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<SupplierPayable>>(async () =>
        {
            await EnsureSchemaAsync(cancellationToken);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await using var command = connection.CreateCommand();
            command.CommandText = """
select id, store_id, supplier_id, purchase_invoice_id, original_amount, paid_amount, remaining_amount, currency, status, created_at_utc, note
from supplier_payables
where store_id = $store
order by cast(remaining_amount as real) desc, created_at_utc desc;
""";
            command.Parameters.AddWithValue("$store", storeId.ToString());
            var result = new List<SupplierPayable>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // As with debts, one currency column rebuilds all three amounts. Status is stored
                // as an InvoicePaymentStatus member name and parsed back with Enum.Parse.
                var currency = reader.GetString(7);
                result.Add(new SupplierPayable(
                    Guid.Parse(reader.GetString(0)),
                    Guid.Parse(reader.GetString(1)),
                    Guid.Parse(reader.GetString(2)),
                    Guid.Parse(reader.GetString(3)),
                    new Money(SqliteDecimal.ReadMoney(reader, 4), currency),
                    new Money(SqliteDecimal.ReadMoney(reader, 5), currency),
                    new Money(SqliteDecimal.ReadMoney(reader, 6), currency),
                    Enum.Parse<InvoicePaymentStatus>(reader.GetString(8)),
                    DateTimeOffset.Parse(reader.GetString(9)),
                    reader.IsDBNull(10) ? null : reader.GetString(10)));
            }

            return result;
        }, cancellationToken);

    /// <summary>
    /// On conflict, only the paid and remaining amounts, status and note change. Supplier, invoice,
    /// original amount, currency and created time stay as first inserted.
    /// </summary>
    public Task UpsertSupplierPayableAsync(SupplierPayable payable, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            payable.Validate();
            await EnsureSchemaAsync(cancellationToken);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await ExecuteAsync(connection, """
insert into supplier_payables(id, store_id, supplier_id, purchase_invoice_id, original_amount, paid_amount, remaining_amount, currency, status, created_at_utc, note)
values($id, $store, $supplier, $invoice, $original, $paid, $remaining, $currency, $status, $created, $note)
on conflict(id) do update set
    paid_amount = excluded.paid_amount,
    remaining_amount = excluded.remaining_amount,
    status = excluded.status,
    note = excluded.note;
""", cancellationToken,
                ("$id", payable.Id),
                ("$store", payable.StoreId),
                ("$supplier", payable.SupplierId),
                ("$invoice", payable.PurchaseInvoiceId),
                ("$original", payable.OriginalAmount.Amount),
                ("$paid", payable.PaidAmount.Amount),
                ("$remaining", payable.RemainingAmount.Amount),
                ("$currency", payable.OriginalAmount.Currency),
                ("$status", payable.Status.ToString()),
                ("$created", payable.CreatedAtUtc.ToString("O")),
                ("$note", payable.Note ?? (object)DBNull.Value));
        }, cancellationToken);

    /// <summary>
    /// Records a supplier payment and updates the matching payable in one transaction, with the
    /// same all-or-nothing rollback as the debt payment method.
    /// </summary>
    public Task AddSupplierPaymentAsync(SupplierPayment payment, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            await EnsureSchemaAsync(cancellationToken);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            await ExecuteAsync(connection, """
insert into supplier_payments(id, store_id, supplier_id, purchase_invoice_id, amount, currency, occurred_at_utc, user_id, note)
values($id, $store, $supplier, $invoice, $amount, $currency, $occurred, $user, $note);
""", cancellationToken,
                ("$id", payment.Id),
                ("$store", payment.StoreId),
                ("$supplier", payment.SupplierId),
                ("$invoice", payment.PurchaseInvoiceId),
                ("$amount", payment.Amount.Amount),
                ("$currency", payment.Amount.Currency),
                ("$occurred", payment.OccurredAtUtc.ToString("O")),
                ("$user", payment.UserId ?? (object)DBNull.Value),
                ("$note", payment.Note ?? (object)DBNull.Value));
            // The payable is matched by invoice and supplier, not by its own id. Every payable row
            // with that pair is updated; if none matches, the payment is still stored. The case
            // reads pre-update values. Example: original 500, paid 0, remaining 500 and a payment
            // of 200 give paid 200, remaining 300, status PartiallyPaid; a further 300 gives
            // remaining 0 and Paid. The literals must stay equal to InvoicePaymentStatus member
            // names, because the list method parses this column with Enum.Parse.
            await ExecuteAsync(connection, """
update supplier_payables
set paid_amount = paid_amount + $amount,
    remaining_amount = max(0, remaining_amount - $amount),
    status = case
        when remaining_amount - $amount <= 0 then 'Paid'
        when paid_amount + $amount > 0 then 'PartiallyPaid'
        else status
    end
where purchase_invoice_id = $invoice
  and supplier_id = $supplier;
""", cancellationToken,
                ("$amount", payment.Amount.Amount),
                ("$invoice", payment.PurchaseInvoiceId),
                ("$supplier", payment.SupplierId));
            await transaction.CommitAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// The two optional filters work independently: each null binds DBNull and switches its
    /// condition off. Passing neither lists every supplier payment of the store, newest first.
    /// </summary>
    public Task<IReadOnlyList<SupplierPayment>> ListSupplierPaymentsAsync(
        Guid storeId,
        Guid? supplierId,
        Guid? purchaseInvoiceId,
        CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<SupplierPayment>>(async () =>
        {
            await EnsureSchemaAsync(cancellationToken);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await using var command = connection.CreateCommand();
            command.CommandText = """
select id, store_id, supplier_id, purchase_invoice_id, amount, currency, occurred_at_utc, user_id, note
from supplier_payments
where store_id = $store
  and ($supplier is null or supplier_id = $supplier)
  and ($invoice is null or purchase_invoice_id = $invoice)
order by occurred_at_utc desc;
""";
            command.Parameters.AddWithValue("$store", storeId.ToString());
            command.Parameters.AddWithValue("$supplier", supplierId?.ToString() ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$invoice", purchaseInvoiceId?.ToString() ?? (object)DBNull.Value);
            var result = new List<SupplierPayment>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var currency = reader.GetString(5);
                result.Add(new SupplierPayment(
                    Guid.Parse(reader.GetString(0)),
                    Guid.Parse(reader.GetString(1)),
                    Guid.Parse(reader.GetString(2)),
                    Guid.Parse(reader.GetString(3)),
                    new Money(SqliteDecimal.ReadMoney(reader, 4), currency),
                    DateTimeOffset.Parse(reader.GetString(6)),
                    reader.IsDBNull(7) ? null : Guid.Parse(reader.GetString(7)),
                    reader.IsDBNull(8) ? null : reader.GetString(8)));
            }

            return result;
        }, cancellationToken);

    /// <summary>
    /// Lists a store's transfers, newest first; created_by_user_id and completed_at_utc may be
    /// null.
    /// </summary>
    public Task<IReadOnlyList<StockTransfer>> ListTransfersAsync(Guid storeId, CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<StockTransfer>>(async () =>
        {
            await EnsureSchemaAsync(cancellationToken);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await using var command = connection.CreateCommand();
            command.CommandText = """
select id, store_id, product_id, product_name_ru, from_location, to_location, quantity_base, status, created_at_utc, created_by_user_id, completed_at_utc
from stock_transfers
where store_id = $store
order by created_at_utc desc;
""";
            command.Parameters.AddWithValue("$store", storeId.ToString());
            var result = new List<StockTransfer>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Both locations and the status are stored as enum member names and parsed back by
                // name. The quantity is read through SqliteDecimal.ReadQuantity.
                result.Add(new StockTransfer(
                    Guid.Parse(reader.GetString(0)),
                    Guid.Parse(reader.GetString(1)),
                    Guid.Parse(reader.GetString(2)),
                    reader.GetString(3),
                    Enum.Parse<StockLocation>(reader.GetString(4)),
                    Enum.Parse<StockLocation>(reader.GetString(5)),
                    SqliteDecimal.ReadQuantity(reader, 6),
                    Enum.Parse<TransferStatus>(reader.GetString(7)),
                    DateTimeOffset.Parse(reader.GetString(8)),
                    reader.IsDBNull(9) ? null : Guid.Parse(reader.GetString(9)),
                    reader.IsDBNull(10) ? null : DateTimeOffset.Parse(reader.GetString(10))));
            }

            return result;
        }, cancellationToken);

    /// <summary>
    /// After the first insert, only status and completed_at_utc change on conflict. Product,
    /// locations, quantity and creator stay as first written, so a changed quantity under the same
    /// id is not saved.
    /// </summary>
    public Task UpsertTransferAsync(StockTransfer transfer, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            await EnsureSchemaAsync(cancellationToken);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await ExecuteAsync(connection, """
insert into stock_transfers(id, store_id, product_id, product_name_ru, from_location, to_location, quantity_base, status, created_at_utc, created_by_user_id, completed_at_utc)
values($id, $store, $product, $name, $from, $to, $quantity, $status, $created, $user, $completed)
on conflict(id) do update set
    status = excluded.status,
    completed_at_utc = excluded.completed_at_utc;
""", cancellationToken,
                ("$id", transfer.Id),
                ("$store", transfer.StoreId),
                ("$product", transfer.ProductId),
                ("$name", transfer.ProductNameRu),
                ("$from", transfer.FromLocation.ToString()),
                ("$to", transfer.ToLocation.ToString()),
                ("$quantity", transfer.QuantityBase),
                ("$status", transfer.Status.ToString()),
                ("$created", transfer.CreatedAtUtc.ToString("O")),
                ("$user", transfer.CreatedByUserId ?? (object)DBNull.Value),
                ("$completed", transfer.CompletedAtUtc?.ToString("O") ?? (object)DBNull.Value));
        }, cancellationToken);

    /// <summary>
    /// Sets, rather than adds to, the count for the hour containing hourUtc, and queues a
    /// VisitorHourlyAdded sync event. Both happen in one transaction, so the stored count and its
    /// outbox row commit together or not at all.
    /// </summary>
    public Task UpsertVisitorHourAsync(
        Guid storeId,
        Guid sessionId,
        Guid? cameraId,
        DateTimeOffset hourUtc,
        int visitorsIn,
        CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            // The bucket and nowUtc are each computed once, so the visitor row and the outbox row
            // carry the same hour and the same timestamp.
            var bucket = HourBucketUtc(hourUtc);
            var nowUtc = DateTimeOffset.UtcNow;
            await EnsureSchemaAsync(cancellationToken);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            // Rows are keyed by store and hour bucket, so a second call for the same hour replaces
            // visitors_in with the newer value.
            await ExecuteAsync(connection, """
insert into visitor_hourly(store_id, hour_utc, visitors_in, updated_at_utc)
values($store, $hour, $visitors, $updated)
on conflict(store_id, hour_utc) do update set
    visitors_in = excluded.visitors_in,
    updated_at_utc = excluded.updated_at_utc;
""", cancellationToken,
                ("$store", storeId),
                ("$hour", bucket.ToString("O")),
                ("$visitors", visitorsIn),
                ("$updated", nowUtc.ToString("O")));
            // cameraId goes only into the serialized payload. The visitor_hourly statement above
            // does not write it, so counts for the same store and hour share one row whatever
            // camera sent them.
            var sample = new VisitorHourlySample(storeId, bucket, visitorsIn, cameraId);
            var aggregateId = VisitorHourlySample.BuildEventId(storeId, bucket, visitorsIn);
            // insert or ignore skips the row without error if it would break a uniqueness
            // constraint of sync_outbox, and the visitor update above still commits. The
            // idempotency key joins the store and session ids in compact N format with the event
            // type and the aggregate id.
            await ExecuteAsync(connection, """
insert or ignore into sync_outbox(id, store_id, session_id, type, aggregate_type, aggregate_id, payload_json, idempotency_key, status, created_at_utc)
values($id, $store, $session, $type, $aggregateType, $aggregateId, $payload, $key, $status, $created);
""", cancellationToken,
                ("$id", Guid.NewGuid()),
                ("$store", storeId),
                ("$session", sessionId),
                ("$type", SyncEventType.VisitorHourlyAdded.ToString()),
                ("$aggregateType", nameof(VisitorHourlySample)),
                ("$aggregateId", aggregateId),
                ("$payload", JsonSerializer.Serialize(sample)),
                ("$key", $"{storeId:N}:{sessionId:N}:{SyncEventType.VisitorHourlyAdded}:{aggregateId:N}"),
                ("$status", SyncEventStatus.Pending.ToString()),
                ("$created", nowUtc.ToString("O")));
            await transaction.CommitAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Reads the count for the hour containing hourUtc, bucketed the same way as the upsert so any
    /// instant inside the hour finds the row. When no row matches, ExecuteScalarAsync returns null
    /// and the method returns 0.
    /// </summary>
    public Task<int> GetVisitorHourAsync(
        Guid storeId,
        DateTimeOffset hourUtc,
        CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            await EnsureSchemaAsync(cancellationToken);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await using var command = connection.CreateCommand();
            command.CommandText = """
select visitors_in from visitor_hourly where store_id = $store and hour_utc = $hour;
""";
            command.Parameters.AddWithValue("$store", storeId.ToString());
            command.Parameters.AddWithValue("$hour", HourBucketUtc(hourUtc).ToString("O"));
            var value = await command.ExecuteScalarAsync(cancellationToken);
            return value is null or DBNull ? 0 : Convert.ToInt32(value);
        }, cancellationToken);

    /// <summary>
    /// Sums the counts of the current local calendar day, as given by this machine's clock and time
    /// zone; with no rows, coalesce makes the result 0.
    /// </summary>
    public Task<int> GetVisitorsTodayAsync(Guid storeId, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            await EnsureSchemaAsync(cancellationToken);
            // DateTime.Now.Date is local midnight, and converting it to UTC gives the lower bound;
            // the upper bound is exclusive. Example: at a local offset of +03:00 the window runs
            // from 21:00 UTC of the previous day up to, but not including, 21:00 UTC of the
            // current day. Both bounds use the same +00:00 text form as the stored buckets.
            var from = new DateTimeOffset(DateTime.Now.Date).ToUniversalTime();
            var to = from.AddDays(1);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await using var command = connection.CreateCommand();
            command.CommandText = """
select coalesce(sum(visitors_in), 0)
from visitor_hourly
where store_id = $store and hour_utc >= $from and hour_utc < $to;
""";
            command.Parameters.AddWithValue("$store", storeId.ToString());
            command.Parameters.AddWithValue("$from", from.ToString("O"));
            command.Parameters.AddWithValue("$to", to.ToString("O"));
            var value = await command.ExecuteScalarAsync(cancellationToken);
            return value is null or DBNull ? 0 : Convert.ToInt32(value);
        }, cancellationToken);

    /// <summary>
    /// Returns hourly points from fromUtc onward, in ascending hour order. fromUtc is not bucketed,
    /// so a start of 10:30 UTC leaves out the 10:00 bucket.
    /// </summary>
    public Task<IReadOnlyList<VisitorHourPoint>> ListVisitorHoursAsync(
        Guid storeId,
        DateTimeOffset fromUtc,
        CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<VisitorHourPoint>>(async () =>
        {
            await EnsureSchemaAsync(cancellationToken);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await using var command = connection.CreateCommand();
            command.CommandText = """
select hour_utc, visitors_in
from visitor_hourly
where store_id = $store and hour_utc >= $from
order by hour_utc;
""";
            command.Parameters.AddWithValue("$store", storeId.ToString());
            // Converting to UTC gives the string the same +00:00 offset as the stored buckets, and
            // the text comparison in the where clause relies on that.
            command.Parameters.AddWithValue("$from", fromUtc.ToUniversalTime().ToString("O"));
            var result = new List<VisitorHourPoint>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                result.Add(new VisitorHourPoint(
                    DateTimeOffset.Parse(reader.GetString(0)),
                    reader.GetInt32(1)));
            }

            return result;
        }, cancellationToken);

    /// <summary>
    /// Truncates to the start of the UTC hour, dropping minutes, seconds and sub-second parts.
    /// Example: 14:37:12 at +03:00 becomes 11:00:00 at +00:00.
    /// </summary>
    private static DateTimeOffset HourBucketUtc(DateTimeOffset value)
    {
        var u = value.ToUniversalTime();
        return new DateTimeOffset(u.Year, u.Month, u.Day, u.Hour, 0, 0, TimeSpan.Zero);
    }

    /// <summary>
    /// Runs one non-query on the given connection. Each name/value pair is bound after conversion
    /// by DbValue, so callers can pass Guids, nullable values and DBNull directly. The names must
    /// match the $ placeholders in sql.
    /// </summary>
    private static async Task ExecuteAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var parameter in parameters)
        {
            command.Parameters.AddWithValue(parameter.Name, DbValue(parameter.Value));
        }

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Maps null and DBNull to DBNull.Value, and a Guid to its default hyphenated string, which is
    /// the form the list methods bind for their own filters. Every other value, such as decimals,
    /// ints and strings, is bound as it is.
    /// </summary>
    private static object DbValue(object? value) => value switch
    {
        null or DBNull => DBNull.Value,
        Guid guid => guid.ToString(),
        _ => value
    };
}
