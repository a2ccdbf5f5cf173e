/*
 * Holds one nullable integer column index per imported product field.
 */
namespace Ixroto.App.WinUI;

public sealed record FlexibleImportColumns(
    int? Name,
    int? Barcode,
    int? SalePrice,
    int? PurchasePrice,
    int? Expiration,
    int? Amount,
    int? Supplier,
    int? Batch,
    int? Measurement);
