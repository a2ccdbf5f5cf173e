/*
 * Wraps a customer debt account with display strings for lists and pickers, preferring the
 * supplied customer name and falling back to the debt's own debtor name when it is blank. Amounts
 * are formatted from the debt's original, paid and remaining money values. ToString returns the
 * same combined line, so controls that fall back to ToString show it too.
 */
using System.Globalization;
using Ixroto.Domain.Finance;

namespace Ixroto.App.WinUI;

public sealed class CustomerDebtRow
{
    private readonly string customerName;

    public CustomerDebtRow(CustomerDebtAccount debt, string customerName)
    {
        this.customerName = customerName;
        Debt = debt;
    }

    public CustomerDebtAccount Debt { get; }
    public string DebtorText => !string.IsNullOrWhiteSpace(customerName) ? customerName : Debt.DebtorName;
    public string PhoneText => !string.IsNullOrWhiteSpace(Debt.DebtorPhone) ? Debt.DebtorPhone : "телефон не указан";
    public string CreatedText => Debt.CreatedAtUtc.LocalDateTime.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
    public string OriginalText => $"{Debt.OriginalAmount.Amount:0.00} {Debt.OriginalAmount.Currency}";
    public string PaidText => $"{Debt.PaidAmount.Amount:0.00} {Debt.PaidAmount.Currency}";
    public string RemainingText => $"{Debt.RemainingAmount.Amount:0.00} {Debt.RemainingAmount.Currency}";
    /// <summary>
    /// A remainder of zero or below counts as closed, so an overpaid debt with a negative remainder
    /// still reads "Закрыт".
    /// </summary>
    public string StatusText => Debt.RemainingAmount.Amount <= 0m ? "Закрыт" : "Долг";
    public string DisplayText => $"{DebtorText} · остаток {RemainingText} · оплачено {PaidText} · {CreatedText}";

    /// <summary>
    /// Whether the debtor's name or phone contains the query (the search the debt picker filters by).
    /// </summary>
    public bool Matches(string? query) =>
        MainWindow.SearchMatches(DebtorText, query) || MainWindow.SearchMatches(Debt.DebtorPhone, query);

    public override string ToString() => DisplayText;
}
