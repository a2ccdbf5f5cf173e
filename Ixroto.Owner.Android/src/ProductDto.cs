/*
 * Immutable product record with its units; the favorite flag and image path are init-only
 * properties set outside the positional constructor.
 */
using System.Text.Json.Serialization;

namespace Ixroto.Owner.Android;

public sealed record ProductDto(
    Guid Id,
    Guid StoreId,
    string Sku,
    string NameRu,
    string? Barcode,
    int BaseUnit,
    MoneyDto BasePrice,
    bool PrescriptionRequired,
    string? Dosage,
    string? Manufacturer,
    int Form,
    int Storage,
    List<ProductUnitDto> Units)
{
    public bool IsFavorite { get; init; }

    public string? ImagePath { get; init; }

    /// <summary>
    /// True only for a non-blank path starting with "/api/", compared case-sensitively, so "/API/x"
    /// gives false; JsonIgnore keeps this computed value out of serialized JSON.
    /// </summary>
    [JsonIgnore]
    public bool HasServerImage => !string.IsNullOrWhiteSpace(ImagePath) &&
        ImagePath.StartsWith("/api/", StringComparison.Ordinal);
}
