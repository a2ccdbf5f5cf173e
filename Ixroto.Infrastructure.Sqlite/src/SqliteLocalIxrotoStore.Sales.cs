using System.Globalization;
using System.Text.Json;
using Ixroto.Application.Sync;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Microsoft.Data.Sqlite;

namespace Ixroto.Infrastructure.Sqlite;

/// <summary>
/// The till's sales journal: a receipt is recorded with its lines, its stock movements, the lots
/// they move, its audit entries and their sync events in one transaction, so a failure writes
/// none of them.
/// </summary>
public sealed partial class SqliteLocalIxrotoStore
{
    private const string SaleLineColumns =
        "l.id, l.sale_id, l.product_id, l.product_name_ru, l.unit, l.quantity, l.quantity_base, l.unit_price, l.kind, s.currency, l.source_sale_line_id, l.refunded_quantity";

    private const string SaleColumns =
        "id, store_id, cashier_id, session_id, completed_at_utc, discount, discount_reason, paid, currency";

    /// <summary>
    /// Records a completed receipt. Each movement is written to the journal (under the receipt
    /// when it names none) and its quantity is added to its lot; a deduction made when the line
    /// went into the cart (InventoryService.DeductFifo) is therefore written here, not as a lot
    /// update of its own. A return line that names its sale line raises that line's refunded
    /// quantity; more than the sold quantity not yet returned is refused, and so is putting back
    /// more stock of a product than the receipt's return lines take back. The sale, each movement
    /// and each audit entry are queued for the server.
    /// </summary>
    public Task RecordSaleAsync(
        SaleTransaction sale,
        IReadOnlyList<InventoryMovement> movements,
        IReadOnlyList<AuditEvent> auditEvents,
        CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            foreach (var restock in movements.Where(x => x.QuantityBase > 0m).GroupBy(x => x.ProductId))
            {
                var returned = sale.Lines.Where(x => x.Kind == SaleLineKind.Return && x.ProductId == restock.Key).Sum(x => x.QuantityBase);
                if (restock.Sum(x => x.QuantityBase) > returned)
                {
                    throw new IxrotoDomainException("A receipt can put back only the stock its return lines take back.");
                }
            }

            await using var connection = await OpenAsync(cancellationToken);
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
            foreach (var line in sale.Lines.Where(x => x.Kind == SaleLineKind.Return && x.SourceSaleLineId is not null))
            {
                await RefundSourceLineAsync(transaction, sale.StoreId, line, cancellationToken);
            }

            await using (var command = Command(transaction, """
insert into sales(id, store_id, cashier_id, session_id, completed_at_utc, subtotal, discount, discount_reason, paid, total, currency)
values($id, $store, $cashier, $session, $completed, $subtotal, $discount, $reason, $paid, $total, $currency);
""",
                ("$id", sale.Id),
                ("$store", sale.StoreId),
                ("$cashier", sale.CashierId),
                ("$session", sale.SessionId),
                ("$completed", sale.CompletedAtUtc.ToString("O", CultureInfo.InvariantCulture)),
                ("$subtotal", sale.Subtotal.Amount),
                ("$discount", sale.Discount?.Amount ?? 0m),
                ("$reason", sale.Discount?.Reason),
                ("$paid", sale.Paid.Amount),
                ("$total", sale.Total.Amount),
                ("$currency", sale.Paid.Currency)))
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            foreach (var line in sale.Lines)
            {
                await using var command = Command(transaction, """
insert into sale_lines(id, sale_id, product_id, product_name_ru, unit, quantity, quantity_base, unit_price, kind, source_sale_line_id, refunded_quantity)
values($id, $sale, $product, $name, $unit, $quantity, $quantityBase, $price, $kind, $source, $refunded);
""",
                    ("$id", line.Id),
                    ("$sale", sale.Id),
                    ("$product", line.ProductId),
                    ("$name", line.ProductNameRu),
                    ("$unit", line.Unit.ToString()),
                    ("$quantity", line.Quantity),
                    ("$quantityBase", line.QuantityBase),
                    ("$price", line.UnitPrice.Amount),
                    ("$kind", line.Kind.ToString()),
                    ("$source", line.SourceSaleLineId),
                    ("$refunded", line.RefundedQuantity));
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            foreach (var movement in movements)
            {
                await InsertMovementAsync(transaction, movement, movement.SaleId ?? sale.Id, cancellationToken);
                if (movement.LotId is { } lotId)
                {
                    await MoveLotAsync(transaction, lotId, movement.QuantityBase, cancellationToken);
                }
            }

            foreach (var audit in auditEvents)
            {
                await InsertAuditEventAsync(transaction.Connection!, transaction, audit, cancellationToken);
            }

            await EnqueueAsync(transaction.Connection!, transaction, new SyncEventEnvelope(Guid.NewGuid(), sale.StoreId, sale.SessionId, SyncEventType.SaleCompleted,
                nameof(SaleTransaction), sale.Id, JsonSerializer.Serialize(sale), "sale:" + sale.Id.ToString("N"), sale.CompletedAtUtc), cancellationToken);
            foreach (var movement in movements)
            {
                await EnqueueAsync(transaction.Connection!, transaction, new SyncEventEnvelope(Guid.NewGuid(), sale.StoreId, sale.SessionId, SyncEventType.InventoryMovement,
                    nameof(InventoryMovement), movement.Id, JsonSerializer.Serialize(movement with { SaleId = movement.SaleId ?? sale.Id }),
                    "movement:" + movement.Id.ToString("N"), movement.OccurredAtUtc), cancellationToken);
            }

            // The same key as the window's SaveAuditEventsAsync, so an entry it saves again is not queued twice.
            foreach (var audit in auditEvents)
            {
                await EnqueueAsync(transaction.Connection!, transaction, new SyncEventEnvelope(Guid.NewGuid(), audit.StoreId, sale.SessionId, SyncEventType.AuditEvent,
                    nameof(AuditEvent), audit.Id, JsonSerializer.Serialize(audit), "audit:" + audit.Id.ToString("N"), audit.OccurredAtUtc), cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// One receipt of the store with its lines, or null when the store has no receipt with that id.
    /// </summary>
    public Task<SaleTransaction?> GetSaleAsync(Guid storeId, Guid saleId, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            await using var connection = await OpenAsync(cancellationToken);
            var lines = new List<SaleLine>();
            await using (var lineCommand = Command(connection, $"""
select {SaleLineColumns}
from sale_lines l join sales s on s.id = l.sale_id
where s.store_id = $store and s.id = $sale
order by l.rowid;
""", ("$store", storeId), ("$sale", saleId)))
            await using (var reader = await lineCommand.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    lines.Add(ReadSaleLine(reader).Line);
                }
            }

            await using var command = Command(connection, $"""
select {SaleColumns}
from sales
where store_id = $store and id = $sale;
""", ("$store", storeId), ("$sale", saleId));
            await using var saleReader = await command.ExecuteReaderAsync(cancellationToken);
            return await saleReader.ReadAsync(cancellationToken) ? ReadSale(saleReader, lines) : null;
        }, cancellationToken);

    /// <summary>
    /// A row of SaleLineColumns: the receipt it belongs to and the line.
    /// </summary>
    private static (Guid SaleId, SaleLine Line) ReadSaleLine(SqliteDataReader reader) =>
        (Guid.Parse(reader.GetString(1)), new SaleLine(
            Guid.Parse(reader.GetString(0)),
            Guid.Parse(reader.GetString(2)),
            reader.GetString(3),
            Enum.Parse<UnitKind>(reader.GetString(4)),
            SqliteDecimal.ReadQuantity(reader, 5),
            SqliteDecimal.ReadQuantity(reader, 6),
            new Money(SqliteDecimal.ReadMoney(reader, 7), reader.GetString(9)),
            Enum.Parse<SaleLineKind>(reader.GetString(8)))
        {
            SourceSaleLineId = NullableGuid(reader, 10),
            RefundedQuantity = SqliteDecimal.ReadQuantity(reader, 11)
        });

    /// <summary>
    /// A row of SaleColumns with its lines. The stored discount becomes a Discount only when it is
    /// above zero.
    /// </summary>
    private static SaleTransaction ReadSale(SqliteDataReader reader, IReadOnlyList<SaleLine> lines)
    {
        var discount = SqliteDecimal.ReadMoney(reader, 5);
        return new SaleTransaction(
            Guid.Parse(reader.GetString(0)),
            Guid.Parse(reader.GetString(1)),
            Guid.Parse(reader.GetString(2)),
            Guid.Parse(reader.GetString(3)),
            DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture),
            lines,
            discount > 0m ? new Discount(discount, NullableText(reader, 6)) : null,
            new Money(SqliteDecimal.ReadMoney(reader, 7), reader.GetString(8)));
    }

    /// <summary>
    /// Counts a return line against the sale line it names: the line must be a sale of the same
    /// product in this store, and the return (in the sold line's unit) may not exceed what of it
    /// is not yet returned.
    /// </summary>
    private static async Task RefundSourceLineAsync(SqliteTransaction transaction, Guid storeId, SaleLine line, CancellationToken cancellationToken)
    {
        decimal quantity, quantityBase, refunded;
        await using (var command = Command(transaction, """
select l.product_id, l.unit, l.quantity, l.quantity_base, l.refunded_quantity, l.kind
from sale_lines l join sales s on s.id = l.sale_id
where l.id = $line and s.store_id = $store;
""", ("$line", line.SourceSaleLineId), ("$store", storeId)))
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            if (!await reader.ReadAsync(cancellationToken)
                || Enum.Parse<SaleLineKind>(reader.GetString(5)) != SaleLineKind.Sale
                || Guid.Parse(reader.GetString(0)) != line.ProductId)
            {
                throw new IxrotoDomainException($"The return of {line.ProductNameRu} names no sale line of that product.");
            }

            quantity = SqliteDecimal.ReadQuantity(reader, 2);
            quantityBase = SqliteDecimal.ReadQuantity(reader, 3);
            refunded = SqliteDecimal.ReadQuantity(reader, 4);
            if (Enum.Parse<UnitKind>(reader.GetString(1)) != line.Unit && quantityBase != 0m)
            {
                line = line with { Quantity = line.QuantityBase * quantity / quantityBase };
            }
        }

        if (refunded + line.Quantity > quantity)
        {
            throw new IxrotoDomainException($"Only {quantity - refunded:0.###} of {line.ProductNameRu} sold on that line can still be returned.");
        }

        await using var update = Command(transaction, "update sale_lines set refunded_quantity = $refunded where id = $line;",
            ("$line", line.SourceSaleLineId), ("$refunded", refunded + line.Quantity));
        await update.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Adds a movement's quantity to its lot; a lot may not go below zero.
    /// </summary>
    private static async Task MoveLotAsync(SqliteTransaction transaction, Guid lotId, decimal quantityBase, CancellationToken cancellationToken)
    {
        decimal onHand;
        await using (var command = Command(transaction, "select quantity_base from inventory_lots where id = $lot;", ("$lot", lotId)))
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            if (!await reader.ReadAsync(cancellationToken))
            {
                throw new IxrotoDomainException($"Lot {lotId} is not in the local store.");
            }

            onHand = SqliteDecimal.ReadQuantity(reader, 0);
        }

        if (onHand + quantityBase < 0m)
        {
            throw new InsufficientInventoryException($"Lot {lotId} holds {onHand}, cannot take {-quantityBase}.");
        }

        await using var update = Command(transaction, "update inventory_lots set quantity_base = $quantity where id = $lot;",
            ("$lot", lotId), ("$quantity", onHand + quantityBase));
        await update.ExecuteNonQueryAsync(cancellationToken);
    }
}
