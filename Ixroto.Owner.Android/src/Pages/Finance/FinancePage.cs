/*
 * Builds the owner's finance screen from three parts: a summary of debts and manual income and
 * expense, a profit-and-loss card, and one of three switchable lists (customer debts, supplier
 * payables, manual entries). LoadAsync places the hosts in the page body, then awaits the summary,
 * the period's sales and the active list, one after another. Each load goes through a cache-aware
 * loader. The summary and sales renderers store their latest responses in shared fields, and both
 * call UpdatePnl, so the card is rebuilt from the newest pair. Create, pay and delete actions post
 * to the server and then reload the active list with the cache skipped.
 */
using System.Net.Http.Json;

namespace Ixroto.Owner.Android.Pages.Finance;

/// <summary>
/// Долги, поставщики и учёт расходов/доходов. Секции привязаны к периоду и
/// работают офлайн с последним ответом.
/// </summary>
public sealed partial class FinancePage : OwnerSectionPage
{
    /// <summary>
    /// Each host is reused across reloads. The renderers clear and refill its children rather than
    /// replacing the host itself.
    /// </summary>
    private readonly VerticalStackLayout summaryHost = new() { Spacing = 8 };
    private readonly VerticalStackLayout pnlHost = new() { Spacing = 8 };
    private readonly VerticalStackLayout contentHost = new() { Spacing = 8 };

    // debts | payables | entries
    private string segment = "debts";
    /// <summary>
    /// Selects both the debts path and its cache key, so the open-only list and the all-debts list
    /// are cached under separate keys and never overwrite each other.
    /// </summary>
    private bool includeClosed;

    // Для расчёта прибыли и убытков по последним срезам с сервера.
    private FinanceSummaryDto? lastSummary;
    /// <summary>
    /// Kept next to lastSummary so UpdatePnl can rebuild from whichever response arrived last. The
    /// P&amp;L card stays empty while this is null.
    /// </summary>
    private MobileSalesResponse? lastSales;

    /// <summary>
    /// The title goes to the base page, and the Shell navigation bar is hidden for this page.
    /// </summary>
    public FinancePage() : base("Финансы") => Shell.SetNavBarIsVisible(this, false);

    /// <summary>
    /// The hosts are added before any await, so every renderer fills a container that is already
    /// placed. The three loads run in sequence, not in parallel.
    /// </summary>
    protected override async Task LoadAsync(bool useCacheFirst)
    {
        BeginRestyledSection("Долги, поставщики и учёт расходов");
        body.Children.Add(summaryHost);
        // P&L сразу под сводкой, перед переключателем разделов.
        body.Children.Add(pnlHost);
        body.Children.Add(SegmentButtons());
        body.Children.Add(contentHost);

        // The summary is loaded first, so its manual income and expense are normally already in
        // lastSummary when the sales response triggers UpdatePnl.
        await LoadEndpointAsync<FinanceSummaryDto>("/api/mobile/finance/summary", "finance_summary", RenderSummary, useCacheFirst);
        // Both the URL and the cache key include the period, so switching period never shows
        // another period's cached sales.
        await LoadEndpointAsync<MobileSalesResponse>($"/api/mobile/owner/sales?period={OwnerState.Period}", $"owner_sales_{OwnerState.Period}", RenderPnlSales, useCacheFirst);
        await LoadSegmentAsync(useCacheFirst);
    }

    private void RenderSummary(FinanceSummaryDto summary)
    {
        // Stored and pushed into the P&L before the tiles are rebuilt. This way the card picks up
        // the new manual figures even if sales were rendered earlier.
        lastSummary = summary;
        UpdatePnl();

        summaryHost.Children.Clear();
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        // A debt tile gets the danger or warning colour only when its total is above zero. A total
        // of zero or less passes null for the colour.
        grid.Add(new MetricTile("Долги клиентов", Formats.MoneyText(summary.CustomerDebtTotal),
            summary.CustomerDebtTotal > 0 ? Theme.Danger : null,
            icon: "\uE7FD", accent: Theme.AccentRose, accentSoft: Theme.AccentRoseSoft), 0, 0);
        grid.Add(new MetricTile("Долги поставщикам", Formats.MoneyText(summary.SupplierDebtTotal),
            summary.SupplierDebtTotal > 0 ? Theme.Warning : null,
            icon: "\uE558", accent: Theme.AccentIndigo, accentSoft: Theme.AccentIndigoSoft), 1, 0);
        summaryHost.Children.Add(grid);

        var finance = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        finance.Add(new MetricTile("Доход вручную", Formats.MoneyText(summary.ManualIncome),
            summary.ManualIncome > 0 ? Theme.Success : null,
            icon: "\uE2EB", accent: Theme.AccentEmerald, accentSoft: Theme.AccentEmeraldSoft), 0, 0);
        // Unlike the income tile, the expense tile never passes a value colour, whatever the
        // amount.
        finance.Add(new MetricTile("Расходы", Formats.MoneyText(summary.ManualExpense),
            icon: "\uEF63", accent: Theme.AccentAmber, accentSoft: Theme.AccentAmberSoft), 1, 0);
        summaryHost.Children.Add(finance);
    }

    // ── P&L ────────────────────────────────────────────────────────

    private void RenderPnlSales(MobileSalesResponse sales)
    {
        lastSales = sales;
        UpdatePnl();
    }

    /// <summary>Перерисовывает блок P&L из последних срезов продаж и финансовой сводки.</summary>
    private void UpdatePnl()
    {
        // Cleared first so a stale card never survives a redraw. With no sales response yet, the
        // block is left empty instead of showing a partial estimate.
        pnlHost.Children.Clear();
        if (lastSales is null)
        {
            return;
        }

        var revenue = lastSales.Metrics.Revenue;
        var estimatedProfit = lastSales.Metrics.EstimatedProfit;
        // A missing summary counts as zero income and zero expense, so the card can appear with
        // sales alone. Example: profit 1000, income 200 and expense 500 give net 1000 + 200 − 500
        // = 700. Without a summary, net equals the profit, 1000.
        var manualIncome = lastSummary?.ManualIncome ?? 0m;
        var manualExpense = lastSummary?.ManualExpense ?? 0m;
        var net = estimatedProfit + manualIncome - manualExpense;

        var content = new VerticalStackLayout { Spacing = 10 };
        content.Children.Add(UI.TitleWithIcon("\uE8E5", Theme.AccentEmerald, Theme.AccentEmeraldSoft,
            "Прибыль и убытки (период)"));
        content.Children.Add(UI.Muted(
            $"Оценка за {Formats.PeriodTitle(OwnerState.Period).ToLowerInvariant()}: прибыль с продаж " +
            "плюс ручной учёт доходов и расходов."));

        // Revenue is shown for context only. It does not enter net; only the estimated profit
        // does.
        content.Children.Add(PnlRow("Выручка (продажи)", Formats.MoneyText(revenue)));
        content.Children.Add(PnlRow("Прибыль с продаж (оценка)", Formats.MoneyText(estimatedProfit),
            estimatedProfit >= 0 ? Theme.Success : Theme.Danger));
        // The "+" and "−" prefixes and the fixed colours show each row's role in net. They do not
        // reflect the sign of the value passed to MoneyText.
        content.Children.Add(PnlRow("Доход вручную", "+" + Formats.MoneyText(manualIncome), Theme.Success));
        content.Children.Add(PnlRow("Расходы вручную", "−" + Formats.MoneyText(manualExpense), Theme.Danger));
        content.Children.Add(new BoxView { HeightRequest = 1, BackgroundColor = Theme.BorderSoft });
        content.Children.Add(PnlRow("Итог (оценка)", Formats.MoneyText(net),
            net >= 0 ? Theme.Success : Theme.Danger));

        pnlHost.Children.Add(UI.Card(content));
    }

    /// <summary>
    /// The label column takes the spare width, and the value column sizes to its text, aligned
    /// right. A null colour falls back to the primary text colour.
    /// </summary>
    private static View PnlRow(string label, string value, Color? valueColor = null)
    {
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10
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

    /// <summary>
    /// Three equal columns. The value strings must match the cases in LoadSegmentAsync, where any
    /// unmatched value falls to the debts branch.
    /// </summary>
    private View SegmentButtons()
    {
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        grid.Add(SegmentButton("Долги", "debts"), 0, 0);
        grid.Add(SegmentButton("Поставщикам", "payables"), 1, 0);
        grid.Add(SegmentButton("Расходы", "entries"), 2, 0);
        return grid;
    }

    private Button SegmentButton(string text, string value)
    {
        // The primary style is chosen once, when the button is built. The highlight moves only
        // because the click handler's LoadAsync builds a new row of buttons.
        var button = segment == value ? UI.PrimaryButton(text) : UI.SoftButton(text);
        button.HeightRequest = 44;
        button.FontSize = 13;
        button.Padding = new Thickness(2, 0);
        button.Clicked += async (_, _) =>
        {
            segment = value;
            // Reloads the whole page with the cache first, so the summary and P&L are redrawn too.
            // The new segment shows at once if a cached copy exists.
            await LoadAsync(true);
        };
        return button;
    }

    private async Task LoadSegmentAsync(bool useCacheFirst)
    {
        // Each branch has its own cache key, so lists of different kinds never share cached JSON.
        switch (segment)
        {
            case "payables":
                await LoadListAsync<List<PayableDto>>(
                    "/api/mobile/finance/payables", "finance_payables", RenderPayables, useCacheFirst);
                break;
            case "entries":
                // Maps the owner period to a day count: "today" → 1 and "30d" → 30; any other
                // value gives 7. The cache key uses the period string, so "7d" and an unknown
                // period are cached apart even though both send days=7.
                var days = OwnerState.Period switch { "today" => 1, "30d" => 30, _ => 7 };
                await LoadListAsync<List<FinanceEntryDto>>(
                    $"/api/mobile/finance/entries?days={days}", $"finance_entries_{OwnerState.Period}", RenderEntries, useCacheFirst);
                break;
            default:
                // Open debts only unless includeClosed is set, in which case the server is asked
                // to include closed ones.
                var path = includeClosed ? "/api/mobile/finance/debts?includeClosed=true" : "/api/mobile/finance/debts";
                await LoadListAsync<List<DebtDto>>(
                    path, includeClosed ? "finance_debts_all" : "finance_debts", RenderDebts, useCacheFirst);
                break;
        }
    }

    /// <summary>Загружает список: кэш → сеть → при отказе снова кэш.</summary>
    private async Task LoadListAsync<T>(string path, string cacheKey, Action<T> render, bool useCacheFirst)
    {
        // The skeleton is shown only when nothing is cached for this key. With a cached copy, the
        // area is left blank until the cache render just below.
        contentHost.Children.Clear();
        if (string.IsNullOrWhiteSpace(localStore.GetCache(cacheKey)))
        {
            contentHost.Children.Add(SkeletonView.SkeletonList(4));
        }

        var rendered = false;
        // Every render goes through this wrapper. It records that something was shown, and it
        // clears the area first, so the skeleton or the previous list is replaced, not appended
        // to.
        void renderTracked(T value)
        {
            rendered = true;
            contentHost.Children.Clear();
            render(value);
        }
        // With cache first, a cached list is drawn at once. On a cache-only pass the method stops
        // there and never touches the network.
        if (useCacheFirst && TryRenderCache<T>(cacheKey, renderTracked))
        {
            if (CacheOnlyPass)
            {
                SetStatus("Показаны сохранённые данные.");
                return;
            }
            SetStatus("Показаны сохранённые данные. Обновляем...");
        }

        try
        {
            using var request = api.AuthorizedRequest(HttpMethod.Get, path);
            using var response = await ApiClient.Http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                // Deserialization runs on a pool thread, keeping large bodies off the UI thread.
                // Rendering happens after the await.
                var value = await Task.Run(() =>
                    System.Text.Json.JsonSerializer.Deserialize<T>(json, ApiClient.JsonOptions));
                // Cached only once it has deserialized, so a body that fails to parse leaves the
                // earlier copy for the cache reads.
                localStore.SetCache(cacheKey, json);
                // A body that deserializes to null is still cached but draws nothing. Any earlier
                // cache render stays on screen; otherwise the retry view below takes over.
                if (value is not null)
                {
                    renderTracked(value);
                    SetStatus("Данные обновлены.");
                    MarkNetworkSuccess();
                }
            }
            else if (!rendered && !TryRenderCache<T>(cacheKey, renderTracked))
            {
                // Reached on an HTTP error only when nothing was shown yet and the cache render
                // also found nothing usable. The server's error text, or the default, becomes the
                // status.
                var message = await Formats.ReadErrorAsync(response, "Не удалось загрузить данные.");
                SetStatus(message);
            }
            else
            {
                // Either a cached list was already drawn, or the fallback cache render in the
                // condition above just drew one.
                SetStatus("Не удалось обновить — показаны сохранённые данные.");
            }
        }
        catch (Exception)
        {
            // Any exception, including a network fault or a body that fails to deserialize, takes
            // the same fallback: render from the cache if nothing is on screen yet.
            if (!rendered && !TryRenderCache<T>(cacheKey, renderTracked))
            {
                SetStatus("Нет связи с сервером. Проверьте подключение.");
            }
            else
            {
                SetStatus("Нет связи — показаны сохранённые данные.");
            }
        }

        // Если список так и не показан, заглушка загрузки заменяется
        // сообщением с кнопкой повтора.
        if (!rendered)
        {
            // Retry calls LoadAsync with the cache off, forcing a network attempt for the whole
            // page, not just this list.
            contentHost.Children.Clear();
            contentHost.Children.Add(new EmptyStateView("\uE627",
                "Не удалось загрузить данные. Проверьте подключение.",
                "Повторить", () => _ = LoadAsync(false), Theme.AccentRose, Theme.AccentRoseSoft));
        }
    }

    /// <summary>
    /// Prompts for the name, an optional phone and the amount, in that order. Cancelling the name
    /// or amount aborts. Cancelling the phone prompt only skips it, because a null or blank phone
    /// is sent as null.
    /// </summary>
    private async Task CreateDebtAsync()
    {
        var name = await DisplayPromptAsync("Новый долг", "Имя должника",
            accept: "Далее", cancel: "Отмена");
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var phone = await DisplayPromptAsync("Новый долг", "Телефон (необязательно)",
            keyboard: Keyboard.Telephone, accept: "Далее", cancel: "Пропустить");
        var amountText = await DisplayPromptAsync("Новый долг", "Сумма долга TJS",
            keyboard: Keyboard.Numeric, accept: "Сохранить", cancel: "Отмена");
        if (amountText is null)
        {
            return;
        }
        // Rejects text that does not parse, and any amount of zero or below, such as "0" or "-5".
        if (!Formats.TryParseDecimal(amountText, out var amount) || amount <= 0)
        {
            SetStatus("Сумма не принята.");
            return;
        }

        try
        {
            var request = new DebtCreateRequest(
                session.StoreId, name.Trim(), string.IsNullOrWhiteSpace(phone) ? null : phone.Trim(), amount);
            using var response = await api.PostAsJsonRawAsync("/api/mobile/finance/debts", request);
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Долг не добавлен."));
                return;
            }
            SetStatus($"Долг добавлен: {name.Trim()}.");
            // Only the active list is reloaded, bypassing the cache. The summary tiles and P&L are
            // not refreshed here.
            await LoadSegmentAsync(false);
        }
        catch (Exception ex)
        {
            SetStatus("Долг не добавлен: " + Formats.Friendly(ex));
        }
    }

    /// <summary>
    /// Rows are sorted newest first by creation time. A payable with a remaining amount of zero or
    /// less counts as closed: it shows a badge instead of an amount, and tapping it only reports
    /// that it is closed.
    /// </summary>
    private void RenderPayables(List<PayableDto> payables)
    {
        if (payables.Count == 0)
        {
            contentHost.Children.Add(new EmptyStateView("\uE558", "Нет долгов поставщикам."));
            return;
        }

        foreach (var payable in payables.OrderByDescending(x => x.CreatedAtUtc))
        {
            var closed = payable.RemainingAmount <= 0;
            contentHost.Children.Add(new ListRow(
                title: payable.SupplierName,
                subtitle: $"{payable.StoreName} · {payable.CreatedAtUtc.LocalDateTime:dd.MM.yyyy}",
                trailing: closed ? null : Formats.MoneyText(payable.RemainingAmount),
                trailingColor: Theme.AccentAmber,
                badge: closed ? Badge.Success("Закрыт") : null,
                underline: false,
                onTap: () => _ = PayPayableAsync(payable),
                leading: new Avatar(payable.SupplierName, 40)));
        }
    }

    private async Task PayPayableAsync(PayableDto payable)
    {
        // Checked again here because every row is tappable, closed ones included.
        if (payable.RemainingAmount <= 0)
        {
            SetStatus("Долг поставщику уже закрыт.");
            return;
        }

        var amountText = await DisplayPromptAsync("Оплата поставщику", $"{payable.SupplierName}. Остаток {Formats.MoneyText(payable.RemainingAmount)}. Сумма оплаты:",
            keyboard: Keyboard.Numeric, accept: "Оплатить", cancel: "Отмена");
        if (amountText is null)
        {
            return;
        }
        // The amount must be above zero and no higher than the remaining balance. With 300
        // remaining, 300 is accepted, while 300.01 and 0 are rejected. The balance used is the one
        // from the last loaded list.
        if (!Formats.TryParseDecimal(amountText, out var amount) || amount <= 0 || amount > payable.RemainingAmount)
        {
            SetStatus("Сумма не принята: больше нуля и не выше остатка.");
            return;
        }

        try
        {
            // The payment targets the payable by id. After success, the list is reloaded from the
            // network, so the row shows the server's new remainder.
            using var response = await api.PostAsJsonRawAsync(
                $"/api/mobile/finance/payables/{payable.Id}/payments",
                new FinancePaymentRequest(amount));
            if (!response.IsSuccessStatusCode)
            {
                var reason = await Formats.ReadErrorAsync(response, "Оплата не принята.");
                SetStatus(reason);
                return;
            }
            SetStatus($"Оплата принята: {Formats.MoneyText(amount)} — {payable.SupplierName}.");
            await LoadSegmentAsync(false);
        }
        catch (Exception ex)
        {
            SetStatus("Оплата не принята: " + Formats.Friendly(ex));
        }
    }

    private void RenderEntries(List<FinanceEntryDto> entries)
    {
        // Кнопки периода и добавление доступны даже при пустом списке.
        contentHost.Children.Add(PeriodButtons());
        // The add button is rebuilt with every render, so each list draw wires a fresh handler to
        // a new button.
        var addButton = UI.PrimaryButton("+ Добавить");
        addButton.Clicked += async (_, _) => await CreateEntryAsync();
        contentHost.Children.Add(addButton);

        if (entries.Count == 0)
        {
            contentHost.Children.Add(new EmptyStateView("\uEF6E", "Нет записей за период."));
            return;
        }

        // Sorted newest first by occurrence time. Kind is compared to "Expense" ignoring case; any
        // other kind, including an unknown one, is shown as income.
        foreach (var entry in entries.OrderByDescending(x => x.OccurredAtUtc))
        {
            var isExpense = string.Equals(entry.Kind, "Expense", StringComparison.OrdinalIgnoreCase);
            var deleteButton = UI.GhostCloseButton();
            // Each delete handler captures its own entry, so the confirmation text and the DELETE
            // request both use that entry.
            deleteButton.Clicked += async (_, _) => await DeleteEntryAsync(entry);
            var trailing = new HorizontalStackLayout { Spacing = 6, VerticalOptions = LayoutOptions.Center };
            trailing.Children.Add(new Label
            {
                Text = (isExpense ? "−" : "+") + Formats.MoneyText(entry.Amount),
                FontAttributes = FontAttributes.Bold,
                FontSize = 15,
                TextColor = isExpense ? Theme.Danger : Theme.Success,
                VerticalOptions = LayoutOptions.Center
            });
            trailing.Children.Add(deleteButton);

            var occurred = entry.OccurredAtUtc.LocalDateTime.ToString("dd.MM.yyyy");
            View leading = isExpense
                ? new IconChip("\uEF63", Theme.AccentAmber, Theme.AccentAmberSoft)
                : new IconChip("\uE2EB", Theme.AccentEmerald, Theme.AccentEmeraldSoft);
            // The amount label and the delete button are passed together through the badge slot,
            // so they sit at the row's trailing edge.
            contentHost.Children.Add(new ListRow(
                title: entry.Category,
                subtitle: string.IsNullOrWhiteSpace(entry.Note) ? occurred : $"{entry.Note} · {occurred}",
                underline: false,
                badge: trailing,
                leading: leading));
        }
    }

    private async Task CreateEntryAsync()
    {
        // The result is checked against the cancel label as well as for blank, because the action
        // sheet returns the text of the button chosen.
        var kind = await DisplayActionSheet("Тип записи", "Отмена", null, "Расход", "Доход");
        if (string.IsNullOrWhiteSpace(kind) || kind == "Отмена")
        {
            return;
        }

        var category = await DisplayActionSheet(
            "Категория", "Отмена", null, "Аренда", "Зарплата", "Коммунальные", "Закупка", "Прочее", "Другое");
        if (string.IsNullOrWhiteSpace(category) || category == "Отмена")
        {
            return;
        }
        // "Другое" replaces the preset with a free-text category. Blank or cancelled input aborts
        // the whole entry.
        if (category == "Другое")
        {
            category = await DisplayPromptAsync("Категория", "Название категории",
                accept: "Далее", cancel: "Отмена");
            if (string.IsNullOrWhiteSpace(category))
            {
                return;
            }
        }

        var amountText = await DisplayPromptAsync("Сумма", $"{kind}: {category}, TJS",
            keyboard: Keyboard.Numeric, accept: "Далее", cancel: "Отмена");
        if (amountText is null)
        {
            return;
        }
        if (!Formats.TryParseDecimal(amountText, out var amount) || amount <= 0)
        {
            SetStatus("Сумма не принята.");
            return;
        }

        // The note is optional: cancelling or leaving it blank sends null.
        var note = await DisplayPromptAsync("Заметка", "Комментарий (необязательно)",
            accept: "Сохранить", cancel: "Пропустить");

        try
        {
            // The Russian label is mapped to the server's kind: "Расход" becomes "Expense", and
            // the only other sheet option, "Доход", becomes "Income".
            var request = new FinanceEntryCreateRequest(
                session.StoreId,
                kind == "Расход" ? "Expense" : "Income",
                category.Trim(), amount,
                string.IsNullOrWhiteSpace(note) ? null : note.Trim());
            using var response = await api.PostAsJsonRawAsync("/api/mobile/finance/entries", request);
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Запись не добавлена."));
                return;
            }
            SetStatus($"Запись добавлена: {category.Trim()}.");
            // Reloads the active list from the network. The summary tiles and P&L keep their
            // previous totals.
            await LoadSegmentAsync(false);
        }
        catch (Exception ex)
        {
            SetStatus("Запись не добавлена: " + Formats.Friendly(ex));
        }
    }

    private async Task DeleteEntryAsync(FinanceEntryDto entry)
    {
        // Nothing is sent unless the user confirms in the dialog.
        if (!await DisplayAlert("Удалить запись", $"{entry.Category} · {Formats.MoneyText(entry.Amount)}?", "Удалить", "Отмена"))
        {
            return;
        }

        try
        {
            // A raw authorized request is used because this DELETE carries no JSON body. On
            // success, only the active list reloads, skipping the cache.
            using var request = api.AuthorizedRequest(HttpMethod.Delete, $"/api/mobile/finance/entries/{entry.Id}");
            using var response = await ApiClient.Http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Запись не удалена."));
                return;
            }
            SetStatus("Запись удалена.");
            await LoadSegmentAsync(false);
        }
        catch (Exception ex)
        {
            SetStatus("Запись не удалена: " + Formats.Friendly(ex));
        }
    }

}
