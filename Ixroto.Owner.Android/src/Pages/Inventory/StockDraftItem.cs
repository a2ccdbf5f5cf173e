namespace Ixroto.Owner.Android.Pages.Inventory;

/// <summary>
/// One line of a stock intake draft.
/// </summary>
public sealed class StockDraftItem
{
    /// <summary>Stable identity of the draft line, allocated at creation.</summary>
    public Guid ProductId { get; } = Guid.NewGuid();
    /// <summary>
    /// Public fields rather than properties: binding and change notification do not reach these
    /// values.
    /// </summary>
    public string Name = string.Empty;
    public string? Barcode;
    public string BaseUnitName = "Штука";
    public string? Category;
    /// <summary>
    /// New lines start at one unit, and the expiration below at one year from the device's local
    /// date when the line is created.
    /// </summary>
    public decimal Quantity = 1;
    public DateOnly Expiration = DateOnly.FromDateTime(DateTime.Today.AddYears(1));
    /// <summary>
    /// Each draft line owns its own list; the initializer gives every instance a fresh one.
    /// </summary>
    public List<StockIntakeUnit> Units = new();
    /// <summary>Whether the product is to be published onto the branch's sales floor. Defaults to true.</summary>
    public bool ToSalesFloor = true;
    /// <summary>Sale price for the line.</summary>
    public decimal SalePrice;
    /// <summary>Optional purchase price.</summary>
    public decimal? CostPrice;
    public string? Batch;
    /// <summary>
    /// Optional product photograph captured for this line; null when the
    /// line was not photographed.
    /// </summary>
    public byte[]? PhotoBytes;
}
