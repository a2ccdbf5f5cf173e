/*
 * Shows a product's stock as total, warehouse and floor quantities, each formatted by
 * MainWindow.FormatStockBreakdown for that product. The row also has a brush that marks whether
 * the floor holds stock.
 */
using Ixroto.Domain.Inventory;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;

namespace Ixroto.App.WinUI;

public sealed class StockLocationRow
{
    private readonly decimal total;
    private readonly decimal warehouse;
    private readonly decimal floor;

    public StockLocationRow(Product product, decimal total, decimal warehouse, decimal floor)
    {
        Product = product;
        this.total = total;
        this.warehouse = warehouse;
        this.floor = floor;
    }

    public Product Product { get; }
    public string NameText => Product.NameRu;
    public string TotalText => MainWindow.FormatStockBreakdown(Product, total);
    public string WarehouseText => MainWindow.FormatStockBreakdown(Product, warehouse);
    public string FloorText => MainWindow.FormatStockBreakdown(Product, floor);
    /// <summary>
    /// Any floor quantity above zero gets the first colour, and zero or less gets the second; a new
    /// brush is built on every read.
    /// </summary>
    public Brush FloorBrush => new SolidColorBrush(floor > 0
        ? ColorHelper.FromArgb(255, 22, 163, 109)
        : ColorHelper.FromArgb(255, 230, 162, 60));
}
