/*
 * Presents a purchase invoice as a row. The caller computes the supplier name, total and unit
 * count and passes them in; the row only formats them.
 */
using System.Globalization;
using Ixroto.Domain.Inventory;

namespace Ixroto.App.WinUI;

public sealed class PurchaseRow
{
    private readonly string supplierName;
    private readonly decimal purchaseTotal;
    private readonly decimal units;

    public PurchaseRow(PurchaseInvoice invoice, string supplierName, decimal purchaseTotal, decimal units)
    {
        Invoice = invoice;
        this.supplierName = supplierName;
        this.purchaseTotal = purchaseTotal;
        this.units = units;
    }

    public PurchaseInvoice Invoice { get; }
    public string DateText => Invoice.InvoiceDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    public string SupplierText => supplierName;
    public string NumberText => "№ " + Invoice.Number;
    /// <summary>
    /// The position count is read from the invoice lines, while the units figure is the constructor
    /// value; for example, 3 lines and 24.5 units read "3 поз. · 24.5 ед.".
    /// </summary>
    public string LinesText => $"{Invoice.Lines.Count} поз. · {units:0.###} ед.";
    public string TotalText => $"{purchaseTotal:0.00} TJS";
}
