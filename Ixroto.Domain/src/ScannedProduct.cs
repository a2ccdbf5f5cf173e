namespace Ixroto.Domain;

/// <summary>
/// What ScannedCode.Parse read from one scan; every field but Barcode is optional.
/// </summary>
public sealed record ScannedProduct
{
    public string? Barcode { get; init; }
    public string? Name { get; init; }
    public decimal? SalePrice { get; init; }
    public decimal? CostPrice { get; init; }
    public decimal? Quantity { get; init; }
    public DateOnly? Expiration { get; init; }
    public string? Batch { get; init; }
    public string? Unit { get; init; }
    public string? Category { get; init; }

    /// <summary>True when the scan carried more than a barcode.</summary>
    public bool HasExtras =>
        Name != null || SalePrice != null || CostPrice != null || Quantity != null ||
        Expiration != null || Batch != null || Unit != null || Category != null;
}
