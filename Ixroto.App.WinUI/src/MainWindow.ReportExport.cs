using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Ixroto.App.WinUI;

/// <summary>
/// The report export of the analytics section (ExportPdfReport_Click and ExportExcelReport_Click in
/// MainWindow.PurchaseComparisonExport.cs): the workbook and the window's own PDF writer. Plain .NET, apart from the
/// window, so the tests build it too.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Writes the rows as a one-sheet workbook ("Отчет": section, metric, value, detail) into the
    /// stream.
    /// </summary>
    internal static void WriteExcelReport(Stream stream, IReadOnlyList<ReportExportRow> rows)
    {
        using var spreadsheet = SpreadsheetDocument.Create(stream, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        var workbookPart = spreadsheet.AddWorkbookPart();
        workbookPart.Workbook = new Workbook(new Sheets(), new FileVersion { ApplicationName = "IXROTO" });

        var stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
        stylesPart.Stylesheet = CreateExcelStylesheet();
        stylesPart.Stylesheet.Save();

        var sheetPart = workbookPart.AddNewPart<WorksheetPart>();
        var sheetData = new SheetData();
        sheetData.Append(CreateExcelRow("Раздел", "Показатель", "Значение", "Детали"));
        foreach (var row in rows)
        {
            sheetData.Append(CreateExcelRow(row.Section, row.Metric, row.Value, row.Detail));
        }

        sheetPart.Worksheet = new Worksheet(new Columns(
            new Column { Min = 1, Max = 1, Width = 24, CustomWidth = true },
            new Column { Min = 2, Max = 2, Width = 34, CustomWidth = true },
            new Column { Min = 3, Max = 3, Width = 26, CustomWidth = true },
            new Column { Min = 4, Max = 4, Width = 48, CustomWidth = true }), sheetData);
        sheetPart.Worksheet.Save();

        // The sheet is added last because it needs the relationship id of the worksheet part
        // created above.
        spreadsheet.WorkbookPart!.Workbook.Sheets!.Append(new Sheet
        {
            Id = spreadsheet.WorkbookPart.GetIdOfPart(sheetPart),
            SheetId = 1U,
            Name = "Отчет",
        });
        spreadsheet.WorkbookPart.Workbook.Save();
    }

    /// <summary>
    /// The smallest stylesheet a workbook carries: one font, the two fills Excel reserves, one
    /// border and one cell format, which every cell uses.
    /// </summary>
    private static Stylesheet CreateExcelStylesheet() => new(
        new Fonts(new Font(new FontSize { Val = 11 }, new FontName { Val = "Calibri" })) { Count = 1U },
        new Fills(
            new Fill(new PatternFill { PatternType = PatternValues.None }),
            new Fill(new PatternFill { PatternType = PatternValues.Gray125 })) { Count = 2U },
        new Borders(new Border(new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder())) { Count = 1U },
        new CellFormats(new CellFormat { FontId = 0U, FillId = 0U, BorderId = 0U }) { Count = 1U });

    private static Row CreateExcelRow(params string[] values)
    {
        var row = new Row();
        foreach (var value in values)
        {
            // Inline strings avoid a shared-strings part. Null becomes an empty cell.
            row.Append(new Cell
            {
                DataType = CellValues.InlineString,
                InlineString = new InlineString(new Text(value ?? string.Empty)),
            });
        }

        return row;
    }

    /// <summary>
    /// Objects 1–4 are fixed: catalog, page tree, font and its encoding. Each page then takes two
    /// numbers, content then page. With 3 pages, contents are 5, 7, 9 and pages are 6, 8, 10.
    /// </summary>
    internal static byte[] BuildPdfReport(IReadOnlyList<ReportExportRow> rows)
    {
        // The three header lines guarantee at least one page.
        var lines = new List<string> { "IXROTO отчет", DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm"), string.Empty };
        lines.AddRange(rows.Select(row => string.IsNullOrWhiteSpace(row.Detail)
            ? $"{row.Section} | {row.Metric} | {row.Value}"
            : $"{row.Section} | {row.Metric} | {row.Value} | {row.Detail}"));
        // 38 lines per page. Example: 80 lines give pages of 38, 38 and 4.
        var pages = lines.Chunk(38).ToList();

        var objects = new SortedDictionary<int, byte[]>
        {
            [1] = PdfAscii("<< /Type /Catalog /Pages 2 0 R >>"),
            [3] = PdfAscii("<< /Type /Font /Subtype /TrueType /BaseFont /ArialMT /Encoding 4 0 R >>"),
            // Codes 128–255 name the Windows-1251 characters, so the font draws Cyrillic by name.
            [4] = PdfAscii("<< /Type /Encoding /BaseEncoding /WinAnsiEncoding /Differences [128 " +
                string.Join(' ', Enumerable.Range(128, 128).Select(code => $"/uni{(int)PdfTextEncoding.GetChars([(byte)code])[0]:X4}")) + "] >>"),
        };

        var pageRefs = new List<string>();
        var nextNumber = 5;
        foreach (var pageLines in pages)
        {
            var contentNumber = nextNumber++;
            var pageNumber = nextNumber++;
            var content = BuildPdfPageContent(pageLines);
            // /Length is the byte count of the content, which equals its length because the
            // content is ASCII bytes.
            objects[contentNumber] = PdfConcat(PdfAscii($"<< /Length {content.Length} >>\nstream\n"), content, PdfAscii("\nendstream"));
            // 595 × 842 points is A4.
            objects[pageNumber] = PdfAscii($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {contentNumber} 0 R >>");
            pageRefs.Add($"{pageNumber} 0 R");
        }

        // The page tree is written last because it needs every page reference. It still keeps
        // number 2, which the catalog points to.
        objects[2] = PdfAscii($"<< /Type /Pages /Kids [{string.Join(' ', pageRefs)}] /Count {pageRefs.Count} >>");
        return BuildPdfDocument(objects);
    }

    private static byte[] BuildPdfPageContent(IEnumerable<string> lines)
    {
        var content = new StringBuilder();
        // 10 pt font, starting at (50, 800), with 14 pt leading. T* moves down one leading per
        // line, so 38 lines end near y = 268, inside the page.
        content.Append("BT\n/F1 10 Tf\n50 800 Td\n14 TL\n");
        foreach (var line in lines)
        {
            // Each line is cut to 120 characters.
            content.Append(ToPdfHex(line.Length <= 120 ? line : line[..120]));
            content.Append(" Tj\nT*\n");
        }

        content.Append("ET\n");
        return Encoding.ASCII.GetBytes(content.ToString());
    }

    private static byte[] BuildPdfDocument(SortedDictionary<int, byte[]> objects)
    {
        using var stream = new MemoryStream();
        WritePdfAscii(stream, "%PDF-1.7\n%âãÏÓ\n");
        var offsets = new Dictionary<int, long>();
        // SortedDictionary writes objects in ascending number order. Every number from 1 to the
        // maximum must exist, or the xref lookup below throws.
        foreach (var item in objects)
        {
            // The xref needs byte offsets. This is why everything written here is single-byte
            // ASCII.
            offsets[item.Key] = stream.Position;
            WritePdfAscii(stream, $"{item.Key} 0 obj\n");
            stream.Write(item.Value);
            WritePdfAscii(stream, "\nendobj\n");
        }

        var xrefOffset = stream.Position;
        var objectCount = objects.Keys.Max();
        WritePdfAscii(stream, $"xref\n0 {objectCount + 1}\n");
        // Every xref entry is exactly 20 bytes as the PDF format requires, with the offset padded
        // to 10 digits.
        WritePdfAscii(stream, "0000000000 65535 f \n");
        for (var number = 1; number <= objectCount; number++)
        {
            WritePdfAscii(stream, $"{offsets[number]:0000000000} 00000 n \n");
        }

        WritePdfAscii(stream, $"trailer\n<< /Size {objectCount + 1} /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF");
        return stream.ToArray();
    }

    private static readonly Encoding PdfTextEncoding = CodePagesEncodingProvider.Instance.GetEncoding(1251)!;

    private static string ToPdfHex(string text)
    {
        // Text is written in the font's Windows-1251 codes in a hex string, so the content stream
        // stays ASCII and no character can end the string early. Example: "Aя" becomes <41FF>; a
        // character outside the code page becomes "?". CR and LF become spaces so one entry stays
        // on one text line.
        var bytes = PdfTextEncoding.GetBytes(text.Replace('\r', ' ').Replace('\n', ' '));
        return "<" + Convert.ToHexString(bytes) + ">";
    }

    private static byte[] PdfAscii(string value) => Encoding.ASCII.GetBytes(value);

    private static byte[] PdfConcat(params byte[][] parts)
    {
        var result = new byte[parts.Sum(x => x.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            Buffer.BlockCopy(part, 0, result, offset, part.Length);
            offset += part.Length;
        }

        return result;
    }

    private static void WritePdfAscii(Stream stream, string value)
    {
        var bytes = Encoding.ASCII.GetBytes(value);
        stream.Write(bytes);
    }
}
