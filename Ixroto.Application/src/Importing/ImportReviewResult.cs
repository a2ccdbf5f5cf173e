namespace Ixroto.Application.Importing;

/// <summary>
/// Rows recognised from one source (a file, a photo, the phone), waiting for the user's review.
/// Source is the kind of source (see ImportFormatCatalog.Describe); Warnings are shown when no
/// row was found.
/// </summary>
public class ImportReviewResult
{
    public string Source { get; init; } = string.Empty;

    public IReadOnlyList<ImportReviewRow> Rows { get; init; } = [];

    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>A review a scan starts empty, or the empty review when a recognition gave nothing.</summary>
public sealed class ImportReview : ImportReviewResult
{
}
