using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Ixroto.Application.Importing;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;

namespace Ixroto.Tests.Pos;

/// <summary>
/// The POS file imports, through the calls their handlers in MainWindow make: read the file, let the
/// user confirm the columns when asked, review the rows.
/// </summary>
public sealed class ImportTests
{
    private static readonly Guid StoreId = Guid.NewGuid();

    private static Product Product(string name, string? barcode) =>
        new(Guid.NewGuid(), StoreId, "SKU-" + name, name, barcode, UnitKind.Piece, Money.Somoni(10m), false, null, null, ProductForm.Tablet, StorageCondition.Room, []);

    /// <summary>
    /// A stock list whose expiry column has a header the detector doesn't know, so the user
    /// maps it; the rows are then read again from the same workbook.
    /// </summary>
    [Fact]
    public async Task StockImportAsksForUnknownColumnsThenWarnsBadRowsAndMatchesBarcodes()
    {
        var known = Product("Парацетамол 500мг №20", "4600000000017");
        var csv = """
            Остатки аптеки на 01.12.2026
            №;Наименование;Штрихкод;Кол-во;Цена;Окончание
            1;Парацетамол 500мг №20;4600000000017;10;12,50;31.12.2026
            2;Ибупрофен 200мг;;5;8,00;31.13.2026
            3;Аспирин;;3;4,5;12.2027
            Итого;;;18;;
            """;
        var service = new InventoryImportService();
        await using var stream = new MemoryStream(Encoding.UTF8.GetBytes(csv));

        var parsed = await service.ParseInventoryImportAsync(stream, "stock.csv", [known], [], CancellationToken.None);
        Assert.True(parsed.DetectedMap.RequiresMapping);
        Assert.Null(parsed.DetectedMap.Column(ImportColumnRole.ExpirationDate));
        Assert.Equal(3, parsed.DetectedMap.Column(ImportColumnRole.Amount));
        Assert.Contains(parsed.DetectedMap.Choices, choice => choice.Index == 5 && choice.Header == "Окончание");

        // What the mapping dialog returns when the user picks column 6 for the expiry date.
        var columns = parsed.DetectedMap.Columns.ToDictionary(x => x.Key, x => x.Value);
        columns[ImportColumnRole.ExpirationDate] = 5;
        var map = parsed.DetectedMap with { Columns = columns, RequiresMapping = false, Confidence = 1m };
        parsed = service.ParseWorkbook(parsed.Workbook, map, [known], []);

        Assert.Equal(["Парацетамол 500мг №20", "Ибупрофен 200мг", "Аспирин"], parsed.Rows.Select(row => row.Name));
        var (paracetamol, ibuprofen, aspirin) = (parsed.Rows[0], parsed.Rows[1], parsed.Rows[2]);
        Assert.Equal(ImportMatchKind.Barcode, paracetamol.MatchKind);
        Assert.Equal(known.Id, paracetamol.MatchedProductId);
        Assert.Equal("20", paracetamol.PackageCountText);
        Assert.True(paracetamol.IsReady);
        Assert.True(aspirin.IsReady);
        Assert.Equal(ImportMatchKind.NewProduct, aspirin.MatchKind);
        Assert.False(ibuprofen.IsReady);
        Assert.Contains(parsed.Warnings, warning => warning.RowNumber == 4 && warning.Message.Contains("срок"));
        Assert.Equal("строка 4: срок", InventoryImportService.DescribeNotReadyRows(parsed.Rows));
    }

    /// <summary>
    /// A supplier's Excel file with a plain "Цена" (the supplier's price), a
    /// quantity on one row only and a date-formatted expiry cell. The row with a quantity goes to
    /// the warehouse, the price-only row to the supplier's price list.
    /// </summary>
    [Fact]
    public async Task SupplierFileSplitsIntoWarehouseAndPriceListRows()
    {
        var known = Product("Аспирин", null);
        await using var stream = Xlsx(
            ["Наименование", "Цена", "Кол-во", "Срок годности"],
            ["АСПИРИН", 4.5, null, null],
            ["Но-шпа 40мг", 30.25, 12, new DateTime(2027, 3, 31)],
            ["Цитрамон", "дёшево", null, null]);
        var service = new InventoryImportService();

        var parsed = await service.ParseSupplierInvoiceImportAsync(stream, "price.xlsx", [known], []);
        Assert.False(parsed.DetectedMap.RequiresMapping);
        // What AnnotateSupplierImportRows sets for a supplier chosen before the import.
        foreach (var row in parsed.Rows)
        {
            row.ShouldAddToSupplierCatalog = row.IsReady;
        }

        var partition = service.PartitionSupplierImportRows(parsed.Rows);
        var priceOnly = Assert.Single(partition.Catalog);
        Assert.Equal(known.Id, priceOnly.MatchedProductId);
        Assert.Equal("4.5", priceOnly.PurchasePriceText);
        var stocked = Assert.Single(partition.Warehouse);
        Assert.Equal(("Но-шпа 40мг", "12", "31.03.2027"), (stocked.Name, stocked.AmountText, stocked.ExpirationText));
        Assert.Equal("Цитрамон", Assert.Single(partition.NotReady).Name);
    }

    /// <summary>A one-sheet workbook; a DateTime cell is written as Excel writes dates (a serial number in a date style).</summary>
    private static MemoryStream Xlsx(params object?[][] rows)
    {
        var stream = new MemoryStream();
        using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
        {
            var workbookPart = document.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();
            var styles = workbookPart.AddNewPart<WorkbookStylesPart>();
            styles.Stylesheet = new Stylesheet(new CellFormats(new CellFormat(), new CellFormat { NumberFormatId = 14, ApplyNumberFormat = true }));
            var sheetData = new SheetData();
            for (var r = 0; r < rows.Length; r++)
            {
                var row = new Row { RowIndex = (uint)(r + 1) };
                for (var c = 0; c < rows[r].Length; c++)
                {
                    var reference = $"{(char)('A' + c)}{r + 1}";
                    Cell? cell = rows[r][c] switch
                    {
                        string text => new Cell { CellReference = reference, DataType = CellValues.InlineString, InlineString = new InlineString(new Text(text)) },
                        DateTime date => new Cell { CellReference = reference, StyleIndex = 1, CellValue = new CellValue(date.ToOADate()) },
                        double number => new Cell { CellReference = reference, CellValue = new CellValue(number) },
                        int number => new Cell { CellReference = reference, CellValue = new CellValue(number) },
                        _ => null
                    };
                    if (cell is not null)
                    {
                        row.Append(cell);
                    }
                }

                sheetData.Append(row);
            }

            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            worksheetPart.Worksheet = new Worksheet(sheetData);
            workbookPart.Workbook.AppendChild(new Sheets(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = "Прайс" }));
        }

        stream.Position = 0;
        return stream;
    }
}
