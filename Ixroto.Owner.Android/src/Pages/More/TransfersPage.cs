/*
 * Shows the current store's transfers, lets the owner build a request to another enabled point,
 * and lets the receiving store accept or reject pending inbound requests. LoadAsync adds two hosts
 * to the page body. draftHost is redrawn by RenderDraft from the draft target fields and
 * draftLines. listHost is filled by LoadListAsync from the server or from the "transfers" cache.
 * StartDraftAsync picks the target, AddDraftLineAsync appends lines chosen in the product picker,
 * and SendDraftAsync posts them, clears the draft and reloads the list; ShowTransferAsync opens a
 * sheet whose buttons call ResolveAsync.
 */
using System.Net.Http;
using System.Text.Json;
using Ixroto.Domain;
using Ixroto.Owner.Android.Pages.Inventory;

namespace Ixroto.Owner.Android.Pages.More;

/// <summary>
/// The store-to-store transfer protocol on the phone. The owner requests goods
/// from another point of sale or warehouse (a draft, then "Отправить"); the receiving point sees an
/// inbound request and ACCEPTs (goods are credited to this store) or REJECTs.
/// </summary>
public sealed class TransfersPage : OwnerSectionPage
{
    /// <summary>
    /// Product catalog and stock snapshot, used to name lines and to show current stock in the
    /// quantity prompt; LoadAsync loads it from cache before anything is drawn.
    /// </summary>
    private readonly SnapshotStore snapshots;
    private readonly VerticalStackLayout draftHost = new() { Spacing = 8 };
    private readonly VerticalStackLayout listHost = new() { Spacing = 8 };
    /// <summary>
    /// Guid.Empty means no draft is open: RenderDraft draws nothing and SendDraftAsync returns
    /// early, so each path that ends a draft resets this together with the name and the lines.
    /// </summary>
    private Guid draftTargetId;
    private string? draftTargetName;
    private readonly List<DraftLine> draftLines = [];
    /// <summary>
    /// Blocks a second send tap while a post is in flight; the finally block resets it, so a failed
    /// send can be tried again.
    /// </summary>
    private bool sendingDraft;

    public TransfersPage() : base("Перемещения")
    {
        snapshots = AppServices.Get<SnapshotStore>();
    }

    /// <summary>
    /// Back first closes an open bottom sheet, and only when no sheet was dismissed does normal
    /// page navigation run.
    /// </summary>
    protected override bool OnBackButtonPressed() => BottomSheet.TryDismissCurrent() || base.OnBackButtonPressed();

    protected override async Task LoadAsync(bool useCacheFirst)
    {
        snapshots.TryLoadCached();
        BeginRestyledSection("Товары между аптеками и складами");
        // The draft card sits above the list; both hosts are refilled in place later rather than
        // re-added.
        body.Children.Add(draftHost);
        body.Children.Add(listHost);
        RenderDraft();
        await LoadListAsync(useCacheFirst);
    }

    private async Task LoadListAsync(bool useCacheFirst)
    {
        listHost.Children.Clear();
        // The skeleton appears only when no cached list exists, because otherwise a cached render
        // replaces it at once.
        if (string.IsNullOrWhiteSpace(localStore.GetCache("transfers")))
            listHost.Children.Add(SkeletonView.SkeletonList(4));
        var rendered = false;
        // Sets rendered so the failure paths below know a list is already on screen, and clears
        // the host first so a fresh server result replaces a cached one instead of being appended.
        void RenderCached(List<TransferRow>? value) { rendered = true; listHost.Children.Clear(); RenderTransfers(value); }
        // Cache-first shows the saved list immediately and still goes on to request fresh data.
        if (useCacheFirst && TryRenderCache<List<TransferRow>>("transfers", RenderCached))
            SetStatus("Показаны сохранённые данные. Обновляем...");

        try
        {
            using var request = api.AuthorizedRequest(HttpMethod.Get, "/api/erp/transfers");
            using var response = await ApiClient.Http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                var text = await response.Content.ReadAsStringAsync();
                var transfers = JsonSerializer.Deserialize<List<TransferRow>>(text, ApiClient.JsonOptions);
                // Cached once it has deserialized, so the next cache-first or offline open can show
                // exactly this list, and a body that fails to parse leaves the earlier copy.
                localStore.SetCache("transfers", text);
                // A body of JSON null deserializes to null, so nothing is drawn from it and,
                // unless the cache was drawn earlier, the empty state below appears.
                if (transfers is not null)
                {
                    RenderCached(transfers);
                    SetStatus("Данные обновлены.");
                }
            }
            else if (rendered || TryRenderCache<List<TransferRow>>("transfers", RenderCached))
                SetStatus("Не удалось обновить — показаны сохранённые данные.");
            else
                SetStatus(await Formats.ReadErrorAsync(response, "Не удалось загрузить перемещения."));
        }
        catch (Exception)
        {
            if (rendered || TryRenderCache<List<TransferRow>>("transfers", RenderCached))
                SetStatus("Нет связи — показаны сохранённые данные.");
            else
                SetStatus("Нет связи с сервером. Проверьте подключение.");
        }
        // Reached when neither server nor cache produced a list; the retry button calls LoadAsync
        // with cache-first off.
        if (!rendered)
        {
            listHost.Children.Clear();
            listHost.Children.Add(new EmptyStateView("\uE627", "Не удалось загрузить перемещения. Проверьте подключение.",
                "Повторить", () => LoadAsync(false), Theme.AccentRose, Theme.AccentRoseSoft));
        }
    }

    private void RenderTransfers(List<TransferRow>? transfers)
    {
        // The Warehouse role gets no new-transfer button; every other role gets it at the top of
        // the list, even when there are no transfers.
        if (session.Role != UserRole.Warehouse)
        {
            var newButton = UI.PrimaryButton("+ Новое перемещение");
            newButton.Clicked += async (_, _) =>
            {
                // Errors from loading stores or from the sheet become a status message instead of
                // escaping the async event handler.
                try { await StartDraftAsync(); }
                catch (Exception failure) { SetStatus("Перемещение не начато: " + Formats.Friendly(failure)); }
            };
            listHost.Children.Add(newButton);
        }

        if (transfers is null || transfers.Count == 0)
        {
            listHost.Children.Add(new EmptyStateView("\uE8D4", "Перемещений пока нет.", null, null, null, null));
            return;
        }
        // Newest requests come first.
        foreach (var transfer in transfers.OrderByDescending(x => x.RequestedAtUtc))
        {
            // Only pending (status 1) transfers addressed to this store count as inbound and get
            // the amber icon; this is the same test that enables accept and reject in
            // ShowTransferAsync.
            var inbound = transfer.Status == 1 && transfer.DestinationStoreId == session.StoreId;
            listHost.Children.Add(new ListRow(
                transfer.SourceStoreName + " → " + transfer.DestinationStoreName,
                $"{transfer.RequestedAtUtc.LocalDateTime:dd.MM.yyyy HH:mm} · {transfer.Lines.Count} позиций",
                null,
                null,
                null,
                StatusBadge(transfer.Status),
                false,
                () => _ = ShowTransferAsync(transfer),
                inbound
                    ? new IconChip("\uE8D4", Theme.AccentAmber, Theme.AccentAmberSoft, 40)
                    : new IconChip("\uE8D4", Theme.AccentIndigo, Theme.AccentIndigoSoft, 40)));
        }
    }

    /// <summary>
    /// Codes 0 to 4 map to draft, pending, accepted, rejected and cancelled; any other code shows
    /// its number, so 7 becomes "Статус 7".
    /// </summary>
    private static Badge StatusBadge(int status) => status switch
    {
        1 => Badge.Warning("Ожидает"),
        2 => Badge.Success("Принято"),
        3 => Badge.Danger("Отклонено"),
        4 => Badge.Neutral("Отменено"),
        0 => Badge.Neutral("Черновик"),
        _ => Badge.Neutral($"Статус {status}")
    };

    /// <summary>
    /// When the snapshot lacks the product, the first 8 hex digits of the id in "N" form (no
    /// hyphens) are shown, so an id starting 1a2b3c4d- becomes "Товар 1a2b3c4d".
    /// </summary>
    private string ProductName(Guid productId) =>
        snapshots.Products.FirstOrDefault(x => x.Id == productId)?.NameRu
        ?? "Товар " + productId.ToString("N")[..8];

    /// <summary>Inbound request: the receiving store sees accept/reject; everyone else a read-only card with the status.</summary>
    private async Task ShowTransferAsync(TransferRow transfer)
    {
        try
        {
            // Set to true after a successful accept or reject and to false after an exception; it
            // is handed to the sheet, whose returned bool decides whether the list reloads.
            var completion = new TaskCompletionSource<bool>();
            var outer = new VerticalStackLayout { Spacing = 10 };
            outer.Children.Add(InfoRow("Откуда", transfer.SourceStoreName));
            outer.Children.Add(InfoRow("Куда", transfer.DestinationStoreName));
            outer.Children.Add(InfoRow("Запрошено", transfer.RequestedAtUtc.LocalDateTime.ToString("dd.MM.yyyy HH:mm")));
            foreach (var line in transfer.Lines)
                outer.Children.Add(new ListRow(ProductName(line.ProductId), "Базовые единицы", null, line.QuantityBase.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), null, null, false, null, new Avatar(ProductName(line.ProductId), 40)));

            var awaiting = transfer.Status == 1 && transfer.DestinationStoreId == session.StoreId;
            if (awaiting)
            {
                var accept = UI.PrimaryButton("Принять");
                var reject = UI.SoftButton("Отклонить");
                reject.BackgroundColor = Theme.AccentRoseSoft;
                reject.TextColor = Theme.AccentRose;
                accept.Clicked += async (_, _) =>
                {
                    try
                    {
                        // Both buttons are disabled during the call so accept and reject cannot
                        // both be posted; they are re-enabled when ResolveAsync returns false, so
                        // the user can retry after an error.
                        accept.IsEnabled = false; reject.IsEnabled = false;
                        if (await ResolveAsync(transfer, accept: true))
                            completion.TrySetResult(true);
                        else
                        {
                            accept.IsEnabled = true; reject.IsEnabled = true;
                        }
                    }
                    catch (Exception failure)
                    {
                        SetStatus("Перемещение не принято: " + Formats.Friendly(failure));
                        // Completing with false closes the flow without triggering a list reload.
                        completion.TrySetResult(false);
                    }
                };
                reject.Clicked += async (_, _) =>
                {
                    try
                    {
                        accept.IsEnabled = false; reject.IsEnabled = false;
                        if (await ResolveAsync(transfer, accept: false))
                            completion.TrySetResult(true);
                        else
                        {
                            accept.IsEnabled = true; reject.IsEnabled = true;
                        }
                    }
                    catch (Exception failure)
                    {
                        SetStatus("Перемещение не отклонено: " + Formats.Friendly(failure));
                        completion.TrySetResult(false);
                    }
                };
                outer.Children.Add(accept);
                outer.Children.Add(reject);
            }
            else
            {
                var badge = StatusBadge(transfer.Status);
                badge.HorizontalOptions = LayoutOptions.Center;
                outer.Children.Add(badge);
            }

            // The list reloads only when the sheet yields true, that is, after a successful
            // resolve.
            if (await BottomSheet.ShowAsync(this, "Перемещение", outer, completion))
                await LoadListAsync(false);
        }
        catch (Exception failure)
        {
            SetStatus("Перемещение не открыто: " + Formats.Friendly(failure));
        }
    }

    private async Task<bool> ResolveAsync(TransferRow transfer, bool accept)
    {
        try
        {
            // Posts a TransferResolveRequest carrying the accept flag to this transfer's resolve
            // endpoint.
            using var response = await api.PostAsJsonRawAsync($"/api/erp/transfers/{transfer.Id}/resolve",
                new TransferResolveRequest(accept));
            // A server refusal is shown both as status and as an alert, and false tells the caller
            // to re-enable the buttons.
            if (!response.IsSuccessStatusCode)
            {
                var failure = await Formats.ReadErrorAsync(response, "Перемещение не обработано.");
                SetStatus(failure);
                await DisplayAlert("Перемещение не обработано", failure, "Понятно");
                return false;
            }
            SetStatus(accept
                ? "Перемещение принято: товары зачислены на склад."
                : "Перемещение отклонено.");
            return true;
        }
        catch (Exception failure)
        {
            // Any exception here, such as a lost connection, becomes a status message and a false
            // result instead of propagating.
            SetStatus("Нет связи: обработка перемещений доступна только онлайн. " + Formats.Friendly(failure));
            return false;
        }
    }

    private async Task StartDraftAsync()
    {
        List<PharmacyRow>? stores = null;
        // Any exception from the server call leaves stores null, so the cached "erp_pharmacies"
        // JSON is tried next.
        try { stores = await api.GetAsync<List<PharmacyRow>>("/api/erp/pharmacies"); }
        catch { /* fall back to the last cached list (below) */ }
        if (stores is null)
        {
            var cached = localStore.GetCache("erp_pharmacies");
            if (!string.IsNullOrWhiteSpace(cached))
            {
                // A cache that fails to parse is treated as no list at all.
                try { stores = JsonSerializer.Deserialize<List<PharmacyRow>>(cached, ApiClient.JsonOptions); }
                catch { stores = null; }
            }
        }
        // Excludes the current store and disabled points; with no list at all this yields an empty
        // list.
        var candidates = stores?.Where(x => x.Id != session.StoreId && x.IsEnabled).ToList() ?? [];
        if (candidates.Count == 0)
        {
            // The message tells apart a list that could not be loaded from a list with no other
            // active point.
            SetStatus(stores is null
                ? "Не удалось загрузить список аптек. Проверьте подключение."
                : "Нет другой активной точки для перемещения.");
            return;
        }
        var completion = new TaskCompletionSource<PharmacyRow?>();
        var list = new VerticalStackLayout { Spacing = 4 };
        foreach (var item in candidates)
            list.Children.Add(new ListRow(item.Name, KindTitle(item.Kind), null, null, null, null, true,
                () => completion.TrySetResult(item), new IconChip("\uE8D1", Theme.AccentIndigo, Theme.AccentIndigoSoft, 40)));
        // Tapping a row completes the sheet with that store; a null result returns without
        // touching the current draft.
        var picked = await BottomSheet.ShowAsync(this, "Куда переместить", list, completion);
        if (picked is null) return;
        draftTargetId = picked.Id;
        draftTargetName = picked.Name;
        // Choosing a target starts a fresh draft, dropping the lines of any earlier one.
        draftLines.Clear();
        RenderDraft();
        SetStatus($"Новое перемещение: {session.StoreName} → {picked.Name}. Добавьте товары.");
    }

    /// <summary>
    /// Kind codes 0 to 3 have names; any other code shows the generic "Точка".
    /// </summary>
    private static string KindTitle(int kind) => kind switch
    {
        0 => "Аптека",
        1 => "Центральный склад",
        2 => "Локальный склад",
        3 => "Филиал",
        _ => "Точка"
    };

    private void RenderDraft()
    {
        draftHost.Children.Clear();
        // Without a target the card is removed, which is how sending or cancelling hides it.
        if (draftTargetId == Guid.Empty) return;
        var card = new VerticalStackLayout { Spacing = 8 };
        card.Children.Add(UI.TitleWithIcon("\uE8D4", Theme.AccentIndigo, Theme.AccentIndigoSoft, "Новое перемещение"));
        card.Children.Add(UI.Muted((session.StoreName ?? "Текущая точка") + " → " + draftTargetName));
        if (draftLines.Count == 0)
            card.Children.Add(UI.Muted("Добавьте товары для перемещения."));
        else
            foreach (var line in draftLines)
            {
                // Each remove button deletes its own line; because DraftLine is a record, Remove
                // matches by value, so of two identical lines the first one is removed.
                var capturedLine = line;
                var remove = UI.GhostCloseButton();
                remove.Clicked += (_, _) => { draftLines.Remove(capturedLine); RenderDraft(); };
                var meta = new HorizontalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
                meta.Children.Add(new Label { Text = line.QuantityBase.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), FontAttributes = FontAttributes.Bold, FontSize = 15, TextColor = Theme.TextPrimary, VerticalOptions = LayoutOptions.Center });
                meta.Children.Add(remove);
                card.Children.Add(new ListRow(line.Name, "Базовые единицы", null, null, null, meta, false, null, new Avatar(line.Name, 40)));
            }
        var add = UI.SoftButton("+ Товар");
        // The picker callback starts AddDraftLineAsync without awaiting it; that method reports
        // its own errors.
        add.Clicked += (_, _) => Navigation.PushAsync(new ProductPickerPage(product => { _ = AddDraftLineAsync(product); }));
        var send = UI.PrimaryButton("Отправить");
        send.Clicked += async (_, _) =>
        {
            if (sendingDraft) return;
            sendingDraft = true;
            try { await SendDraftAsync(); }
            catch (Exception failure) { SetStatus("Перемещение не создано: " + Formats.Friendly(failure)); }
            finally { sendingDraft = false; }
        };
        var cancel = UI.SoftButton("Отмена");
        cancel.BackgroundColor = Theme.AccentRoseSoft;
        cancel.TextColor = Theme.AccentRose;
        // Cancel resets all three draft fields before RenderDraft, which then removes the card.
        cancel.Clicked += (_, _) => { draftTargetId = Guid.Empty; draftTargetName = null; draftLines.Clear(); RenderDraft(); SetStatus("Черновик перемещения отменён."); };
        card.Children.Add(add);
        card.Children.Add(send);
        card.Children.Add(cancel);
        draftHost.Children.Add(UI.Card(card));
    }

    private async Task AddDraftLineAsync(ProductDto product)
    {
        try
        {
            // The prompt starts at 1 and shows the snapshot stock for the product, formatted with
            // up to three decimals.
            var value = await DisplayPromptAsync("Количество",
                $"{product.NameRu}: сколько переместить (в базовых единицах)? Сейчас на складе {snapshots.StockBase(product.Id):0.###}.",
                "Добавить", "Отмена", keyboard: Keyboard.Numeric, initialValue: "1");
            // Null means the prompt was cancelled.
            if (value is null) return;
            // Unparsable, zero and negative amounts are refused; adding the same product again
            // appends a separate line instead of merging.
            if (!Formats.TryParseDecimal(value, out var quantity) || quantity <= 0) { SetStatus("Количество не принято."); return; }
            draftLines.Add(new DraftLine(product.Id, product.NameRu, quantity));
            RenderDraft();
            SetStatus($"Добавлено: {product.NameRu} · {quantity:0.###}.");
        }
        catch (Exception failure)
        {
            SetStatus("Товар не добавлен: " + Formats.Friendly(failure));
        }
    }

    private async Task SendDraftAsync()
    {
        // The current store is the source of the request, so it must be known before anything is
        // sent.
        if (session.StoreId == Guid.Empty) { SetStatus("Магазин не выбран. Войдите заново."); return; }
        if (draftTargetId == Guid.Empty) return;
        if (draftLines.Count == 0) { SetStatus("Добавьте хотя бы один товар."); return; }
        try
        {
            var request = new TransferCreateRequest(session.StoreId, draftTargetId,
                draftLines.Select(x => new TransferLineCreateRequest(x.ProductId, null, x.QuantityBase)).ToList());
            using var response = await api.PostAsJsonRawAsync("/api/erp/transfers", request);
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Перемещение не создано."));
                return;
            }
            // The draft is cleared only after the server accepts it; on an HTTP error or exception
            // it stays for another try.
            draftTargetId = Guid.Empty;
            draftTargetName = null;
            draftLines.Clear();
            RenderDraft();
            SetStatus("Перемещение создано и ожидает подтверждения получателем.");
            // Reloads without the cache so the new pending transfer appears.
            await LoadListAsync(useCacheFirst: false);
        }
        catch (Exception failure)
        {
            SetStatus("Нет связи: создание перемещений доступно только онлайн. " + Formats.Friendly(failure));
        }
    }

    /// <summary>
    /// The label stretches in the first column and the value sits right-aligned in an auto-width
    /// second column.
    /// </summary>
    private static View InfoRow(string label, string value)
    {
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10
        };
        row.Add(UI.Muted(label));
        row.Add(new Label { Text = value, FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary, HorizontalOptions = LayoutOptions.End }, 1, 0);
        return row;
    }

    /// <summary>
    /// Value equality of this record is what lets draftLines.Remove find the tapped line.
    /// </summary>
    private sealed record DraftLine(Guid ProductId, string Name, decimal QuantityBase);
}
