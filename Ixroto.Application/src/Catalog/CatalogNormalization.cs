using System.Text;

namespace Ixroto.Application.Catalog;

/// <summary>
/// The form of a product name the shared catalogue compares: lower case, ё as е, and letters and
/// digits only, single-spaced ("Парацетамол  500мг." and "парацетамол 500 мг" differ only by the
/// space before "мг").
/// </summary>
public static class CatalogNormalization
{
    public static string Normalize(string? name)
    {
        var builder = new StringBuilder();
        var space = false;
        foreach (var c in (name ?? string.Empty).Trim().ToLowerInvariant().Replace('ё', 'е'))
        {
            if (char.IsLetterOrDigit(c))
            {
                if (space && builder.Length > 0)
                {
                    builder.Append(' ');
                }

                builder.Append(c);
                space = false;
            }
            else
            {
                space = true;
            }
        }

        return builder.ToString();
    }
}
