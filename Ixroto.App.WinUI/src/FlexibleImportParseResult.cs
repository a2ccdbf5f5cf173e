/*
 * Bundles parsed review rows with the warning messages gathered during parsing.
 */
using System.Collections.Generic;

namespace Ixroto.App.WinUI;

public sealed record FlexibleImportParseResult(List<FlexibleImportReviewRow> Rows, List<string> Warnings);
