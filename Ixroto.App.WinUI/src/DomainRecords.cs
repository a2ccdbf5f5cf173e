/*
 * Immutable records that carry sale payment choices, how a sale total splits into money paid now
 * and debt left, per-product, per-supplier and monthly sales figures, and flat rows for report
 * export.
 */
using Ixroto.Domain;

namespace Ixroto.App.WinUI;

public sealed record CustomerPaymentChoice(Guid? CustomerId, string Label);

public sealed record SalePaymentPlan(
    Money PaidNow,
    Money RemainingDebt,
    Guid? CustomerId,
    string? DebtorName,
    string? DebtorPhone)
{
    /// <summary>
    /// Builds a fully paid plan in which the whole total is paid now and the debt is zero in the
    /// total's own currency.
    /// </summary>
    public static SalePaymentPlan Paid(Money total) =>
        new(total, Money.Zero(total.Currency), null, null, null);
}

public sealed record ProductSalesMetric(
    string Name,
    Guid ProductId,
    decimal Quantity,
    decimal Revenue,
    decimal Profit);

public sealed record SupplierSalesMetric(string Name, decimal Quantity, decimal Revenue, decimal Profit);
public sealed record MonthlySalesMetric(string Label, decimal Revenue, decimal Profit, int ReceiptCount);
public sealed record ReportExportRow(string Section, string Metric, string Value, string Detail);
