/*
 * Builds a page that creates a product when given null, or edits the given product, and posts the
 * result to the mobile product upsert endpoint. The constructor lays out the form from the
 * optional product. A new product gets a single unit field, while an existing product gets one
 * editable row per unit. Typing a name runs a debounced catalog search, and picking a suggestion
 * fills the name, price and unit fields. SaveAsync validates the fields, collects unit rows for
 * existing products and checks the session before posting. On success it may submit the name to
 * the catalog, refreshes snapshots and pops the page. The busy flag and the disabled save button
 * stop a second save from starting while one is running.
 */
using System.Globalization;
using System.Net.Http.Json;
using Microsoft.Maui.Controls.Shapes;
using Ixroto.Application.Catalog;

namespace Ixroto.Owner.Android.Pages.Inventory;

public sealed class ProductEditorPage : ContentPage
{
    /// <summary>
    /// Null means create mode. It decides whether the unit field or the unit-row card is shown,
    /// whether units are sent, and whether the name may be submitted to the catalog.
    /// </summary>
    private readonly ProductDto? product;
    private readonly SessionState session;
    private readonly ApiClient api;
    private readonly SnapshotStore snapshots;
    private readonly CatalogAssist catalogAssist;
    private readonly Label statusLabel;
    private readonly Entry nameEntry;
    private readonly Entry barcodeEntry;
    private readonly Entry categoryEntry;
    private readonly Entry priceEntry;
    private readonly Entry unitEntry;
    private readonly Switch rxSwitch;
    private readonly Switch favoriteSwitch;
    /// <summary>
    /// Kept in step with unitRows: AddUnitRow adds to both and each row's delete button removes
    /// from both. CollectUnits reads only unitRows.
    /// </summary>
    private readonly VerticalStackLayout unitsHost = new() { Spacing = 8 };
    private readonly List<UnitRowEditor> unitRows = [];
    private readonly VerticalStackLayout catalogSuggestions = new() { Spacing = 6, IsVisible = false };
    private readonly Button saveButton;
    /// <summary>
    /// Set for the whole network call in SaveAsync so repeated taps return at once.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set by PickCatalogSuggestion just before it assigns the name text, so the TextChanged
    /// handler skips exactly one search and clears the flag itself.
    /// </summary>
    private bool suppressNextCatalogSearch;
    /// <summary>
    /// Ordinal-compared with the saved name, so a name taken unchanged from the catalog is not
    /// submitted back to it.
    /// </summary>
    private string? pickedCatalogName;

    public ProductEditorPage(ProductDto? product)
    {
        this.product = product;
        session = AppServices.Get<SessionState>();
        api = AppServices.Get<ApiClient>();
        snapshots = AppServices.Get<SnapshotStore>();
        catalogAssist = AppServices.Get<CatalogAssist>();
        Title = product is null ? "Новый товар" : "Товар";
        BackgroundColor = Theme.Background;
        statusLabel = UI.Muted(string.Empty);
        // The first sellable unit's Russian name, or "Штука" when there is none or no product. The
        // unit field is only shown for new products, but its text is still sent on save.
        var defaultUnit = product?.Units.FirstOrDefault(x => x.IsSellable)?.DisplayNameRu ?? "Штука";
        nameEntry = UI.Entry("Название товара", product?.NameRu ?? string.Empty);
        barcodeEntry = UI.Entry("Штрихкод (необязательно)", product?.Barcode ?? string.Empty);
        categoryEntry = UI.Entry("Категория (необязательно)", string.Empty);
        // Invariant format with at most two decimals, so 12.50 shows as "12.5" and 12.00 as "12".
        priceEntry = UI.Entry("Цена продажи TJS", product is null ? string.Empty : Formats.PrimaryPrice(product).ToString("0.##", CultureInfo.InvariantCulture));
        priceEntry.Keyboard = Keyboard.Numeric;
        unitEntry = UI.Entry("Единица", defaultUnit);
        nameEntry.TextChanged += (_, e) =>
        {
            // Consumes the one-shot flag so the text written by a picked suggestion does not
            // reopen the suggestion list.
            if (suppressNextCatalogSearch) { suppressNextCatalogSearch = false; return; }
            catalogAssist.SearchDebounced(e.NewTextValue, RenderCatalogSuggestions, 8);
        };
        rxSwitch = new Switch { IsToggled = product?.PrescriptionRequired == true, OnColor = Theme.AccentRose };
        favoriteSwitch = new Switch { IsToggled = product?.IsFavorite == true, OnColor = Theme.Primary };

        var scanButton = UI.IconButton("\uF206", Colors.White, Theme.Primary, size: 48, iconSize: 24);
        scanButton.Clicked += async (_, _) =>
        {
            // The scanner result overwrites any barcode already typed.
            await Pages.Pos.ScannerPage.ShowAsync(
                this,
                barcode => barcodeEntry.Text = barcode);
        };

        var barcodeRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };
        barcodeRow.Add(barcodeEntry, 0);
        barcodeRow.Add(scanButton, 1);

        saveButton = UI.PrimaryButton("Сохранить товар");
        saveButton.Clicked += async (_, _) => await SaveAsync();

        var form = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.Title(product is null ? "Добавить товар" : product.NameRu),
                UI.Muted("Товар появится на кассах и в desktop IXROTO после синхронизации."),
                nameEntry,
                catalogSuggestions,
                barcodeRow,
                categoryEntry,
                priceEntry
            }
        };
        // Existing products edit their units in the unit-row card below instead.
        if (product is null)
            form.Children.Add(unitEntry);
        form.Children.Add(SwitchRow("Рецептурный", "Отпуск только по рецепту (Rx)", rxSwitch));
        form.Children.Add(SwitchRow("Избранное", "Показывать в избранном на кассе", favoriteSwitch));
        var content = new VerticalStackLayout
        {
            Padding = new Thickness(16, 22, 16, 24),
            Spacing = 14,
            Children = { UI.Card(form) }
        };

        if (product is not null)
        {
            // Each row keeps its unit Id, which CollectUnits copies into the upsert DTO.
            foreach (var unit in product.Units)
                AddUnitRow(unit.Id, unit.DisplayNameRu, unit.FactorToBase, unit.Price.Amount, unit.IsSellable);
            var addUnit = UI.SoftButton("+ Единица");
            addUnit.Clicked += (_, _) =>
            {
                // The new row starts with factor 1, sellable, no Id, and the main price when it
                // parses.
                Formats.TryParseDecimal(priceEntry.Text, out var price);
                AddUnitRow(null, string.Empty, 1m, price, true);
            };
            content.Children.Add(UI.Card(new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    UI.TitleWithIcon("\uE574", Theme.AccentIndigo, Theme.AccentIndigoSoft, "Единицы и цены"),
                    UI.Muted("Название, коэффициент к базовой единице, цена продажи и доступность на кассе. Нужна хотя бы одна продаваемая единица."),
                    unitsHost,
                    addUnit
                }
            }));
        }

        content.Children.Add(saveButton);
        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        // The form scrolls in the star row while the status bar stays pinned in the auto row
        // underneath.
        root.Add(new ScrollView { Content = content }, 0, 0);
        root.Add(new VerticalStackLayout
        {
            Children =
            {
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                new Border { BackgroundColor = Colors.White, StrokeThickness = 0, Padding = new Thickness(14, 10), Content = statusLabel }
            }
        }, 0, 1);
        Content = root;
    }

    /// <summary>
    /// Puts the title and subtitle on the left and the switch on the right, both vertically
    /// centred.
    /// </summary>
    private static View SwitchRow(string title, string subtitle, Switch control)
    {
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8
        };
        var textHost = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            Spacing = 2,
            Children =
            {
                new Label { Text = title, FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary },
                UI.Muted(subtitle)
            }
        };
        grid.Add(textHost, 0);
        control.VerticalOptions = LayoutOptions.Center;
        grid.Add(control, 1);
        return grid;
    }

    private void RenderCatalogSuggestions(IReadOnlyList<CatalogSearchItemDto> items)
    {
        // Old rows are always cleared first. An empty result hides the panel instead of leaving an
        // empty box.
        catalogSuggestions.Children.Clear();
        if (items.Count == 0) { catalogSuggestions.IsVisible = false; return; }
        foreach (var item in items)
            catalogSuggestions.Children.Add(UI.CatalogSuggestionRow(item, () => PickCatalogSuggestion(item)));
        catalogSuggestions.IsVisible = true;
    }

    /// <summary>
    /// Fills the form from a catalog item, hides the suggestions and reports the manufacturer and
    /// pack size in the status bar.
    /// </summary>
    private void PickCatalogSuggestion(CatalogSearchItemDto item)
    {
        suppressNextCatalogSearch = true;
        nameEntry.Text = item.Name;
        priceEntry.Text = item.ReferencePrice.ToString("0.##", CultureInfo.InvariantCulture);
        // Only new products use the unit field. A pack size above 1 selects "Упаковка", otherwise
        // "Штука".
        if (product is null) unitEntry.Text = item.PackSize > 1 ? "Упаковка" : "Штука";
        pickedCatalogName = item.Name;
        catalogSuggestions.Children.Clear();
        catalogSuggestions.IsVisible = false;
        SetStatus(string.IsNullOrWhiteSpace(item.Manufacturer)
            ? $"Заполнено из каталога: уп. {item.PackSize}."
            : $"Заполнено из каталога: {item.Manufacturer}, уп. {item.PackSize}.");
    }

    /// <summary>
    /// Builds one editable unit card with name, factor, price and a sellable switch. It registers
    /// the card in unitRows and unitsHost and wires its delete button to remove it from both.
    /// </summary>
    private void AddUnitRow(Guid? id, string name, decimal factor, decimal price, bool sellable)
    {
        var n = UI.Entry("Название", name);
        // Factor keeps up to three decimals, so 0.25 shows as "0.25" and 10 as "10".
        var f = UI.Entry("Коэфф.", factor.ToString("0.###", CultureInfo.InvariantCulture));
        f.Keyboard = Keyboard.Numeric;
        var p = UI.Entry("Цена TJS", price.ToString("0.##", CultureInfo.InvariantCulture));
        p.Keyboard = Keyboard.Numeric;
        var s = new Switch { IsToggled = sellable, OnColor = Theme.Primary, VerticalOptions = LayoutOptions.Center };
        var delete = UI.IconButton("\uE872", Theme.AccentRose, Theme.AccentRoseSoft, size: 44, iconSize: 20);
        var topRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8
        };
        topRow.Add(n, 0);
        topRow.Add(delete, 1);
        var bottomRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };
        bottomRow.Add(f, 0);
        bottomRow.Add(p, 1);
        var saleHost = new VerticalStackLayout
        {
            Spacing = 0,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = "Касса", FontSize = 11, TextColor = Theme.TextSecondary, HorizontalOptions = LayoutOptions.Center },
                s
            }
        };
        bottomRow.Add(saleHost, 2);
        var rowView = new Border
        {
            BackgroundColor = Theme.Field,
            StrokeThickness = 0,
            Padding = 10,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = new VerticalStackLayout { Spacing = 8, Children = { topRow, bottomRow } }
        };
        var editor = new UnitRowEditor { Id = id, Name = n, Factor = f, Price = p, Sellable = s, View = rowView };
        // The closure captures this row's editor and view, so deleting touches only this row.
        delete.Clicked += (_, _) =>
        {
            unitRows.Remove(editor);
            unitsHost.Children.Remove(rowView);
        };
        unitRows.Add(editor);
        unitsHost.Children.Add(rowView);
    }

    /// <summary>
    /// Turns unit rows into DTOs in display order, or sets a status and returns null. For example,
    /// rows ("Штука", 1, 5, sellable) and ("Упаковка", 10, 45, not sellable) yield two DTOs. If
    /// neither row is sellable, it returns null.
    /// </summary>
    private List<ProductUnitUpsertDto>? CollectUnits()
    {
        var result = new List<ProductUnitUpsertDto>();
        foreach (var row in unitRows)
        {
            var name = row.Name.Text?.Trim();
            var factorOk = Formats.TryParseDecimal(row.Factor.Text, out var factor);
            var priceOk = Formats.TryParseDecimal(row.Price.Text, out var price);
            // A zero factor is rejected, but a zero price is allowed.
            if (string.IsNullOrWhiteSpace(name) || !factorOk || factor <= 0 || !priceOk || price < 0)
            {
                SetStatus("Каждая единица должна иметь название, положительный коэффициент и неотрицательную цену.");
                return null;
            }
            result.Add(new ProductUnitUpsertDto(row.Id, name, factor, price, row.Sellable.IsToggled));
        }
        // Deleting every row leaves the list empty, which is rejected here, so an existing product
        // always keeps at least one sellable unit.
        if (result.Count == 0 || !result.Any(x => x.IsSellable))
        {
            SetStatus("Товару нужна хотя бы одна продаваемая единица.");
            return null;
        }
        return result;
    }

    private async Task SaveAsync()
    {
        if (busy) return;
        // The main price is parsed here with a comma-to-dot swap and invariant culture, so "12,5"
        // becomes 12.5. A negative price fails.
        if (string.IsNullOrWhiteSpace(nameEntry.Text)
            || !decimal.TryParse(priceEntry.Text?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var price)
            || price < 0)
        {
            SetStatus("Укажите название и корректную цену.");
            return;
        }
        List<ProductUnitUpsertDto>? units = null;
        // New products send null units and rely on the single unit name and price.
        if (product is not null)
        {
            units = CollectUnits();
            if (units is null) return;
        }
        // The session is checked only after the form is valid, so form errors are reported even
        // when logged out.
        if (session.StoreId == Guid.Empty || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            SetStatus("Сначала войдите в IXROTO.");
            return;
        }

        // The flag and button are locked before the first await and released in the finally block.
        busy = true;
        saveButton.IsEnabled = false;
        try
        {
            var name = nameEntry.Text.Trim();
            // Blank barcode and category become null. A blank unit falls back to "Штука".
            var request = new ProductUpsertRequest(
                session.StoreId,
                product?.Id,
                name,
                string.IsNullOrWhiteSpace(barcodeEntry.Text) ? null : barcodeEntry.Text.Trim(),
                string.IsNullOrWhiteSpace(categoryEntry.Text) ? null : categoryEntry.Text.Trim(),
                price,
                string.IsNullOrWhiteSpace(unitEntry.Text) ? "Штука" : unitEntry.Text.Trim(),
                rxSwitch.IsToggled,
                favoriteSwitch.IsToggled,
                units);
            // The using disposes the raw response on every path, including the early return on an
            // error status.
            using var response = await api.PostAsJsonRawAsync("/api/mobile/products/upsert", request);
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Товар не сохранён."));
                return;
            }

            SetStatus("Товар сохранён: " + name + ". Обновляем справочник...");
            // При правке существующего товара каталог не трогаем.
            if (product is null && !string.Equals(pickedCatalogName, name, StringComparison.Ordinal))
                catalogAssist.SubmitBestEffort(name, price, 1, string.Empty);
            // Runs before popping. If it throws, the catch shows an error and the page stays open
            // even though the product was already saved.
            await snapshots.RefreshAsync();
            await Navigation.PopAsync();
        }
        catch (Exception ex)
        {
            SetStatus("Товар не сохранён: " + Formats.Friendly(ex));
        }
        finally
        {
            // Runs on every exit from the try, including a failed response, so the page is never
            // left locked.
            busy = false;
            saveButton.IsEnabled = true;
        }
    }

    private void SetStatus(string message) => statusLabel.Text = message;

    /// <summary>
    /// Holds the controls of one unit row. Id is null for rows added on this page.
    /// </summary>
    private sealed class UnitRowEditor
    {
        public Guid? Id;

        public required Entry Name;

        public required Entry Factor;

        public required Entry Price;

        public required Switch Sellable;

        public required View View;
    }
}
