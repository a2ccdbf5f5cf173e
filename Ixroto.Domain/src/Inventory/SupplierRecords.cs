namespace Ixroto.Domain.Inventory;

/// <summary>
/// A supplier of one store (a row of the local suppliers table).
/// </summary>
public sealed record Supplier(
    Guid Id,
    Guid StoreId,
    string Name,
    string? Phone,
    string? ContactPerson);

/// <summary>
/// A product in a supplier's price list with its purchase price.
/// </summary>
public sealed record SupplierCatalogItem(
    Guid Id,
    Guid StoreId,
    Guid SupplierId,
    Guid ProductId,
    string ProductNameRu,
    Money PurchasePrice,
    bool IsActive);

/// <summary>
/// A received purchase invoice with its lines.
/// </summary>
public sealed record PurchaseInvoice(
    Guid Id,
    Guid StoreId,
    Guid SupplierId,
    string Number,
    DateOnly InvoiceDate,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyList<PurchaseInvoiceLine> Lines);

/// <summary>
/// One received batch of an invoice: quantity in base units at UnitCost, sold at SalePrice.
/// </summary>
public sealed record PurchaseInvoiceLine(
    Guid Id,
    Guid InvoiceId,
    Guid ProductId,
    string BatchNumber,
    DateOnly ExpirationDate,
    decimal QuantityBase,
    Money UnitCost,
    Money SalePrice);
