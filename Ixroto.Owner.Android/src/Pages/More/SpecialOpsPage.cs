/*
 * Shows a store's special cashier operations for the chosen period, grouped by local calendar day
 * with the newest first. LoadAsync draws the period buttons, then fetches the list and passes it
 * to Render, which builds the page again with those buttons. Render uses OperationRow to build
 * each entry.
 */
namespace Ixroto.Owner.Android.Pages.More;

/// <summary>Спецоперации по кассирам.</summary>
public sealed class SpecialOpsPage : OwnerSectionPage
{
    public SpecialOpsPage() : base("Спецоперации") { }

    protected override async Task LoadAsync(bool useCacheFirst)
    {
        BeginSection();
        body.Children.Add(PeriodButtons());
        // Both the URL and the cache key carry the store id and the day count, so each period gets
        // its own cache key.
        var days = PeriodDays();
        await LoadEndpointWithSkeletonAsync<List<SpecialOperationRow>>(
            $"/api/analytics/special-operations?storeId={session.StoreId}&days={days}",
            $"special_ops_{session.StoreId}_{days}",
            Render, useCacheFirst, 6);
    }

    /// <summary>
    /// Only "today" and "30d" are recognised, and any other period value, null included, falls back
    /// to 7 days.
    /// </summary>
    private static int PeriodDays() => OwnerState.Period switch { "today" => 1, "30d" => 30, _ => 7 };

    private void Render(List<SpecialOperationRow> operations)
    {
        BeginSection();
        body.Children.Add(PeriodButtons());
        if (operations.Count == 0)
        {
            body.Children.Add(new EmptyStateView("\uE86C", "Спецопераций за период нет.",
                accentStrong: Theme.AccentEmerald, accentSoft: Theme.AccentEmeraldSoft));
            return;
        }
        // The list is sorted newest first before grouping, and GroupBy keeps the order in which
        // keys first appear, so sections run from the newest day down. For example, entries at
        // 18:00 and 10:00 on the same local day form one section, with the 18:00 entry on top.
        // Days are taken from local time, so an entry late in the UTC day can land on the next
        // local date.
        foreach (var group in operations.OrderByDescending(x => x.OccurredAtUtc)
                     .GroupBy(x => x.OccurredAtUtc.ToLocalTime().Date))
            body.Children.Add(UI.Section(group.Key.ToString("dd.MM.yyyy"), group.Select(OperationRow)));
    }

    private static View OperationRow(SpecialOperationRow operation)
    {
        // An unrecognised operation code is shown as it is, both as the label and in a neutral
        // badge.
        var (label, badge) = operation.Operation switch
        {
            "Return" => ("Возврат", Badge.Danger("возврат")),
            "Discount" => ("Скидка", Badge.Warning("скидка")),
            "OwnerWithdrawal" => ("Изъятие владельцем", Badge.Info("изъятие")),
            _ => (operation.Operation, Badge.Neutral(operation.Operation)),
        };
        var subtitle = $"{operation.CashierName} · {operation.OccurredAtUtc.ToLocalTime():dd.MM HH:mm}";
        // The reason is appended only when it has visible text, which avoids a dangling separator.
        if (!string.IsNullOrWhiteSpace(operation.Reason))
            subtitle += " · " + operation.Reason;
        badge.HorizontalOptions = LayoutOptions.End;
        var amount = new Label { Text = Formats.MoneyText(operation.Amount), FontAttributes = FontAttributes.Bold, FontSize = 15, TextColor = Theme.TextPrimary };
        amount.HorizontalOptions = LayoutOptions.End;
        return new ListRow(
            $"{label} · {operation.Item}", subtitle,
            trailing: new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center, Children = { amount, badge } });
    }
}
