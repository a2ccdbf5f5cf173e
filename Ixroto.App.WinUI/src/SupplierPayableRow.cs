/*
 * Presents an amount owed to a supplier, with the supplier name and invoice number passed in by
 * the caller. It formats the original, paid and remaining amounts and a status label.
 */
using Ixroto.Domain.Finance;

namespace Ixroto.App.WinUI;

public sealed class SupplierPayableRow
{
    private readonly string supplierName;
    private readonly string invoiceNumber;

    public SupplierPayableRow(SupplierPayable payable, string supplierName, string invoiceNumber)
    {
        this.supplierName = supplierName;
        this.invoiceNumber = invoiceNumber;
        Payable = payable;
    }

    public SupplierPayable Payable { get; }
    public string SupplierText => supplierName;
    public string InvoiceText => "№ " + invoiceNumber;
    public string OriginalText => $"{Payable.OriginalAmount.Amount:0.00} {Payable.OriginalAmount.Currency}";
    public string PaidText => $"{Payable.PaidAmount.Amount:0.00} {Payable.PaidAmount.Currency}";
    public string RemainingText => $"{Payable.RemainingAmount.Amount:0.00} {Payable.RemainingAmount.Currency}";

    /// <summary>
    /// The label follows Payable.Status, not the remaining amount. Paid and Partial have their own
    /// text, and every other status value reads "Не оплачено".
    /// </summary>
    public string StatusText => Payable.Status switch
    {
        InvoicePaymentStatus.Paid => "Оплачено",
        InvoicePaymentStatus.Partial => "Частично",
        _ => "Не оплачено"
    };

    public string DisplayText => $"{SupplierText} · {InvoiceText} · остаток {RemainingText} · {StatusText}";
}
