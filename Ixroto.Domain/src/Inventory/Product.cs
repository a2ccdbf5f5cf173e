namespace Ixroto.Domain.Inventory;

/// <summary>
/// A medicine in one store's catalog. BasePrice is per BaseUnit; Units lists the other units it
/// sells in, each with its factor to the base unit.
/// </summary>
public sealed record Product(
    Guid Id,
    Guid StoreId,
    string Sku,
    string NameRu,
    string? Barcode,
    UnitKind BaseUnit,
    Money BasePrice,
    bool PrescriptionRequired,
    string? Dosage,
    string? Manufacturer,
    ProductForm Form,
    StorageCondition Storage,
    IReadOnlyList<ProductUnit> Units)
{
    public bool IsFavorite { get; init; }

    public string? ImagePath { get; init; }

    public string? Category { get; init; }

    public ProductUnit GetSellableUnit(UnitKind unit) =>
        Units.FirstOrDefault(u => u.Unit == unit && u.IsSellable)
        ?? throw new IxrotoDomainException($"{NameRu} is not sold by {unit}.");
}
