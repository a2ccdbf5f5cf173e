using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Shared strings are looked up by index in the shared string table. An index out of range
    /// gives an empty string, and so does a missing part.
    /// </summary>
    private static string CellText(WorkbookPart workbookPart, Cell cell)
    {
        if (cell.DataType?.Value == CellValues.SharedString &&
            int.TryParse(cell.CellValue?.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sharedIndex))
        {
            return workbookPart.SharedStringTablePart?.SharedStringTable.Elements<SharedStringItem>().ElementAtOrDefault(sharedIndex)?.InnerText ?? string.Empty;
        }

        if (cell.DataType?.Value == CellValues.InlineString)
        {
            return cell.InlineString?.InnerText ?? string.Empty;
        }

        return cell.CellValue?.Text ?? cell.InnerText ?? string.Empty;
    }

    /// <summary>
    /// Converts the letters of a reference like "AB12" to a 0-based column: A=1, B=2, so AB =
    /// 1*26+2 = 28, which gives 27. A cell with no reference maps to column 0.
    /// </summary>
    private static int CellColumnIndex(Cell cell)
    {
        var reference = cell.CellReference?.Value ?? "A";
        var number = 0;
        foreach (var ch in reference.TakeWhile(char.IsLetter))
        {
            number = number * 26 + char.ToUpperInvariant(ch) - 'A' + 1;
        }

        return Math.Max(0, number - 1);
    }

    /// <summary>
    /// Turns a raw grid into review rows. An empty grid, or one where no name column can be found,
    /// gives no rows and a warning rather than an exception.
    /// </summary>
    private static FlexibleImportParseResult ParseFlexibleGridRows(List<List<string>> grid, string sourceName)
    {
        var warnings = new List<string>();
        var rows = new List<FlexibleImportReviewRow>();
        if (grid.Count == 0)
        {
            warnings.Add($"{sourceName}: пустой лист.");
            return new FlexibleImportParseResult(rows, warnings);
        }

        var layout = DetectImportLayout(grid);
        if (layout.Columns.Name is null)
        {
            warnings.Add($"{sourceName}: не удалось найти колонку с названием товара.");
            return new FlexibleImportParseResult(rows, warnings);
        }

        // FirstDataRow is the row after the detected header, or 0 when columns were inferred from
        // values. In that case every row, including any header text, is read as data.
        for (var i = layout.FirstDataRow; i < grid.Count; i++)
        {
            var row = grid[i];
            var item = new FlexibleImportReviewRow
            {
                SourceRow = i + 1,
                Name = GridValue(row, layout.Columns.Name),
                Barcode = GridValue(row, layout.Columns.Barcode),
                Measurement = DefaultIfEmpty(GridValue(row, layout.Columns.Measurement), "Штука"),
                SalePriceText = GridValue(row, layout.Columns.SalePrice),
                PurchasePriceText = GridValue(row, layout.Columns.PurchasePrice),
                ExpirationText = GridValue(row, layout.Columns.Expiration),
                AmountText = GridValue(row, layout.Columns.Amount),
                SupplierName = DefaultIfEmpty(GridValue(row, layout.Columns.Supplier), "Excel импорт"),
                BatchNumber = GridValue(row, layout.Columns.Batch)
            };
            // A row is skipped only when name, amount, sale price and expiry are all blank. A row
            // with just a supplier or a barcode is dropped too.
            if (string.IsNullOrWhiteSpace(item.Name) &&
                string.IsNullOrWhiteSpace(item.AmountText) &&
                string.IsNullOrWhiteSpace(item.SalePriceText) &&
                string.IsNullOrWhiteSpace(item.ExpirationText))
            {
                continue;
            }

            item.Status = BuildImportRowStatus(item);
            rows.Add(item);
        }

        if (rows.Count == 0)
        {
            warnings.Add($"{sourceName}: после заголовка не найдено товаров.");
        }

        return new FlexibleImportParseResult(rows, warnings);
    }

    /// <summary>
    /// Tries each of the first 10 rows as a header and keeps the highest scorer. The earliest row
    /// wins a tie because the comparison is strictly greater.
    /// </summary>
    private static FlexibleImportLayout DetectImportLayout(List<List<string>> grid)
    {
        FlexibleImportLayout? best = null;
        var scanRows = Math.Min(10, grid.Count);
        for (var i = 0; i < scanRows; i++)
        {
            var columns = DetectColumnsFromHeader(grid[i]);
            var score = HeaderScore(columns);
            if (best is null || score > best.Score)
            {
                best = new FlexibleImportLayout(columns, i + 1, score);
            }
        }

        // A header row needs a score of at least 3 and a name column. Name counts 2, so name plus
        // any one other recognised column is enough, e.g. "Товар" with "Количество".
        if (best is not null && best.Score >= 3 && best.Columns.Name.HasValue)
        {
            return best;
        }

        var inferred = InferColumnsFromValues(grid);
        return new FlexibleImportLayout(inferred, 0, HeaderScore(inferred));
    }

    /// <summary>
    /// The order of the else-if chain decides which role a header takes when it matches several
    /// keyword lists. A cell gets at most one role, and each role keeps its first matching column.
    /// Purchase is tested before sale, so "Цена закупки" becomes the purchase price even though it
    /// also contains "цена". Name is tested last, so "Название поставщика" becomes the supplier
    /// column.
    /// </summary>
    private static FlexibleImportColumns DetectColumnsFromHeader(IReadOnlyList<string> header)
    {
        int? name = null;
        int? barcode = null;
        int? sale = null;
        int? purchase = null;
        int? expiration = null;
        int? amount = null;
        int? supplier = null;
        int? batch = null;
        int? measurement = null;

        for (var i = 0; i < header.Count; i++)
        {
            // Normalising removes spaces and punctuation, so "Sale price" becomes "saleprice".
            // HasAny normalises the keywords the same way before matching by substring.
            var value = NormalizeHeader(header[i]);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            if (supplier is null && HasAny(value, "supplier", "vendor", "поставщик", "таъминкунанда", "таъмин", "ширкат", "компания", "фирма"))
            {
                supplier = i;
            }
            else if (barcode is null && HasAny(value, "barcode", "штрих", "баркод", "ean"))
            {
                barcode = i;
            }
            else if (expiration is null && HasAny(value, "expiry", "expiration", "expire", "срок", "годн", "мухлат", "муҳлат", "эътибор", "сана"))
            {
                expiration = i;
            }
            else if (amount is null && HasAny(value, "quantity", "qty", "amount", "stock", "count", "колич", "колво", "остат", "микдор", "миқдор", "адад", "дона", "шумора"))
            {
                amount = i;
            }
            else if (batch is null && HasAny(value, "batch", "party", "lot", "серия", "партия"))
            {
                batch = i;
            }
            else if (measurement is null && HasAny(value, "unit", "measure", "measurement", "единиц", "ед", "ченак", "андоза", "упаков"))
            {
                measurement = i;
            }
            else if (purchase is null && HasAny(value, "purchase", "cost", "original", "закуп", "себест", "ориг", "покуп", "харид", "асл", "опт"))
            {
                purchase = i;
            }
            else if (sale is null && HasAny(value, "saleprice", "sell", "sale", "price", "pos", "цена", "нарх", "рознич", "продаж", "фуруш", "фурӯш", "фурўш"))
            {
                sale = i;
            }
            else if (name is null && HasAny(value, "name", "item", "product", "товар", "наимен", "назван", "препарат", "лекар", "ном", "дору", "махсулот", "маҳсулот"))
            {
                name = i;
            }
        }

        return new FlexibleImportColumns(name, barcode, sale, purchase, expiration, amount, supplier, batch, measurement);
    }

    /// <summary>
    /// Fallback used when no header row is convincing. It classifies the first 40 rows by the kind
    /// of value in each cell. The date test runs before the number test, so whole numbers between
    /// 20000 and 80000 count as dates (see TryParseImportDate).
    /// </summary>
    private static FlexibleImportColumns InferColumnsFromValues(List<List<string>> grid)
    {
        var columnCount = grid.Select(x => x.Count).DefaultIfEmpty(0).Max();
        var sample = grid.Take(40).ToList();
        var textScores = new decimal[columnCount];
        var numericScores = new decimal[columnCount];
        var dateScores = new decimal[columnCount];
        var fractionalScores = new decimal[columnCount];

        for (var column = 0; column < columnCount; column++)
        {
            foreach (var row in sample)
            {
                var value = GridValue(row, column);
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                if (TryParseImportDate(value, out _))
                {
                    dateScores[column]++;
                    continue;
                }

                if (TryParseImportDecimal(value, out var number))
                {
                    numericScores[column]++;
                    if (number != Math.Truncate(number))
                    {
                        fractionalScores[column]++;
                    }
                    continue;
                }

                // Values of one or two characters are ignored. Values longer than 8 characters
                // count double, so a column of long product names beats one of short codes.
                if (value.Length > 2)
                {
                    textScores[column] += value.Length > 8 ? 2 : 1;
                }
            }
        }

        var name = MaxIndex(textScores);
        var expiration = MaxIndex(dateScores);
        // Numeric columns are ranked by how many fractional values they hold, with the leftmost
        // column winning a tie. The idea is that prices carry decimals and quantities usually do
        // not. The name and date columns are excluded. Only the first two ranked columns are used.
        var numericColumns = Enumerable.Range(0, columnCount)
            .Where(x => x != name && x != expiration && numericScores[x] > 0)
            .OrderByDescending(x => fractionalScores[x])
            .ThenBy(x => x)
            .ToList();
        int? purchase = numericColumns.Count > 0 ? numericColumns[0] : null;
        int? amount = numericColumns.Count > 1 ? numericColumns[1] : null;

        return new FlexibleImportColumns(name, null, purchase, null, expiration, amount, null, null, null);
    }

    /// <summary>
    /// The name column weighs 2 and each other recognised column weighs 1. Barcode, batch and
    /// measurement add nothing.
    /// </summary>
    private static int HeaderScore(FlexibleImportColumns columns) =>
        (columns.Name is null ? 0 : 2) +
        (columns.Amount is null ? 0 : 1) +
        (columns.SalePrice is null ? 0 : 1) +
        (columns.PurchasePrice is null ? 0 : 1) +
        (columns.Expiration is null ? 0 : 1) +
        (columns.Supplier is null ? 0 : 1);

    // Another copy stands in MainWindow.MarketplaceMyOrders.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async Task<List<FlexibleImportReviewRow>?> ShowImportReviewDialogAsync(
        List<FlexibleImportReviewRow> parsedRows,
        IReadOnlyList<string> warnings)
    {
        var errorText = new TextBlock
        {
            Text = parsedRows.Count == 0 ? "Файл не содержит строк с товарами." : string.Empty,
            Foreground = TryResource<Microsoft.UI.Xaml.Media.Brush?>("IxrotoTextSecondaryBrush") ?? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.DimGray),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        };
        // The dialog edits clones, so the caller's parsed rows stay untouched if the user cancels.
        var rows = parsedRows.Select(CloneImportReviewRow).ToList();
        var table = new ImportReviewTable(rows, () =>
        {
            foreach (var row in rows)
            {
                row.Status = BuildImportRowStatus(row);
            }

            errorText.Text = BuildImportReviewSummary(rows, warnings);
        });
        var content = new Grid { RowSpacing = 12 };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var summary = new TextBlock
        {
            Text = BuildImportReviewSummary(rows, warnings),
            Foreground = TryResource<Microsoft.UI.Xaml.Media.Brush?>("IxrotoTextSecondaryBrush") ?? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.DimGray),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        };
        var help = new TextBlock
        {
            Text = "Проверьте обязательные колонки: Название, Количество, Срок годности. Если срок подсвечен красной рамкой, введите дату в формате 31/12/2026. Кнопки «Форматировать» автоматически добавят «/», ровно столько строк, сколько нужно, и совместят заголовки с данными.",
            Foreground = TryResource<Microsoft.UI.Xaml.Media.Brush?>("IxrotoTextSecondaryBrush") ?? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.DimGray),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        };
        var actions = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        var addRow = new Button { Content = "Добавить строку" };
        addRow.Click += (_, _) =>
        {
            rows.Add(new FlexibleImportReviewRow { Status = "Проверьте: название, количество, срок" });
            table.Refresh();
        };
        var duplicateRow = new Button { Content = "Добавить копичество" };
        duplicateRow.Click += (_, _) =>
        {
            var selectedRows = table.SelectedRows;
            var source = selectedRows.Count > 0
                ? selectedRows.LastOrDefault()
                : rows.LastOrDefault();
            var insertAt = source is null ? rows.Count : rows.IndexOf(source) + 1;
            var copy = source is null
                ? new FlexibleImportReviewRow { Status = "Проверьте: название, количество, срок" }
                : CloneImportReviewRow(source);
            copy.Status = "Копия строки. Проверьте количество, срок и цены.";
            rows.Insert(insertAt, copy);
            table.Refresh(selectFirstAddedRow: true);
        };
        var pasteCell = new Button { Content = "Вставить Ctrl+V" };
        pasteCell.Click += async (_, _) => await table.PasteIntoFocusedCellAsync();
        var pasteRows = new Button { Content = "Вставить строки" };
        pasteRows.Click += async (_, _) => await table.PasteFromClipboardAsync();
        var deleteRow = new Button { Content = "Удалить" };
        deleteRow.Click += (_, _) => table.DeleteSelectedRow();
        actions.Children.Add(addRow);
        actions.Children.Add(duplicateRow);
        actions.Children.Add(pasteCell);
        actions.Children.Add(pasteRows);
        actions.Children.Add(deleteRow);
        Grid.SetRow(help, 0);
        Grid.SetRow(summary, 1);
        Grid.SetRow(table.Root, 2);
        content.Children.Add(help);
        content.Children.Add(summary);
        content.Children.Add(table.Root);
        var dialog = new ContentDialog
        {
            Title = "Проверка импорта",
            Content = content,
            PrimaryButtonText = "Загрузить на склад",
            SecondaryButtonText = "Добавить строку",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = PageRoot?.XamlRoot ?? Content.XamlRoot
        };
        content.Children.Add(actions);
        // Only the primary button is validated. Editors are committed first so text still being
        // typed is included when statuses are recomputed. Closing is cancelled only when no row at
        // all is ready. Rows that are not ready are then filtered out, not rejected.
        dialog.Closing += (_, args) =>
        {
            if (args.Result == ContentDialogResult.Secondary)
            {
                args.Cancel = true;
                rows.Add(new FlexibleImportReviewRow { Status = "Проверьте: название, количество, срок" });
                table.Refresh();
                return;
            }

            if (args.Result != ContentDialogResult.Primary)
            {
                return;
            }

            table.CommitEditors();
            foreach (var row in rows)
            {
                row.Status = BuildImportRowStatus(row);
            }

            if (rows.Any(x => string.Equals(x.Status, "Готово", StringComparison.Ordinal)))
            {
                return;
            }

            args.Cancel = true;
            errorText.Text = "Нет строк, готовых к загрузке. Проверьте выделенные красным названия, количество и срок.";
        };
        var result = await dialog.ShowAsync();
        // Returns fresh clones of the ready rows only. A null result means the dialog was
        // dismissed.
        return result == ContentDialogResult.Primary
            ? rows
                .Where(x => string.Equals(BuildImportRowStatus(x), "Готово", StringComparison.Ordinal))
                .Select(CloneImportReviewRow)
                .ToList()
            : null;
    }
#endif

    /// <summary>
    /// Each ready row creates a new lot every time, so importing the same file twice doubles the
    /// stock. Products and suppliers are reused by name or barcode. Without persist the caller
    /// saves what changed itself.
    /// </summary>
    private async Task<FlexibleImportCommitResult> CommitFlexibleImportRowsAsync(IReadOnlyList<FlexibleImportReviewRow> rows, string sourceFileName, bool persist = true)
    {
        var touchedProducts = new HashSet<Guid>();
        var touchedSuppliers = new HashSet<Guid>();
        var addedLots = 0;

        foreach (var item in rows.Where(IsImportRowReady))
        {
            // The parse results are ignored because IsImportRowReady has already proved the amount
            // and expiry parse. Blank prices come out as 0.
            TryParseImportDecimal(item.AmountText, out var amount);
            TryParseImportDecimal(item.SalePriceText, out var salePrice);
            TryParseImportDecimal(item.PurchasePriceText, out var purchasePrice);
            TryParseImportDate(item.ExpirationText, out var expiration);

            var supplier = FindOrCreateSupplier(DefaultIfEmpty(item.SupplierName, "Excel импорт"));
            touchedSuppliers.Add(supplier.Id);
            var existingProduct = FindProduct(item.Name, item.Barcode);
            // Sale price falls back to the existing product's sell price, then to the purchase
            // price. A new product with neither gets 0.
            var posPrice = salePrice > 0
                ? salePrice
                : existingProduct is not null
                    ? PrimarySellPrice(existingProduct)
                    : purchasePrice;
            var product = FindOrCreateProductFromSupplierItem(
                item.Name.Trim(),
                NullIfWhiteSpace(item.Barcode),
                DefaultIfEmpty(item.Measurement, "Штука"),
                Money.Somoni(decimal.Round(posPrice, 2)),
                supplier.Name);
            touchedProducts.Add(product.Id);

            // Upserts the supplier catalog link and keeps the existing Id, so there is at most one
            // entry per supplier and product pair from this path. The purchase price is
            // overwritten with the latest import.
            var existingLink = supplierItems.FindIndex(x => x.SupplierId == supplier.Id && x.ProductId == product.Id);
            var link = new SupplierCatalogItem(
                existingLink >= 0 ? supplierItems[existingLink].Id : Guid.NewGuid(),
                storeId,
                supplier.Id,
                product.Id,
                product.NameRu,
                Money.Somoni(decimal.Round(purchasePrice, 2)),
                true);
            if (existingLink >= 0)
            {
                supplierItems[existingLink] = link;
            }
            else
            {
                supplierItems.Add(link);
            }

            lots.Add(new InventoryLot(
                Guid.NewGuid(),
                storeId,
                product.Id,
                DefaultIfEmpty(item.BatchNumber, $"IMP-{DateTimeOffset.Now:MMddHHmm}-{addedLots + 1}"),
                expiration,
                amount,
                Money.Somoni(decimal.Round(purchasePrice, 2)),
                DateTimeOffset.UtcNow));
            addedLots++;
        }

        // One audit entry covers the whole import. It is keyed to the first touched product and
        // records counts only.
        if (touchedProducts.Count > 0)
        {
            AddAudit(AuditAction.Updated, "Product", touchedProducts.First(), new { file = sourceFileName, products = touchedProducts.Count, lots = addedLots, suppliers = touchedSuppliers.Count });
        }
        // Persists even when no row was committed.
        if (persist)
        {
            await PersistReferenceDataChangeAsync();
        }

        return new FlexibleImportCommitResult(touchedProducts.Count, touchedSuppliers.Count, addedLots, 0);
    }

    private Supplier FindOrCreateSupplier(string name)
    {
        var existing = suppliers.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        var supplier = new Supplier(Guid.NewGuid(), storeId, name, null, null);
        suppliers.Add(supplier);
        AddAudit(AuditAction.Created, nameof(Supplier), supplier.Id, new { supplier.Name, source = "import" });
        return supplier;
    }

    private Product? FindProduct(string name, string? barcode)
    {
        // A barcode match or a case-insensitive match on the Russian name both count. The first
        // product in list order wins, so a name match can return a different product than the
        // barcode would.
        return products.FirstOrDefault(product =>
            (!string.IsNullOrWhiteSpace(barcode) && string.Equals(product.Barcode, barcode, StringComparison.OrdinalIgnoreCase)) ||
            string.Equals(product.NameRu, name, StringComparison.OrdinalIgnoreCase));
    }

    private static string BuildImportReviewSummary(IEnumerable<FlexibleImportReviewRow> rows, IReadOnlyList<string> warnings) =>
        BuildImportReviewSummary(rows, IsImportRowReady, warnings);

    /// <summary>
    /// The review's summary line: rows found, ready and to fix (isReady tells them apart), and the
    /// first three warnings.
    /// </summary>
    private static string BuildImportReviewSummary<TRow>(IEnumerable<TRow> rows, Func<TRow, bool> isReady, IReadOnlyList<string> warnings)
    {
        var list = rows.ToList();
        var bad = list.Count(row => !isReady(row));
        var text = $"Найдено строк: {list.Count}. Готово: {list.Count - bad}. Нужно исправить: {bad}.";
        return warnings.Count == 0 ? text : text + " Предупреждения: " + string.Join("; ", warnings.Take(3));
    }

    private static string BuildImportRowStatus(FlexibleImportReviewRow row)
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(row.Name))
        {
            problems.Add("нет названия");
        }

        if (!TryParseImportDecimal(row.AmountText, out var amount) || amount <= 0)
        {
            problems.Add("количество");
        }

        if (!TryParseImportDate(row.ExpirationText, out _))
        {
            problems.Add("срок");
        }

        if (!string.IsNullOrWhiteSpace(row.SalePriceText) && !TryParseImportDecimal(row.SalePriceText, out _))
        {
            problems.Add("цена POS");
        }

        if (!string.IsNullOrWhiteSpace(row.PurchasePriceText) && !TryParseImportDecimal(row.PurchasePriceText, out _))
        {
            problems.Add("ориг. цена");
        }

        return problems.Count == 0 ? "Готово" : "Проверьте: " + string.Join(", ", problems);
    }

    private static bool IsImportRowReady(FlexibleImportReviewRow row) => string.Equals(BuildImportRowStatus(row), "Готово", StringComparison.Ordinal);

    private static List<List<string>> ReadCsvGrid(string csv)
    {
        using var reader = new StringReader(csv);
        var rows = new List<List<string>>();
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            var values = SplitFlexibleCsvLine(line).Select(x => x.Trim()).ToList();
            // Trailing empty cells are removed and all-blank lines are dropped. Grid row indices
            // therefore refer to non-blank lines only.
            TrimTrailingEmpty(values);
            if (values.Any(x => !string.IsNullOrWhiteSpace(x)))
            {
                rows.Add(values);
            }
        }

        return rows;
    }

    /// <summary>
    /// Semicolon and tab separate fields; comma separates them only on a line with no unquoted
    /// semicolon or tab, so one parser handles the common export styles and decimal commas.
    /// Inside quotes, a doubled quote gives a literal quote: "a""b" becomes a"b.
    /// </summary>
    private static IReadOnlyList<string> SplitFlexibleCsvLine(string line)
    {
        var values = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        var splitOnComma = true;
        foreach (var c in line)
        {
            if (c == '"')
            {
                inQuotes = !inQuotes;
            }
            else if ((c == ';' || c == '\t') && !inQuotes)
            {
                splitOnComma = false;
                break;
            }
        }

        inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }

                continue;
            }

            if ((ch == ';' || (ch == ',' && splitOnComma) || ch == '\t') && !inQuotes)
            {
                values.Add(current.ToString());
                current.Clear();
                continue;
            }

            current.Append(ch);
        }

        values.Add(current.ToString());
        return values;
    }

    private static bool TryParseImportDecimal(string? value, out decimal result)
    {
        // Every character except digits, comma, dot and minus is removed first, so "12,50 сом."
        // becomes "12,50.". Then: "1.234.567,89" has one comma and several dots, so the dots are
        // dropped. "1,234,567.89" has one dot and several commas, so the commas are dropped. Any
        // comma left becomes the decimal point: "12,5" parses as 12.5. Trailing separators are
        // trimmed, and with both kinds present the last one is the decimal separator.
        var cleaned = Regex.Replace(value ?? string.Empty, @"[^\d,\.\-]", string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            result = 0m;
            return false;
        }

        cleaned = cleaned.TrimEnd('.', ',');
        if (cleaned.Count(x => x == ',') == 1 && cleaned.Count(x => x == '.') > 0 && cleaned.LastIndexOf(',') > cleaned.LastIndexOf('.'))
        {
            cleaned = cleaned.Replace(".", string.Empty);
        }

        if (cleaned.Count(x => x == '.') == 1 && cleaned.Count(x => x == ',') > 0 && cleaned.LastIndexOf('.') > cleaned.LastIndexOf(','))
        {
            cleaned = cleaned.Replace(",", string.Empty);
        }

        cleaned = cleaned.Replace(',', '.');
        return decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out result);
    }

    private static bool TryParseImportDate(string? value, out DateOnly result)
    {
        value = (value ?? string.Empty).Trim();
        // Bare numbers between 20000 and 80000 are read as OLE Automation serial dates, the kind
        // Excel stores. For example, 45658 is 2025-01-01. Such a number is never tried as a text
        // date.
        if (TryParseImportDecimal(value, out var serial) && serial is > 20000m and < 80000m)
        {
            result = DateOnly.FromDateTime(DateTime.FromOADate((double)serial));
            return true;
        }

        // Day-first formats come before month-first, so "03/04/2026" is 3 April. Month-first
        // applies only when the day-first reading is invalid, e.g. "12/31/2026".
        var formats = new[] { "yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy", "d/M/yyyy", "MM/dd/yyyy", "M/d/yyyy" };
        if (DateOnly.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
        {
            return true;
        }

        // Last resort is a lenient parse in the invariant, Russian and, where available, Tajik
        // cultures, tried in that order.
        foreach (var culture in ImportCultures())
        {
            if (DateTime.TryParse(value, culture, DateTimeStyles.AssumeLocal, out var date))
            {
                result = DateOnly.FromDateTime(date);
                return true;
            }
        }

        result = default;
        return false;
    }

    /// <summary>
    /// Keeps at most 8 digits and inserts slashes as dd/mm/yyyy, e.g. "31122026" becomes
    /// "31/12/2026" and "311" becomes "31/1". A trailing slash is added after 2 and 4 digits so
    /// typing can continue.
    /// </summary>
    private static string FormatExpiryDateInput(string? value)
    {
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).Take(8).ToArray());
        return digits.Length switch
        {
            0 => string.Empty,
            1 => digits,
            2 => $"{digits}/",
            3 => $"{digits[..2]}/{digits[2..]}",
            4 => $"{digits[..2]}/{digits[2..]}/",
            _ => $"{digits[..2]}/{digits[2..4]}/{digits[4..]}"
        };
    }

    private static TextBox CreateSlashDateBox(string header, DateOnly? date = null)
    {
        var box = new TextBox
        {
            Header = header,
            PlaceholderText = "dd/mm/yyyy",
            Text = (date ?? DateOnly.FromDateTime(DateTime.Today)).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
        };
        // Setting Text inside TextChanged raises TextChanged again. The flag stops that re-entry.
        // The caret is moved to the end because replacing the text resets its position.
        var formatting = false;
        box.TextChanged += (_, _) =>
        {
            if (formatting)
            {
                return;
            }

            var formatted = FormatExpiryDateInput(box.Text);
            if (formatted == box.Text)
            {
                return;
            }

            formatting = true;
            box.Text = formatted;
            box.Select(box.Text.Length, 0);
            formatting = false;
        };
        return box;
    }

    private static bool TryParseOperationDate(TextBox box, out DateTimeOffset occurredAtUtc, out string message)
    {
        if (!TryParseDisplayExpiryDate(box.Text, out var date))
        {
            occurredAtUtc = default;
            message = "Дата должна быть в формате dd/mm/yyyy.";
            return false;
        }

        // The chosen date is combined with the current local time of day, then converted to UTC.
        var localDate = DateTime.SpecifyKind(date.ToDateTime(TimeOnly.FromDateTime(DateTime.Now)), DateTimeKind.Local);
        occurredAtUtc = new DateTimeOffset(localDate).ToUniversalTime();
        message = string.Empty;
        return true;
    }

    private static bool TryParseDisplayExpiryDate(string? value, out DateOnly result)
    {
        var formats = new[] { "dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd" };
        return DateOnly.TryParseExact((value ?? string.Empty).Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
    }

    internal static bool IsLongTermExpiration(DateOnly expirationDate)
        => expirationDate >= LongTermExpirationDate;

    internal static string FormatExpirationDate(DateOnly expirationDate)
        => IsLongTermExpiration(expirationDate)
            ? "Долгосрочно"
            : expirationDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Tajik culture data may be missing on some systems. Then the sequence yields only the
    /// invariant and Russian cultures.
    /// </summary>
    private static IEnumerable<CultureInfo> ImportCultures()
    {
        yield return CultureInfo.InvariantCulture;
        yield return CultureInfo.GetCultureInfo("ru-RU");
        CultureInfo? tajik = null;
        try
        {
            tajik = CultureInfo.GetCultureInfo("tg-Cyrl-TJ");
        }
        catch (CultureNotFoundException)
        {
            tajik = null;
        }

        if (tajik is not null)
        {
            yield return tajik;
        }
    }

    /// <summary>
    /// A missing column or a short row gives an empty string instead of an index error.
    /// </summary>
    private static string GridValue(IReadOnlyList<string> row, int? index) => index is null || index.Value < 0 || index.Value >= row.Count ? string.Empty : row[index.Value].Trim();

    private static string NormalizeHeader(string value) =>
        Regex.Replace(
            value.Trim().ToLowerInvariant()
                .Replace('ё', 'е')
                .Replace('ӣ', 'и')
                .Replace('қ', 'к')
                .Replace('ӯ', 'у')
                .Replace('ў', 'у')
                .Replace('ҳ', 'х')
                .Replace('ҷ', 'ч')
                .Replace('ғ', 'г'),
            @"[\s_\-:/\\().,]+",
            string.Empty);

    private static bool HasAny(string value, params string[] keywords) => keywords.Any(keyword => value.Contains(NormalizeHeader(keyword), StringComparison.OrdinalIgnoreCase));
}
