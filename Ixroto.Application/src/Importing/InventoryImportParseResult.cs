namespace Ixroto.Application.Importing;

/// <summary>
/// A file read for import: its grid of cell texts (kept so a changed column map can be applied
/// without reading the file again), the column map used, the rows found and the warnings.
/// </summary>
public sealed record InventoryImportParseResult(
    ImportWorkbook Workbook,
    DetectedColumnMap DetectedMap,
    IReadOnlyList<ImportReviewRow> Rows,
    IReadOnlyList<ImportWarning> Warnings);

/// <summary>
/// The cell texts of the sheet read from a file; row i is sheet row i + 1.
/// </summary>
public sealed record ImportWorkbook(string SourceName, IReadOnlyList<IReadOnlyList<string>> Rows)
{
    /// <summary>Set for a stock import, whose rows need a quantity and an expiry date.</summary>
    internal bool QuantityRequired { get; init; }
}
