using Ixroto.Domain.Inventory;

namespace Ixroto.Application.Importing;

/// <summary>
/// Reads stock lists, supplier price lists and invoices (.xlsx or .csv) into review rows: finds the
/// header and the columns, reads each row, matches it to the store's products and says what is
/// wrong with the rows that can't be imported as they stand.
/// </summary>
public sealed class InventoryImportService
{
    /// <summary>A stock list: each row needs a name, a quantity above zero and an expiry date.</summary>
    public Task<InventoryImportParseResult> ParseInventoryImportAsync(Stream stream, string fileName, IReadOnlyList<Product> products, IReadOnlyList<Supplier> suppliers, CancellationToken cancellationToken) =>
        ParseFileAsync(stream, fileName, products, suppliers, stockImport: true, cancellationToken);

    /// <summary>
    /// A supplier's price list or invoice: a row needs a name; quantity and expiry are read when the
    /// file has them, and a plain "Цена" column is the supplier's (purchase) price.
    /// </summary>
    public Task<InventoryImportParseResult> ParseSupplierInvoiceImportAsync(Stream stream, string fileName, IReadOnlyList<Product> products, IReadOnlyList<Supplier> suppliers, CancellationToken cancellationToken = default) =>
        ParseFileAsync(stream, fileName, products, suppliers, stockImport: false, cancellationToken);

    /// <summary>
    /// Reads the rows of an already read file with the given map (after the user changed it). Rows
    /// with none of name, quantity, prices and expiry, total lines and repeated headers are left out;
    /// each row that is not ready gets a warning with its row number.
    /// </summary>
    public InventoryImportParseResult ParseWorkbook(ImportWorkbook workbook, DetectedColumnMap map, IReadOnlyList<Product> products, IReadOnlyList<Supplier> suppliers)
    {
        var warnings = new List<ImportWarning>();
        var rows = new List<ImportReviewRow>();
        if (workbook.Rows.All(row => row.Count == 0))
        {
            warnings.Add(new ImportWarning(null, $"{workbook.SourceName}: файл пустой."));
            return new InventoryImportParseResult(workbook, map, rows, warnings);
        }

        if (map.Column(ImportColumnRole.Name) is not int nameColumn)
        {
            warnings.Add(new ImportWarning(null, $"{workbook.SourceName}: не удалось найти колонку с названием товара."));
            return new InventoryImportParseResult(workbook, map, rows, warnings);
        }

        var firstDataRow = Math.Max(0, map.FirstDataRow);
        var headerName = firstDataRow > 0 ? Cell(workbook.Rows[firstDataRow - 1], nameColumn) : string.Empty;
        for (var i = firstDataRow; i < workbook.Rows.Count; i++)
        {
            var cells = workbook.Rows[i];
            string Value(ImportColumnRole role) => map.Column(role) is int column ? Cell(cells, column) : string.Empty;
            var row = new ImportReviewRow
            {
                SourceRow = i + 1,
                Source = workbook.SourceName,
                QuantityRequired = workbook.QuantityRequired,
                Name = Value(ImportColumnRole.Name),
                Barcode = Value(ImportColumnRole.Barcode),
                SalePriceText = Value(ImportColumnRole.SalePosPrice),
                PurchasePriceText = Value(ImportColumnRole.PurchasePrice),
                AmountText = Value(ImportColumnRole.Amount),
                ExpirationText = Value(ImportColumnRole.ExpirationDate),
                SupplierName = Value(ImportColumnRole.Supplier),
                BatchNumber = Value(ImportColumnRole.Batch),
                Measurement = Value(ImportColumnRole.Measurement),
                Manufacturer = Value(ImportColumnRole.Manufacturer),
                Category = Value(ImportColumnRole.Category)
            };
            if (string.IsNullOrWhiteSpace(row.Name) && string.IsNullOrWhiteSpace(row.AmountText) &&
                string.IsNullOrWhiteSpace(row.SalePriceText) && string.IsNullOrWhiteSpace(row.PurchasePriceText) &&
                string.IsNullOrWhiteSpace(row.ExpirationText))
            {
                continue;
            }

            // A header repeated on each printed page, or an "Итого" line under the table.
            if ((headerName.Length > 0 && string.Equals(row.Name, headerName, StringComparison.OrdinalIgnoreCase)) ||
                (row.Barcode.Length == 0 && cells.Any(cell => ImportValues.HasAny(ImportValues.NormalizeHeader(cell), "итого", "всего", "total"))))
            {
                continue;
            }

            if (row.Measurement.Length == 0)
            {
                row.Measurement = "Штука";
            }

            // A supplier written in another case is the one the store already has.
            row.SupplierName = suppliers.FirstOrDefault(s => string.Equals(s.Name.Trim(), row.SupplierName, StringComparison.OrdinalIgnoreCase))?.Name
                ?? (row.SupplierName.Length > 0 ? row.SupplierName : "Excel импорт");
            if (ProductNameParts.Parse(row.Name).PackageCount is int packageCount)
            {
                row.PackageCountText = packageCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            RefreshRowStatus(row, products);
            var problems = FindProblems(row);
            if (problems.Count > 0)
            {
                warnings.Add(new ImportWarning(row.SourceRow, $"Строка {row.SourceRow}: {string.Join(", ", problems)}."));
            }

            rows.Add(row);
        }

        if (rows.Count == 0)
        {
            warnings.Add(new ImportWarning(null, $"{workbook.SourceName}: после заголовка не найдено товаров."));
        }

        return new InventoryImportParseResult(workbook, map, rows, warnings);
    }

    /// <summary>
    /// Matches the row to a product and sets MatchKind, MatchText and Status. A row the user forced
    /// to be new stays new, and a manual choice stays while its product exists; otherwise the
    /// barcode is tried first, then the exact name (case, ё and spaces aside).
    /// </summary>
    public void RefreshRowStatus(ImportReviewRow row, IReadOnlyList<Product> products)
    {
        if (row.ForceCreateNewProduct)
        {
            row.MatchedProductId = null;
            row.MatchKind = ImportMatchKind.NewProduct;
            row.MatchText = "Новый товар";
        }
        else if (row.MatchKind == ImportMatchKind.Manual && row.MatchedProductId is Guid chosen && products.Any(p => p.Id == chosen))
        {
            // The user's choice and its text stay as they are.
        }
        else
        {
            var barcode = row.Barcode.Replace(" ", string.Empty);
            var name = NormalizeName(row.Name);
            var byBarcode = barcode.Length == 0
                ? null
                : products.FirstOrDefault(p => string.Equals(p.Barcode?.Replace(" ", string.Empty), barcode, StringComparison.OrdinalIgnoreCase));
            var byName = byBarcode is not null || name.Length == 0 ? null : products.FirstOrDefault(p => NormalizeName(p.NameRu) == name);
            var match = byBarcode ?? byName;
            row.MatchedProductId = match?.Id;
            row.MatchKind = byBarcode is not null ? ImportMatchKind.Barcode : byName is not null ? ImportMatchKind.Name : ImportMatchKind.NewProduct;
            row.MatchText = row.MatchKind switch
            {
                ImportMatchKind.Barcode => "Найден по штрихкоду: " + match!.NameRu,
                ImportMatchKind.Name => "Найден по названию: " + match!.NameRu,
                _ => "Новый товар"
            };
        }

        var problems = FindProblems(row);
        row.Status = (problems.Count == 0 ? "Готово" : "Проверьте: " + string.Join(", ", problems)) + " · " + row.MatchText;
    }

    public void RefreshRowStatuses(IEnumerable<ImportReviewRow> rows, IReadOnlyList<Product> products)
    {
        foreach (var row in rows)
        {
            RefreshRowStatus(row, products);
        }
    }

    public bool HasPositiveQuantity(ImportReviewRow row) => ImportValues.TryParseDecimal(row.AmountText, out var amount) && amount > 0;

    /// <summary>
    /// Ready rows with a quantity go to the warehouse; ready rows without one, left to be added to
    /// the supplier, to the supplier's price list; the rest are not ready.
    /// </summary>
    public SupplierImportPartition PartitionSupplierImportRows(IEnumerable<ImportReviewRow> rows)
    {
        var list = rows.ToList();
        var ready = list.Where(row => row.IsReady).ToList();
        return new SupplierImportPartition(
            ready,
            ready.Where(HasPositiveQuantity).ToList(),
            ready.Where(row => !HasPositiveQuantity(row) && row.ShouldAddToSupplierCatalog).ToList(),
            list.Where(row => !row.IsReady).ToList());
    }

    public ProductNameParts ParseProductNameParts(string? name) => ProductNameParts.Parse(name);

    /// <summary>The first five rows that are not ready with their problems, e.g. "строка 4: срок".</summary>
    public static string DescribeNotReadyRows(IEnumerable<ImportReviewRow> rows)
    {
        var list = rows.Where(row => !row.IsReady).ToList();
        var text = string.Join("; ", list.Take(5).Select(row => $"строка {row.SourceRow}: {string.Join(", ", FindProblems(row))}"));
        return list.Count > 5 ? $"{text} и ещё {list.Count - 5}" : text;
    }

    /// <summary>
    /// What keeps a row from import: no name; a quantity, price or pack size that does not read or
    /// is negative; an expiry date that does not read. A stock row also needs a quantity above zero
    /// and an expiry date.
    /// </summary>
    internal static List<string> FindProblems(ImportReviewRow row)
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(row.Name))
        {
            problems.Add("нет названия");
        }

        var hasAmount = !string.IsNullOrWhiteSpace(row.AmountText);
        if (hasAmount && (!ImportValues.TryParseDecimal(row.AmountText, out var amount) || amount < 0 || (row.QuantityRequired && amount == 0)))
        {
            problems.Add("количество");
        }
        else if (!hasAmount && row.QuantityRequired)
        {
            problems.Add("нет количества");
        }

        if (!string.IsNullOrWhiteSpace(row.ExpirationText) && !ImportValues.TryParseDate(row.ExpirationText, out _))
        {
            problems.Add("срок");
        }
        else if (string.IsNullOrWhiteSpace(row.ExpirationText) && row.QuantityRequired)
        {
            problems.Add("нет срока");
        }

        if (!string.IsNullOrWhiteSpace(row.SalePriceText) && (!ImportValues.TryParseDecimal(row.SalePriceText, out var sale) || sale < 0))
        {
            problems.Add("цена POS");
        }

        if (!string.IsNullOrWhiteSpace(row.PurchasePriceText) && (!ImportValues.TryParseDecimal(row.PurchasePriceText, out var purchase) || purchase < 0))
        {
            problems.Add("ориг. цена");
        }

        if (!string.IsNullOrWhiteSpace(row.PackageCountText) && (!ImportValues.TryParseDecimal(row.PackageCountText, out var pack) || pack <= 0))
        {
            problems.Add("в упаковке");
        }

        return problems;
    }

    private async Task<InventoryImportParseResult> ParseFileAsync(Stream stream, string fileName, IReadOnlyList<Product> products, IReadOnlyList<Supplier> suppliers, bool stockImport, CancellationToken cancellationToken)
    {
        var grid = await ImportWorkbookReader.ReadAsync(stream, fileName, cancellationToken);
        var workbook = new ImportWorkbook(fileName, grid) { QuantityRequired = stockImport };
        return ParseWorkbook(workbook, ImportColumnDetector.Detect(grid, stockImport), products, suppliers);
    }

    private static string Cell(IReadOnlyList<string> cells, int column) => column >= 0 && column < cells.Count ? cells[column].Trim() : string.Empty;

    private static string NormalizeName(string? name) =>
        string.Join(' ', (name ?? string.Empty).Trim().ToLowerInvariant().Replace('ё', 'е').Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
