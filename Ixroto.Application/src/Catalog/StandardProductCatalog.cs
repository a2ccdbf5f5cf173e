using System.Text;
using System.Text.RegularExpressions;

namespace Ixroto.Application.Catalog;

/// <summary>
/// What a search text must look like before the shared catalogue is asked: a barcode (EAN-8 to
/// GTIN-14), a SKU ("ABC-123"), or a word of one of the catalogue's categories, also when typed in
/// Latin letters on a Russian name.
/// </summary>
public static class StandardProductCatalog
{
    public static Regex BarcodeFormat { get; } = new(@"^\d{8,14}$", RegexOptions.CultureInvariant);

    public static Regex SkuFormat { get; } = new(@"^[a-zа-я]{2,6}[- ]?\d{2,}$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static IReadOnlyList<string> Categories { get; } =
    [
        "Лекарства", "Обезболивающие", "Жаропонижающие", "Антибиотики", "Противовирусные", "Витамины", "Сиропы",
        "Мази", "Капли", "Таблетки", "Капсулы", "Инъекции", "Медицинские изделия", "Гигиена", "Детские товары"
    ];

    /// <summary>
    /// Whether the (normalized) search text is the start of a word of the category, from three
    /// letters on: "обезб" finds "Обезболивающие".
    /// </summary>
    public static bool SearchCategory(string query, string category)
    {
        var needle = CatalogNormalization.Normalize(query);
        return needle.Length >= 3
               && CatalogNormalization.Normalize(category).Split(' ').Any(word => word.StartsWith(needle, StringComparison.Ordinal));
    }

    private static readonly (string Latin, string Cyrillic)[] Letters =
    [
        ("shch", "щ"), ("sch", "щ"), ("zh", "ж"), ("kh", "х"), ("ts", "ц"), ("ch", "ч"), ("sh", "ш"), ("yu", "ю"), ("ya", "я"), ("yo", "ё"),
        ("a", "а"), ("b", "б"), ("v", "в"), ("g", "г"), ("d", "д"), ("e", "е"), ("z", "з"), ("i", "и"), ("y", "ы"), ("k", "к"), ("l", "л"),
        ("m", "м"), ("n", "н"), ("o", "о"), ("p", "п"), ("r", "р"), ("s", "с"), ("t", "т"), ("u", "у"), ("f", "ф"), ("h", "х"), ("c", "к"),
        ("w", "в"), ("x", "кс"), ("j", "дж"), ("q", "к")
    ];

    /// <summary>Russian written in Latin letters back in Cyrillic ("obezbol" gives "обезбол").</summary>
    public static string TransliterateLatinToCyrillic(string text)
    {
        var source = (text ?? string.Empty).ToLowerInvariant();
        var builder = new StringBuilder(source.Length);
        for (var i = 0; i < source.Length;)
        {
            var match = Letters.FirstOrDefault(x => string.CompareOrdinal(source, i, x.Latin, 0, x.Latin.Length) == 0);
            if (match.Latin is null)
            {
                builder.Append(source[i]);
                i++;
            }
            else
            {
                builder.Append(match.Cyrillic);
                i += match.Latin.Length;
            }
        }

        return builder.ToString();
    }
}
