/*
 * Checks SalesReportService's month and day figures against three receipts. It then checks that
 * MainWindow turns the same two report rows into a PDF and an Excel file. The PDF test finds
 * objects by following the file's own startxref offset and cross-reference table, with no PDF
 * library. The Excel test reopens the package with the Open XML SDK.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Ixroto.App.WinUI;
using Ixroto.Application.Reports;
using Ixroto.Domain;
using Ixroto.Domain.Sales;

namespace Ixroto.Tests.Pos;

/// <summary>
/// The reports and analytics section and its export: the month and day figures
/// RefreshReportsAndAnalytics takes from SalesReportService, and the files ExportPdfReport_Click
/// and ExportExcelReport_Click write from the report rows (MainWindow.ReportExport.cs).
/// </summary>
public sealed class ReportTests
{
    private static readonly ReportExportRow[] Rows =
    [
        new("Отчеты", "Сегодня: чеков 2", string.Empty, string.Empty),
        new("Лучшие товары", "Парацетамол", "120.00 TJS", "продано 24")
    ];

    /// <summary>
    /// Builds a one-line receipt whose total is price times quantity less any discount, e.g. 10 × 3
    /// − 5 = 25.
    /// </summary>
    private static SaleTransaction Sale(DateTimeOffset at, decimal price, decimal quantity, decimal? discount) =>
        new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), at,
            [new SaleLine(Guid.NewGuid(), Guid.NewGuid(), "Парацетамол", UnitKind.Piece, quantity, quantity, Money.Somoni(price), SaleLineKind.Sale)],
            discount is { } amount ? new Discount(amount, "постоянный клиент") : null,
            Money.Somoni(price * quantity - (discount ?? 0m)));

    [Fact]
    public void Month_report_sums_the_months_receipts_less_discounts_and_the_day_report_shows_its_discounts()
    {
        // May 20; the three sales below fall on May 20, May 17 and April 20, so only the first two
        // belong to May.
        var day = new DateTimeOffset(2026, 5, 20, 9, 0, 0, TimeSpan.Zero);
        var sales = new[]
        {
            Sale(day, 10m, 3m, 5m),
            Sale(day.AddDays(-3), 20m, 1m, null),
            Sale(day.AddMonths(-1), 99m, 1m, null)
        };

        var month = new SalesReportService().MonthlySales(2026, 5, sales, 0.25m);
        var today = new SalesReportService().DailySales(DateOnly.FromDateTime(day.UtcDateTime), sales);

        // May's two receipts net 25 + 20 = 45 with 5 of discounts, and the 0.25 passed above gives
        // 45 × 0.25 = 11.25 margin; the April sale of 99 is left out.
        Assert.Equal((2, 45m, 5m, 11.25m), (month.ReceiptCount, month.NetSales.Amount, month.Discounts.Amount, month.EstimatedMargin.Amount));
        // Only the May 20 receipt counts: 30 less the 5 discount is 25.
        Assert.Equal((1, 25m, 5m), (today.ReceiptCount, today.NetSales.Amount, today.Discounts.Amount));
    }

    [Fact]
    public void Pdf_report_is_a_pdf_whose_cross_reference_finds_its_objects_and_holds_the_rows()
    {
        var pdf = MainWindow.BuildPdfReport(Rows);
        // ASCII decoding keeps one char per byte, so the byte offsets in the cross-reference table
        // index this string directly.
        var text = Encoding.ASCII.GetString(pdf);

        Assert.StartsWith("%PDF-1.7", text);
        Assert.EndsWith("%%EOF", text);
        // The row is written in Windows-1251 codes, and the font's encoding names each upper code's letter.
        var codePage = CodePagesEncodingProvider.Instance.GetEncoding(1251)!;
        Assert.Contains(Convert.ToHexString(codePage.GetBytes("Лучшие товары | Парацетамол | 120.00 TJS | продано 24")), text);
        // Skips the 18 characters of "/Differences [128 " and splits the glyph names up to ']', so
        // the name for code c sits at names[c − 128].
        var names = text[(text.IndexOf("/Differences [128 ", StringComparison.Ordinal) + 18)..].Split(']')[0].Split(' ');
        Assert.All("ЛучшиеПарацетамол", letter => Assert.Equal($"/uni{(int)letter:X4}", names[codePage.GetBytes([letter])[0] - 128]));
        var xref = int.Parse(text[(text.LastIndexOf("startxref\n", StringComparison.Ordinal) + 10)..].Split('\n')[0]);
        Assert.StartsWith("xref", text[xref..]);
        var fifthObject = long.Parse(text[xref..].Split('\n')[7][..10]);
        Assert.StartsWith("5 0 obj", text[(int)fifthObject..]);
    }

    [Fact]
    public void Excel_report_opens_with_a_header_row_and_one_row_per_report_row()
    {
        using var stream = new MemoryStream();
        MainWindow.WriteExcelReport(stream, Rows);

        stream.Position = 0;
        using var document = SpreadsheetDocument.Open(stream, false);
        var workbook = document.WorkbookPart!;
        var sheet = Assert.Single(workbook.Workbook.Sheets!.Elements<Sheet>());
        Assert.Equal("Отчет", sheet.Name!.Value);
        // Each row becomes its cells' text; the empty strings expected below show that blank
        // values are still written as cells.
        var rows = ((WorksheetPart)workbook.GetPartById(sheet.Id!.Value!)).Worksheet.Descendants<Row>()
            .Select(row => row.Elements<Cell>().Select(cell => cell.InnerText).ToArray())
            .ToList();
        Assert.Equal(
            [["Раздел", "Показатель", "Значение", "Детали"], ["Отчеты", "Сегодня: чеков 2", "", ""], ["Лучшие товары", "Парацетамол", "120.00 TJS", "продано 24"]],
            rows);
    }
}
