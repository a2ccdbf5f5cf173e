/*
 * Formats one completed sale for a history list, giving its local time, a short item summary, its
 * line count and its total.
 */
using Ixroto.Domain.Sales;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using System.Globalization;

namespace Ixroto.App.WinUI;

public sealed class SaleSummaryRow
{
    public SaleSummaryRow(SaleTransaction sale)
    {
        Sale = sale;
    }

    public SaleTransaction Sale { get; }
    /// <summary>
    /// Converts the stored UTC time to local time with a fixed day-first pattern, whatever the
    /// current culture.
    /// </summary>
    public string TimeText => Sale.CompletedAtUtc.LocalDateTime.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    public string ItemsText
    {
        get
        {
            var first = Sale.Lines.FirstOrDefault()?.ProductNameRu;
            // No lines or a blank first name gives "Чек". Three lines give the first name plus
            // "+2".
            return string.IsNullOrEmpty(first)
                ? "Чек"
                : Sale.Lines.Count <= 1 ? first : $"{first} +{Sale.Lines.Count - 1}";
        }
    }
    public string CountText => $"{Sale.Lines.Count} поз.";
    public string TotalText
    {
        get
        {
            var (amount, currency) = MainWindow.SafeSaleTotal(Sale);
            return $"{amount:0.00} {currency}";
        }
    }
}
