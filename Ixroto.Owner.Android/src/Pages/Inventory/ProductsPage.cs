using Ixroto.Owner.Android.Pages.Auth;
using Microsoft.Maui.Networking;

namespace Ixroto.Owner.Android.Pages.Inventory;

/// <summary>
/// Product catalog for the owner: search with a refresh button, a status
/// line, and a sticky new-product action over the list.
/// </summary>
public sealed class ProductsPage : ContentPage
{
    /// <summary>
    /// Upper bound on rows passed to Search, so a broad or empty query never binds more than 500
    /// items to the list.
    /// </summary>
    const int SearchCap = 500;

    readonly SnapshotStore snapshots;
    readonly Entry searchEntry;
    readonly Label countLabel;
    readonly Label statusLabel;
    readonly CollectionView list;
    readonly Button refreshButton;
    bool refreshing;
    string? filledQuery;
    /// <summary>
    /// Starts at -1 so the first Refill never matches the cache check, assuming SnapshotStore
    /// versions are non-negative.
    /// </summary>
    int filledVersion = -1;

    public ProductsPage()
    {
        snapshots = AppServices.Get<SnapshotStore>();
        Title = "Каталог товаров";
        BackgroundColor = Theme.Background;

        statusLabel = UI.Muted("Готово.");
        countLabel = UI.Muted("Товаров: 0");

        var search = UI.SearchBar("Поиск: название, штрихкод или SKU", out searchEntry);
        searchEntry.TextChanged += (_, _) => Refill();
        refreshButton = UI.IconButton("\uE5D5", size: 48, iconSize: 22);
        refreshButton.Clicked += async (_, _) => await RefreshAsync();

        // Search field with the refresh button beside it.
        var searchRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };
        searchRow.Add(search, 0, 0);
        searchRow.Add(refreshButton, 1, 0);

        // One shared header block — read as a single, connected surface.
        var header = new VerticalStackLayout
        {
            BackgroundColor = Colors.White,
            Children =
            {
                new VerticalStackLayout
                {
                    Padding = new Thickness(16, 14, 16, 10),
                    Spacing = 8,
                    Children = { searchRow, countLabel },
                },
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
            },
        };

        list = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
            {
                ItemSpacing = 8,
            },
            Margin = new Thickness(16, 12, 16, 0),
            ItemTemplate = new DataTemplate(ProductRowTemplate),
            EmptyView = new EmptyStateView(
                "\uE1A1", "Товары не найдены. Обновите справочник или измените запрос.",
                "Обновить", () => RefreshAsync()),
            // 84dp footer clears the sticky new-product bar.
            Footer = new BoxView { HeightRequest = 84, Color = Colors.Transparent },
        };
        list.SelectionChanged += async (_, e) =>
        {
            // Clearing SelectedItem below raises this event again with an empty selection; this
            // check makes that second call return early.
            if (e.CurrentSelection.Cast<object>().FirstOrDefault() is not ProductRow row)
                return;
            // Cleared before navigating so the same product can be tapped again after coming back.
            list.SelectedItem = null;
            await Navigation.PushAsync(new ProductEditorPage(row.Product));
        };

        var addButton = UI.PrimaryButton("+ Новый товар");
        addButton.HeightRequest = 52;
        addButton.Margin = new Thickness(16, 0, 16, 14);
        addButton.VerticalOptions = LayoutOptions.End;
        addButton.Clicked += async (_, _) => await Navigation.PushAsync(new ProductEditorPage(null));

        // The list and the add button share one cell; the button sits at the bottom over the list,
        // which is why the list carries an 84dp footer.
        var stage = new Grid();
        stage.Add(list);
        stage.Add(addButton);

        Grid body = new();
        body.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        body.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        body.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        body.Add(header, 0, 0);
        body.Add(stage, 0, 1);
        // The status bar sits in its own Auto row, so it stays visible below the scrolling list
        // instead of scrolling with it.
        body.Add(BottomStatus(), 0, 2);
        Content = body;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Cached first, then network — offline never stalls the page.
        _ = LoadAsync();
    }

    /// <summary>
    /// Shows whatever the cache holds at once, and goes to the network only when the snapshot is
    /// stale and the device reports internet access.
    /// </summary>
    async Task LoadAsync()
    {
        snapshots.TryLoadCached();
        Refill();
        if (snapshots.IsFresh || Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            return;
        // On success only the list is refilled and the status line keeps its earlier text; on
        // failure the store's message is shown.
        var (ok, message) = await snapshots.RefreshAsync();
        if (ok)
            Refill();
        else
            SetStatus(message);
    }

    /// <summary>
    /// Catalog row template: initial avatar, name and barcode, an Rx badge
    /// for prescription products, and the price.
    /// </summary>
    static View ProductRowTemplate()
    {
        var initial = new Label
        {
            FontSize = 17, FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        initial.SetBinding(Label.TextProperty, "Initial");
        initial.SetBinding(Label.TextColorProperty, "AvatarFg");

        // The 40dp round avatar carrying the product's initial.
        var avatar = new Border
        {
            WidthRequest = 40, HeightRequest = 40, StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 },
            VerticalOptions = LayoutOptions.Center,
            Content = initial,
        };
        avatar.SetBinding(VisualElement.BackgroundColorProperty, "AvatarBg");

        var nameLabel = new Label
        {
            TextColor = Theme.TextPrimary, FontAttributes = FontAttributes.Bold, FontSize = 16,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        nameLabel.SetBinding(Label.TextProperty, "Name");
        var subtitleLabel = new Label
        {
            TextColor = Theme.TextSecondary, FontSize = 13,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        subtitleLabel.SetBinding(Label.TextProperty, "Subtitle");
        var rxBadge = Badge.Danger("Rx");
        rxBadge.SetBinding(VisualElement.IsVisibleProperty, "Rx");
        var priceLabel = new Label
        {
            TextColor = Theme.Primary, FontAttributes = FontAttributes.Bold, FontSize = 15,
            VerticalOptions = LayoutOptions.Center,
        };
        priceLabel.SetBinding(Label.TextProperty, "Price");

        var textStack = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, Children = { nameLabel, subtitleLabel } };

        // The name truncates before the Rx chip and the price.
        var row = new Grid
        {
            ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        row.Add(avatar, 0, 0);
        row.Add(textStack, 1, 0);
        row.Add(rxBadge, 2, 0);
        row.Add(priceLabel, 3, 0);

        return new Border
        {
            BackgroundColor = Colors.White, StrokeThickness = 0,
            Padding = new Thickness(12, 10),
            MinimumHeightRequest = 64,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            Content = row,
        };
    }

    /// <summary>
    /// Rebuilds the list only when the query text or the snapshot version has changed since the
    /// last fill; every keystroke, load and refresh goes through here.
    /// </summary>
    void Refill()
    {
        // A same-text query over an unchanged memory source returns the
        // same rows — refilling would only reset scroll, so skip it.
        if (filledVersion == snapshots.Version
            && string.Equals(filledQuery, searchEntry.Text, StringComparison.Ordinal))
            return;
        // Recorded before searching, so a repeated call with the same text and version is skipped
        // even when the search returned nothing.
        filledVersion = snapshots.Version;
        filledQuery = searchEntry.Text;
        var hits = snapshots.Search(searchEntry.Text, SearchCap);
        list.ItemsSource = hits.Select(x =>
        {
            // The avatar shows the product's own initial in its name-derived colours.
            var (avatarFg, avatarBg) = Avatar.PairFor(x.NameRu);
            return new ProductRow(
                x,
                Name: x.NameRu,
                Subtitle: string.IsNullOrWhiteSpace(x.Barcode) ? "Штрихкод не указан" : x.Barcode,
                Price: Formats.MoneyText(Formats.PrimaryPrice(x)),
                Rx: x.PrescriptionRequired,
                Initial: string.IsNullOrWhiteSpace(x.NameRu) ? "•" : x.NameRu.Trim()[..1].ToUpperInvariant(),
                AvatarFg: avatarFg,
                AvatarBg: avatarBg);
        }).ToList();
        // The empty-query case shows the full catalog size rather than the capped hit count, so it
        // still reads correctly past 500 products.
        countLabel.Text = string.IsNullOrWhiteSpace(searchEntry.Text)
            ? $"Товаров: {snapshots.Products.Count}"
            : $"Найдено: {hits.Count} из {snapshots.Products.Count}";
    }

    /// <summary>
    /// The refreshing flag and the disabled button keep a second tap, or the empty-state action,
    /// from starting an overlapping refresh.
    /// </summary>
    async Task RefreshAsync()
    {
        if (refreshing) return;
        refreshing = true;
        refreshButton.IsEnabled = false;
        try
        {
            SetStatus("Обновляем справочник...");
            // The message is shown whether or not the refresh succeeded, and the list is refilled
            // either way; Refill skips the work if the version did not change.
            var (_, message) = await snapshots.RefreshAsync();
            SetStatus(message);
            Refill();
        }
        finally
        {
            // Reset in finally so an exception from the store cannot leave the button disabled for
            // the rest of the page's life.
            refreshing = false;
            refreshButton.IsEnabled = true;
        }
    }

    View BottomStatus() => new VerticalStackLayout
    {
        Children =
        {
            new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
            new Border
            {
                BackgroundColor = Colors.White,
                StrokeThickness = 0,
                Padding = new Thickness(14, 10),
                Content = statusLabel,
            },
        },
    };

    void SetStatus(string message) => statusLabel.Text = message;

    /// <summary>Search-result row as shown in the catalog list.</summary>
    public sealed record ProductRow(
        ProductDto Product, string Name, string Subtitle, string Price, bool Rx,
        string Initial, Color AvatarFg, Color AvatarBg);
}
