// Stand-in for the Ixroto central server, which is not in this repo: the owner phone app's
// inventory — the stock overview, products and their photos, opening stock, moves between the
// warehouse and the sales floor, goods receipts from supplier invoices, stock corrections by lot,
// the movement journal, catalog and stock file imports (read by Ixroto.Application.Importing) and
// the store's own suppliers with their purchase prices. Everything is kept in the store's mobile
// data (Business.Mobile), which the POS snapshot hands back to the phone.
using System.Security.Cryptography;
using System.Text;
using Ixroto.Application.Importing;
using DomainProduct = Ixroto.Domain.Inventory.Product;
using DomainSupplier = Ixroto.Domain.Inventory.Supplier;

namespace Ixroto.Stubs.CentralServer;

public static class MobileInventoryRoutes
{
    public const int MaxImageBytes = 5 * 1024 * 1024;
    public const int MaxImportBytes = 15 * 1024 * 1024;

    /// <summary>A supplier-less import row is booked under this supplier, as the import names it.</summary>
    public const string ImportSupplierName = "Excel импорт";

    public static void MapMobileInventoryRoutes(this WebApplication app)
    {
        MapOverviewAndJournal(app);
        MapProducts(app);
        MapStock(app);
        MapImport(app);
        MapSuppliers(app);
    }

    private static void MapOverviewAndJournal(WebApplication app)
    {
        // Out of stock: a product of the catalogue (or under a threshold) that the store holds none
        // of; low: under its active threshold. Expiry from the lots still held.
        app.MapGet("/api/mobile/owner/inventory", (Caller me, ServerState state) => state.Run(() =>
        {
            var business = me.Business;
            var today = DateOnly.FromDateTime(state.Now.UtcDateTime);
            var low = new List<MobileStockAlert>();
            var none = new List<MobileStockAlert>();
            var expiring = new List<MobileExpiryAlert>();
            var expired = new List<MobileExpiryAlert>();
            foreach (var store in MobileScope.VisibleStores(me))
            {
                var mobile = business.MobileStores.GetValueOrDefault(store.Id);
                var thresholds = business.Thresholds.Values.Where(t => t.StoreId == store.Id && t.IsActive).ToDictionary(t => t.ProductId);
                foreach (var productId in (mobile?.Products.Keys ?? Enumerable.Empty<Guid>()).Union(thresholds.Keys))
                {
                    var held = business.StockOf(store.Id, productId);
                    var alert = new MobileStockAlert(store.Name, MobileOwnerRoutes.ProductName(business, state, store.Id, productId), held);
                    if (held <= 0) none.Add(alert);
                    else if (thresholds.TryGetValue(productId, out var threshold) && held < threshold.MinimumQuantityBase) low.Add(alert);
                }

                foreach (var (_, productId, expires) in MobileOwnerRoutes.Expiring(business, [store.Id], today.AddDays(StockRoutes.ExpiringSoonDays)))
                {
                    var alert = new MobileExpiryAlert(MobileOwnerRoutes.ProductName(business, state, store.Id, productId), expires.ToDateTime(TimeOnly.MinValue), expires.DayNumber - today.DayNumber);
                    if (expires < today) expired.Add(alert);
                    else expiring.Add(alert);
                }
            }

            return Results.Ok(new MobileInventoryOverview(
                [.. low.OrderBy(a => a.QuantityBase).ThenBy(a => a.ProductName)], [.. none.OrderBy(a => a.ProductName).ThenBy(a => a.StoreName)],
                [.. expiring.OrderBy(a => a.ExpirationDate).ThenBy(a => a.ProductName)], [.. expired.OrderBy(a => a.ExpirationDate).ThenBy(a => a.ProductName)]));
        }));

        // What the inventory routes booked, and each sold or returned line of the stored receipts.
        app.MapGet("/api/mobile/inventory/movements", (Guid? storeId, int? days, Caller me, ServerState state) => state.Run(() =>
        {
            var store = MobileScope.StoreOf(me, storeId);
            var mobile = me.Business.Mobile(store.Id);
            var from = MobileScope.Days(Math.Clamp(days ?? 30, 1, 90), state.Now);
            var booked = mobile.Movements.Where(m => m.OccurredAtUtc >= from).Select(m => new MobileMovementDto(m.Id, m.ProductId,
                MobileOwnerRoutes.ProductName(me.Business, state, store.Id, m.ProductId), m.LotId, m.QuantityBase, m.Reason, m.OccurredAtUtc, m.Note));
            var sold = me.Business.SalesOf([store.Id], from).SelectMany(sale => sale.Lines.Select((line, index) => new MobileMovementDto(
                LineId(sale.Id, index), line.ProductId, line.ProductName, null, -line.NetQuantityBase,
                "Sale", sale.CompletedAtUtc, sale.CashierName)));
            return Results.Ok(booked.Concat(sold).OrderByDescending(m => m.OccurredAtUtc).ToList());
        }));
    }

    private static void MapProducts(WebApplication app)
    {
        // A new product sells in the one unit named (with the id the product has at the business's
        // other stores); an edit replaces the units when it sends them, and a changed price reaches
        // the base unit. Rx and favourite are kept when not sent.
        app.MapPost("/api/mobile/products/upsert", (MobileProductUpsertRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var store = MobileScope.StoreOf(me, request.StoreId);
            var mobile = me.Business.Mobile(store.Id);
            var name = MobileRoutes.Normalize(NetworkRoutes.Required(request.NameRu, "Название"));
            if (request.Price < 0) throw new ApiError(400, "Цена не может быть отрицательной.");
            var barcode = Trimmed(request.Barcode);
            var units = request.Units?.Select(u => new UnitSpec(u.Id, u.Name ?? "", u.FactorToBase, u.Price, u.IsSellable)).ToList();
            if (units is not null) CheckUnits(units);

            MobileProduct product;
            if (request.ProductId is { } id)
            {
                var current = mobile.Product(id);
                CheckBarcode(mobile, barcode, id);
                product = current with
                {
                    NameRu = name, Barcode = barcode, BasePrice = Money(request.Price),
                    PrescriptionRequired = request.PrescriptionRequired ?? current.PrescriptionRequired,
                    Units = units is null ? current.Units : Units(id, units, current.Units),
                    IsFavorite = request.IsFavorite ?? current.IsFavorite,
                };
                if (request.Price != current.BasePrice.Amount) product = WithPrice(product, request.Price);
            }
            else
            {
                CheckBarcode(mobile, barcode, null);
                var unitName = Trimmed(request.UnitName) ?? "Штука";
                product = NewProduct(mobile, me.Business.ProductIdFor(store.Id, barcode, name) ?? Guid.NewGuid(), store.Id, name, barcode, request.Price, unitName,
                    units ?? [new UnitSpec(null, unitName, 1m, request.Price, true)]) with
                {
                    PrescriptionRequired = request.PrescriptionRequired ?? false,
                    IsFavorite = request.IsFavorite ?? false,
                };
            }

            mobile.Products[product.Id] = product;
            SetCategory(mobile, product.Id, request.Category);
            return Results.Ok(new MobileProductUpsertResult(product.Id, request.ProductId is null ? $"Товар создан: {name}." : $"Товар сохранён: {name}."));
        }));

        app.MapPost("/api/mobile/products/{productId:guid}/image", async (Guid productId, Guid storeId, HttpRequest http, Caller me, ServerState state) =>
        {
            var jpeg = await TransferRoutes.ReadBodyAsync(http, MaxImageBytes);
            if (jpeg.Length < 3 || jpeg[0] != 0xFF || jpeg[1] != 0xD8 || jpeg[2] != 0xFF) throw new ApiError(415, "Фото должно быть в формате JPEG.");
            return state.Run(() =>
            {
                var store = MobileScope.StoreOf(me, storeId);
                var mobile = me.Business.Mobile(store.Id);
                var product = mobile.Product(productId);
                mobile.ProductImages[productId] = jpeg;
                mobile.Products[productId] = product with { ImagePath = ImagePath(productId, store.Id) };
                return Results.NoContent();
            });
        });
        app.MapGet("/api/mobile/products/{productId:guid}/image", (Guid productId, Guid storeId, Caller me, ServerState state) => state.Run(() =>
            me.Business.Mobile(MobileScope.StoreOf(me, storeId).Id).ProductImages.TryGetValue(productId, out var jpeg)
                ? Results.File(jpeg, "image/jpeg")
                : throw new ApiError(404, "У товара нет фото.")));
    }

    private static void MapStock(WebApplication app)
    {
        // All rows or none. A row's product is the one with its id or barcode, else a new product
        // with the row's units (under the id the business's other stores give it); each row adds a lot, and the lot goes onto the sales floor when asked.
        app.MapPost("/api/mobile/stock-intake", (MobileStockIntakeRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var store = MobileScope.StoreOf(me, request.StoreId);
            var mobile = me.Business.Mobile(store.Id);
            if (request.IdempotencyKey is { } key && mobile.Replies.TryGetValue(key, out var earlier)) return Results.Ok(earlier);
            var rows = request.Rows ?? [];
            if (rows.Count == 0) throw new ApiError(400, "Нет строк для внесения.");
            foreach (var row in rows)
            {
                NetworkRoutes.Required(row.Name, "Название");
                if (row.Quantity <= 0) throw new ApiError(400, $"«{row.Name}»: количество должно быть больше нуля.");
                if (row.SalePrice < 0 || row.CostPrice < 0) throw new ApiError(400, $"«{row.Name}»: цены не могут быть отрицательными.");
                CheckUnits([new UnitSpec(null, row.BaseUnitName ?? "Штука", 1m, row.SalePrice, true), .. (row.Units ?? []).Select(Spec)]);
            }

            var ids = new List<Guid>();
            var created = 0;
            foreach (var row in rows)
            {
                var barcode = Trimmed(row.Barcode);
                var product = mobile.Products.GetValueOrDefault(row.ProductId)
                    ?? (barcode is null ? null : mobile.Products.Values.FirstOrDefault(p => p.Barcode == barcode));
                if (product is null)
                {
                    var unitName = Trimmed(row.BaseUnitName) ?? "Штука";
                    var name = MobileRoutes.Normalize(row.Name!);
                    var id = me.Business.ProductIdFor(store.Id, barcode, name) ?? (row.ProductId != Guid.Empty ? row.ProductId : Guid.NewGuid());
                    product = NewProduct(mobile, id, store.Id, name, barcode, row.SalePrice, unitName,
                        [new UnitSpec(null, unitName, 1m, row.SalePrice, true), .. (row.Units ?? []).Select(Spec)]);
                    mobile.Products[id] = product;
                    SetCategory(mobile, id, row.Category);
                    created++;
                }

                var lot = AddLot(mobile, product.Id, Trimmed(row.Batch) ?? "-", row.Expiration, row.Quantity, row.CostPrice ?? 0m, "Ввод остатков", state.Now);
                if (row.ToSalesFloor)
                {
                    var move = new StockTransfer(Guid.NewGuid(), store.Id, product.Id, product.NameRu, StockLocation.Warehouse, StockLocation.SalesFloor,
                        lot.QuantityBase, TransferStatus.Completed, state.Now, me.UserId, state.Now);
                    mobile.StockTransfers[move.Id] = move;
                }
                ids.Add(product.Id);
            }

            var result = new MobileStockIntakeResult(ids, $"Остатки внесены: строк {rows.Count}, новых товаров {created}.");
            if (request.IdempotencyKey is { } done) mobile.Replies[done] = result;
            return Results.Ok(result);
        }));

        // Moves part of what the lots hold between the warehouse and the sales floor; a move id
        // already booked answers as it did.
        app.MapPost("/api/mobile/stock-transfer", (MobileStockMoveRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var store = MobileScope.StoreOf(me, request.StoreId);
            var mobile = me.Business.Mobile(store.Id);
            var product = mobile.Product(request.ProductId);
            if (request.MoveId is { } id && mobile.StockTransfers.TryGetValue(id, out var booked))
                return Results.Ok(new MobileStockMoveResult(booked.QuantityBase, "Перемещение уже выполнено."));
            if (!Enum.IsDefined(request.FromLocation) || !Enum.IsDefined(request.ToLocation) || request.FromLocation == request.ToLocation)
                throw new ApiError(400, "Перемещение возможно только между складом и витриной.");
            if (request.Quantity <= 0) throw new ApiError(400, "Количество должно быть больше нуля.");
            var floor = mobile.OnSalesFloor(product.Id);
            var available = request.FromLocation == StockLocation.SalesFloor ? floor : mobile.HeldInLots(product.Id) - floor;
            if (request.Quantity > available)
                throw new ApiError(409, $"«{product.NameRu}»: {(request.FromLocation == StockLocation.SalesFloor ? "на витрине" : "на складе")} только {available:0.###}.");
            var move = new StockTransfer(request.MoveId ?? Guid.NewGuid(), store.Id, product.Id, product.NameRu, request.FromLocation, request.ToLocation,
                request.Quantity, TransferStatus.Completed, state.Now, me.UserId, state.Now);
            mobile.StockTransfers[move.Id] = move;
            return Results.Ok(new MobileStockMoveResult(move.QuantityBase,
                $"«{product.NameRu}»: {move.QuantityBase:0.###} {(move.ToLocation == StockLocation.SalesFloor ? "на витрину" : "на склад")}."));
        }));

        // One lot per line at the line's cost; the line's sale price becomes the product's. A
        // receipt id already booked (a resend from the phone's queue) is not booked twice.
        app.MapPost("/api/mobile/goods-receipt", (MobileGoodsReceiptRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var store = MobileScope.StoreOf(me, request.StoreId);
            var mobile = me.Business.Mobile(store.Id);
            if (request.ReceiptId is { } again && mobile.GoodsReceipts.ContainsKey(again))
                return Results.Ok(new MobileGoodsReceiptResult(again, "Приёмка уже проведена."));
            var supplier = mobile.Suppliers.GetValueOrDefault(request.SupplierId) ?? throw new ApiError(404, "Поставщик не найден в этой аптеке.");
            var lines = request.Lines ?? [];
            if (lines.Count == 0) throw new ApiError(400, "В накладной нет строк.");
            foreach (var line in lines)
            {
                var product = mobile.Product(line.ProductId);
                if (line.QuantityBase <= 0 || line.UnitCost < 0 || line.SalePrice < 0)
                    throw new ApiError(400, $"«{product.NameRu}»: количество должно быть больше нуля, цены — не меньше нуля.");
            }

            var invoice = NetworkRoutes.Required(request.InvoiceNumber, "Номер накладной");
            foreach (var line in lines)
            {
                AddLot(mobile, line.ProductId, Trimmed(line.BatchNumber) ?? "-", line.ExpirationDate, line.QuantityBase, line.UnitCost, $"Накладная {invoice}", state.Now);
                if (line.SalePrice > 0) mobile.Products[line.ProductId] = WithPrice(mobile.Products[line.ProductId], line.SalePrice);
            }

            var total = lines.Sum(l => l.QuantityBase * l.UnitCost);
            var receipt = new MobileGoodsReceipt(request.ReceiptId ?? Guid.NewGuid(), supplier.Id, supplier.Name, invoice, request.InvoiceDate, total,
                request.CreatePayable, Trimmed(request.Note), me.UserId, state.Now);
            mobile.GoodsReceipts[receipt.Id] = receipt;
            return Results.Ok(new MobileGoodsReceiptResult(receipt.Id,
                $"Приёмка проведена: {supplier.Name}, {invoice}, строк {lines.Count} на {total:0.##} {Ixroto.Domain.Money.SomoniCode}."));
        }));

        // The lot's count changes by the delta; it cannot go below zero. A movement id already
        // booked answers as it did.
        app.MapPost("/api/mobile/inventory/adjust", (MobileInventoryAdjustRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var store = MobileScope.StoreOf(me, request.StoreId);
            var mobile = me.Business.Mobile(store.Id);
            if (request.MovementId is { } key && mobile.Replies.TryGetValue(key, out var earlier)) return Results.Ok(earlier);
            var lot = mobile.Lots.GetValueOrDefault(request.LotId) is { } l && l.ProductId == request.ProductId
                ? l : throw new ApiError(404, "Партия этого товара не найдена.");
            if (request.QuantityDeltaBase == 0) throw new ApiError(400, "Количество не изменилось.");
            var counted = lot.QuantityBase + request.QuantityDeltaBase;
            if (counted < 0) throw new ApiError(409, $"Партия {lot.BatchNumber}: в ней только {lot.QuantityBase:0.###}.");
            mobile.Lots[lot.Id] = lot with { QuantityBase = counted };
            var movement = new MobileMovement(request.MovementId ?? Guid.NewGuid(), lot.ProductId, lot.Id, request.QuantityDeltaBase,
                string.IsNullOrWhiteSpace(request.Reason) ? "Correction" : request.Reason.Trim(), state.Now, Trimmed(request.Note));
            mobile.Movements.Add(movement);
            var result = new MobileInventoryAdjustResult(movement.Id, $"Партия {lot.BatchNumber}: было {lot.QuantityBase:0.###}, стало {counted:0.###}.");
            mobile.Replies[movement.Id] = result;
            return Results.Ok(result);
        }));
    }

    private static void MapImport(WebApplication app)
    {
        // A file with quantity and expiry columns is read as a stock list (each row needs both);
        // any other as a price list, whose rows need a name only.
        app.MapPost("/api/mobile/import/parse", async (MobileImportParseRequest request, Caller me, ServerState state, CancellationToken cancellationToken) =>
        {
            var fileName = NetworkRoutes.Required(request.FileName, "FileName");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(request.ContentBase64 ?? ""); }
            catch (FormatException) { throw new ApiError(400, "Файл передан не в Base64."); }
            if (bytes.Length == 0) throw new ApiError(400, "Файл пустой.");
            if (bytes.Length > MaxImportBytes) throw new ApiError(413, "Файл больше 15 МБ.");
            List<DomainProduct> products;
            List<DomainSupplier> suppliers;
            lock (state)
            {
                var mobile = me.Business.Mobile(MobileScope.StoreOf(me, request.StoreId).Id);
                products = [.. mobile.Products.Values.Select(ToDomain)];
                suppliers = [.. mobile.Suppliers.Values.Select(s => s.ToDomain())];
            }

            var import = new InventoryImportService();
            InventoryImportParseResult parsed;
            try
            {
                parsed = await import.ParseSupplierInvoiceImportAsync(new MemoryStream(bytes), fileName, products, suppliers, cancellationToken);
                if (parsed.DetectedMap.Column(ImportColumnRole.Amount) is not null && parsed.DetectedMap.Column(ImportColumnRole.ExpirationDate) is not null)
                    parsed = await import.ParseInventoryImportAsync(new MemoryStream(bytes), fileName, products, suppliers, cancellationToken);
            }
            catch (Exception error) when (error is not (OperationCanceledException or ApiError))
            {
                throw new ApiError(400, error.Message);
            }

            var rows = parsed.Rows.Select(row => new MobileImportRow(row.SourceRow, row.Name, Trimmed(row.Barcode), row.Measurement, Trimmed(row.Category),
                Trimmed(row.Manufacturer), Trimmed(row.SupplierName), Trimmed(row.BatchNumber), row.ReadSalePrice(), row.ReadPurchasePrice(), row.ReadQuantity(),
                row.ReadExpiration(), row.MatchedProductId, row.MatchText, row.IsReady, row.Status)).ToList();
            return Results.Ok(new MobileImportParseResult(fileName, rows, [.. parsed.Warnings.Select(w => w.Message)], rows.Count(r => r.IsReady)));
        });

        // Each row: its product (the matched one, else by barcode or name, else a new one), the
        // purchase price in its supplier's list, and a lot when it carries a quantity. With
        // CreatePayable each supplier is owed the purchase sum of its lots.
        app.MapPost("/api/mobile/import/apply", (MobileImportApplyRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var store = MobileScope.StoreOf(me, request.StoreId);
            var mobile = me.Business.Mobile(store.Id);
            var rows = request.Rows ?? [];
            if (rows.Count == 0) throw new ApiError(400, "Нет строк для импорта.");
            foreach (var row in rows)
            {
                var what = $"Строка {row.Index} «{row.Name}»";
                NetworkRoutes.Required(row.Name, "Название");
                if (row.SalePrice < 0 || row.PurchasePrice < 0 || row.Quantity < 0) throw new ApiError(400, $"{what}: отрицательное число.");
                if (row.Quantity > 0 && row.Expiration is null) throw new ApiError(400, $"{what}: нет срока годности.");
            }

            int created = 0, lots = 0, prices = 0;
            var updated = new HashSet<Guid>();
            var owed = new Dictionary<Guid, decimal>();
            var invoice = Trimmed(request.InvoiceNumber) ?? $"Импорт {state.Now:yyyyMMdd-HHmm}";
            foreach (var row in rows)
            {
                var name = MobileRoutes.Normalize(row.Name!);
                var barcode = Trimmed(row.Barcode);
                var product = (row.MatchedProductId is { } matched ? mobile.Products.GetValueOrDefault(matched) : null)
                    ?? (barcode is null ? null : mobile.Products.Values.FirstOrDefault(p => p.Barcode == barcode))
                    ?? mobile.Products.Values.FirstOrDefault(p => string.Equals(p.NameRu, name, StringComparison.OrdinalIgnoreCase));
                if (product is null)
                {
                    var unitName = Trimmed(row.Measurement) ?? "Штука";
                    product = NewProduct(mobile, me.Business.ProductIdFor(store.Id, barcode, name) ?? Guid.NewGuid(), store.Id, name, barcode, row.SalePrice ?? 0m, unitName,
                        [new UnitSpec(null, unitName, 1m, row.SalePrice ?? 0m, true)]) with { Manufacturer = Trimmed(row.Manufacturer) };
                    created++;
                }
                else if (row.SalePrice is { } price && price != product.BasePrice.Amount)
                {
                    product = WithPrice(product, price);
                    updated.Add(product.Id);
                }
                mobile.Products[product.Id] = product;
                SetCategory(mobile, product.Id, row.Category);

                if (row.PurchasePrice is null && row.Quantity is not > 0) continue;
                var supplier = Supplier(mobile, store.Id, Trimmed(row.SupplierName) ?? ImportSupplierName);
                if (row.PurchasePrice is { } cost)
                {
                    UpsertItem(mobile, supplier, null, product, cost, true);
                    prices++;
                }
                if (row.Quantity is > 0 and var quantity)
                {
                    AddLot(mobile, product.Id, Trimmed(row.BatchNumber) ?? "-", row.Expiration!.Value, quantity, row.PurchasePrice ?? 0m, "Импорт из файла", state.Now);
                    owed[supplier.Id] = owed.GetValueOrDefault(supplier.Id) + quantity * (row.PurchasePrice ?? 0m);
                    lots++;
                }
            }

            foreach (var (supplierId, total) in owed.Where(x => x.Value > 0))
            {
                var receipt = new MobileGoodsReceipt(Guid.NewGuid(), supplierId, mobile.Suppliers[supplierId].Name, invoice,
                    DateOnly.FromDateTime(state.Now.UtcDateTime), total, request.CreatePayable, "Импорт из файла", me.UserId, state.Now);
                mobile.GoodsReceipts[receipt.Id] = receipt;
            }

            return Results.Ok(new MobileImportApplyResult(created, updated.Count, lots, prices,
                $"Импорт выполнен: новых товаров {created}, обновлено {updated.Count}, партий {lots}, цен поставщиков {prices}."));
        }));
    }

    private static void MapSuppliers(WebApplication app)
    {
        // Supplier names are unique within a store (ignoring case).
        app.MapPost("/api/mobile/suppliers/upsert", (MobileSupplierUpsertRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var store = MobileScope.StoreOf(me, request.StoreId);
            var mobile = me.Business.Mobile(store.Id);
            var name = MobileRoutes.Normalize(NetworkRoutes.Required(request.Name, "Название поставщика"));
            if (request.SupplierId is { } id && !mobile.Suppliers.ContainsKey(id)) throw new ApiError(404, "Поставщик не найден в этой аптеке.");
            if (mobile.Suppliers.Values.Any(s => s.Id != request.SupplierId && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ApiError(409, $"Поставщик «{name}» уже есть.");
            var supplier = new MobileSupplier(request.SupplierId ?? Guid.NewGuid(), store.Id, name, Trimmed(request.Phone), Trimmed(request.ContactPerson));
            mobile.Suppliers[supplier.Id] = supplier;
            return Results.Ok(new MobileSupplierUpsertResult(supplier.Id));
        }));

        // One price per supplier and product: a new item for a product already listed updates it.
        app.MapPost("/api/mobile/suppliers/catalog/upsert", (MobileSupplierItemUpsertRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var store = MobileScope.StoreOf(me, request.StoreId);
            var mobile = me.Business.Mobile(store.Id);
            var supplier = mobile.Suppliers.GetValueOrDefault(request.SupplierId) ?? throw new ApiError(404, "Поставщик не найден в этой аптеке.");
            var product = mobile.Product(request.ProductId);
            if (request.PurchasePrice < 0) throw new ApiError(400, "Закупочная цена не может быть отрицательной.");
            if (request.ItemId is { } itemId && !(mobile.SupplierItems.GetValueOrDefault(itemId) is { } item && item.SupplierId == supplier.Id))
                throw new ApiError(404, "Позиция не найдена в прайсе этого поставщика.");
            return Results.Ok(new MobileSupplierItemUpsertResult(UpsertItem(mobile, supplier, request.ItemId, product, request.PurchasePrice, request.IsAvailable).Id));
        }));
    }

    internal static MobileLot AddLot(MobileStore mobile, Guid productId, string batch, DateOnly expires, decimal quantity, decimal unitCost, string note, DateTimeOffset now)
    {
        var lot = new MobileLot(Guid.NewGuid(), mobile.Product(productId).StoreId, productId, batch, expires, quantity, Money(unitCost), now);
        mobile.Lots[lot.Id] = lot;
        mobile.Movements.Add(new MobileMovement(Guid.NewGuid(), productId, lot.Id, quantity, "Purchase", now, note));
        return lot;
    }

    private static MobileSupplierItem UpsertItem(MobileStore mobile, MobileSupplier supplier, Guid? itemId, MobileProduct product, decimal price, bool active)
    {
        var id = itemId ?? mobile.SupplierItems.Values.FirstOrDefault(i => i.SupplierId == supplier.Id && i.ProductId == product.Id)?.Id ?? Guid.NewGuid();
        return mobile.SupplierItems[id] = new MobileSupplierItem(id, supplier.StoreId, supplier.Id, product.Id, product.NameRu, Money(price), active);
    }

    /// <summary>The store's supplier of this name, created when there is none.</summary>
    private static MobileSupplier Supplier(MobileStore mobile, Guid storeId, string name)
    {
        var existing = mobile.Suppliers.Values.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing;
        var supplier = new MobileSupplier(Guid.NewGuid(), storeId, name, null, null);
        return mobile.Suppliers[supplier.Id] = supplier;
    }

    internal static MobileProduct NewProduct(MobileStore mobile, Guid id, Guid storeId, string name, string? barcode, decimal price, string baseUnit, List<UnitSpec> units)
    {
        CheckBarcode(mobile, barcode, null);
        return new MobileProduct(id, storeId, $"M{mobile.Products.Count + 1:D5}", name, barcode, UnitKindOf(baseUnit), Money(price), false, null, null,
            0, 0, Units(id, units, []));
    }

    /// <summary>The price of the base unit (and of each unit of factor 1).</summary>
    internal static MobileProduct WithPrice(MobileProduct product, decimal price) => product with
    {
        BasePrice = Money(price),
        Units = [.. product.Units.Select(u => u.FactorToBase == 1m ? u with { Price = Money(price) } : u)],
    };

    private static List<MobileProductUnit> Units(Guid productId, List<UnitSpec> units, List<MobileProductUnit> current) =>
        [.. units.Select(u => new MobileProductUnit(u.Id is { } id && current.Any(c => c.Id == id) ? id : Guid.NewGuid(), productId, UnitKindOf(u.Name),
            u.Name.Trim(), u.Factor, u.Sellable, Money(u.Price)))];

    private static void CheckUnits(List<UnitSpec> units)
    {
        if (units.Any(u => string.IsNullOrWhiteSpace(u.Name) || u.Factor <= 0 || u.Price < 0))
            throw new ApiError(400, "Каждая единица: название, коэффициент больше нуля и неотрицательная цена.");
        if (!units.Any(u => u.Sellable)) throw new ApiError(400, "Товару нужна хотя бы одна продаваемая единица.");
    }

    private static void CheckBarcode(MobileStore mobile, string? barcode, Guid? productId)
    {
        if (barcode is not null && mobile.Products.Values.FirstOrDefault(p => p.Id != productId && p.Barcode == barcode) is { } other)
            throw new ApiError(409, $"Штрихкод {barcode} уже у товара «{other.NameRu}».");
    }

    private static void SetCategory(MobileStore mobile, Guid productId, string? category)
    {
        if (Trimmed(category) is { } text) mobile.ProductCategories[productId] = text;
    }

    /// <summary>The base unit's kind as the till counts it, from the unit's Russian name.</summary>
    private static int UnitKindOf(string name) => name.Trim().ToLowerInvariant() switch
    {
        "упаковка" or "уп" or "уп." or "коробка" => (int)UnitKind.Box,
        "блистер" => (int)UnitKind.Blister,
        "таблетка" or "табл" or "табл." => (int)UnitKind.Tablet,
        "флакон" => (int)UnitKind.Bottle,
        "мл" => (int)UnitKind.Milliliter,
        _ => (int)UnitKind.Piece,
    };

    private static DomainProduct ToDomain(MobileProduct p) =>
        new(p.Id, p.StoreId, p.Sku, p.NameRu, p.Barcode, (UnitKind)p.BaseUnit, new Ixroto.Domain.Money(p.BasePrice.Amount, p.BasePrice.Currency),
            p.PrescriptionRequired, p.Dosage, p.Manufacturer, (ProductForm)p.Form, (StorageCondition)p.Storage, []);

    private static MobileMoney Money(decimal amount) => new(amount, Ixroto.Domain.Money.SomoniCode);

    private static string ImagePath(Guid productId, Guid storeId) => $"/api/mobile/products/{productId:N}/image?storeId={storeId:N}";

    private static UnitSpec Spec(MobileStockIntakeUnit unit) => new(null, unit.Name ?? "", unit.FactorToBase, unit.Price, unit.IsSellable);

    internal static string? Trimmed(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>A stable id for one line of a receipt.</summary>
    private static Guid LineId(Guid saleId, int index) =>
        new(MD5.HashData(Encoding.UTF8.GetBytes($"{saleId:N}/{index}")));

    internal sealed record UnitSpec(Guid? Id, string Name, decimal Factor, decimal Price, bool Sellable);
}

public sealed record MobileStockAlert(string StoreName, string ProductName, decimal QuantityBase);

public sealed record MobileExpiryAlert(string ProductName, DateTime ExpirationDate, int DaysLeft);

public sealed record MobileInventoryOverview(
    List<MobileStockAlert> LowStock, List<MobileStockAlert> OutOfStock, List<MobileExpiryAlert> ExpiringSoon, List<MobileExpiryAlert> Expired);

public sealed record MobileMovementDto(Guid Id, Guid ProductId, string ProductName, Guid? LotId, decimal QuantityBase, string Reason, DateTimeOffset OccurredAtUtc, string? Note);

public sealed record MobileUnitUpsert(Guid? Id, string? Name, decimal FactorToBase, decimal Price, bool IsSellable = true);

public sealed record MobileProductUpsertRequest(
    Guid StoreId, Guid? ProductId, string? NameRu, string? Barcode, string? Category, decimal Price, string? UnitName,
    bool? PrescriptionRequired, bool? IsFavorite, List<MobileUnitUpsert>? Units);

public sealed record MobileProductUpsertResult(Guid ProductId, string Message);

public sealed record MobileStockIntakeUnit(string? Name, decimal FactorToBase, decimal Price, bool IsSellable);

public sealed record MobileStockIntakeRow(
    string? Name, decimal SalePrice, decimal Quantity, DateOnly Expiration, string? Barcode, string? Category, string? BaseUnitName,
    decimal? CostPrice, string? Batch, List<MobileStockIntakeUnit>? Units, Guid ProductId, bool ToSalesFloor);

public sealed record MobileStockIntakeRequest(Guid StoreId, List<MobileStockIntakeRow>? Rows, Guid? IdempotencyKey);

public sealed record MobileStockIntakeResult(List<Guid> ProductIds, string Message);

/// <summary>Locations as numbers (StockLocation): 0 the warehouse, 1 the sales floor.</summary>
public sealed record MobileStockMoveRequest(Guid StoreId, Guid ProductId, decimal Quantity, StockLocation FromLocation, StockLocation ToLocation, Guid? MoveId);

public sealed record MobileStockMoveResult(decimal MovedQuantity, string Message);

public sealed record MobileGoodsReceiptLine(Guid ProductId, string? BatchNumber, DateOnly ExpirationDate, decimal QuantityBase, decimal UnitCost, decimal SalePrice);

public sealed record MobileGoodsReceiptRequest(
    Guid StoreId, Guid SupplierId, string? InvoiceNumber, DateOnly InvoiceDate, List<MobileGoodsReceiptLine>? Lines, bool CreatePayable, string? Note,
    Guid? ReceiptId);

public sealed record MobileGoodsReceiptResult(Guid ReceiptId, string Message);

public sealed record MobileInventoryAdjustRequest(Guid StoreId, Guid ProductId, Guid LotId, decimal QuantityDeltaBase, string? Reason, string? Note, Guid? MovementId);

public sealed record MobileInventoryAdjustResult(Guid MovementId, string Message);

public sealed record MobileImportParseRequest(Guid StoreId, string? FileName, string? ContentBase64);

/// <summary>A file row as the phone reviews it (the owner app's ImportRowDto).</summary>
public sealed record MobileImportRow(
    int Index, string? Name, string? Barcode, string? Measurement, string? Category, string? Manufacturer, string? SupplierName, string? BatchNumber,
    decimal? SalePrice, decimal? PurchasePrice, decimal? Quantity, DateOnly? Expiration, Guid? MatchedProductId, string? MatchText, bool IsReady,
    string? Status);

public sealed record MobileImportParseResult(string SourceName, List<MobileImportRow> Rows, List<string> Warnings, int ReadyCount);

public sealed record MobileImportApplyRequest(Guid StoreId, List<MobileImportRow>? Rows, bool CreatePayable, string? InvoiceNumber);

public sealed record MobileImportApplyResult(int ProductsCreated, int ProductsUpdated, int LotsTouched, int SupplierItemsTouched, string Message);

public sealed record MobileSupplierUpsertRequest(Guid StoreId, Guid? SupplierId, string? Name, string? Phone, string? ContactPerson);

public sealed record MobileSupplierUpsertResult(Guid SupplierId);

public sealed record MobileSupplierItemUpsertRequest(Guid StoreId, Guid SupplierId, Guid? ItemId, Guid ProductId, decimal PurchasePrice, bool IsAvailable);

public sealed record MobileSupplierItemUpsertResult(Guid ItemId);
