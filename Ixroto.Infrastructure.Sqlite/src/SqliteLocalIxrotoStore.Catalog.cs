/*
 * Maps catalogue and stock entities to SQLite rows and back. Each write is an insert with on
 * conflict(id), so calling it again with the same id updates the row, or, for journal and
 * reconciliation rows, leaves the first one as it was. The list methods filter by store_id and
 * rebuild the entities column by column through SqliteDecimal, Guid.Parse and invariant-culture
 * date parsing. Writes of a parent and its child rows delete the children and insert them again
 * inside one transaction. Lot quantities and the journal are written by separate calls that the
 * caller must pair.
 */
using System.Globalization;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Microsoft.Data.Sqlite;

namespace Ixroto.Infrastructure.Sqlite;

/// <summary>
/// The catalogue and stock writes of the till: products with their units, lots, suppliers and
/// their price lists, purchase invoices, and the stock journal (movements and reconciliations).
/// Each public method runs through Task.Run on its own connection; a write of several rows is one
/// transaction.
/// </summary>
public sealed partial class SqliteLocalIxrotoStore
{
    /// <summary>
    /// Inserts or updates the product and replaces its units with Units (each unit is validated
    /// first, so a bad factor or price writes nothing).
    /// </summary>
    public Task UpsertProductAsync(Product product, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            foreach (var unit in product.Units)
            {
                unit.Validate();
            }

            // The product row, the removal of the old units and each new unit insert share this
            // transaction; if anything throws before CommitAsync, disposing the uncommitted
            // transaction rolls all of them back.
            await using var connection = await OpenAsync(cancellationToken);
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
            // On a conflicting id every column but id and store_id is overwritten, so the store of
            // a product is fixed by its first insert. Enums are stored by name, flags as 0 or 1, a
            // null Dosage or Manufacturer as an empty string, and the price as separate amount and
            // currency columns.
            await using (var command = Command(transaction, """
insert into products(id, store_id, sku, name_ru, barcode, base_unit, base_price, currency, prescription_required,
                     dosage, manufacturer, form, storage, is_favorite, image_path, category)
values($id, $store, $sku, $name, $barcode, $unit, $price, $currency, $rx, $dosage, $manufacturer, $form, $storage, $favorite, $image, $category)
on conflict(id) do update set
    sku = excluded.sku,
    name_ru = excluded.name_ru,
    barcode = excluded.barcode,
    base_unit = excluded.base_unit,
    base_price = excluded.base_price,
    currency = excluded.currency,
    prescription_required = excluded.prescription_required,
    dosage = excluded.dosage,
    manufacturer = excluded.manufacturer,
    form = excluded.form,
    storage = excluded.storage,
    is_favorite = excluded.is_favorite,
    image_path = excluded.image_path,
    category = excluded.category;
""",
                ("$id", product.Id),
                ("$store", product.StoreId),
                ("$sku", product.Sku),
                ("$name", product.NameRu),
                ("$barcode", product.Barcode),
                ("$unit", product.BaseUnit.ToString()),
                ("$price", product.BasePrice.Amount),
                ("$currency", product.BasePrice.Currency),
                ("$rx", product.PrescriptionRequired ? 1 : 0),
                ("$dosage", product.Dosage ?? string.Empty),
                ("$manufacturer", product.Manufacturer ?? string.Empty),
                ("$form", product.Form.ToString()),
                ("$storage", product.Storage.ToString()),
                ("$favorite", product.IsFavorite ? 1 : 0),
                ("$image", product.ImagePath),
                ("$category", product.Category)))
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            // Units are replaced wholesale rather than merged: a unit missing from Units
            // disappears, and a product whose Units is empty ends up with no unit rows. The
            // inserts below reuse each unit's own Id, so unit ids stay the same across saves.
            await using (var command = Command(transaction, "delete from product_units where product_id = $product;", ("$product", product.Id)))
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            foreach (var unit in product.Units)
            {
                // Each unit row takes product.Id as its product_id, tying it to the product row
                // written above.
                await using var command = Command(transaction, """
insert into product_units(id, product_id, unit, display_name_ru, factor_to_base, is_sellable, unit_price, currency)
values($id, $product, $unit, $name, $factor, $sellable, $price, $currency);
""",
                    ("$id", unit.Id),
                    ("$product", product.Id),
                    ("$unit", unit.Unit.ToString()),
                    ("$name", unit.DisplayNameRu),
                    ("$factor", unit.FactorToBase),
                    ("$sellable", unit.IsSellable ? 1 : 0),
                    ("$price", unit.Price.Amount),
                    ("$currency", unit.Price.Currency));
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            // None of the writes above are visible to other connections until this commit.
            await transaction.CommitAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Writes the two presentation fields of a product (favourite flag and photo path) together.
    /// </summary>
    public Task SetProductPresentationAsync(Guid productId, bool isFavorite, string? imagePath, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            // Only the two presentation columns change; an id with no product row updates nothing
            // and raises no error.
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = Command(connection,
                "update products set is_favorite = $favorite, image_path = $image where id = $id;",
                ("$id", productId),
                ("$favorite", isFavorite ? 1 : 0),
                ("$image", imagePath));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Adds a received lot or writes a changed one (its quantity, batch, expiry and cost).
    /// </summary>
    public Task UpsertLotAsync(InventoryLot lot, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            // On conflict store_id keeps its first value while every other column takes the new
            // one, so the quantity written here replaces the stored quantity rather than adding to
            // it. Dates are written in the round-trip "O" format with the invariant culture.
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = Command(connection, """
insert into inventory_lots(id, store_id, product_id, batch_number, expiration_date, quantity_base, unit_cost, currency, received_at_utc)
values($id, $store, $product, $batch, $expires, $quantity, $cost, $currency, $received)
on conflict(id) do update set
    product_id = excluded.product_id,
    batch_number = excluded.batch_number,
    expiration_date = excluded.expiration_date,
    quantity_base = excluded.quantity_base,
    unit_cost = excluded.unit_cost,
    currency = excluded.currency,
    received_at_utc = excluded.received_at_utc;
""",
                ("$id", lot.Id),
                ("$store", lot.StoreId),
                ("$product", lot.ProductId),
                ("$batch", lot.BatchNumber),
                ("$expires", lot.ExpirationDate.ToString("O", CultureInfo.InvariantCulture)),
                ("$quantity", lot.QuantityBase),
                ("$cost", lot.UnitCost.Amount),
                ("$currency", lot.UnitCost.Currency),
                ("$received", lot.ReceivedAtUtc.ToString("O", CultureInfo.InvariantCulture)));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }, cancellationToken);

    public Task UpsertSupplierAsync(Supplier supplier, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            await using var connection = await OpenAsync(cancellationToken);
            // A conflicting id updates only name, phone and contact person; store_id keeps its
            // first value.
            await using var command = Command(connection, """
insert into suppliers(id, store_id, name, phone, contact_person)
values($id, $store, $name, $phone, $contact)
on conflict(id) do update set
    name = excluded.name,
    phone = excluded.phone,
    contact_person = excluded.contact_person;
""",
                ("$id", supplier.Id),
                ("$store", supplier.StoreId),
                ("$name", supplier.Name),
                ("$phone", supplier.Phone),
                ("$contact", supplier.ContactPerson));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Adds or updates a product of a supplier's price list. A removed item is written with
    /// IsActive false and stays in the list.
    /// </summary>
    public Task UpsertSupplierCatalogItemAsync(SupplierCatalogItem item, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            await using var connection = await OpenAsync(cancellationToken);
            // Taking an item out of a price list is this same upsert with is_active set to 0; the
            // method never removes a row, so the item and its last price stay readable by
            // ListSupplierCatalogItemsAsync.
            await using var command = Command(connection, """
insert into supplier_catalog_items(id, store_id, supplier_id, product_id, product_name_ru, purchase_price, currency, is_active)
values($id, $store, $supplier, $product, $name, $price, $currency, $active)
on conflict(id) do update set
    supplier_id = excluded.supplier_id,
    product_id = excluded.product_id,
    product_name_ru = excluded.product_name_ru,
    purchase_price = excluded.purchase_price,
    currency = excluded.currency,
    is_active = excluded.is_active;
""",
                ("$id", item.Id),
                ("$store", item.StoreId),
                ("$supplier", item.SupplierId),
                ("$product", item.ProductId),
                ("$name", item.ProductNameRu),
                ("$price", item.PurchasePrice.Amount),
                ("$currency", item.PurchasePrice.Currency),
                ("$active", item.IsActive ? 1 : 0));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Every price-list item of the store's suppliers, removed (inactive) ones included.
    /// </summary>
    public Task<IReadOnlyList<SupplierCatalogItem>> ListSupplierCatalogItemsAsync(Guid storeId, CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<SupplierCatalogItem>>(async () =>
        {
            await using var connection = await OpenAsync(cancellationToken);
            // Rows come back sorted by product name. The reader ordinals below follow this select
            // list, so a column added to the query must be read at its new position.
            await using var command = Command(connection, """
select id, store_id, supplier_id, product_id, product_name_ru, purchase_price, currency, is_active
from supplier_catalog_items
where store_id = $store
order by product_name_ru;
""", ("$store", storeId));
            var result = new List<SupplierCatalogItem>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // is_active reads as active for any non-zero value; the purchase price is rebuilt
                // from its amount and currency columns, the amount through SqliteDecimal so TEXT,
                // REAL or INTEGER storage all parse.
                result.Add(new SupplierCatalogItem(
                    Guid.Parse(reader.GetString(0)),
                    Guid.Parse(reader.GetString(1)),
                    Guid.Parse(reader.GetString(2)),
                    Guid.Parse(reader.GetString(3)),
                    reader.GetString(4),
                    new Money(SqliteDecimal.ReadMoney(reader, 5), reader.GetString(6)),
                    reader.GetInt64(7) != 0));
            }

            return result;
        }, cancellationToken);

    /// <summary>
    /// Inserts or updates the invoice header and replaces its lines. The lots the invoice brings in
    /// are written apart (UpsertLotAsync): a draft invoice adds no stock.
    /// </summary>
    public Task UpsertPurchaseInvoiceAsync(PurchaseInvoice invoice, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            await using var connection = await OpenAsync(cancellationToken);
            // Header, line removal and line inserts commit together, so another connection sees
            // either the old lines or the complete new set.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
            // created_at_utc and store_id are left out of the update set, so saving an invoice
            // again keeps its first creation time, which is also the sort key of
            // ListPurchaseInvoicesAsync.
            await using (var command = Command(transaction, """
insert into purchase_invoices(id, store_id, supplier_id, number, invoice_date, created_at_utc)
values($id, $store, $supplier, $number, $date, $created)
on conflict(id) do update set
    supplier_id = excluded.supplier_id,
    number = excluded.number,
    invoice_date = excluded.invoice_date;
""",
                ("$id", invoice.Id),
                ("$store", invoice.StoreId),
                ("$supplier", invoice.SupplierId),
                ("$number", invoice.Number),
                ("$date", invoice.InvoiceDate.ToString("O", CultureInfo.InvariantCulture)),
                ("$created", invoice.CreatedAtUtc.ToString("O", CultureInfo.InvariantCulture))))
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            // Lines are deleted and inserted again in the order of invoice.Lines; newly inserted
            // rows normally get increasing rowids, which the list query's order by rowid relies on
            // to return lines in the order of the last save.
            await using (var command = Command(transaction, "delete from purchase_invoice_lines where invoice_id = $invoice;", ("$invoice", invoice.Id)))
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            foreach (var line in invoice.Lines)
            {
                await using var command = Command(transaction, """
insert into purchase_invoice_lines(id, invoice_id, product_id, batch_number, expiration_date, quantity_base,
                                   unit_cost, unit_cost_currency, sale_price, sale_price_currency)
values($id, $invoice, $product, $batch, $expires, $quantity, $cost, $costCurrency, $price, $priceCurrency);
""",
                    ("$id", line.Id),
                    ("$invoice", invoice.Id),
                    ("$product", line.ProductId),
                    ("$batch", line.BatchNumber),
                    ("$expires", line.ExpirationDate.ToString("O", CultureInfo.InvariantCulture)),
                    ("$quantity", line.QuantityBase),
                    ("$cost", line.UnitCost.Amount),
                    ("$costCurrency", line.UnitCost.Currency),
                    ("$price", line.SalePrice.Amount),
                    ("$priceCurrency", line.SalePrice.Currency));
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// The store's purchase invoices with their lines, newest first.
    /// </summary>
    public Task<IReadOnlyList<PurchaseInvoice>> ListPurchaseInvoicesAsync(Guid storeId, CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<PurchaseInvoice>>(async () =>
        {
            // Builds the result in two passes over one connection: first every line of the store's
            // invoices, grouped by invoice id, then the headers, each of which takes its lines
            // from that dictionary.
            await using var connection = await OpenAsync(cancellationToken);
            // Keyed by invoice id; an invoice without lines has no entry here and receives an
            // empty list when its header is read.
            var lines = new Dictionary<Guid, List<PurchaseInvoiceLine>>();
            // Lines are limited to the store through the join on their invoice's store_id.
            await using (var lineCommand = Command(connection, """
select l.id, l.invoice_id, l.product_id, l.batch_number, l.expiration_date, l.quantity_base,
       l.unit_cost, l.unit_cost_currency, l.sale_price, l.sale_price_currency
from purchase_invoice_lines l join purchase_invoices i on i.id = l.invoice_id
where i.store_id = $store
order by l.rowid;
""", ("$store", storeId)))
            await using (var reader = await lineCommand.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    var line = new PurchaseInvoiceLine(
                        Guid.Parse(reader.GetString(0)),
                        Guid.Parse(reader.GetString(1)),
                        Guid.Parse(reader.GetString(2)),
                        reader.GetString(3),
                        DateOnly.Parse(reader.GetString(4), CultureInfo.InvariantCulture),
                        SqliteDecimal.ReadQuantity(reader, 5),
                        new Money(SqliteDecimal.ReadMoney(reader, 6), reader.GetString(7)),
                        new Money(SqliteDecimal.ReadMoney(reader, 8), reader.GetString(9)));
                    (lines.TryGetValue(line.InvoiceId, out var list) ? list : lines[line.InvoiceId] = []).Add(line);
                }
            }

            // Headers are sorted by the stored created_at_utc text, newest first.
            await using var command = Command(connection, """
select id, store_id, supplier_id, number, invoice_date, created_at_utc
from purchase_invoices
where store_id = $store
order by created_at_utc desc;
""", ("$store", storeId));
            var result = new List<PurchaseInvoice>();
            await using var invoiceReader = await command.ExecuteReaderAsync(cancellationToken);
            while (await invoiceReader.ReadAsync(cancellationToken))
            {
                var id = Guid.Parse(invoiceReader.GetString(0));
                result.Add(new PurchaseInvoice(
                    id,
                    Guid.Parse(invoiceReader.GetString(1)),
                    Guid.Parse(invoiceReader.GetString(2)),
                    invoiceReader.GetString(3),
                    DateOnly.Parse(invoiceReader.GetString(4), CultureInfo.InvariantCulture),
                    DateTimeOffset.Parse(invoiceReader.GetString(5), CultureInfo.InvariantCulture),
                    lines.TryGetValue(id, out var invoiceLines) ? invoiceLines : []));
            }

            return result;
        }, cancellationToken);

    /// <summary>
    /// Writes stock movements to the journal (a movement already written is passed over). Lot
    /// quantities are not changed here: the caller writes the changed lots with UpsertLotAsync.
    /// A sale's movements go through RecordSaleAsync, which also moves the lots.
    /// </summary>
    public Task AddInventoryMovementsAsync(IReadOnlyList<InventoryMovement> movements, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            await using var connection = await OpenAsync(cancellationToken);
            // All movements go into one transaction: if one insert throws, none of the batch is
            // kept. An empty list commits a transaction that wrote nothing.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
            foreach (var movement in movements)
            {
                // The movement's own SaleId is written as its sale_id. Because the insert ignores
                // an existing id, sending the same batch again adds only the movements not yet
                // written.
                await InsertMovementAsync(transaction, movement, movement.SaleId, cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// The store's stock journal in the order it was written.
    /// </summary>
    public Task<IReadOnlyList<InventoryMovement>> ListInventoryMovementsAsync(Guid storeId, CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<InventoryMovement>>(async () =>
        {
            await using var connection = await OpenAsync(cancellationToken);
            // Sorted by occurrence time, with rowid breaking ties so movements that share a
            // timestamp come back in the order they were inserted.
            await using var command = Command(connection, """
select id, store_id, product_id, lot_id, quantity_base, reason, sale_id, user_id, occurred_at_utc, note
from inventory_movements
where store_id = $store
order by occurred_at_utc, rowid;
""", ("$store", storeId));
            var result = new List<InventoryMovement>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Lot, sale and user may be null and are read through NullableGuid. The reason is
                // parsed from the name written by ToString, so renaming an InventoryMovementReason
                // member makes Enum.Parse throw on older rows.
                result.Add(new InventoryMovement(
                    Guid.Parse(reader.GetString(0)),
                    Guid.Parse(reader.GetString(1)),
                    Guid.Parse(reader.GetString(2)),
                    NullableGuid(reader, 3),
                    SqliteDecimal.ReadQuantity(reader, 4),
                    Enum.Parse<InventoryMovementReason>(reader.GetString(5)),
                    NullableGuid(reader, 6),
                    NullableGuid(reader, 7),
                    DateTimeOffset.Parse(reader.GetString(8), CultureInfo.InvariantCulture),
                    reader.GetString(9)));
            }

            return result;
        }, cancellationToken);

    public Task AddInventoryReconciliationAsync(InventoryReconciliation reconciliation, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            await using var connection = await OpenAsync(cancellationToken);
            // on conflict do nothing makes each reconciliation write-once: a second call with the
            // same id keeps the first row's quantities, reason and time.
            await using var command = Command(connection, """
insert into inventory_reconciliations(id, store_id, product_id, local_quantity_base, server_quantity_base, reason, created_at_utc)
values($id, $store, $product, $local, $server, $reason, $created)
on conflict(id) do nothing;
""",
                ("$id", reconciliation.Id),
                ("$store", reconciliation.StoreId),
                ("$product", reconciliation.ProductId),
                ("$local", reconciliation.LocalQuantityBase),
                ("$server", reconciliation.ServerQuantityBase),
                ("$reason", reconciliation.Reason),
                ("$created", reconciliation.CreatedAtUtc.ToString("O", CultureInfo.InvariantCulture)));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }, cancellationToken);

    public Task<IReadOnlyList<InventoryReconciliation>> ListInventoryReconciliationsAsync(Guid storeId, CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<InventoryReconciliation>>(async () =>
        {
            await using var connection = await OpenAsync(cancellationToken);
            // Newest first by the stored created_at_utc text; both quantities are read back
            // through SqliteDecimal.
            await using var command = Command(connection, """
select id, store_id, product_id, local_quantity_base, server_quantity_base, reason, created_at_utc
from inventory_reconciliations
where store_id = $store
order by created_at_utc desc;
""", ("$store", storeId));
            var result = new List<InventoryReconciliation>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                result.Add(new InventoryReconciliation(
                    Guid.Parse(reader.GetString(0)),
                    Guid.Parse(reader.GetString(1)),
                    Guid.Parse(reader.GetString(2)),
                    SqliteDecimal.ReadQuantity(reader, 3),
                    SqliteDecimal.ReadQuantity(reader, 4),
                    reader.GetString(5),
                    DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture)));
            }

            return result;
        }, cancellationToken);

    /// <summary>
    /// One journal row; saleId is the receipt the movement belongs to, if any.
    /// </summary>
    private static async Task InsertMovementAsync(SqliteTransaction transaction, InventoryMovement movement, Guid? saleId, CancellationToken cancellationToken)
    {
        // A duplicate id is skipped instead of raising a constraint error, which is what lets
        // callers resend movements. The sale_id column takes the saleId argument, not
        // movement.SaleId.
        await using var command = Command(transaction, """
insert into inventory_movements(id, store_id, product_id, lot_id, quantity_base, reason, sale_id, user_id, occurred_at_utc, note)
values($id, $store, $product, $lot, $quantity, $reason, $sale, $user, $occurred, $note)
on conflict(id) do nothing;
""",
            ("$id", movement.Id),
            ("$store", movement.StoreId),
            ("$product", movement.ProductId),
            ("$lot", movement.LotId),
            ("$quantity", movement.QuantityBase),
            ("$reason", movement.Reason.ToString()),
            ("$sale", saleId),
            ("$user", movement.UserId),
            ("$occurred", movement.OccurredAtUtc.ToString("O", CultureInfo.InvariantCulture)),
            ("$note", movement.Note));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// A command on the transaction's connection, enlisted in the transaction.
    /// </summary>
    private static SqliteCommand Command(SqliteTransaction transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
        // transaction unless the command's Transaction is set to that transaction, so every
        // statement inside a transaction here is built through this overload.
        var command = Command(transaction.Connection!, sql, parameters);
        command.Transaction = transaction;
        return command;
    }
}
