namespace Ixroto.Application.Importing;

/// <summary>
/// What a supplier invoice import read. RequestedSelection is set when the import stopped at the
/// file choice (CanceledByUser tells whether the user closed it); SourceSummary names the files read.
/// </summary>
public sealed record SupplierImportResult(IReadOnlyList<ImportReviewRow> Rows, string SourceSummary)
{
    public bool RequestedSelection { get; init; }

    public bool CanceledByUser { get; init; }
}

/// <summary>
/// How one file was split into documents: the layout fingerprint matched, the strategy level used,
/// and whether the split fell back to treating the file as one document.
/// </summary>
public sealed record ImportDocumentSplit(string Fingerprint, string Level, bool UsedFallback);

/// <summary>
/// Reviewed supplier rows sorted for commit. Warehouse rows are ready and carry a quantity (stock
/// and an invoice line); Catalog rows are ready, carry no quantity and are to be added to the
/// supplier's price list; NotReady rows are skipped.
/// </summary>
public sealed record SupplierImportPartition(
    IReadOnlyList<ImportReviewRow> Ready,
    IReadOnlyList<ImportReviewRow> Warehouse,
    IReadOnlyList<ImportReviewRow> Catalog,
    IReadOnlyList<ImportReviewRow> NotReady)
{
    public bool HasNotReadyRows => NotReady.Count > 0;
}
