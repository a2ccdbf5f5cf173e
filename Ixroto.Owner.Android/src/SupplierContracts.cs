namespace Ixroto.Owner.Android;

/// <summary>The store's own supplier (POST /api/mobile/suppliers/upsert); a null SupplierId creates one.</summary>
public sealed record SupplierUpsertRequest(Guid StoreId, Guid? SupplierId, string Name, string? Phone, string? ContactPerson);

public sealed record SupplierUpsertResult(Guid SupplierId);

/// <summary>
/// A product's purchase price from one supplier (POST /api/mobile/suppliers/catalog/upsert); a
/// null ItemId adds the product to the supplier's list.
/// </summary>
public sealed record SupplierCatalogUpsertRequest(
    Guid StoreId,
    Guid SupplierId,
    Guid? ItemId,
    Guid ProductId,
    decimal PurchasePrice,
    bool IsAvailable);

public sealed record SupplierCatalogUpsertResult(Guid ItemId);
