/*
 * Turns a raw scanner string into a ScannedProduct by trying GS1 element strings, then a JSON
 * object, then delimited key=value pairs, and finally treating the whole string as a barcode. The
 * GS1 and JSON parsers return null on failure, so Parse moves on to the next format. GS1 input is
 * split into application identifiers, either from the parenthesized form or from the raw form,
 * where fixed-length identifiers are cut by size and the rest end at a group separator. JSON and
 * key=value input both go through BuildFromFields, which accepts several English and Russian
 * aliases per field and parses numbers and dates leniently.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ixroto.Domain;

public static class ScannedCode
{
    /// <summary>
    /// The ASCII group separator ends a variable-length GS1 field in raw input.
    /// </summary>
    private const char Gs = '\u001D';

    /// <summary>
    /// Data lengths for the application identifiers that have no terminator; for example, "17" is
    /// always followed by exactly six date digits.
    /// </summary>
    private static readonly Dictionary<string, int> FixedLength = new()
    {
        ["01"] = 14, ["02"] = 14, ["11"] = 6, ["12"] = 6, ["13"] = 6, ["15"] = 6, ["17"] = 6
    };

    /// <summary>
    /// Принимает сырые данные со сканера: EAN-13, GS1 DataMatrix/QR, JSON {code,name,...} или
    /// пары name=… . Возвращает заполненный товар; если данных нет — пустой товар.
    /// </summary>
    public static ScannedProduct Parse(string? raw)
    {
        var value = raw?.Trim() ?? string.Empty;
        // Null, empty or whitespace-only input gives a product with nothing set.
        if (value.Length == 0) return new ScannedProduct();

        // Префикс Symbology Identifier (например ]d2, ]C1) — срезаем.
        if (value.Length >= 3 && value[0] == ']' && char.IsAsciiLetter(value[1]) && char.IsAsciiDigit(value[2]))
            value = value[3..];

        if (LooksLikeGs1(value))
        {
            var gs1 = TryParseGs1(value);
            if (gs1 != null) return gs1;
        }

        if (value.StartsWith('{'))
        {
            var fromJson = TryParseJson(value);
            if (fromJson != null) return fromJson;
        }

        if (value.Contains('='))
        {
            if (value.Contains(';') || value.Contains('&') || value.Contains('\n'))
            {
                var fromKv = ParseKeyValue(value);
                // The key=value result is used only when it set a barcode or HasExtras is true;
                // otherwise the raw string falls through to become the barcode.
                if (fromKv.HasExtras || fromKv.Barcode != null) return fromKv;
            }
        }

        // Fallback for anything unrecognised, such as a plain EAN-13: the whole trimmed string
        // becomes the barcode.
        return new ScannedProduct { Barcode = value };
    }

    private static bool LooksLikeGs1(string value)
    {
        // A group separator, or a leading two-to-four-digit identifier in parentheses, is enough
        // to try GS1 parsing.
        if (value.Contains(Gs) || value.StartsWith("(01)", StringComparison.Ordinal)
            || Regex.IsMatch(value, @"^\(\d{2,4}\)"))
            return true;

        // Сырой GS1: AI 01(GTIN)=14 → начинается на "01", за ним 14 цифр и корректная проверочная цифра.
        if (value.Length >= 16 && value.StartsWith("01", StringComparison.Ordinal)
            && value.Take(16).All(char.IsAsciiDigit))
            return HasValidGtinCheckDigit(value[2..16]);

        return false;
    }

    /// <summary>
    /// Computes the GS1 check digit over every digit except the last, weighting 3 and 1 alternately
    /// from the right. For "1236": 3*3 + 2*1 + 1*3 = 14, and (10 - 4) % 10 = 6, which matches the
    /// last digit.
    /// </summary>
    private static bool HasValidGtinCheckDigit(string gtin)
    {
        if (gtin.Length == 0 || !gtin.All(char.IsAsciiDigit)) return false;
        var sum = 0; var weight = 3;
        for (var i = gtin.Length - 2; i >= 0; i--)
        {
            sum += (gtin[i] - '0') * weight;
            weight = weight == 3 ? 1 : 3;
        }
        return (10 - sum % 10) % 10 == gtin[^1] - '0';
    }

    // ---------- GS1 DataMatrix / QR ----------
    private static ScannedProduct? TryParseGs1(string value)
    {
        // Any "(" selects the parenthesized reader; otherwise the raw reader is used.
        var ais = value.Contains('(') ? ReadParenthesizedAis(value) : ReadRawAis(value);
        if (ais.Count == 0) return null;

        string? gtin = null;
        string? lot = null;
        DateOnly? expiration = null;
        decimal? qty = null;

        foreach (var (ai, data) in ais)
        {
            switch (ai)
            {
                case "01": case "02": gtin = data; break;
                // The compound assignment keeps the first usable date among AIs 17 and 15; an
                // unparseable date leaves the value null, so a later one can still fill it.
                case "17": case "15": expiration ??= ParseGs1Date(data); break;
                case "10": lot = data; break;
                case "37": case "30":
                    // Only positive whole numbers count as a quantity; a later AI 37 or 30
                    // overwrites an earlier one.
                    if (decimal.TryParse(data, NumberStyles.Integer, CultureInfo.InvariantCulture, out var q)
                        && q > 0) qty = q;
                    break;
            }
        }

        // If no recognised AI was found, the result is null, so Parse tries the JSON and key=value
        // formats next.
        if (gtin == null && lot == null && expiration == null && qty == null) return null;
        return new ScannedProduct
        {
            Barcode = NormalizeGtin(gtin),
            Expiration = expiration,
            Batch = string.IsNullOrWhiteSpace(lot) ? null : lot,
            Quantity = qty
        };
    }

    private static List<(string Ai, string Data)> ReadParenthesizedAis(string value)
    {
        var result = new List<(string, string)>();
        // Each field's data runs up to the next "(", so a parenthesis inside the data cuts that
        // field short.
        foreach (Match m in Regex.Matches(value, @"\((\d{2,4})\)([^(]*)"))
            result.Add((m.Groups[1].Value, m.Groups[2].Value.Trim().Trim(Gs)));
        return result;
    }

    private static List<(string Ai, string Data)> ReadRawAis(string value)
    {
        var result = new List<(string, string)>();
        var i = 0;
        while (i < value.Length)
        {
            // Parsing stops at the first position that does not start with two digits; AIs read
            // before that point are kept.
            if (i + 2 > value.Length || !char.IsAsciiDigit(value[i]) || !char.IsAsciiDigit(value[i + 1])) break;
            var ai = value.Substring(i, 2); i += 2;
            // Example: "01" plus 14 digits, then "17251231", then "10ABC" yields 01 with the 14
            // digits, 17 with "251231", and 10 with "ABC". The last field runs to the end because
            // no separator follows it.
            if (FixedLength.TryGetValue(ai, out var len))
            {
                // A fixed-length field that is cut short ends parsing without adding that AI.
                if (i + len > value.Length) break;
                result.Add((ai, value.Substring(i, len))); i += len;
            }
            else
            {
                var end = value.IndexOf(Gs, i);
                var stop = end < 0 ? value.Length : end;
                result.Add((ai, value.Substring(i, stop - i)));
                i = end < 0 ? value.Length : end + 1;
            }
        }
        return result;
    }

    private static DateOnly? ParseGs1Date(string data)
    {
        if (data.Length != 6 || !data.All(char.IsAsciiDigit)) return null;
        // The two-digit year always maps into 2000 to 2099.
        var year = 2000 + int.Parse(data[..2], CultureInfo.InvariantCulture);
        var month = int.Parse(data.Substring(2, 2), CultureInfo.InvariantCulture);
        var day = int.Parse(data.Substring(4, 2), CultureInfo.InvariantCulture);
        if (month < 1 || month > 12) return null;
        // Example: "250200" becomes 2025-02-28.
        if (day == 0) day = DateTime.DaysInMonth(year, month); // GS1: day 00 = "last day of month"
        else if (day > DateTime.DaysInMonth(year, month)) return null;
        return new DateOnly(year, month, day);
    }

    private static string? NormalizeGtin(string? gtin)
    {
        if (string.IsNullOrWhiteSpace(gtin)) return null;
        gtin = gtin.Trim();
        return gtin.Length == 14 && gtin[0] == '0' ? gtin[1..] : gtin; // GTIN-14 с ведущим индикатором 0 → EAN-13
    }

    // ---------- JSON ----------
    private static ScannedProduct? TryParseJson(string value)
    {
        try
        {
            using var doc = JsonDocument.Parse(value);
            // JSON that is not an object yields null, and so does any exception thrown during
            // parsing, so Parse falls through to the next format.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            return BuildFromFields(
                Get(doc, "barcode", "gtin", "ean", "штрихкод"),
                Get(doc, "name", "title", "название", "имя", "наименование"),
                Get(doc, "price", "saleprice", "pos", "цена", "ценапродажи"),
                Get(doc, "cost", "costprice", "purchase", "закуп", "закупка", "закупочная"),
                Get(doc, "qty", "quantity", "amount", "количество", "кол"),
                Get(doc, "expiry", "expiration", "exp", "срок", "срокгодности"),
                Get(doc, "batch", "lot", "партия", "серия"),
                Get(doc, "unit", "measure", "единица", "ед"),
                Get(doc, "category", "категория"));
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the first property in document order whose name matches any alias, ignoring case.
    /// Non-string values come back as their JSON text, so the number 12.5 becomes "12.5".
    /// </summary>
    private static string? Get(JsonDocument doc, params string[] keys)
    {
        foreach (var prop in doc.RootElement.EnumerateObject())
            if (keys.Any(k => string.Equals(prop.Name, k, StringComparison.OrdinalIgnoreCase)))
                return prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : prop.Value.ToString();
        return null;
    }

    // ---------- key=value (разделители ; & или перевод строки) ----------
    private static ScannedProduct ParseKeyValue(string value)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in value.Split([';', '&', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
        {
            var i = part.IndexOf('=');
            // Parts with no key before "=" are skipped, and a repeated key keeps its last value.
            if (i > 0) map[part[..i].Trim()] = part[(i + 1)..].Trim();
        }
        // The aliases are checked in the order listed, and the first one present wins.
        string? Pick(params string[] keys) => keys.Select(k => map.TryGetValue(k, out var v) ? v : null).FirstOrDefault(v => v != null);
        return BuildFromFields(
            Pick("barcode", "gtin", "ean", "штрихкод"),
            Pick("name", "title", "название", "имя", "наименование"),
            Pick("price", "saleprice", "pos", "цена"),
            Pick("cost", "costprice", "закуп", "закупка", "закупочная"),
            Pick("qty", "quantity", "amount", "количество", "кол"),
            Pick("expiry", "expiration", "exp", "срок"),
            Pick("batch", "lot", "партия", "серия"),
            Pick("unit", "measure", "единица", "ед"),
            Pick("category", "категория"));
    }

    private static ScannedProduct BuildFromFields(
        string? barcode, string? name, string? sale, string? cost, string? qty,
        string? expiry, string? batch, string? unit, string? category) => new()
    {
        Barcode = Blank(barcode),
        Name = Blank(name),
        SalePrice = ParseDecimal(sale),
        CostPrice = ParseDecimal(cost),
        Quantity = ParseDecimal(qty),
        Expiration = ParseDate(expiry),
        Batch = Blank(batch),
        Unit = Blank(unit),
        Category = Blank(category)
    };

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static decimal? ParseDecimal(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Spaces are removed and a comma becomes a decimal point, so "1 234,50" parses as 1234.50.
        // "1,234.50" becomes "1.234.50", which fails, and negative numbers also give null.
        var clean = s.Trim().Replace(" ", string.Empty).Replace(',', '.');
        return decimal.TryParse(clean, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) && d >= 0 ? d : null;
    }

    private static DateOnly? ParseDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var clean = s.Trim();
        // The exact formats are tried in order before the invariant-culture fallback; "MM/yyyy"
        // and "yyyy-MM" produce the first day of that month.
        string[] formats = ["yyyy-MM-dd", "dd.MM.yyyy", "dd/MM/yyyy", "yyyyMMdd", "MM/yyyy", "yyyy-MM", "dd.MM.yy"];
        foreach (var f in formats)
            if (DateOnly.TryParseExact(clean, f, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        return DateOnly.TryParse(clean, CultureInfo.InvariantCulture, out var any) ? any : null;
    }
}
