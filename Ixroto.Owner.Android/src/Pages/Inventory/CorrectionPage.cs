/*
 * Lets the user find a product in the local catalogue snapshot, open its lots and post a
 * correction for one lot: the change between the entered actual quantity and the lot's current
 * quantity. Search results and the detail card are rebuilt from scratch by RefillResults and
 * RenderDetail whenever the search text, the selection or the snapshot changes, and SelectProduct
 * drives both. AdjustLotAsync gathers the target quantity, a reason and an optional note through
 * dialogs, then posts the change. The busy and pendingAdjust fields let a repeat of an unconfirmed
 * correction send the same sync id.
 */
using System.Net.Http.Json;
using Ixroto.Mobile.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
namespace Ixroto.Owner.Android.Pages.Inventory;

// Изменение остатков: найти товар → выбрать партию → ввести новое фактическое
// количество (разница уходит в реестр остатков через существующий эндпоинт).
public sealed class CorrectionPage : ContentPage
{
    /// <summary>
    /// The search asks for one more match than this so the page can tell when results were cut off.
    /// </summary>
    private const int SearchCap = 20;

    private readonly SessionState session;
    private readonly ApiClient api;
    private readonly SnapshotStore snapshots;

    private readonly Label statusLabel;
    private readonly Entry searchEntry;
    private readonly VerticalStackLayout resultsHost = new() { Spacing = 8 };
    private readonly VerticalStackLayout detailHost = new() { Spacing = 8 };

    /// <summary>
    /// Product whose lots are shown; while null the detail area stays empty.
    /// </summary>
    private ProductDto? selected;
    /// <summary>
    /// True only while a correction is being posted; a lot tap during that time returns at once.
    /// </summary>
    private bool busy;
    /// <summary>
    /// The last attempted lot and change with its sync id, kept while the outcome is unknown (a 5xx
    /// reply or an exception before the post succeeded), so that re-entering the same correction
    /// sends the same id; cleared on success or on a reply below 500.
    /// </summary>
    private (Guid LotId, decimal Delta, Guid SyncId)? pendingAdjust;

    public CorrectionPage()
    {
        session = AppServices.Get<SessionState>();
        api = AppServices.Get<ApiClient>();
        snapshots = AppServices.Get<SnapshotStore>();

        Title = "Коррекция остатков";
        BackgroundColor = Theme.Background;

        statusLabel = UI.Muted("Готово.");
        var searchBar = UI.SearchBar("Поиск: название, штрихкод или SKU", out searchEntry);
        // Every keystroke rebuilds the result list.
        searchEntry.TextChanged += (_, _) => RefillResults();
        var barcodeButton = UI.IconButton("\uF206", Colors.White, Theme.Primary);
        // A scanned code that matches one product selects it directly; otherwise the code goes
        // into the search field, whose TextChanged handler runs the search.
        barcodeButton.Clicked += async (_, _) =>
            await Pos.ScannerPage.ShowAsync(this, barcode =>
            {
                var hit = snapshots.FindOne(barcode);
                if (hit != null)
                {
                    SelectProduct(hit);
                }
                else
                {
                    searchEntry.Text = barcode;
                }
            });

        var searchRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
        };
        searchRow.Add(searchBar, 0, 0);
        searchRow.Add(barcodeButton, 1, 0);

        var searchCard = new VerticalStackLayout { Spacing = 10 };
        searchCard.Children.Add(UI.TitleWithIcon("\uE429", Theme.AccentAmber, Theme.AccentAmberSoft, "Товар"));
        searchCard.Children.Add(UI.Muted("Найдите товар, затем выберите партию и укажите фактическое количество."));
        searchCard.Children.Add(searchRow);
        searchCard.Children.Add(resultsHost);

        var scroll = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 22, 16, 24),
                Spacing = 14,
                Children = { UI.Card(searchCard), detailHost },
            },
        };

        var layout = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
        };
        layout.Add(scroll, 0, 0);
        layout.Add(
            new VerticalStackLayout
            {
                Children = { new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") }, new Border { BackgroundColor = Colors.White, StrokeThickness = 0, Padding = new Thickness(14, 10), Content = statusLabel } },
            },
            0, 1);
        Content = layout;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The cached snapshot is loaded before rendering, so both lists reflect it when the page
        // reappears.
        snapshots.TryLoadCached();
        RefillResults();
        RenderDetail();
    }

    private void RefillResults()
    {
        resultsHost.Children.Clear();
        // An empty catalogue gets its own message, distinct from a query with no matches.
        if (snapshots.Products.Count == 0)
        {
            resultsHost.Children.Add(new EmptyStateView("\uE1A1", "Товары не загружены. Обновите справочник в разделе Склад."));
            return;
        }
        // Example: with a cap of 20 up to 21 matches are fetched; if 21 come back, 20 are listed
        // and the hint below is added.
        var matches = snapshots.Search(searchEntry.Text, SearchCap + 1).ToList();
        var shown = matches.Take(SearchCap).ToList();
        if (shown.Count == 0)
        {
            resultsHost.Children.Add(UI.Muted("Ничего не найдено. Измените запрос."));
            return;
        }
        foreach (var product in shown)
        {
            var item = product;
            var stock = snapshots.StockBase(product.Id);
            resultsHost.Children.Add(new ListRow(
                product.NameRu,
                string.IsNullOrWhiteSpace(product.Barcode) ? "Штрихкод не указан" : product.Barcode,
                selected?.Id == product.Id ? Theme.Primary : null,
                $"{stock:0.###}",
                null,
                onTap: () => SelectProduct(item)));
        }
        if (matches.Count > SearchCap)
        {
            resultsHost.Children.Add(UI.Muted($"Показаны первые {SearchCap}. Уточните поиск."));
        }
    }

    private void SelectProduct(ProductDto product)
    {
        selected = product;
        // Results are redrawn so the highlight moves to the new product.
        RefillResults();
        RenderDetail();
        SetStatus($"Выбран товар: {product.NameRu}.");
    }

    private void RenderDetail()
    {
        detailHost.Children.Clear();
        if (selected == null)
        {
            return;
        }

        var card = new VerticalStackLayout { Spacing = 10 };
        card.Children.Add(UI.Title(selected.NameRu));
        var stock = snapshots.StockBase(selected.Id);
        card.Children.Add(UI.Muted($"Текущий остаток: {stock:0.###} (базовых единиц). Нажмите на партию, чтобы указать фактическое количество."));

        var lots = snapshots.LotsFor(selected.Id);
        if (lots.Count == 0)
        {
            card.Children.Add(new EmptyStateView("\uE1A1", "Партии не найдены. Обновите справочник или проведите приёмку."));
        }
        else
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            foreach (var lot in lots)
            {
                var l = lot;
                // The comparison is strict, so a lot whose expiration date is today is not shown
                // as expired.
                var expired = lot.ExpirationDate < today;
                card.Children.Add(new ListRow(
                    "Партия " + lot.BatchNumber,
                    $"до {lot.ExpirationDate:yyyy-MM-dd}",
                    expired ? Theme.Danger : Theme.Primary,
                    $"{lot.QuantityBase:0.###}",
                    expired ? Theme.Danger : Theme.TextPrimary,
                    onTap: () => AdjustLotAsync(l)));
            }
        }
        detailHost.Children.Add(UI.Card(card));
    }

    private async Task AdjustLotAsync(LotDto lot)
    {
        if (busy)
        {
            return;
        }

        // The prompt is prefilled with the current quantity in invariant format (dot separator, at
        // most three decimals); a null result means the user cancelled.
        var input = await DisplayPromptAsync(
            "Новое количество",
            $"Партия {lot.BatchNumber}: сейчас {lot.QuantityBase:0.###}",
            "Далее", "Отмена",
            keyboard: Keyboard.Numeric,
            initialValue: lot.QuantityBase.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        if (input == null)
        {
            return;
        }
        // Negative targets are rejected, while zero is accepted and empties the lot.
        if (!Formats.TryParseDecimal(input, out var target) || target < 0)
        {
            SetStatus("Количество не принято.");
            return;
        }

        // The change is what gets sent, not the target. Example: a lot at 12.5 with a target of 10
        // gives -2.5.
        var delta = target - lot.QuantityBase;
        if (delta == 0)
        {
            SetStatus("Количество не изменилось.");
            return;
        }

        var reasonChoice = await DisplayActionSheet("Причина коррекции", "Отмена", null, "Пересчёт", "Порча", "Списание", "Другое");
        // Cancelling or dismissing the sheet ends the flow without a message.
        if (string.IsNullOrWhiteSpace(reasonChoice) || reasonChoice == "Отмена")
        {
            return;
        }
        string? note;
        // For this choice a non-empty note is required; for the other reasons, skipping the note
        // leaves the reason as the bare choice.
        if (reasonChoice == "Другое")
        {
            note = await DisplayPromptAsync("Причина", "Опишите причину коррекции", "Сохранить", "Отмена");
            if (string.IsNullOrWhiteSpace(note))
            {
                return;
            }
        }
        else
        {
            note = await DisplayPromptAsync("Комментарий", "Необязательно", "Сохранить", "Пропустить");
        }
        // Example: choice "Порча" with note " разбита упаковка " becomes "Порча: разбита
        // упаковка".
        var reason = string.IsNullOrWhiteSpace(note) ? reasonChoice : reasonChoice + ": " + note.Trim();

        // Login is checked only after the dialogs, just before anything is sent.
        if (session.StoreId == Guid.Empty || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            SetStatus("Сначала войдите в IXROTO.");
            return;
        }

        busy = true;
        var posted = false;
        try
        {
            // The id is reused only when both the lot and the change match the pending entry.
            // Example: -2.5 on lot A gets a 503 reply, and a retry of -2.5 on A sends the same id;
            // entering -3 instead gets a new id and replaces the pending entry.
            var syncId = pendingAdjust is { LotId: var pendingLot, Delta: var pendingDelta, SyncId: var pendingId }
                         && pendingLot == lot.Id && pendingDelta == delta
                ? pendingId
                : Guid.NewGuid();
            pendingAdjust = (lot.Id, delta, syncId);
            var request = new InventoryAdjustRequest(session.StoreId, lot.ProductId, lot.Id, delta, "Correction", reason, syncId);
            using var response = await api.PostAsJsonRawAsync("/api/mobile/inventory/adjust", request);
            if (!response.IsSuccessStatusCode)
            {
                // Below 500 the server answered and rejected the request, so the pending id is
                // dropped; a 5xx reply keeps it for the retry.
                if ((int)response.StatusCode < 500)
                {
                    pendingAdjust = null;
                }
                var text = await Formats.ReadErrorAsync(response, "Коррекция не проведена.");
                SetStatus(text);
                return;
            }
            // Cleared as soon as the post succeeds, so an exception while parsing or refreshing
            // cannot make a later correction reuse this id.
            pendingAdjust = null;
            posted = true;
            var result = await response.Content.ReadFromJsonAsync<InventoryAdjustResult>(ApiClient.JsonOptions);
            // The server's message is preferred; the fallback shows a signed change such as +2 or
            // -2.5.
            SetStatus(result?.Message ?? $"Коррекция проведена: {delta:+0.###;-0.###}. Обновляем справочник...");
            // The snapshot is refreshed so the lot quantities and the product stock include the
            // correction before both lists are redrawn.
            await snapshots.RefreshAsync();
            RefillResults();
            RenderDetail();
        }
        catch (Exception ex)
        {
            // An exception after the server accepted the correction (parsing or the refresh) is
            // reported as an applied correction with a stale catalogue; any other exception is
            // reported as a lost connection and the pending id stays set.
            if (posted)
            {
                SetStatus($"Коррекция проведена: {delta:+0.###;-0.###}, но справочник не обновлён. Обновите его перед следующей коррекцией. " + Formats.Friendly(ex));
                return;
            }
            SetStatus("Нет связи с сервером — коррекция доступна только онлайн. " + Formats.Friendly(ex));
        }
        finally
        {
            // Reset on every exit from the try, including the early return on an error reply and
            // any exception.
            busy = false;
        }
    }

    private void SetStatus(string message) => statusLabel.Text = message;
}
