using System.Globalization;
using System.Text.RegularExpressions;

namespace Ixroto.Application.Importing;

/// <summary>
/// Reads the numbers, dates and header texts of imported files, in the forms price lists and
/// invoices of the region are written in.
/// </summary>
internal static class ImportValues
{
    private static readonly string[] DateFormats =
    [
        "yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yy", "dd/MM/yyyy", "d/M/yyyy", "MM/dd/yyyy", "M/d/yyyy",
        "dd-MM-yyyy", "yyyy-MM-ddTHH:mm:ss", "dd.MM.yyyy H:mm:ss", "dd.MM.yyyy HH:mm"
    ];

    private static readonly string[] MonthFormats = ["MM.yyyy", "M.yyyy", "MM/yyyy", "M/yyyy", "yyyy-MM"];

    /// <summary>
    /// Spaces, letters and currency signs are dropped first, so "1 200,50 сом." reads as 1200.5;
    /// any other sign left ("31/12/2026") makes it no number.
    /// A comma and a dot together: the last one is the decimal point ("1.234,56", "1,234.56").
    /// Several commas alone are thousands separators ("1,234,567"). A lone comma is the decimal
    /// point ("12,5"). Several dots alone ("31.12.2026") are no number.
    /// </summary>
    public static bool TryParseDecimal(string? value, out decimal result)
    {
        result = 0m;
        var cleaned = Regex.Replace(value ?? string.Empty, @"[\s\p{L}$€₽%]", string.Empty).Trim('.', ',');
        if (!cleaned.Any(char.IsDigit) || Regex.IsMatch(cleaned, @"[^\d,\.\-]"))
        {
            return false;
        }

        var commas = cleaned.Count(x => x == ',');
        var dots = cleaned.Count(x => x == '.');
        if (commas > 0 && dots > 0)
        {
            cleaned = cleaned.LastIndexOf(',') > cleaned.LastIndexOf('.')
                ? cleaned.Replace(".", string.Empty)
                : cleaned.Replace(",", string.Empty);
        }
        else if (commas > 1)
        {
            cleaned = cleaned.Replace(",", string.Empty);
        }

        return decimal.TryParse(cleaned.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Day-first forms come before month-first, so "03/04/2026" is 3 April and "12/31/2026" is
    /// read month-first only because the day-first reading fails. A month and year ("12.2026")
    /// means the last day of that month, as expiry dates are printed on packs. A bare number
    /// between 20000 and 80000 is a spreadsheet serial date (45658 is 2025-01-01).
    /// </summary>
    public static bool TryParseDate(string? value, out DateOnly result)
    {
        var text = (value ?? string.Empty).Trim();
        result = default;
        if (text.Length == 0)
        {
            return false;
        }

        if (Regex.IsMatch(text, @"^\d{5}([.,]\d+)?$") && TryParseDecimal(text, out var serial) && serial is > 20000m and < 80000m)
        {
            result = DateOnly.FromDateTime(DateTime.FromOADate((double)serial));
            return true;
        }

        if (DateOnly.TryParseExact(text, MonthFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var month))
        {
            result = new DateOnly(month.Year, month.Month, DateTime.DaysInMonth(month.Year, month.Month));
            return true;
        }

        if (DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
        {
            result = DateOnly.FromDateTime(exact);
            return true;
        }

        // Text dates ("31 декабря 2026") in Russian, then the invariant culture.
        foreach (var culture in new[] { CultureInfo.GetCultureInfo("ru-RU"), CultureInfo.InvariantCulture })
        {
            if (!Regex.IsMatch(text, @"^\d+([.,]\d+)?$") && DateTime.TryParse(text, culture, DateTimeStyles.None, out var date))
            {
                result = DateOnly.FromDateTime(date);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Lower case without spaces and punctuation, with ё and the Tajik letters folded to their
    /// Russian neighbours, so "Кол-во, шт." becomes "колвошт".
    /// </summary>
    public static string NormalizeHeader(string? value) =>
        Regex.Replace(
            (value ?? string.Empty).Trim().ToLowerInvariant()
                .Replace('ё', 'е')
                .Replace('ӣ', 'и')
                .Replace('қ', 'к')
                .Replace('ӯ', 'у')
                .Replace('ў', 'у')
                .Replace('ҳ', 'х')
                .Replace('ҷ', 'ч')
                .Replace('ғ', 'г'),
            @"[\s_\-:/\\().,;'""*]+",
            string.Empty);

    /// <summary>
    /// Keywords of up to three letters ("ед", "ean", "опт") must start the header, so "ед" does not
    /// match inside "медикамент"; longer ones may stand anywhere in it.
    /// </summary>
    public static bool HasAny(string normalized, params string[] keywords) =>
        keywords.Any(keyword => keyword.Length <= 3
            ? normalized.StartsWith(keyword, StringComparison.Ordinal)
            : normalized.Contains(keyword, StringComparison.Ordinal));
}
