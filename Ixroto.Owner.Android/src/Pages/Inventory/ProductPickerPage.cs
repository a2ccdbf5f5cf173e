/*
 * Lets the user pick one product for a purchase entry, either from the store's locally cached
 * product list or, through online suggestions, from the shared catalog. Each search keystroke
 * rebuilds the local list from the snapshot store and also sends a debounced catalog query, whose
 * results arrive in RenderCatalogSuggestions. Tapping a row, or scanning a barcode that matches a
 * cached product, goes through Pick. Pick pops the page and then hands the product to the
 * callback. Tapping a catalog suggestion first upserts the product on the server, refreshes the
 * snapshot and then picks the refreshed entry.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Ixroto.Owner.Android.Pages.Pos;
using Ixroto.Application.Catalog;

namespace Ixroto.Owner.Android.Pages.Inventory;

/// <summary>Picker товара для записи покупки: поиск + сканер, первые 50 совпадений, онлайн-подсказки
/// из общего каталога (подсказки, чьё название уже есть в локальном справочнике магазина, скрываются),
/// выбор товара или добавление нового из каталога (upsert /api/mobile/products, reference_price,
/// unit 'Штука' или 'Упаковка').</summary>
public sealed class ProductPickerPage : ContentPage
{
    /// <summary>
    /// Upper bound on rows drawn by Refill; the search asks for one more than this so it can tell
    /// whether results were cut off.
    /// </summary>
    private const int SearchCap = 50;

    private readonly SessionState session = AppServices.Get<SessionState>();
    private readonly ApiClient api = AppServices.Get<ApiClient>();
    private readonly SnapshotStore snapshots = AppServices.Get<SnapshotStore>();
    private readonly CatalogAssist catalogAssist = AppServices.Get<CatalogAssist>();
    private readonly Entry searchEntry;
    private readonly VerticalStackLayout listHost = new() { Spacing = 8 },
        catalogHost = new() { Spacing = 8 };
    private readonly VerticalStackLayout catalogSection;
    private readonly Label catalogSectionTitle = new()
    {
        Text = "Из общего каталога",
        FontSize = 13,
        FontAttributes = FontAttributes.Bold,
        TextColor = Theme.TextSecondary,
        Margin = new Thickness(4, 4, 0, 0),
    };
    private readonly Action<ProductDto> onPicked;
    /// <summary>
    /// picked makes Pick run only once per page instance; creatingFromCatalog blocks a second
    /// catalog upsert while one is still awaiting the server.
    /// </summary>
    private bool picked, creatingFromCatalog;

    public ProductPickerPage(Action<ProductDto> onPicked)
    {
        this.onPicked = onPicked;
        this.catalogSection = new VerticalStackLayout
        {
            Spacing = 8,
            IsVisible = false,
            Children = { this.catalogSectionTitle, this.catalogHost },
        };
        this.Title = "Выбор товара";
        this.BackgroundColor = Theme.Background;

        var searchBox = UI.SearchBar("Поиск: название, штрихкод или SKU", out this.searchEntry);
        // Both TextChanged handlers run on each edit: this one rebuilds the local list
        // synchronously, and the next hands the text to the debounced catalog search.
        this.searchEntry.TextChanged += (_, _) => this.Refill();
        // Онлайн-подсказки из общего каталога.
        this.searchEntry.TextChanged += (_, e) => this.catalogAssist.SearchDebounced(
            e.NewTextValue, this.RenderCatalogSuggestions, limit: 8);
        // Сканер ШК: найденный товар выбирается сразу, иначе код остаётся в поиске.
        Button scanButton = UI.IconButton("\uF206", Colors.White, Theme.Primary, 48, 24);
        scanButton.Clicked += async (_, _) =>
            await ScannerPage.ShowAsync(this, barcode =>
            {
                // Only an exact snapshot hit is picked; otherwise the barcode is typed into the
                // search box, which fires TextChanged and so runs both searches on it.
                ProductDto? product = this.snapshots.FindOne(barcode);
                if (product != null) this.Pick(product);
                else this.searchEntry.Text = barcode;
            });

        var topBar = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
        };
        topBar.Add(searchBox, 0, 0);
        topBar.Add(scanButton, 1, 0);
        var topPanel = new VerticalStackLayout
        {
            BackgroundColor = Colors.White,
            Children =
            {
                new VerticalStackLayout { Padding = new Thickness(16, 14, 16, 10), Spacing = 8, Children = { topBar } },
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
            },
        };
        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        root.Add(topPanel, 0, 0);
        root.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 12, 16, 24),
                Spacing = 8,
                Children = { this.listHost, this.catalogSection },
            },
        }, 0, 1);
        this.Content = root;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Loads the cached snapshot before Refill so the list reflects stored products when the
        // page shows, including after returning from another page.
        this.snapshots.TryLoadCached();
        this.Refill();
    }

    private void Refill()
    {
        this.listHost.Children.Clear();
        if (this.snapshots.Products.Count == 0)
        {
            this.listHost.Children.Add(new EmptyStateView("\uE1A1", "Товары не загружены. Обновите справочник в разделе Склад."));
            return;
        }

        // Asking for SearchCap + 1 detects overflow without counting all matches: 51 results show
        // 50 rows plus the refine hint, while exactly 50 show no hint.
        List<ProductDto> matches = this.snapshots.Search(this.searchEntry.Text, SearchCap + 1);
        List<ProductDto> items = matches.Take(SearchCap).ToList();
        if (items.Count == 0)
        {
            this.listHost.Children.Add(new EmptyStateView("\uE8B6", "Ничего не найдено. Измените запрос."));
            return;
        }
        foreach (ProductDto p in items)
        {
            ProductDto item = p;
            this.listHost.Children.Add(new ListRow(
                p.NameRu,
                string.IsNullOrWhiteSpace(p.Barcode) ? "Штрихкод не указан" : p.Barcode,
                null,
                Formats.MoneyText(Formats.PrimaryPrice(p)),
                Theme.Primary,
                onTap: () => this.Pick(item),
                leading: new Avatar(p.NameRu, 40)));
        }
        if (matches.Count > SearchCap)
            this.listHost.Children.Add(UI.Muted($"Показаны первые {SearchCap}. Уточните поиск."));
    }

    private void RenderCatalogSuggestions(IReadOnlyList<CatalogSearchItemDto> items)
    {
        this.catalogHost.Children.Clear();
        // Hides suggestions whose trimmed name equals a local product name regardless of case, so
        // a catalog "Milk " is dropped when the store already has "milk".
        List<CatalogSearchItemDto> filtered = items.Where(item =>
            !this.snapshots.Products.Any(p => string.Equals(p.NameRu.Trim(), item.Name.Trim(), StringComparison.OrdinalIgnoreCase))).ToList();
        if (filtered.Count == 0)
        {
            // With nothing left to offer, the whole section, including its title, is hidden rather
            // than left empty.
            this.catalogSection.IsVisible = false;
            return;
        }
        foreach (CatalogSearchItemDto item in filtered)
            this.catalogHost.Children.Add(UI.CatalogSuggestionRow(item, () => this.AddFromCatalogAsync(item)));
        this.catalogSection.IsVisible = true;
    }

    private async Task AddFromCatalogAsync(CatalogSearchItemDto item)
    {
        // Ignores taps after a product was already picked or while an upsert is in flight, so
        // repeated taps cannot create duplicates.
        if (this.picked || this.creatingFromCatalog) return;
        // The snapshot may have changed since the suggestions were drawn, so the same name check
        // is repeated here and an existing product is picked instead of upserting it again.
        ProductDto? existing = this.snapshots.Products.FirstOrDefault(p =>
            string.Equals(p.NameRu.Trim(), item.Name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            this.Pick(existing);
            return;
        }
        // The upsert needs a store id and an access token; without them the user is asked to sign
        // in and nothing is sent.
        if (this.session.StoreId == Guid.Empty || string.IsNullOrWhiteSpace(this.session.AccessToken))
        {
            await this.DisplayAlert("IXROTO", "Сначала войдите в IXROTO.", "OK");
            return;
        }

        this.creatingFromCatalog = true;
        try
        {
            // Unit is chosen from PackSize: a pack size of 6 gives "Упаковка", while 1 or less
            // gives "Штука". The catalog reference price is sent as the price.
            var request = new ProductUpsertRequest(
                this.session.StoreId,
                null,
                item.Name,
                null,
                null,
                item.ReferencePrice,
                item.PackSize > 1 ? "Упаковка" : "Штука",
                null,
                null,
                null);
            using HttpResponseMessage response = await this.api.PostAsJsonRawAsync("/api/mobile/products/upsert", request);
            // A non-success status stops here with the server's reason, or the default text, and
            // no refresh or pick happens.
            if (!response.IsSuccessStatusCode)
            {
                string reason = await Formats.ReadErrorAsync(response, "Не удалось добавить товар из каталога.");
                await this.DisplayAlert("IXROTO", reason, "OK");
                return;
            }
            var result = await System.Net.Http.Json.HttpContentJsonExtensions.ReadFromJsonAsync<ProductUpsertResult>(response.Content, ApiClient.JsonOptions);
            // Reloads the snapshot so the newly created product can be found locally and picked as
            // a full ProductDto.
            await this.snapshots.RefreshAsync();
            // Точный поиск по ProductId вернувшегося упсерта; запасной путь — по имени из каталога.
            ProductDto? product = result == null
                ? null
                : this.snapshots.Products.FirstOrDefault(p => p.Id == result.ProductId);
            // Used when the response body was empty or its ProductId is not yet in the refreshed
            // snapshot; it falls back to the same trimmed, case-insensitive name match.
            product ??= this.snapshots.Products.FirstOrDefault(p =>
                string.Equals(p.NameRu.Trim(), item.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (product != null) this.Pick(product);
            else await this.DisplayAlert("IXROTO", "Товар добавлен, но не найден в обновлённом справочнике. Повторите поиск.", "OK");
        }
        catch (Exception)
        {
            // Any exception from the request, JSON reading or refresh ends with one generic
            // connection message.
            await this.DisplayAlert("IXROTO", "Не удалось добавить товар из каталога. Проверьте соединение.", "OK");
        }
        finally
        {
            // Reset in finally so a failed or completed attempt never leaves catalog taps
            // permanently blocked.
            this.creatingFromCatalog = false;
        }
    }

    private void Pick(ProductDto product)
    {
        // The flag is set before the navigation is queued, so a second tap arriving before the pop
        // finishes is ignored.
        if (this.picked) return;
        this.picked = true;
        // Runs on the main thread and awaits PopAsync first, so the callback runs only after this
        // page has been removed from the stack.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await this.Navigation.PopAsync();
            this.onPicked(product);
        });
    }
}
