/*
 * Row models for lists in the sales screens: expiring lots on the display floor, cart lines, and
 * navigation entries with icon glyphs. Each property is computed on read from the wrapped objects,
 * using MainWindow helpers for dates, stock and unit names.
 */
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Ixroto.App.WinUI;

public sealed class ExpiryReminderRow
{
    private readonly InventoryLot lot;
    /// <summary>
    /// The display-floor quantity is supplied by the caller and shown by QuantityText.
    /// </summary>
    private readonly decimal floorQuantity;

    public ExpiryReminderRow(Product product, InventoryLot lot, decimal floorQuantity, int daysLeft)
    {
        Product = product;
        this.lot = lot;
        this.floorQuantity = floorQuantity;
        DaysLeft = daysLeft;
    }

    public Product Product { get; }
    public int DaysLeft { get; }
    public string ProductName => Product.NameRu;
    public string ExpiryText => $"Срок: {MainWindow.FormatExpirationDate(lot.ExpirationDate)} · партия {lot.BatchNumber}";
    public string QuantityText => $"Витрина: {MainWindow.FormatStockBreakdown(Product, floorQuantity)}";
    /// <summary>
    /// Zero shows "сегодня". Any other value, including a negative one, is shown as a day count.
    /// </summary>
    public string DaysText => DaysLeft == 0 ? "сегодня" : $"{DaysLeft} дн.";
    /// <summary>
    /// Three bands each get their own colour: 14 days or fewer (including negatives), 15 to 45
    /// days, and more than 45 days.
    /// </summary>
    public Brush UrgencyBrush => new SolidColorBrush(
        DaysLeft <= 14
            ? ColorHelper.FromArgb(255, 212, 73, 73)
            : DaysLeft <= 45
                ? ColorHelper.FromArgb(255, 230, 162, 60)
                : ColorHelper.FromArgb(255, 22, 163, 109));
}

public sealed class CartRow
{
    private readonly Product? product;

    public CartRow(SaleLine line, Product? product)
    {
        Line = line;
        this.product = product;
    }

    public SaleLine Line { get; }
    public string Name => Line.ProductNameRu;
    /// <summary>
    /// The 0.### format trims trailing zeros and keeps at most three decimals, so 1.500 shows as
    /// "1.5" and 2 as "2".
    /// </summary>
    public string QuantityText => $"{Line.Quantity:0.###} {UnitText}";
    public string QuantityValueText => $"{Line.Quantity:0.###}";
    public string UnitPriceText => $"{Line.UnitPrice.Amount:0.00}";
    /// <summary>
    /// Any kind other than Owner or Return is labelled as a sale.
    /// </summary>
    public string KindText => Line.Kind == SaleLineKind.Owner ? "Владелец" : Line.Kind == SaleLineKind.Return ? "Возврат" : "Продажа";
    public string TotalText => $"{Line.LineTotal.Amount:0.00}";
    /// <summary>
    /// Without a product, the unit gets its generic label. With one, the product-specific unit name
    /// is used.
    /// </summary>
    private string UnitText => product is null ? MainWindow.UnitLabel(Line.Unit) : MainWindow.UnitDisplayName(product, Line.Unit);

    public static CartRow From(SaleLine line, Product? product) => new(line, product);
}

public sealed class NavItemRow
{
    public NavItemRow(string tag, string label)
    {
        Tag = tag;
        Label = label;
    }

    public string Tag { get; }
    public string Label { get; }
    /// <summary>
    /// Tags must match exactly, including case. Any unknown tag falls back to a default glyph.
    /// </summary>
    public string Glyph => Tag switch
    {
        "erp" => "\uE825",
        "cameras" => "\uE714",
        "dashboard" => "\uE80F",
        "products" => "\uE7BF",
        "sales" => "\uE719",
        "pos" => "\uE8EF",
        "purchases" => "\uE7B8",
        "customers" => "\uE716",
        "inventory" => "\uE8F1",
        "suppliers" => "\uE8D6",
        "finance" => "\uE1D3",
        "transfers" => "\uE8AB",
        "staff" => "\uE77B",
        "chat" => "\uE8BD",
        "reports" => "\uE9F9",
        "analytics" => "\uE9D9",
        "settings" => "\uE713",
        "backups" => "\uE74E",
        _ => "\uE700"
    };
}
