/*
 * Edits one supplier and its purchase-price catalog. Saving posts the name, phone and contact,
 * keeps the supplier id from the reply, refreshes the shared snapshot store and rebuilds the
 * catalog list. Adding, importing and editing catalog rows all require that id, so the supplier
 * must be saved first. A picked or edited product goes through a price prompt into
 * UpsertItemAsync, which posts the row and then refreshes and refills the same way a save does.
 */
using System.Net.Http.Json;

namespace Ixroto.Owner.Android.Pages.Inventory;

public sealed partial class SupplierEditorPage : ContentPage
{
    private readonly SessionState session;
    private readonly ApiClient api;
    private readonly SnapshotStore snapshots;
    private readonly Label statusLabel;
    private readonly Entry nameEntry;
    private readonly Entry phoneEntry;
    private readonly Entry contactEntry;
    private readonly Button saveButton;
    private readonly VerticalStackLayout catalogHost;
    private readonly View catalogCard;
    /// <summary>
    /// Null means no saved supplier yet. The catalog actions refuse to run while it is null, and
    /// SaveAsync fills it from the server's reply.
    /// </summary>
    private Guid? supplierId;
    /// <summary>
    /// Only SaveAsync sets and checks this flag, so repeated taps during a save are dropped.
    /// Catalog upserts do not consult it.
    /// </summary>
    private bool busy;

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The cached snapshot is loaded before the catalog is refilled, so the list is drawn from
        // stored data.
        snapshots.TryLoadCached();
        RefillCatalog();
    }

    private async Task SaveAsync()
    {
        if (busy) return;

        if (string.IsNullOrWhiteSpace(nameEntry.Text))
        {
            SetStatus("Укажите название поставщика.");
            return;
        }

        // A missing store or token stops the save before any request is built.
        if (session.StoreId == Guid.Empty || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            SetStatus("Сначала войдите в IXROTO.");
            return;
        }

        busy = true;
        saveButton.IsEnabled = false;
        try
        {
            // The current id is sent, which is null before the first save. Blank phone and contact
            // fields become null rather than empty strings, and the name is trimmed.
            SupplierUpsertRequest request = new(
                session.StoreId,
                supplierId,
                nameEntry.Text.Trim(),
                string.IsNullOrWhiteSpace(phoneEntry.Text) ? null : phoneEntry.Text.Trim(),
                string.IsNullOrWhiteSpace(contactEntry.Text) ? null : contactEntry.Text.Trim());

            using HttpResponseMessage response = await api.PostAsJsonRawAsync("/api/mobile/suppliers/upsert", request);
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Поставщик не сохранён."));
                return;
            }

            SupplierUpsertResult? result = await response.Content.ReadFromJsonAsync<SupplierUpsertResult>(ApiClient.JsonOptions);
            // If the reply body deserializes to null, supplierId keeps its previous value.
            if (result is not null) supplierId = result.SupplierId;
            Title = "Поставщик";
            SetStatus("Поставщик сохранён. Обновляем справочник...");
            // The snapshot refresh comes before RefillCatalog so that the rebuilt list reflects
            // the server's data.
            await snapshots.RefreshAsync();
            SetStatus("Поставщик сохранён: " + request.Name + ".");
            RefillCatalog();
        }
        catch (Exception ex)
        {
            SetStatus("Поставщик не сохранён: " + Formats.Friendly(ex));
        }
        finally
        {
            // The finally block re-enables the button on every path, including the early return on
            // an error status.
            busy = false;
            saveButton.IsEnabled = true;
        }
    }

    private async Task AddItemAsync()
    {
        if (supplierId is null)
        {
            SetStatus("Сначала сохраните поставщика.");
            return;
        }

        // The picker receives a callback, so the chosen product goes on to the price prompt on
        // this page.
        await Navigation.PushAsync(new ProductPickerPage(product => OnProductPickedAsync(product)));
    }

    private async Task ImportPriceAsync()
    {
        if (supplierId is null)
        {
            SetStatus("Сначала сохраните поставщика.");
            return;
        }

        // A fallback word is used in place of a blank name.
        string name = string.IsNullOrWhiteSpace(nameEntry.Text) ? "поставщика" : nameEntry.Text.Trim();
        await Navigation.PushAsync(new SupplierCatalogImportPage(supplierId.Value, name));
    }

    private async Task OnProductPickedAsync(ProductDto product)
    {
        if (supplierId is null) return;
        // An existing row for this supplier and product supplies its Id, so the upsert updates
        // that row, and its price prefills the prompt. With "0.##" in invariant culture, 12 shows
        // as "12" and 12.345 as "12.35".
        SupplierItemDto? existing = snapshots.SupplierItems.FirstOrDefault(x => x.SupplierId == supplierId && x.ProductId == product.Id);
        string? price = await DisplayPromptAsync(
            "Закупочная цена",
            product.NameRu + ", TJS",
            "Сохранить",
            "Отмена",
            initialValue: existing?.PurchasePrice.Amount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            keyboard: Keyboard.Numeric);
        // A null result means the prompt was cancelled.
        if (price is null) return;
        // Negative prices are rejected, but zero is accepted.
        if (!Formats.TryParseDecimal(price, out decimal value) || value < 0)
        {
            SetStatus("Цена не принята.");
            return;
        }

        // Rows added through the picker are always sent as active.
        await UpsertItemAsync(new SupplierCatalogUpsertRequest(
            session.StoreId,
            supplierId.Value,
            existing?.Id,
            product.Id,
            value,
            true), product.NameRu);
    }

    private async Task EditItemAsync(SupplierItemDto item)
    {
        if (supplierId is null) return;
        string? value = await DisplayPromptAsync(
            "Закупочная цена",
            item.ProductNameRu + ", TJS",
            "Далее",
            "Отмена",
            initialValue: item.PurchasePrice.Amount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
            keyboard: Keyboard.Numeric);
        if (value is null) return;
        if (!Formats.TryParseDecimal(value, out decimal price) || price < 0)
        {
            SetStatus("Цена не принята.");
            return;
        }

        // Only the "Активна" choice maps to active. An empty choice or the cancel label aborts the
        // edit.
        string? state = await DisplayActionSheet("Статус позиции", "Отмена", null, "Активна", "Неактивна");
        if (string.IsNullOrWhiteSpace(state) || state == "Отмена") return;

        await UpsertItemAsync(new SupplierCatalogUpsertRequest(
            session.StoreId,
            supplierId.Value,
            item.Id,
            item.ProductId,
            price,
            state == "Активна"), item.ProductNameRu);
    }

    /// <summary>
    /// Both item paths use this method. It posts the row, then refreshes the snapshots before
    /// refilling so the list shows the saved price.
    /// </summary>
    private async Task UpsertItemAsync(SupplierCatalogUpsertRequest request, string productName)
    {
        try
        {
            using HttpResponseMessage response = await api.PostAsJsonRawAsync("/api/mobile/suppliers/catalog/upsert", request);
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Позиция каталога не сохранена."));
                return;
            }

            SetStatus("Каталог обновлён: " + productName + ". Обновляем справочник...");
            await snapshots.RefreshAsync();
            SetStatus("Каталог обновлён: " + productName + ".");
            RefillCatalog();
        }
        catch (Exception ex)
        {
            SetStatus("Позиция каталога не сохранена: " + Formats.Friendly(ex));
        }
    }

    private void SetStatus(string message)
    {
        statusLabel.Text = message;
    }

    /// <summary>
    /// The handler is async void, so it relies on SaveAsync catching its own exceptions.
    /// </summary>
    private async void saveButton_Click(object sender, EventArgs e)
    {
        await SaveAsync();
    }

    private async void addItemButton_Click(object sender, EventArgs e)
    {
        await AddItemAsync();
    }

    private async void importPriceButton_Click(object sender, EventArgs e)
    {
        await ImportPriceAsync();
    }

    /// <summary>
    /// The method returns false while no supplier is saved. Otherwise it matches rows whose
    /// SupplierId equals the current id.
    /// </summary>
    private bool matchesCurrentSupplier(SupplierItemDto x)
    {
        Guid rowSupplier = x.SupplierId;
        Guid? current = supplierId;
        return current is not null && rowSupplier == current.Value;
    }
}
