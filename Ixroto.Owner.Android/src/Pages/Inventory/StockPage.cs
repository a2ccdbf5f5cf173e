/*
 * Shows the store's products with their stock, lets the user search them, and opens a dialog that
 * moves stock between the sales floor and the warehouse. All data comes from SnapshotStore. Refill
 * turns a search result into StockRow items sorted by stock level, and it rebuilds only when the
 * snapshot version or the query text has changed. Moves go through StockIntakeService, then the
 * page refreshes the snapshot and refills. The boolean flags keep a second tap from starting
 * another refresh or move while one is still running.
 */
using System.Globalization;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

namespace Ixroto.Owner.Android.Pages.Inventory;

/// <summary>
/// Остатки: список товаров с поиском.
/// Тап по товару — диалог перемещения остатка между витриной и складом.
/// </summary>
public sealed class StockPage : ContentPage
{
    /// <summary>
    /// Passed to snapshots.Search as its cap, so "Найдено" can show at most this many matches.
    /// </summary>
    const int SearchCap = 1000;

    readonly SnapshotStore snapshots;
    readonly SessionState session;
    readonly StockIntakeService intake;
    readonly Entry searchEntry;
    readonly Label countLabel;
    readonly CollectionView list;
    readonly Button refreshButton;
    /// <summary>
    /// Set while PromptMoveAsync runs, so a second row tap is ignored until the first dialog chain
    /// ends.
    /// </summary>
    bool moving;
    /// <summary>
    /// Set while a manual refresh runs; the refresh button is also disabled for that time.
    /// </summary>
    bool refreshing;
    /// <summary>
    /// Refill's cache key is this query text plus filledVersion, and a repeat call with both
    /// unchanged does nothing.
    /// </summary>
    string? filledQuery;
    /// <summary>
    /// Stays -1 until the first Refill stores the snapshot version.
    /// </summary>
    int filledVersion = -1;

    public StockPage()
    {
        snapshots = AppServices.Get<SnapshotStore>();
        session = AppServices.Get<SessionState>();
        intake = AppServices.Get<StockIntakeService>();
        Title = "Остатки";
        BackgroundColor = Theme.Background;

        countLabel = UI.Muted("Товаров: 0");

        var search = UI.SearchBar("Поиск: название, штрихкод или SKU", out searchEntry);
        // Fires on every keystroke; Refill's cache check stops repeat rebuilds.
        searchEntry.TextChanged += (_, _) => Refill();

        refreshButton = UI.IconButton("\uE5D5");
        refreshButton.Clicked += async (_, _) => await ManualRefreshAsync();

        var searchRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
        };
        searchRow.Add(search, column: 0);
        searchRow.Add(refreshButton, column: 1);

        var enter = UI.PrimaryButton("＋ Внести остатки");
        enter.BackgroundColor = Theme.AccentEmerald;
        // The navigation task is not awaited.
        enter.Clicked += (_, _) => Shell.Current.GoToAsync("enterstock");

        var header = new VerticalStackLayout
        {
            Padding = new Thickness(16, 14, 16, 10),
            Spacing = 10,
            Children =
            {
                enter,
                searchRow,
                countLabel,
                UI.Muted("Нажмите на товар, чтобы переместить его на витрину или на склад."),
            },
        };

        list = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 8 },
            ItemTemplate = new DataTemplate(StockRowTemplate),
            Margin = new Thickness(16, 12, 16, 0),
            EmptyView = new EmptyStateView("\uE1A1", "Товары не загружены. Обновите справочник в разделе Склад."),
            Footer = new BoxView { HeightRequest = 24, Color = Colors.Transparent },
        };
        // Only a selection that is a StockRow opens the move dialog.
        list.SelectionChanged += async (_, e) =>
        {
            if (e.CurrentSelection.FirstOrDefault() is StockRow row)
            {
                // Clears the selection so the same row can be tapped again; the SelectionChanged
                // this raises has no StockRow, so it is skipped.
                list.SelectedItem = null;
                await PromptMoveAsync(row);
            }
        };

        var root = new VerticalStackLayout
        {
            BackgroundColor = Colors.White,
            Children =
            {
                header,
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
            },
        };

        // The header takes its natural height in row 0, and the list fills the rest of the height
        // in row 1.
        var page = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
        };
        page.Add(root, column: 0, row: 0);
        page.Add(list, column: 0, row: 1);
        Content = page;
    }

    /// <summary>
    /// Fills the list from cached data right away, then refreshes in the background only when the
    /// cache is not fresh.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        snapshots.TryLoadCached();
        Refill();
        // Fire-and-forget, so the page can appear before the network call finishes.
        if (!snapshots.IsFresh) _ = RefreshThenRefillAsync();
    }

    async Task RefreshThenRefillAsync()
    {
        // Refills only on success; on failure the cached list stays and no message is shown.
        if ((await snapshots.RefreshAsync()).ok) Refill();
    }

    /// <summary>
    /// Unlike the background refresh, this refills even when the refresh fails.
    /// </summary>
    async Task ManualRefreshAsync()
    {
        if (refreshing) return;
        refreshing = true;
        refreshButton.IsEnabled = false;
        try
        {
            var (ok, message) = await snapshots.RefreshAsync();
            Refill();
            // The error text replaces the count. Because Refill skips when version and query are
            // unchanged, the text stays until one of them changes.
            if (!ok) countLabel.Text = message;
        }
        finally
        {
            refreshing = false;
            refreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds one row view. Each binding path is a StockRow property name, so renaming a record
    /// member breaks its binding.
    /// </summary>
    static View StockRowTemplate()
    {
        var avatar = new Label
        {
            FontSize = 17,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        avatar.SetBinding(Label.TextProperty, nameof(StockRow.Initial));
        avatar.SetBinding(Label.TextColorProperty, nameof(StockRow.AvatarFg));

        // A 40×40 box with corner radius 20 draws a full circle behind the initial.
        var avatarCircle = new Border
        {
            HeightRequest = 40,
            WidthRequest = 40,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 20 },
            VerticalOptions = LayoutOptions.Center,
            Content = avatar,
        };
        avatarCircle.SetBinding(VisualElement.BackgroundColorProperty, nameof(StockRow.AvatarBg));

        var name = new Label
        {
            TextColor = Theme.TextPrimary,
            FontAttributes = FontAttributes.Bold,
            FontSize = 16,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        name.SetBinding(Label.TextProperty, nameof(StockRow.Name));
        var subtitle = new Label
        {
            TextColor = Theme.TextSecondary,
            FontSize = 13,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        subtitle.SetBinding(Label.TextProperty, nameof(StockRow.Subtitle));
        var nameBlock = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children = { name, subtitle },
        };

        var quantity = new Label
        {
            FontAttributes = FontAttributes.Bold,
            FontSize = 15,
            VerticalOptions = LayoutOptions.Center,
        };
        quantity.SetBinding(Label.TextProperty, nameof(StockRow.Quantity));
        quantity.SetBinding(Label.TextColorProperty, nameof(StockRow.QuantityColor));

        var grid = new Grid
        {
            ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        grid.Add(avatarCircle, column: 0);
        grid.Add(nameBlock, column: 1);
        grid.Add(quantity, column: 2);

        return new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Padding = new Thickness(12, 10),
            MinimumHeightRequest = 64,
            Content = grid,
        };
    }

    void Refill()
    {
        // Ordinal comparison, so a change in case alone also counts as a new query.
        if (filledVersion == snapshots.Version
            && string.Equals(filledQuery, searchEntry.Text, StringComparison.Ordinal))
            return;
        filledVersion = snapshots.Version;
        filledQuery = searchEntry.Text;
        var products = snapshots.Search(searchEntry.Text, SearchCap);
        list.ItemsSource = products
            .Select(product =>
            {
                var stock = snapshots.StockBase(product.Id);
                var lots = snapshots.LotsFor(product.Id).Count;
                var floor = snapshots.SalesFloorStock(product.Id);
                return (product, stock, lots, floor);
            })
            .OrderBy(x => x.stock <= 0 ? 0 : x.stock <= LowStockThreshold ? 1 : 2)
            .ThenBy(x => x.product.NameRu)
            .Select(x =>
            {
                var (fg, bg) = Avatar.PairFor(x.product.NameRu);
                // Uses the same thresholds as the sort: rose for ≤0, amber for up to 5, primary
                // text color above that.
                var color = x.stock <= 0
                    ? Theme.AccentRose
                    : x.stock <= LowStockThreshold ? Theme.AccentAmber : Theme.TextPrimary;
                return new StockRow(
                    x.product.Id,
                    x.stock,
                    x.floor,
                    x.product.NameRu,
                    BuildSubtitle(x.lots, x.stock, x.floor),
                    x.stock.ToString("0.###"),
                    color,
                    string.IsNullOrWhiteSpace(x.product.NameRu) ? "•" : x.product.NameRu.Trim()[..1].ToUpperInvariant(),
                    fg,
                    bg);
            })
            .ToList();
        // With no query it shows the full product count; otherwise the match count, which
        // SearchCap limits, out of that total.
        countLabel.Text = string.IsNullOrWhiteSpace(searchEntry.Text)
            ? $"Товаров: {snapshots.Products.Count}"
            : $"Найдено: {products.Count} из {snapshots.Products.Count}";
    }

    async Task PromptMoveAsync(StockRow row)
    {
        if (moving) return;
        moving = true;
        try
        {
            // A move needs a selected store; an empty StoreId stops here.
            if (session.StoreId == Guid.Empty)
            {
                await DisplayAlert("Перемещение", "Сначала выполните вход и выберите аптеку.", "OK");
                return;
            }

            // Keeps floor between 0 and the stock. With stock 10: Floor 12 gives floor 10 and
            // warehouse 0, and Floor −2 gives floor 0 and warehouse 10.
            var floor = System.Math.Clamp(row.Floor, 0m, System.Math.Max(row.Stock, 0m));
            var warehouse = row.Stock - floor;
            if (row.Stock <= 0)
            {
                await DisplayAlert(row.Name, "Нет остатка для перемещения. Внесите остатки или примите товар.", "OK");
                return;
            }

            var toFloorLabel = $"На витрину (склад {warehouse:0.###})";
            var toWarehouseLabel = $"На склад (витрина {floor:0.###})";
            var options = new List<string>();
            // An option appears only when its source holds a positive amount. Since stock > 0
            // here, floor + warehouse > 0, so at least one option is shown.
            if (warehouse > 0) options.Add(toFloorLabel);
            if (floor > 0) options.Add(toWarehouseLabel);

            var action = await DisplayActionSheet(row.Name + ": переместить", "Отмена", null, options.ToArray());
            // The action sheet returns null or the cancel text when dismissed.
            if (string.IsNullOrEmpty(action) || action == "Отмена") return;

            // The labels include the current amounts, so they tell the two options apart even if
            // the amounts match.
            var toSalesFloor = action == toFloorLabel;
            var maxQuantity = toSalesFloor ? warehouse : floor;
            var to = toSalesFloor ? "На витрину" : "На склад";
            var message = $"Количество (баз. ед.), доступно {maxQuantity:0.###}";
            var input = await DisplayPromptAsync(
                to,
                message,
                "Переместить",
                "Отмена",
                keyboard: Keyboard.Numeric,
                initialValue: maxQuantity.ToString("0.###", CultureInfo.InvariantCulture));
            // An empty or cancelled prompt ends the dialog quietly.
            if (string.IsNullOrWhiteSpace(input)) return;
            if (!Formats.TryParseDecimal(input, out var quantity) || quantity <= 0)
            {
                await DisplayAlert("Перемещение", "Укажите количество больше нуля.", "OK");
                return;
            }

            var (result, error) = await intake.MoveStockAsync(new StockMoveRequest(
                session.StoreId,
                row.ProductId,
                quantity,
                toSalesFloor ? 0 : 1,
                toSalesFloor ? 1 : 0,
                Guid.NewGuid()));
            if (error is not null)
            {
                await DisplayAlert("Перемещение не выполнено", error, "OK");
                return;
            }

            // Refreshes before Refill so the new snapshot version forces a rebuild with the moved
            // amounts.
            await snapshots.RefreshAsync();
            Refill();
            await DisplayAlert("Готово", result?.Message ?? "Перемещено.", "OK");
        }
        finally
        {
            moving = false;
        }
    }

    /// <summary>
    /// Examples: lots 0 and stock 0 give "Партий нет"; lots 2, stock 8 and floor 0 give "Партий: 2
    /// · Склад 8"; lots 1, stock 8 and floor 3 give "Партий: 1 · Витрина 3 / Склад 5".
    /// </summary>
    static string BuildSubtitle(int lots, decimal stock, decimal floor)
    {
        var lotsLabel = lots == 0 ? "Партий нет" : $"Партий: {lots}";
        if (stock <= 0) return lotsLabel;

        var warehouse = stock - floor;
        if (floor <= 0) return $"{lotsLabel} · Склад {warehouse:0.###}";

        return $"{lotsLabel} · Витрина {floor:0.###} / Склад {warehouse:0.###}";
    }

    /// <summary>
    /// Stock at or below this value counts as low, both for sort order and for amber text.
    /// </summary>
    static readonly decimal LowStockThreshold = 5m;

    /// <summary>
    /// Holds the view text already formatted (Quantity, Subtitle, Initial, colors) plus the raw
    /// Stock and Floor decimals that PromptMoveAsync uses for its amounts.
    /// </summary>
    public sealed record StockRow(
        Guid ProductId,
        decimal Stock,
        decimal Floor,
        string Name,
        string Subtitle,
        string Quantity,
        Color QuantityColor,
        string Initial,
        Color AvatarFg,
        Color AvatarBg);
}
