namespace Ixroto.Application.Importing;

/// <summary>
/// How an import row was tied to an existing product: not at all (a new product), by barcode, by
/// name, or chosen by hand in the review.
/// </summary>
public enum ImportMatchKind
{
    NewProduct,
    Barcode,
    Name,
    Manual
}
