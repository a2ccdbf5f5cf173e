/*
 * Pairs the detected columns with the first data row and a score.
 */
namespace Ixroto.App.WinUI;

public sealed record FlexibleImportLayout(FlexibleImportColumns Columns, int FirstDataRow, int Score);
