/*
 * Turns a draft invoice line into one summary string with product, supplier, quantity, purchase
 * and POS prices, an optional piece price and the expiry.
 */
namespace Ixroto.App.WinUI;

public sealed class InvoiceDraftLineRow
{
    public InvoiceDraftLineRow(InvoiceDraftLine line)
    {
        Line = line;
    }

    public InvoiceDraftLine Line { get; }
    public string DisplayText => $"{Line.Product.NameRu} · {Line.Supplier.Name} · {QuantityText} · закуп {Line.PurchasePackagePrice.Amount:0.00} · POS {Line.SalePrice.Amount:0.00}{PieceText} · срок {MainWindow.FormatExpirationDate(Line.ExpirationDate)}";
    /// <summary>
    /// Only a package count above one spells out the multiplication; for example, PackageQuantity
    /// 12, PackageCount 3 and QuantityBase 36 read "12 упак. x 3 = 36 шт.", while a null count or a
    /// count of one shows just the base quantity.
    /// </summary>
    private string QuantityText => Line.PackageCount is > 1
        ? $"{Line.PackageQuantity:0.###} упак. x {Line.PackageCount} = {Line.QuantityBase:0.###} шт."
        : $"{Line.QuantityBase:0.###} шт.";
    private string PieceText => Line.PieceSalePrice is null ? string.Empty : $" · штука {Line.PieceSalePrice.Value.Amount:0.00}";
}
