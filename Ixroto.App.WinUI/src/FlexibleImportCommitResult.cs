/*
 * Counts from committing a flexible import; the last three default to zero.
 */
namespace Ixroto.App.WinUI;

public sealed record FlexibleImportCommitResult(
    int ProductsTouched,
    int SuppliersTouched,
    int LotsAdded,
    int SkippedRows = 0,
    int CreatedProducts = 0,
    int UpdatedProducts = 0);
