namespace Ixroto.Owner.Android.Pages.Finance;

public sealed partial class FinancePage
{
    /// <summary>
    /// Customers' debts: a new debt, the open/all switch, and one row per debt that opens the
    /// debt's page for taking a payment.
    /// </summary>
    private void RenderDebts(List<DebtDto> debts)
    {
        var addButton = UI.PrimaryButton("+ Новый долг");
        addButton.Clicked += async (_, _) => await CreateDebtAsync();
        var closedButton = UI.SoftButton(includeClosed ? "Только открытые" : "Показать закрытые");
        closedButton.Clicked += async (_, _) =>
        {
            includeClosed = !includeClosed;
            await LoadSegmentAsync(false);
        };
        var buttons = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        buttons.Add(addButton, 0, 0);
        buttons.Add(closedButton, 1, 0);
        contentHost.Children.Add(buttons);

        if (debts.Count == 0)
        {
            contentHost.Children.Add(new EmptyStateView("\uE7FD", includeClosed ? "Долгов нет." : "Открытых долгов нет."));
            return;
        }

        foreach (var debt in debts.OrderByDescending(x => x.CreatedAtUtc))
        {
            // A debt with a close date or nothing left to pay shows a badge instead of an amount.
            var closed = debt.ClosedAtUtc is not null || debt.RemainingAmount <= 0;
            var phone = string.IsNullOrWhiteSpace(debt.DebtorPhone) ? string.Empty : " · " + debt.DebtorPhone;
            contentHost.Children.Add(new ListRow(
                title: debt.DebtorName,
                subtitle: $"{debt.StoreName} · {debt.CreatedAtUtc.LocalDateTime:dd.MM.yyyy}{phone}",
                trailing: closed ? null : Formats.MoneyText(debt.RemainingAmount),
                trailingColor: Theme.Danger,
                badge: closed ? Badge.Success("Закрыт") : null,
                underline: false,
                // A payment on the detail page changes the list, so the return loads from the server.
                onTap: () => { OwnerState.ForceNetworkOnce = true; Navigation.PushAsync(new DebtDetailPage(debt)); },
                leading: new Avatar(debt.DebtorName, 40)));
        }
    }
}
