/*
 * Wraps a Product with its stock quantity and a warehouse flag, and exposes display-ready text,
 * brushes, visibility values and an image source for a product card. Each property is computed
 * again on every read from the wrapped product. Stock formatting defers to a MainWindow helper.
 */
using Ixroto.Application.ProductPresentation;
using Ixroto.Domain.Inventory;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Ixroto.App.WinUI;

public sealed class ProductRow
{
    private readonly decimal stockBase;
    private readonly bool inWarehouse;

    public ProductRow(Product product, decimal stockBase, bool inWarehouse = false)
    {
        Product = product;
        this.stockBase = stockBase;
        this.inWarehouse = inWarehouse;
        IsWarehouse = inWarehouse;
    }

    public Product Product { get; }
    /// <summary>
    /// Prescription products get " (Rx)" appended to the Russian name.
    /// </summary>
    public string Name => Product.PrescriptionRequired ? $"{Product.NameRu} (Rx)" : Product.NameRu;
    public string Category => ProductPresentationService.CategoryFor(Product);
    public string ThumbnailText => ProductPresentationService.ThumbnailTextFor(Product);
    /// <summary>
    /// Shows the dosage only when it is non-blank and not already contained in the name, ignoring
    /// case. For example, the name "Paracetamol 500 mg" with dosage "500 mg" shows the manufacturer
    /// instead.
    /// </summary>
    public string DosageText => !string.IsNullOrWhiteSpace(Product.Dosage) && !Product.NameRu.Contains(Product.Dosage, StringComparison.OrdinalIgnoreCase)
        ? Product.Dosage
        : Product.Manufacturer;
    public string StockText => "Остаток: " + MainWindow.FormatStockBreakdown(Product, stockBase);
    public bool IsWarehouse { get; }

    public string LocationText => inWarehouse ? "На складе" : string.Empty;

    public Visibility LocationVisibility => inWarehouse ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Both brushes are new objects on each read. Warehouse rows use a different background and
    /// border pair.
    /// </summary>
    public Brush CardBackground => new SolidColorBrush(inWarehouse
        ? ColorHelper.FromArgb(255, 255, 244, 229)
        : ColorHelper.FromArgb(255, 255, 255, 255));
    public Brush CardBorder => new SolidColorBrush(inWarehouse
        ? ColorHelper.FromArgb(255, 230, 162, 60)
        : ColorHelper.FromArgb(255, 207, 233, 223));
    public bool IsFavorite => Product.IsFavorite;
    public string FavoriteGlyph => Product.IsFavorite ? "\uEB52" : "\uEB51";

    /// <summary>
    /// Checks the file system on every read. ImageVisibility, ThumbnailVisibility and ImageSource
    /// each read it, so exactly one of the image and the text thumbnail is visible.
    /// </summary>
    public bool HasImage => !string.IsNullOrWhiteSpace(Product.ImagePath) &&
                            System.IO.File.Exists(Product.ImagePath);

    public Visibility ImageVisibility => HasImage ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ThumbnailVisibility => HasImage ? Visibility.Collapsed : Visibility.Visible;

    public ImageSource? ImageSource => HasImage
        ? new BitmapImage(new Uri(Product.ImagePath!))
        : null;

    public string PriceText
    {
        get
        {
            // Only sellable units count, ordered by largest factor first with ties broken by name,
            // so larger is the biggest pack unit.
            var units = Product.Units
                .Where(x => x.IsSellable)
                .OrderByDescending(x => x.FactorToBase)
                .ThenBy(x => x.DisplayNameRu)
                .ToList();

            var larger = units.FirstOrDefault(x => x.FactorToBase > 1);
            var baseUnit = units.FirstOrDefault(x => x.FactorToBase == 1);

            // Example: a pack with factor 10 at 50 and a base tablet at 5 gives "pack: 50.00 ·
            // tablet: 5.00", followed by the base unit's currency only.
            if (larger is not null && baseUnit is not null)
            {
                return $"{larger.DisplayNameRu}: {larger.Price.Amount:0.00} · {baseUnit.DisplayNameRu}: {baseUnit.Price.Amount:0.00} {baseUnit.Price.Currency}";
            }

            // With only one of the two units, that unit alone is shown. With neither, including
            // when every sellable unit has a factor below 1, the product's base price is used.
            var unit = larger ?? baseUnit;
            return unit is null
                ? $"{Product.BasePrice.Amount:0.00} {Product.BasePrice.Currency}"
                : $"{unit.DisplayNameRu}: {unit.Price.Amount:0.00} {unit.Price.Currency}";
        }
    }

    /// <summary>
    /// This overload always builds a row with inWarehouse false.
    /// </summary>
    public static ProductRow From(Product product, decimal stockBase) => new(product, stockBase);
    public static ProductRow From(Product product, decimal stockBase, bool inWarehouse) => new(product, stockBase, inWarehouse);
}
