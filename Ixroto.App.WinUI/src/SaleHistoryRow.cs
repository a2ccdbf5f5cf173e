/*
 * Describes one line of a completed sale for history lists, with the sold and still-available
 * quantities shown next to the line total.
 */
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;

namespace Ixroto.App.WinUI;

public sealed class SaleHistoryRow
{
    private readonly Product? product;

    public SaleHistoryRow(SaleTransaction sale, SaleLine line, Product? product, decimal? remainingQuantity = null)
    {
        Sale = sale;
        Line = line;
        this.product = product;
        // When no remaining quantity is given, the sold quantity is used; a line of 5 then shows
        // "продано 5, доступно 5".
        RemainingQuantity = remainingQuantity ?? line.Quantity;
    }

    public SaleTransaction Sale { get; }
    public SaleLine Line { get; }
    public decimal RemainingQuantity { get; }
    /// <summary>
    /// When the product is null, MainWindow.UnitLabel gets only the unit kind; otherwise the
    /// product is passed along with it.
    /// </summary>
    private string UnitText => product is null ? MainWindow.UnitLabel(Line.Unit) : MainWindow.UnitDisplayName(product, Line.Unit);
    public string DisplayText => $"{Sale.CompletedAtUtc.ToLocalTime():dd.MM HH:mm} · {Line.ProductNameRu} · продано {Line.Quantity:0.###}, доступно {RemainingQuantity:0.###} {UnitText} · {Line.LineTotal.Amount:0.00} {Line.LineTotal.Currency}";
    public override string ToString() => DisplayText;
}
