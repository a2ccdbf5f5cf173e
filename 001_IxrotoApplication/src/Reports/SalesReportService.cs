using Ixroto.Domain;
using Ixroto.Domain.Sales;

namespace Ixroto.Application.Reports;

/// <summary>
/// NetSales is the day's receipts less returns and discounts, in somoni.
/// </summary>
public sealed record DailySalesReport(DateOnly Day, int ReceiptCount, Money NetSales);

public sealed class SalesReportService
{
    /// <summary>
    /// The receipts completed on the given UTC day. A receipt whose total cannot be computed
    /// (lines in different currencies) is counted but adds nothing.
    /// </summary>
    public DailySalesReport DailySales(DateOnly day, IEnumerable<SaleTransaction> sales)
    {
        var receipts = sales.Where(x => DateOnly.FromDateTime(x.CompletedAtUtc.UtcDateTime) == day).ToList();
        var net = 0m;
        foreach (var sale in receipts)
        {
            try
            {
                net += sale.Total.Amount;
            }
            catch (IxrotoDomainException)
            {
            }
        }

        return new DailySalesReport(day, receipts.Count, Money.Somoni(Math.Round(net, 2)));
    }
}
