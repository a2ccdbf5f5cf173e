/*
 * Exercises SqliteLocalIxrotoStore through a fresh Till for each test: IAsyncLifetime opens it
 * before the test and deletes its database folder afterwards. The helpers repeat the till's own
 * steps with the same arguments. They build a product with two sellable units, lots at a fixed
 * cost, an audit entry and a checkout that deducts stock before recording the sale. Each test
 * writes through the store, reads back through its List and Get calls and compares the results,
 * including the outbox entries queued for sync.
 */
using System.Text.Json;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;

namespace Ixroto.Tests.Pos;

/// <summary>
/// The till's sales and catalogue jobs on its local database, through the store calls its
/// handlers make: checkout and return (RecordSaleAsync after InventoryService.DeductFifo), the
/// product card, stock intake, suppliers and their price lists, purchase invoices.
/// </summary>
public sealed class StoreSalesTests : IAsyncLifetime
{
    /// <summary>
    /// Taken from the UTC date, so lot expiry is judged on the same clock as the UtcNow sale
    /// timestamps.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.UtcNow);
    private readonly Guid cashierId = Guid.NewGuid();
    /// <summary>
    /// Assigned in InitializeAsync before each test body runs.
    /// </summary>
    private Till till = null!;

    public async Task InitializeAsync() => till = await Till.OpenAsync(Guid.NewGuid());

    public Task DisposeAsync()
    {
        // Till.Dispose clears the SQLite pools and deletes the test's folder.
        till.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Paracetamol sold by the tablet (base unit) and by the blister of ten.
    /// </summary>
    private Product Paracetamol()
    {
        var id = Guid.NewGuid();
        // The tablet is the base unit at 3, and the blister of 10 sells at 25, less than 10 × 3 =
        // 30. The units are listed blister first, which one test below depends on.
        return new Product(id, till.StoreId, "PAR-500", "Парацетамол 500 мг", "4870001234567", UnitKind.Tablet, Money.Somoni(3m), false,
            "500 мг", "Фармстандарт", ProductForm.Tablet, StorageCondition.RoomTemperature,
            [
                new ProductUnit(Guid.NewGuid(), id, UnitKind.Blister, "Блистер", 10m, true, Money.Somoni(25m)),
                new ProductUnit(Guid.NewGuid(), id, UnitKind.Tablet, "Таблетка", 1m, true, Money.Somoni(3m))
            ]);
    }

    /// <summary>
    /// Every lot costs 1.75 per base unit and is received now.
    /// </summary>
    private InventoryLot Lot(Product product, string batch, DateOnly expires, decimal quantityBase) =>
        new(Guid.NewGuid(), till.StoreId, product.Id, batch, expires, quantityBase, Money.Somoni(1.75m), DateTimeOffset.UtcNow);

    /// <summary>
    /// An audit entry as the window's AddAudit makes it (not yet saved).
    /// </summary>
    private AuditEvent Audit(AuditAction action, string entityType, Guid entityId, object payload)
    {
        var occurredAtUtc = DateTimeOffset.UtcNow;
        var payloadJson = JsonSerializer.Serialize(payload);
        // No previous hash is passed here, unlike Till.AuditAsync, so the entry is not chained and
        // its previous-hash field stays null.
        var hash = StableHash.Sha256(new { till.StoreId, cashierId, till.SessionId, action = action.ToString(), entityType, entityId, occurredAtUtc, payloadJson });
        return new AuditEvent(Guid.NewGuid(), till.StoreId, cashierId, till.SessionId, action, entityType, entityId.ToString(), occurredAtUtc, payloadJson, null, hash);
    }

    /// <summary>
    /// Checkout as the till does it: the line's stock is taken when it goes into the cart, then the
    /// receipt is recorded with those movements and its audit entry.
    /// </summary>
    private async Task<SaleTransaction> SellAsync(Product product, UnitKind unit, decimal quantity, Discount? discount = null)
    {
        // One timestamp serves both the stock movements and the sale.
        var now = DateTimeOffset.UtcNow;
        var lots = await till.Store.ListLotsAsync(till.StoreId);
        // Lots are read as currently stored; blockExpiredLots keeps expired lots out of the
        // deduction.
        var deduction = new InventoryService(new UnitConversionService())
            .DeductFifo(product, lots, unit, quantity, InventoryMovementReason.Sale, null, cashierId, now, blockExpiredLots: true);
        var price = product.GetSellableUnit(unit).Price;
        // Deduction movements are negative, so the base quantity is minus their sum: one blister
        // gives −(−5 − 5) = 10.
        var line = new SaleLine(Guid.NewGuid(), product.Id, product.NameRu, unit, quantity, -deduction.Movements.Sum(x => x.QuantityBase), price, SaleLineKind.Sale);
        // Unit price × quantity less the discount: one blister at 25 less 5 makes 20.
        var total = price.Amount * quantity - (discount?.Amount ?? 0m);
        var sale = new SaleTransaction(Guid.NewGuid(), till.StoreId, cashierId, till.SessionId, now, [line], discount, Money.Somoni(total));
        // The sale, its movements and its single audit entry are written in one call.
        await till.Store.RecordSaleAsync(sale, deduction.Movements, [Audit(AuditAction.SaleCompleted, nameof(SaleTransaction), sale.Id, new { Total = total })]);
        return sale;
    }

    [Fact]
    public async Task A_sale_takes_stock_expiry_first_and_is_recorded_with_its_movements_audit_and_sync_events()
    {
        var product = Paracetamol();
        await till.Store.UpsertProductAsync(product);
        // Three lots: 30 expiring in a year, 5 expiring in two months, and 100 that expired three
        // days ago.
        var later = Lot(product, "LATER", Today.AddMonths(12), 30m);
        var sooner = Lot(product, "SOONER", Today.AddMonths(2), 5m);
        var expired = Lot(product, "EXPIRED", Today.AddDays(-3), 100m);
        foreach (var lot in new[] { later, sooner, expired })
        {
            await till.Store.UpsertLotAsync(lot);
        }

        // One blister is 10 tablets. The 5 in SOONER go first and empty it, the other 5 come from
        // LATER, and EXPIRED stays untouched despite holding the most.
        var sale = await SellAsync(product, UnitKind.Blister, 1m, new Discount(5m, "Постоянный клиент"));

        var stock = (await till.Store.ListLotsAsync(till.StoreId)).ToDictionary(x => x.BatchNumber, x => x.QuantityBase);
        Assert.Equal((0m, 25m, 100m), (stock["SOONER"], stock["LATER"], stock["EXPIRED"]));
        var movements = await till.Store.ListInventoryMovementsAsync(till.StoreId);
        // Movements come back in deduction order, each negative and tied to its lot.
        Assert.Equal([(sooner.Id, -5m), (later.Id, -5m)], movements.Select(x => (x.LotId!.Value, x.QuantityBase)).ToArray());
        Assert.All(movements, x => Assert.Equal(sale.Id, x.SaleId));
        var audit = Assert.Single(await till.Store.ListAuditEventsAsync(till.StoreId));
        // The outbox holds one SaleCompleted entry, one InventoryMovement per movement and one
        // AuditEvent.
        var pending = await till.Store.ListPendingOutboxAsync(till.StoreId, 50);
        Assert.Equal(sale.Id, Assert.Single(pending, x => x.Type == SyncEventType.SaleCompleted).AggregateId);
        Assert.Equal(2, pending.Count(x => x.Type == SyncEventType.InventoryMovement));
        Assert.Equal(audit.Id, Assert.Single(pending, x => x.Type == SyncEventType.AuditEvent).AggregateId);

        var stored = await till.Store.GetSaleAsync(till.StoreId, sale.Id);
        Assert.NotNull(stored);
        // The subtotal 25 is the line before the discount; the total 20 is after it.
        Assert.Equal((25m, 20m, "Постоянный клиент"), (stored.Subtotal.Amount, stored.Total.Amount, stored.Discount?.Reason));
        Assert.Equal(sale.Lines, stored.Lines);
        Assert.Equal(sale.Id, Assert.Single(await till.Store.ListSalesAsync(till.StoreId)).Id);
    }

    [Fact]
    public async Task A_return_against_a_sold_line_refunds_and_restocks_only_what_was_sold()
    {
        var product = Paracetamol();
        await till.Store.UpsertProductAsync(product);
        // 30 tablets; selling 2 blisters leaves 10.
        var lot = Lot(product, "A1", Today.AddMonths(6), 30m);
        await till.Store.UpsertLotAsync(lot);
        var sale = await SellAsync(product, UnitKind.Blister, 2m);
        var sold = sale.Lines[0];

        Task ReturnAsync(decimal blisters)
        {
            // The return line points at the sold line through SourceSaleLineId, with a positive
            // base quantity of blisters × 10.
            var line = new SaleLine(Guid.NewGuid(), product.Id, product.NameRu, UnitKind.Blister, blisters, blisters * 10m, sold.UnitPrice, SaleLineKind.Return)
            {
                SourceSaleLineId = sold.Id
            };
            // A refund is recorded as a sale with a negative total and a restocking movement into
            // the same lot.
            var refund = new SaleTransaction(Guid.NewGuid(), till.StoreId, cashierId, till.SessionId, DateTimeOffset.UtcNow, [line], null, Money.Somoni(-25m * blisters));
            var restock = new InventoryMovement(Guid.NewGuid(), till.StoreId, product.Id, lot.Id, blisters * 10m, InventoryMovementReason.Return, refund.Id, cashierId, DateTimeOffset.UtcNow, "Возврат");
            return till.Store.RecordSaleAsync(refund, [restock], []);
        }

        // One of the two sold blisters is returned; asking for 2 more exceeds the 1 left, so the
        // store throws.
        await ReturnAsync(1m);
        await Assert.ThrowsAsync<IxrotoDomainException>(() => ReturnAsync(2m));

        // The rejected return leaves no trace: two sales, and the lot at 30 − 20 + 10 = 20.
        var sales = await till.Store.ListSalesAsync(till.StoreId);
        Assert.Equal(2, sales.Count);
        Assert.Equal(1m, sales.SelectMany(x => x.Lines).Single(x => x.Id == sold.Id).RefundedQuantity);
        Assert.Equal(20m, Assert.Single(await till.Store.ListLotsAsync(till.StoreId)).QuantityBase);
    }

    [Fact]
    public async Task A_product_is_saved_with_its_units_and_an_edit_replaces_them()
    {
        var product = Paracetamol();
        await till.Store.UpsertProductAsync(product);
        // The edit keeps only the blister unit, repriced to 30, and drops the tablet unit.
        var edited = product with
        {
            NameRu = "Парацетамол 500 мг №10",
            BasePrice = Money.Somoni(3.5m),
            Units = [product.Units[0] with { Price = Money.Somoni(30m) }]
        };
        await till.Store.UpsertProductAsync(edited);

        var stored = Assert.Single(await till.Store.ListProductsAsync(till.StoreId));
        Assert.Equal((edited.NameRu, 3.5m, edited.Barcode), (stored.NameRu, stored.BasePrice.Amount, stored.Barcode));
        // The stored units equal the edited list, so the old tablet unit was removed rather than
        // kept alongside.
        Assert.Equal(edited.Units, stored.Units);
    }

    [Fact]
    public async Task A_products_units_come_back_base_unit_first_so_its_pos_price_is_per_tablet()
    {
        await till.Store.UpsertProductAsync(Paracetamol());

        // PrimarySellPrice (the comparison's POS price and margin) takes the first sellable unit.
        var stored = Assert.Single(await till.Store.ListProductsAsync(till.StoreId));
        // Paracetamol() lists the blister first, yet the first sellable unit read back is the
        // tablet at 3, so the store returns the base unit first.
        Assert.Equal(3m, stored.Units.First(x => x.IsSellable).Price.Amount);
    }

    [Fact]
    public async Task Marking_a_favourite_with_a_photo_keeps_both_on_the_product()
    {
        var product = Paracetamol();
        await till.Store.UpsertProductAsync(product);

        // Sets the favourite flag and the image path without upserting the product again.
        await till.Store.SetProductPresentationAsync(product.Id, true, @"C:\IXROTO\images\paracetamol.png");

        var stored = Assert.Single(await till.Store.ListProductsAsync(till.StoreId));
        Assert.Equal((true, @"C:\IXROTO\images\paracetamol.png"), (stored.IsFavorite, stored.ImagePath));
    }

    [Fact]
    public async Task Received_stock_is_a_lot_with_its_batch_expiry_quantity_and_cost()
    {
        var product = Paracetamol();
        await till.Store.UpsertProductAsync(product);
        var lot = Lot(product, "B-2207", Today.AddMonths(18), 240m);

        await till.Store.UpsertLotAsync(lot);

        var stored = Assert.Single(await till.Store.ListLotsAsync(till.StoreId));
        // The cost of 1.75 comes from the Lot helper.
        Assert.Equal((lot.Id, lot.BatchNumber, lot.ExpirationDate, 240m, 1.75m), (stored.Id, stored.BatchNumber, stored.ExpirationDate, stored.QuantityBase, stored.UnitCost.Amount));
    }

    [Fact]
    public async Task A_supplier_and_its_price_list_item_are_saved_and_a_removed_item_stays_inactive()
    {
        var product = Paracetamol();
        var supplier = new Supplier(Guid.NewGuid(), till.StoreId, "Дилшод Фарм", "+992 00 000 0000", "Дилшод");
        var item = new SupplierCatalogItem(Guid.NewGuid(), till.StoreId, supplier.Id, product.Id, product.NameRu, Money.Somoni(1.6m), true);

        await till.Store.UpsertSupplierAsync(supplier);
        await till.Store.UpsertSupplierCatalogItemAsync(item);
        // A second upsert with the same id updates the item rather than adding one: a single item
        // remains, inactive.
        await till.Store.UpsertSupplierCatalogItemAsync(item with { IsActive = false });

        Assert.Equal(supplier, Assert.Single(await till.Store.ListSuppliersAsync(till.StoreId)));
        Assert.Equal(item with { IsActive = false }, Assert.Single(await till.Store.ListSupplierCatalogItemsAsync(till.StoreId)));
    }

    [Fact]
    public async Task A_purchase_invoice_is_saved_with_its_lines()
    {
        var product = Paracetamol();
        var invoiceId = Guid.NewGuid();
        var invoice = new PurchaseInvoice(invoiceId, till.StoreId, Guid.NewGuid(), "НК-0042", Today, DateTimeOffset.UtcNow,
        [
            new PurchaseInvoiceLine(Guid.NewGuid(), invoiceId, product.Id, "A1", Today.AddMonths(12), 100m, Money.Somoni(1.6m), Money.Somoni(3m)),
            new PurchaseInvoiceLine(Guid.NewGuid(), invoiceId, product.Id, "A2", Today.AddMonths(24), 50m, Money.Somoni(1.7m), Money.Somoni(3.2m))
        ]);

        await till.Store.UpsertPurchaseInvoiceAsync(invoice);

        var stored = Assert.Single(await till.Store.ListPurchaseInvoicesAsync(till.StoreId));
        Assert.Equal((invoice.Number, invoice.SupplierId, invoice.InvoiceDate), (stored.Number, stored.SupplierId, stored.InvoiceDate));
        // Both lines come back equal, with their batch, expiry, quantity, cost and price.
        Assert.Equal(invoice.Lines, stored.Lines);
    }
}
