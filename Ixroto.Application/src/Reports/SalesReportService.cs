using Ixroto.Domain;
using Ixroto.Domain.Sales;

namespace Ixroto.Application.Reports;

/// <summary>
/// NetSales is the day's receipts less returns and discounts, in somoni; Discounts is the sum of the
/// receipt discounts.
/// </summary>
public sealed record DailySalesReport(DateOnly Day, int ReceiptCount, Money NetSales, Money Discounts);

/// <summary>
/// The receipts of one UTC calendar month: NetSales as in DailySalesReport, and EstimatedMargin the
/// share of NetSales given by the estimated margin rate (0 when none is given).
/// </summary>
public sealed record MonthlySalesReport(int Year, int Month, int ReceiptCount, Money NetSales, Money Discounts, Money EstimatedMargin);

public sealed class SalesReportService
{
    /// <summary>
    /// The receipts completed on the given UTC day. A receipt whose total cannot be computed
    /// (lines in different currencies) is counted but adds nothing.
    /// </summary>
    public DailySalesReport DailySales(DateOnly day, IEnumerable<SaleTransaction> sales)
    {
        var receipts = sales.Where(x => DateOnly.FromDateTime(x.CompletedAtUtc.UtcDateTime) == day).ToList();
        var (net, discounts) = Sum(receipts);
        return new DailySalesReport(day, receipts.Count, Money.Somoni(net), Money.Somoni(discounts));
    }

    /// <summary>
    /// The receipts completed in the given UTC month, summed as DailySales sums a day.
    /// </summary>
    public MonthlySalesReport MonthlySales(int year, int month, IEnumerable<SaleTransaction> sales, decimal estimatedMarginRate = 0m)
    {
        var receipts = sales.Where(x => x.CompletedAtUtc.UtcDateTime.Year == year && x.CompletedAtUtc.UtcDateTime.Month == month).ToList();
        var (net, discounts) = Sum(receipts);
        return new MonthlySalesReport(year, month, receipts.Count, Money.Somoni(net), Money.Somoni(discounts),
            Money.Somoni(Math.Round(net * estimatedMarginRate, 2)));
    }

    private static (decimal Net, decimal Discounts) Sum(IEnumerable<SaleTransaction> receipts)
    {
        var net = 0m;
        var discounts = 0m;
        foreach (var sale in receipts)
        {
            try
            {
                net += sale.Total.Amount;
            }
            catch (IxrotoDomainException)
            {
            }

            discounts += sale.Discount?.Amount ?? 0m;
        }

        return (Math.Round(net, 2), Math.Round(discounts, 2));
    }
}
