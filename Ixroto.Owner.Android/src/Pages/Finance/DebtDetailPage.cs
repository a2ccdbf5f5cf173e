/*
 * Shows one debt as a card of amounts and dates and lets the owner record a payment against it.
 * The constructor builds a fixed two-row grid once, with a scrolling body above and a status strip
 * below, then calls Render, which rebuilds only the body from the current debt. PayAsync asks for
 * an amount, checks it against the remaining balance, posts it, swaps in the server's copy of the
 * debt when one is parsed, re-renders and reports the result in the status label. The busy flag
 * keeps a second payment from starting while one is being posted.
 */
using System.Globalization;
using System.Net.Http.Json;

namespace Ixroto.Owner.Android.Pages.Finance;

/// <summary>
/// Карточка долга с принятием оплаты. Оплата идёт через POST /api/mobile/finance/debts/{id}/payments,
/// сервер возвращает обновлённый долг.
/// </summary>
public sealed class DebtDetailPage : ContentPage
{
    private readonly ApiClient api;
    private readonly Label statusLabel;
    private readonly VerticalStackLayout body;
    /// <summary>
    /// Not readonly because a successful payment replaces it with the server's copy, so IsClosed
    /// and Render read the latest state.
    /// </summary>
    private DebtDto debt;
    /// <summary>
    /// Set only around the network call in PayAsync and checked at its start, so repeated taps are
    /// dropped.
    /// </summary>
    private bool busy;

    public DebtDetailPage(DebtDto debt)
    {
        this.debt = debt;
        api = AppServices.Get<ApiClient>();
        Title = "Долг";
        BackgroundColor = Theme.Background;
        statusLabel = UI.Muted(string.Empty);
        body = new VerticalStackLayout { Spacing = 14 };

        // Row 0 takes all spare height for the scrollable content and row 1 sizes to the status
        // strip, so messages stay visible below the scroll.
        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        root.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 22, 16, 24),
                Spacing = 14,
                Children = { body }
            }
        }, 0, 0);
        root.Add(new VerticalStackLayout
        {
            Children =
            {
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                new Border
                {
                    BackgroundColor = Colors.White,
                    StrokeThickness = 0,
                    Padding = new Thickness(14, 10),
                    Content = statusLabel
                }
            }
        }, 0, 1);
        Content = root;
        // Runs last because Render fills body, which must already exist.
        Render();
    }

    /// <summary>
    /// Either a close time or a balance at or below zero counts as closed; remaining 0 with no
    /// close date still hides the pay button and shows the badge.
    /// </summary>
    private bool IsClosed => debt.ClosedAtUtc.HasValue || debt.RemainingAmount <= 0;

    private void Render()
    {
        // Clearing first lets Render run again after each payment without stacking duplicate
        // cards.
        body.Children.Clear();
        var title = UI.Title(debt.DebtorName);
        title.VerticalOptions = LayoutOptions.Center;
        var header = new HorizontalStackLayout
        {
            Spacing = 12,
            Children =
            {
                new Avatar(debt.DebtorName),
                title
            }
        };
        if (IsClosed)
        {
            header.Children.Add(Badge.Success("Закрыт"));
        }

        // The remaining amount is shown in the danger colour while above zero and in the success
        // colour otherwise.
        var info = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                header,
                InfoRow("Сумма долга", Formats.MoneyText(debt.OriginalAmount)),
                InfoRow("Оплачено", Formats.MoneyText(debt.PaidAmount)),
                InfoRow("Остаток", Formats.MoneyText(debt.RemainingAmount),
                    debt.RemainingAmount > 0 ? Theme.Danger : Theme.Success)
            }
        };
        info.Children.Add(InfoRow("Телефон", string.IsNullOrWhiteSpace(debt.DebtorPhone) ? "—" : debt.DebtorPhone));

        info.Children.Add(InfoRow("Аптека", debt.StoreName));
        // Offsets are converted to device local time and shown day first with a 24-hour clock.
        info.Children.Add(InfoRow("Создан", debt.CreatedAtUtc.LocalDateTime.ToString("dd.MM.yyyy HH:mm")));
        if (debt.ClosedAtUtc.HasValue)
        {
            info.Children.Add(InfoRow("Закрыт", debt.ClosedAtUtc.Value.LocalDateTime.ToString("dd.MM.yyyy HH:mm")));
        }

        body.Children.Add(UI.Card(info));

        // The pay button is added only for open debts; each Render creates a new button, and Clear
        // discards the old one with its handler.
        if (!IsClosed)
        {
            var pay = UI.PrimaryButton("Принять оплату");
            pay.Clicked += async (_, _) => await PayAsync();
            body.Children.Add(pay);
        }
    }

    /// <summary>
    /// The label fills the star column and the value sizes itself on the right in bold, using the
    /// primary text colour unless a colour is passed.
    /// </summary>
    private static View InfoRow(string label, string value, Color? valueColor = null)
    {
        var grid = new Grid
        {
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        grid.Add(UI.Muted(label), 0, 0);
        grid.Add(new Label
        {
            Text = value,
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = valueColor ?? Theme.TextPrimary,
            HorizontalOptions = LayoutOptions.End
        }, 1, 0);
        return grid;
    }

    private async Task PayAsync()
    {
        if (busy) return;
        // The prompt is prefilled with the whole remaining balance in invariant format, e.g.
        // 1250.5 gives "1250.5" and 1250 gives "1250", so accepting it unchanged pays the debt
        // off.
        var answer = await DisplayPromptAsync(
            "Оплата долга",
            "Остаток " + Formats.MoneyText(debt.RemainingAmount) + ". Сумма оплаты:",
            "Принять",
            "Отмена",
            initialValue: debt.RemainingAmount.ToString("0.##", CultureInfo.InvariantCulture),
            keyboard: Keyboard.Numeric);
        // Null means the prompt was cancelled, and nothing is shown.
        if (answer is null) return;
        // Only amounts in (0, remaining] pass; with 300 remaining, 300 is sent while 0 or 300.01
        // is rejected before any request.
        if (!Formats.TryParseDecimal(answer, out var amount) || amount <= 0 || amount > debt.RemainingAmount)
        {
            SetStatus("Сумма не принята: больше нуля и не выше остатка.");
            return;
        }

        // Set only after validation so a rejected entry never locks the page; finally clears it on
        // every exit path.
        busy = true;
        try
        {
            using var response = await api.PostAsJsonRawAsync(
                $"/api/mobile/finance/debts/{debt.Id}/payments",
                new FinancePaymentRequest(amount, null));
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Оплата не принята."));
                return;
            }

            // If the body deserialises to null the old debt stays, but Render still runs and
            // success is still reported.
            var updated = await response.Content.ReadFromJsonAsync<DebtDto>(ApiClient.JsonOptions);
            if (updated is not null)
            {
                debt = updated;
            }

            Render();
            // IsClosed reads the refreshed debt, so a payment that clears the balance reports
            // closure instead of the amount.
            SetStatus(IsClosed ? "Оплата принята. Долг закрыт." : $"Оплата принята: {Formats.MoneyText(amount)}.");
        }
        catch (Exception ex)
        {
            // Failures from the post or the JSON read end here and leave the shown debt as it was.
            SetStatus("Оплата не принята: " + Formats.Friendly(ex));
        }
        finally
        {
            busy = false;
        }
    }

    private void SetStatus(string message)
    {
        statusLabel.Text = message;
    }
}
