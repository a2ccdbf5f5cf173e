/*
 * Finance entry types and invoice payment states; alias names reuse existing values.
 */
namespace Ixroto.Domain.Finance;

public enum FinanceEntryKind
{
    Income,
    Expense,
    Transfer,
    Outcome = Expense
}

public enum InvoicePaymentStatus
{
    Unpaid,
    PartiallyPaid,
    Paid,
    Partial = PartiallyPaid,
    Open = Unpaid
}
