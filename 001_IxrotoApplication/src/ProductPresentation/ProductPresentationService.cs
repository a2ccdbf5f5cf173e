using Ixroto.Domain.Inventory;

namespace Ixroto.Application.ProductPresentation;

/// <summary>
/// How a product shows on a catalogue card: its category and the letters standing in for a photo.
/// </summary>
public static class ProductPresentationService
{
    public const string NoCategory = "Без категории";

    public static string CategoryFor(Product product) =>
        string.IsNullOrWhiteSpace(product.Category) ? NoCategory : product.Category.Trim();

    /// <summary>
    /// The first letters of the first two words of the name, upper-cased ("Парацетамол Фарм" gives
    /// "ПФ", one word gives its first two letters).
    /// </summary>
    public static string ThumbnailTextFor(Product product)
    {
        var words = product.NameRu.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var text = words.Length switch
        {
            0 => "?",
            1 => words[0][..Math.Min(2, words[0].Length)],
            _ => string.Concat(words[0][0], words[1][0])
        };
        return text.ToUpperInvariant();
    }
}
