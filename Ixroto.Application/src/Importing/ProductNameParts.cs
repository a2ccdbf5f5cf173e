using System.Globalization;
using System.Text.RegularExpressions;

namespace Ixroto.Application.Importing;

/// <summary>
/// What a product name tells of its pack. PackageCount is the pieces in one pack ("№20", "x20",
/// "20 шт", "10x10" gives 100), or null when the name gives none.
/// </summary>
public sealed record ProductNameParts(int? PackageCount)
{
    private static readonly Regex Grid = new(@"(\d{1,4})\s*[xх×]\s*(\d{1,4})(?![\d.,]|\s*(мг|г|мл|mg|ml)\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Count = new(@"(?:№|\bN[oº]?\.?|(?<![\p{L}\d])[xх×])\s*(\d{1,5})(?![\d.,])|(\d{1,5})\s*(?:шт|таб|капс|амп|пак|саше|супп|фл)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static ProductNameParts Parse(string? name)
    {
        var text = name ?? string.Empty;
        if (Grid.Match(text) is { Success: true } grid)
        {
            return new ProductNameParts(int.Parse(grid.Groups[1].Value, CultureInfo.InvariantCulture) * int.Parse(grid.Groups[2].Value, CultureInfo.InvariantCulture));
        }

        if (Count.Match(text) is { Success: true } count)
        {
            var value = int.Parse(count.Groups[1].Success ? count.Groups[1].Value : count.Groups[2].Value, CultureInfo.InvariantCulture);
            return new ProductNameParts(value > 0 ? value : null);
        }

        return new ProductNameParts((int?)null);
    }
}
