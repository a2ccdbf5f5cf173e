namespace Ixroto.Application.Importing;

/// <summary>
/// A problem found while reading a file. RowNumber is the sheet row (from 1), or null when the
/// warning is about the whole file.
/// </summary>
public sealed record ImportWarning(int? RowNumber, string Message)
{
    public override string ToString() => Message;
}
