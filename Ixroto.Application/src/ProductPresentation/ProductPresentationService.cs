using Ixroto.Domain.Inventory;

namespace Ixroto.Application.ProductPresentation;

/// <summary>
/// How a product shows on a catalogue card: its category and the letters standing in for a photo.
/// </summary>
public static class ProductPresentationService
{
    public const string NoCategory = "Без категории";

    public const string AllProducts = "Все товары";

    public const string Favorites = "Избранное";

    /// <summary>
    /// The POS category list: everything, the favourites, then the product categories a pharmacy
    /// files its goods under.
    /// </summary>
    public static IReadOnlyList<string> Categories { get; } =
    [
        AllProducts, Favorites, "Лекарства", "Витамины и БАДы", "Медицинские изделия", "Гигиена", "Детские товары", "Косметика", NoCategory
    ];

    /// <summary>
    /// Whether the product is listed under the category: "Все товары" (or none) lists all, and
    /// "Избранное" the favourites; any other category compares without regard to case.
    /// </summary>
    public static bool Matches(Product product, string? category) =>
        string.IsNullOrWhiteSpace(category) || category == AllProducts
        || (category == Favorites ? product.IsFavorite : string.Equals(CategoryFor(product), category.Trim(), StringComparison.OrdinalIgnoreCase));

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
