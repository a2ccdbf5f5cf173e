namespace Ixroto.Application.Importing;

/// <summary>
/// Finds the header row and the column of each role by the header texts (Russian, Tajik and
/// English names), or, in a sheet without a header, by the kind of values in each column.
/// </summary>
internal static class ImportColumnDetector
{
    private const int HeaderScanRows = 15;

    /// <summary>
    /// Each of the first rows is tried as the header and the best scoring one kept (the earlier row
    /// wins a tie). A header needs a name column and one more recognised column. A stock import
    /// needs name, quantity and expiry; a supplier document needs a name and a price or a quantity:
    /// when one is missing, or no header was found, the map asks for the user's confirmation.
    /// </summary>
    public static DetectedColumnMap Detect(IReadOnlyList<IReadOnlyList<string>> grid, bool stockImport)
    {
        Dictionary<ImportColumnRole, int?>? best = null;
        var bestScore = 0;
        var headerRow = -1;
        for (var i = 0; i < Math.Min(HeaderScanRows, grid.Count); i++)
        {
            var columns = FromHeader(grid[i], stockImport);
            var score = Score(columns);
            if (score > bestScore)
            {
                best = columns;
                bestScore = score;
                headerRow = i;
            }
        }

        var found = best is not null && bestScore >= 3 && best[ImportColumnRole.Name].HasValue;
        var map = found ? best! : FromValues(grid, stockImport);
        var firstDataRow = found ? headerRow + 1 : FirstNonEmptyRow(grid);
        var required = stockImport
            ? new[] { map[ImportColumnRole.Name].HasValue, map[ImportColumnRole.Amount].HasValue, map[ImportColumnRole.ExpirationDate].HasValue }
            : new[]
            {
                map[ImportColumnRole.Name].HasValue,
                map[ImportColumnRole.PurchasePrice].HasValue || map[ImportColumnRole.SalePosPrice].HasValue || map[ImportColumnRole.Amount].HasValue
            };
        var confidence = found ? decimal.Round((decimal)required.Count(x => x) / required.Length, 2) : 0.3m;
        return new DetectedColumnMap(
            map,
            firstDataRow,
            Choices(grid, found ? headerRow : -1, firstDataRow),
            confidence,
            RequiresMapping: !found || required.Any(x => !x));
    }

    /// <summary>
    /// The tests run in this order and a cell takes the first role it matches; a role already taken
    /// leaves the cell unmapped. Totals, row numbers, VAT and other dates are skipped first, so
    /// "Сумма закупки" is no price. Prices come before supplier and maker, so "Цена поставщика"
    /// is a price; name comes last, so "Наименование поставщика" is the supplier. A plain "Цена"
    /// is the sale price in a stock import and the purchase price in a supplier document.
    /// </summary>
    private static Dictionary<ImportColumnRole, int?> FromHeader(IReadOnlyList<string> header, bool stockImport)
    {
        var map = EmptyMap();
        for (var i = 0; i < header.Count; i++)
        {
            var value = ImportValues.NormalizeHeader(header[i]);
            if (value.Length == 0 || value is "№" or "№пп" or "пп" or "nn" or "no" ||
                ImportValues.HasAny(value, "сумм", "итого", "всего", "total", "ндс", "vat", "страна", "country", "скидк", "discount", "наценк", "markup"))
            {
                continue;
            }

            ImportColumnRole role;
            if (ImportValues.HasAny(value, "срок", "годн", "годен", "expir", "мухлат", "эътибор", "сана"))
                role = ImportColumnRole.ExpirationDate;
            else if (ImportValues.HasAny(value, "дата", "date"))
                continue;
            else if (ImportValues.HasAny(value, "штрих", "barcode", "ean", "баркод", "gtin"))
                role = ImportColumnRole.Barcode;
            else if (ImportValues.HasAny(value, "сери", "парти", "batch", "lot", "party"))
                role = ImportColumnRole.Batch;
            else if (ImportValues.HasAny(value, "закуп", "себест", "purchase", "cost", "original", "ориг", "покуп", "харид", "асл", "опт"))
                role = ImportColumnRole.PurchasePrice;
            else if (ImportValues.HasAny(value, "рознич", "продаж", "saleprice", "sale", "sell", "retail", "pos", "фуруш"))
                role = ImportColumnRole.SalePosPrice;
            else if (ImportValues.HasAny(value, "цена", "price", "стоимост", "нарх"))
                role = stockImport
                    ? (map[ImportColumnRole.SalePosPrice] is null ? ImportColumnRole.SalePosPrice : ImportColumnRole.PurchasePrice)
                    : (map[ImportColumnRole.PurchasePrice] is null ? ImportColumnRole.PurchasePrice : ImportColumnRole.SalePosPrice);
            else if (ImportValues.HasAny(value, "производ", "изготов", "manufacturer", "maker", "brand", "бренд"))
                role = ImportColumnRole.Manufacturer;
            else if (ImportValues.HasAny(value, "поставщик", "supplier", "vendor", "таъмин", "ширкат", "компания", "фирма"))
                role = ImportColumnRole.Supplier;
            else if (ImportValues.HasAny(value, "категор", "групп", "category", "group"))
                role = ImportColumnRole.Category;
            else if (ImportValues.HasAny(value, "колич", "колво", "qty", "quantity", "amount", "stock", "count", "остат", "микдор", "адад", "шумора"))
                role = ImportColumnRole.Amount;
            else if (ImportValues.HasAny(value, "ед", "единиц", "unit", "measure", "упаков", "фасовк", "ченак", "андоза"))
                role = ImportColumnRole.Measurement;
            else if (ImportValues.HasAny(value, "наимен", "назван", "товар", "препарат", "лекар", "номенкл", "name", "product", "item", "ном", "дору", "махсулот"))
                role = ImportColumnRole.Name;
            else
                continue;

            map[role] ??= i;
        }

        return map;
    }

    /// <summary>
    /// For a sheet without a header, the first 40 rows are sorted by value kind: the column with the
    /// most long texts is the name, the one with the most dates the expiry. Of the other numeric
    /// columns the one with the most fractions is the price (prices carry kopecks, quantities
    /// rarely) and the next the quantity.
    /// </summary>
    private static Dictionary<ImportColumnRole, int?> FromValues(IReadOnlyList<IReadOnlyList<string>> grid, bool stockImport)
    {
        var columnCount = grid.Select(row => row.Count).DefaultIfEmpty(0).Max();
        var text = new int[columnCount];
        var dates = new int[columnCount];
        var numbers = new int[columnCount];
        var fractions = new int[columnCount];
        foreach (var row in grid.Take(40))
        {
            for (var column = 0; column < row.Count; column++)
            {
                var value = row[column];
                if (string.IsNullOrWhiteSpace(value))
                    continue;
                if (!ImportValues.TryParseDecimal(value, out _) && ImportValues.TryParseDate(value, out _))
                    dates[column]++;
                else if (ImportValues.TryParseDecimal(value, out var number) && !value.Any(char.IsLetter))
                {
                    numbers[column]++;
                    if (number != decimal.Truncate(number))
                        fractions[column]++;
                }
                else if (value.Length > 2)
                    text[column] += value.Length > 8 ? 2 : 1;
            }
        }

        var map = EmptyMap();
        int? Best(int[] scores, params int?[] except)
        {
            var candidates = Enumerable.Range(0, columnCount).Where(c => scores[c] > 0 && !except.Contains(c)).ToList();
            return candidates.Count == 0 ? null : candidates.OrderByDescending(c => scores[c]).ThenBy(c => c).First();
        }

        map[ImportColumnRole.Name] = Best(text);
        map[ImportColumnRole.ExpirationDate] = Best(dates, map[ImportColumnRole.Name]);
        var numeric = Enumerable.Range(0, columnCount)
            .Where(c => numbers[c] > 0 && c != map[ImportColumnRole.Name] && c != map[ImportColumnRole.ExpirationDate])
            .OrderByDescending(c => fractions[c])
            .ThenBy(c => c)
            .ToList();
        if (numeric.Count > 0)
            map[stockImport ? ImportColumnRole.SalePosPrice : ImportColumnRole.PurchasePrice] = numeric[0];
        if (numeric.Count > 1)
            map[ImportColumnRole.Amount] = numeric[1];
        return map;
    }

    private static Dictionary<ImportColumnRole, int?> EmptyMap() =>
        Enum.GetValues<ImportColumnRole>().Where(role => role != ImportColumnRole.None).ToDictionary(role => role, _ => (int?)null);

    /// <summary>Name weighs 2; quantity, prices, expiry, supplier and barcode 1 each.</summary>
    private static int Score(IReadOnlyDictionary<ImportColumnRole, int?> columns) =>
        (columns[ImportColumnRole.Name].HasValue ? 2 : 0) +
        new[] { ImportColumnRole.Amount, ImportColumnRole.SalePosPrice, ImportColumnRole.PurchasePrice, ImportColumnRole.ExpirationDate, ImportColumnRole.Supplier, ImportColumnRole.Barcode }
            .Count(role => columns[role].HasValue);

    private static int FirstNonEmptyRow(IReadOnlyList<IReadOnlyList<string>> grid)
    {
        for (var i = 0; i < grid.Count; i++)
        {
            if (grid[i].Any(value => !string.IsNullOrWhiteSpace(value)))
                return i;
        }

        return 0;
    }

    /// <summary>Every column holding data, with its header and its first three values.</summary>
    private static IReadOnlyList<DetectedColumnChoice> Choices(IReadOnlyList<IReadOnlyList<string>> grid, int headerRow, int firstDataRow)
    {
        var columnCount = grid.Select(row => row.Count).DefaultIfEmpty(0).Max();
        var choices = new List<DetectedColumnChoice>();
        for (var column = 0; column < columnCount; column++)
        {
            var values = grid.Skip(firstDataRow)
                .Select(row => column < row.Count ? row[column] : string.Empty)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Take(3)
                .Select(value => value.Length > 24 ? value[..23] + "…" : value)
                .ToList();
            var header = headerRow >= 0 && column < grid[headerRow].Count ? grid[headerRow][column] : string.Empty;
            if (values.Count == 0 && string.IsNullOrWhiteSpace(header))
                continue;
            choices.Add(new DetectedColumnChoice(column, string.IsNullOrWhiteSpace(header) ? $"Колонка {column + 1}" : header, string.Join(" | ", values)));
        }

        return choices;
    }
}
