namespace Ixroto.Owner.Android;

/// <summary>
/// A supplier's delivery booked into stock (POST /api/mobile/goods-receipt). ReceiptId is made
/// once on the phone, so a resend from the offline queue is recognised as the same receipt.
/// </summary>
public sealed record GoodsReceiptRequest(
    Guid StoreId,
    Guid SupplierId,
    string InvoiceNumber,
    DateOnly InvoiceDate,
    List<GoodsReceiptLine> Lines,
    bool CreatePayable,
    string? Note,
    Guid? ReceiptId);

/// <summary>One lot of the delivery; quantity and prices are per base unit.</summary>
public sealed record GoodsReceiptLine(
    Guid ProductId,
    string BatchNumber,
    DateOnly ExpirationDate,
    decimal QuantityBase,
    decimal UnitCost,
    decimal SalePrice);

public sealed record GoodsReceiptResult(Guid ReceiptId, string? Message);

/// <summary>
/// Opening stock entered on the phone (POST /api/mobile/stock-intake); IdempotencyKey makes a
/// repeated submit of the same draft count once.
/// </summary>
public sealed record StockIntakeRequest(Guid StoreId, List<StockIntakeRow> Rows, Guid? IdempotencyKey = null);

/// <summary>
/// One product with its stock: a new product when ProductId is unknown to the server. Units are
/// the extra selling units besides the base one.
/// </summary>
public sealed record StockIntakeRow(
    string Name,
    decimal SalePrice,
    decimal Quantity,
    DateOnly Expiration,
    string? Barcode,
    string? Category,
    string BaseUnitName,
    decimal? CostPrice,
    string? Batch,
    List<StockIntakeUnit>? Units,
    Guid ProductId,
    bool ToSalesFloor);

public sealed record StockIntakeUnit(string Name, decimal FactorToBase, decimal Price, bool IsSellable);

/// <summary>ProductIds are the server's ids of the rows, in the order they were sent.</summary>
public sealed record StockIntakeResult(List<Guid> ProductIds, string? Message);
