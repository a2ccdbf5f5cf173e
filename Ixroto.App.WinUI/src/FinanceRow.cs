/*
 * Presents a finance entry as a table row with its local date, an income or expense label, a
 * signed amount and a brush chosen by the entry kind.
 */
using System.Globalization;
using Ixroto.Domain.Finance;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;

namespace Ixroto.App.WinUI;

public sealed class FinanceRow
{
    public FinanceRow(FinanceEntry entry)
    {
        Entry = entry;
    }

    public FinanceEntry Entry { get; }
    public string DateText => Entry.OccurredAtUtc.LocalDateTime.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    public string KindText => Entry.Kind == FinanceEntryKind.Income ? "Доход" : "Расход";
    public string Category => Entry.Category;
    /// <summary>
    /// Any kind other than Income is treated as an expense here and in AmountBrush, getting the
    /// minus sign and the second colour; a new brush is built on each read.
    /// </summary>
    public string AmountText => $"{(Entry.Kind == FinanceEntryKind.Income ? "+" : "−")}{Entry.Amount.Amount:0.00} {Entry.Amount.Currency}";
    public Brush AmountBrush => new SolidColorBrush(Entry.Kind == FinanceEntryKind.Income
        ? ColorHelper.FromArgb(255, 22, 163, 109)
        : ColorHelper.FromArgb(255, 212, 73, 73));
}
