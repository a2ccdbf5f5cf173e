/*
 * Lets the owner build a draft of products with new sale prices, tick enabled pharmacies and
 * warehouses, and send every price to every ticked point in one POST to /api/erp/price-push.
 * LoadAsync lays out the draft area above the store list, and LoadStoresAsync then fills the store
 * checkboxes from cache and server. RenderDraft rebuilds the draft rows and buttons after every
 * change. The product picker callback runs AddDraftItemAsync, which asks for a price and
 * re-renders the draft. SendAsync reads draftItems together with the ticked boxes in storeChecks,
 * and clears the draft only after a successful send.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Ixroto.Owner.Android.Pages.Inventory;

namespace Ixroto.Owner.Android.Pages.Erp;

/// <summary>
/// ERP Expansion: задать новую цену сразу в нескольких аптеках/на складах за раз
/// (/api/erp/price-push) одной операцией, а не по одной.
/// </summary>
public sealed class PricePushPage : OwnerSectionPage
{
    /// <summary>
    /// Holds at most one entry per product, because AddDraftItemAsync removes any earlier entry
    /// before adding. RenderDraft shows it and SendAsync sends it.
    /// </summary>
    private readonly List<DraftItem> draftItems = [];
    /// <summary>
    /// Pairs each listed store with its checkbox so SendAsync can collect the Ids of the ticked
    /// stores. It is rebuilt on every store load.
    /// </summary>
    private readonly List<(PharmacyRow Store, CheckBox Check)> storeChecks = [];
    private readonly VerticalStackLayout draftHost = new() { Spacing = 8 };
    private readonly VerticalStackLayout storesHost = new() { Spacing = 8 };

    public PricePushPage()
        : base("Цены по сети")
    {
    }

    /// <summary>Системная кнопка «Назад» сначала закрывает открытую нижнюю панель.</summary>
    protected override bool OnBackButtonPressed()
        => BottomSheet.TryDismissCurrent() || base.OnBackButtonPressed();

    /// <summary>
    /// The draft is rendered before the await, so the draft area is usable while the store list is
    /// still loading.
    /// </summary>
    protected override async Task LoadAsync(bool useCacheFirst)
    {
        BeginRestyledSection("Новая цена сразу в нескольких точках");
        body.Children.Add(draftHost);

        body.Children.Add(UI.TitleWithIcon(
            "\uE8D1", Theme.AccentTeal, Theme.AccentTealSoft, "Куда отправить"));
        body.Children.Add(storesHost);

        RenderDraft();
        await LoadStoresAsync(useCacheFirst);
    }

    private async Task LoadStoresAsync(bool useCacheFirst)
    {
        // The list and the visual rows are cleared together, so no checkbox from an earlier load
        // stays in storeChecks and gets sent.
        storesHost.Children.Clear();
        storeChecks.Clear();
        storesHost.Children.Add(SkeletonView.SkeletonList(3));

        // The cache is read only when useCacheFirst is set. A cache entry that fails to
        // deserialize counts as no cache.
        List<PharmacyRow>? stores = null;
        if (useCacheFirst)
        {
            var cached = localStore.GetCache("erp_pharmacies");
            if (!string.IsNullOrWhiteSpace(cached))
            {
                try { stores = JsonSerializer.Deserialize<List<PharmacyRow>>(cached, ApiClient.JsonOptions); }
                catch { stores = null; }
            }
        }

        try
        {
            // A non-null server result replaces the cached list and rewrites the cache. If the
            // call fails, the cached list stays, or null if there was none, which leads to the
            // empty state below.
            var fresh = await api.GetAsync<List<PharmacyRow>>("/api/erp/pharmacies");
            if (fresh is not null)
            {
                stores = fresh;
                localStore.SetCache("erp_pharmacies", JsonSerializer.Serialize(fresh, ApiClient.JsonOptions));
            }
        }
        catch
        {
            // Сервер недоступен — покажем то, что есть в кэше (или «не загружены»).
        }

        storesHost.Children.Clear();
        // Disabled stores are dropped. With no active stores there are no checkboxes, so SendAsync
        // will report that no point is selected.
        var active = stores?.Where(x => x.IsEnabled).ToList() ?? [];
        if (active.Count == 0)
        {
            storesHost.Children.Add(new EmptyStateView(
                "\uE8D1", "Точки не загружены. Проверьте подключение."));
            return;
        }

        foreach (var store in active)
        {
            // Every point starts unticked, so the user must choose targets explicitly.
            var check = new CheckBox { IsChecked = false, Color = Theme.Primary };
            storeChecks.Add((store, check));
            // The Type comparison ignores case, and any value other than "warehouse" is shown as a
            // pharmacy.
            var isWarehouse = string.Equals(store.Type, "warehouse", StringComparison.OrdinalIgnoreCase);
            storesHost.Children.Add(new ListRow(
                store.Name,
                isWarehouse ? "Склад" : "Аптека",
                null,
                null,
                null,
                new IconChip(
                    isWarehouse ? "\uE558" : "\uE8D1",
                    isWarehouse ? Theme.AccentIndigo : Theme.AccentTeal,
                    isWarehouse ? Theme.AccentIndigoSoft : Theme.AccentTealSoft),
                false,
                null,
                check));
        }
    }

    private void RenderDraft()
    {
        // Each full rebuild creates new add and send buttons, which keeps the count on the send
        // label current.
        draftHost.Children.Clear();
        if (draftItems.Count == 0)
        {
            draftHost.Children.Add(UI.Muted("Добавьте товары и новые цены."));
        }
        else
        {
            foreach (var item in draftItems)
            {
                var captured = item;
                var remove = UI.GhostCloseButton();
                remove.Clicked += (_, _) =>
                {
                    draftItems.Remove(captured);
                    RenderDraft();
                };
                var right = new HorizontalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
                right.Children.Add(new Label
                {
                    Text = Formats.MoneyText(captured.SalePrice),
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 15,
                    TextColor = Theme.Primary,
                    VerticalOptions = LayoutOptions.Center,
                });
                right.Children.Add(remove);
                draftHost.Children.Add(new ListRow(
                    captured.Name, "Новая цена", null, null, null, right, false, null, new Avatar(captured.Name, 40)));
            }
        }

        var addButton = UI.SoftButton("+ Товар и цена");
        addButton.Clicked += (_, _) =>
        {
            // The picker callback discards the task of AddDraftItemAsync without awaiting it, so
            // that method catches its own errors.
            _ = Navigation.PushAsync(new ProductPickerPage(p => _ = AddDraftItemAsync(p)));
        };
        draftHost.Children.Add(addButton);

        var send = UI.PrimaryButton($"Отправить ({draftItems.Count})");
        send.Clicked += async (_, _) =>
        {
            try
            {
                await SendAsync(send);
            }
            catch (Exception error)
            {
                // Необработанное исключение в async void-обработчике уронило бы приложение.
                SetStatus("Цены не отправлены: " + Formats.Friendly(error));
            }
        };
        draftHost.Children.Add(send);
    }

    private async Task AddDraftItemAsync(ProductDto product)
    {
        try
        {
            // The current price prefills the prompt in invariant format with up to two decimals,
            // e.g. 125.50 becomes "125.5".
            var current = Formats.PrimaryPrice(product);
            var text = await DisplayPromptAsync(
                "Новая цена",
                $"{product.NameRu}: укажите новую цену продажи (сейчас {Formats.MoneyText(current)}).",
                "Добавить", "Отмена", keyboard: Keyboard.Numeric, initialValue: current.ToString("0.##", CultureInfo.InvariantCulture));
            // A null result means the prompt was cancelled, so the method returns quietly without
            // a status.
            if (text is null)
            {
                return;
            }
            // Text that cannot be parsed is rejected, and so are zero and negative prices.
            if (!Formats.TryParseDecimal(text, out var price) || price <= 0)
            {
                SetStatus("Цена не принята.");
                return;
            }

            // Picking the same product again replaces its entry. For example, 120 then 115 leaves
            // only 115, now at the end of the list.
            draftItems.RemoveAll(x => x.ProductId == product.Id);
            draftItems.Add(new DraftItem(product.Id, product.NameRu, price));
            RenderDraft();
            SetStatus($"Добавлено: {product.NameRu} · {Formats.MoneyText(price)}.");
        }
        catch (Exception error)
        {
            // Задача не ожидается (вызов из выбора товара) — ошибку показываем в статусе.
            SetStatus("Товар не добавлен: " + Formats.Friendly(error));
        }
    }

    private async Task SendAsync(Button send)
    {
        // Both checks run before the button is disabled, so an early return leaves the button
        // enabled.
        if (draftItems.Count == 0)
        {
            SetStatus("Добавьте хотя бы один товар с новой ценой.");
            return;
        }

        var targetStores = storeChecks
            .Where(x => x.Check.IsChecked)
            .Select(x => x.Store.Id)
            .ToList();
        if (targetStores.Count == 0)
        {
            SetStatus("Выберите хотя бы одну точку.");
            return;
        }

        // Disabling the button blocks a second send while this one runs. The finally block
        // re-enables it after success, error or early return.
        send.IsEnabled = false;
        try
        {
            var request = new PricePushReq(
                targetStores,
                draftItems.Select(x => new PricePushItemReq(x.ProductId, x.SalePrice)).ToList());
            using var response = await api.PostAsJsonRawAsync("/api/erp/price-push", request);
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Цены не отправлены."));
                return;
            }

            var result = await response.Content.ReadFromJsonAsync<PricePushRes>(ApiClient.JsonOptions);
            // A missing body gives 0 applied positions. The point count comes from the client's
            // own selection, e.g. TotalApplied 6 with 3 ticked points gives "6 позиций в 3
            // точках".
            var message = $"Цены обновлены: {result?.TotalApplied ?? 0} позиций в {targetStores.Count} точках.";
            SetStatus(message);
            await DisplayAlert("Цены отправлены", message, "Готово");
            // The draft is cleared only after success and after the alert closes, so after any
            // failure it stays for a retry.
            draftItems.Clear();
            RenderDraft();
        }
        catch (Exception error)
        {
            SetStatus("Нет связи: цены доступны только онлайн. " + Formats.Friendly(error));
        }
        finally
        {
            send.IsEnabled = true;
        }
    }

    /// <summary>
    /// Holds one draft line: the product Id, the name shown in the row and the new sale price.
    /// </summary>
    private sealed record DraftItem(Guid ProductId, string Name, decimal SalePrice);
}
