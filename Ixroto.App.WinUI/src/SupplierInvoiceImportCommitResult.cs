/*
 * Supplier invoice import counts; InvoiceLines is init-only and set outside the constructor.
 */
namespace Ixroto.App.WinUI;

public sealed record SupplierInvoiceImportCommitResult(
    int ProductsTouched,
    int SuppliersTouched,
    int SupplierItemsTouched,
    int LotsAdded,
    int SkippedRows)
{
    public int InvoiceLines { get; init; }
}
