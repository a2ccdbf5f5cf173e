namespace Ixroto.Application.Importing;

/// <summary>
/// Which column holds each role, and the index (from 0) of the first data row. RequiresMapping is
/// set when the columns could not be found with confidence, so the user should confirm them;
/// Choices lists every column that holds data, for that choice.
/// </summary>
public sealed record DetectedColumnMap(
    IReadOnlyDictionary<ImportColumnRole, int?> Columns,
    int FirstDataRow,
    IReadOnlyList<DetectedColumnChoice> Choices,
    decimal Confidence,
    bool RequiresMapping)
{
    public int? Column(ImportColumnRole role) => Columns.TryGetValue(role, out var index) ? index : null;
}

/// <summary>
/// A column offered in the mapping dialog: its index (from 0), its header text (or "Колонка N"
/// when the sheet has no header) and a few of its values.
/// </summary>
public sealed record DetectedColumnChoice(int Index, string Header, string Preview);
