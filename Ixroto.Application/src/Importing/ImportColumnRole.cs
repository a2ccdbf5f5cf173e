namespace Ixroto.Application.Importing;

/// <summary>
/// What a spreadsheet column holds. None marks a column that is not imported.
/// </summary>
public enum ImportColumnRole
{
    None,
    Name,
    Barcode,
    SalePosPrice,
    PurchasePrice,
    ExpirationDate,
    Amount,
    Supplier,
    Batch,
    Measurement,
    Manufacturer,
    Category
}
