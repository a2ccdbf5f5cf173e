namespace Ixroto.Application.Catalog;

/// <summary>
/// A product of the shared catalogue as the product dialog offers it: its name, category, the
/// unit it is sold in, the last known purchase price, and whether the catalogue has a photo.
/// </summary>
public sealed record ProductCatalogItem(
    Guid Id,
    string Name,
    string Category,
    string Unit,
    decimal LastPurchasePrice,
    string? Manufacturer,
    string? ImageUrl)
{
    public bool HasImage => !string.IsNullOrWhiteSpace(ImageUrl);

    public override string ToString() => string.IsNullOrWhiteSpace(Manufacturer) ? Name : $"{Name} · {Manufacturer}";
}
