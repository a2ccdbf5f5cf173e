/*
 * Runs a network-wide stock search page that queries the server as the user types and shows where
 * a product is held. Each keystroke cancels the previous search through the shared pending token
 * source and, for at least two characters, starts a new run that waits 350 ms before calling the
 * API. Results are grouped by product name, with the stores in each group ordered by quantity. A
 * status label at the bottom reports progress, completion or the error.
 */
using Ixroto.Owner.Android.Pages.Erp;

namespace Ixroto.Owner.Android.Pages.Erp;

public sealed class StockSearchPage : ContentPage
{
    /// <summary>
    /// Sent as the limit query parameter, which caps how many rows the server returns for one
    /// search.
    /// </summary>
    private const int Limit = 60;
    private readonly ApiClient api;
    private readonly Entry searchEntry;
    private readonly VerticalStackLayout listHost;
    private readonly Label statusLabel;
    /// <summary>
    /// Token source of the latest search, so that the next keystroke can cancel it.
    /// </summary>
    private CancellationTokenSource? pending;

    private static readonly string IdlePrompt = "Начните вводить название товара — покажем, в каких аптеках и складах он есть.";

    public StockSearchPage()
    {
        api = AppServices.Get<ApiClient>();
        Title = "Поиск по сети";
        BackgroundColor = Theme.Background;

        statusLabel = UI.Muted("Введите название или штрихкод товара.");

        var searchBorder = UI.SearchBar("Название или штрихкод товара", out searchEntry);
        // Every text change starts or resets a search, so typing acts as the trigger and there is
        // no submit button.
        searchEntry.TextChanged += (_, e) => Search(e.NewTextValue);

        var searchBar = new VerticalStackLayout
        {
            BackgroundColor = Colors.White,
            Children =
            {
                new VerticalStackLayout
                {
                    Padding = new Thickness(16, 14, 16, 10),
                    Spacing = 8,
                    Children = { searchBorder }
                },
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") }
            }
        };

        listHost = new VerticalStackLayout { Spacing = 8 };
        listHost.Children.Add(new EmptyStateView("\uE8B6", IdlePrompt));

        var content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            },
            Children =
            {
                searchBar,
                new ScrollView
                {
                    Content = new VerticalStackLayout
                    {
                        Padding = new Thickness(16, 12, 16, 24),
                        Children = { listHost }
                    }
                },
                new VerticalStackLayout
                {
                    Children =
                    {
                        new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                        new Border { BackgroundColor = Colors.White, StrokeThickness = 0, Padding = new Thickness(14, 10), Content = statusLabel }
                    }
                }
            }
        };

        // Rows follow the initializer order of Children: search bar, then scrolling results in the
        // star row, then the status footer.
        content.SetRow(searchBar, 0);
        content.SetRow(content.Children[1], 1);
        content.SetRow(content.Children[2], 2);

        Content = content;
    }

    private void Search(string query)
    {
        // Cancel first, so that a short or cleared query also stops an older search that is still
        // waiting.
        pending?.Cancel();

        var text = query?.Trim() ?? string.Empty;
        // Queries under two characters after trimming restore the idle prompt instead of calling
        // the API.
        if (text.Length < 2)
        {
            listHost.Children.Clear();
            listHost.Children.Add(new EmptyStateView("\uE8B6", IdlePrompt));
            statusLabel.Text = "Введите название или штрихкод товара.";
            return;
        }

        var cts = new CancellationTokenSource();
        pending = cts;
        _ = RunSearchAsync(text, cts);
    }

    private async Task RunSearchAsync(string text, CancellationTokenSource cts)
    {
        try
        {
            statusLabel.Text = "Ищем...";
            // This wait is the debounce. If the user types "ас" and then "асп" within 350 ms, the
            // first run is cancelled here and only "асп" reaches the API.
            await Task.Delay(350, cts.Token);
            var items = await api.GetAsync<List<StockSearchRow>>(
                $"/api/erp/stock/search?q={Uri.EscapeDataString(text)}&limit={Limit}");
            // The request itself is not tied to the token, so this check drops results that arrive
            // after a newer query has replaced this one.
            if (cts.IsCancellationRequested) return;
            Render(items ?? new List<StockSearchRow>());
            statusLabel.Text = "Готово.";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A failure from a superseded search is ignored, so it cannot overwrite the newer
            // search's results.
            if (cts.IsCancellationRequested) return;
            listHost.Children.Clear();
            listHost.Children.Add(new EmptyStateView("\uE627", "Не удалось выполнить поиск. Проверьте подключение.", accentStrong: Theme.AccentRose, accentSoft: Theme.AccentRoseSoft));
            statusLabel.Text = "Ошибка поиска: " + Formats.Friendly(ex);
        }
    }

    private void Render(List<StockSearchRow> items)
    {
        listHost.Children.Clear();

        if (items.Count == 0)
        {
            listHost.Children.Add(new EmptyStateView("\uE1A1", "Ничего не найдено ни в одной точке сети."));
            return;
        }

        // Groups are sorted by name and the rows in each group by descending QuantityBase, which
        // puts the store with the largest stock first.
        foreach (var group in items.GroupBy(x => x.Name).OrderBy(g => g.Key))
        {
            var rows = group
                .OrderByDescending(x => x.QuantityBase)
                .Select(BuildRow);

            listHost.Children.Add(UI.Section(
                group.Key,
                rows,
                ("\uE1A1", Theme.AccentSky, Theme.AccentSkySoft)));
        }
    }

    private static View BuildRow(StockSearchRow item)
    {
        // The check ignores case. Any other StoreType, including null, is shown as a pharmacy.
        var isWarehouse = string.Equals(item.StoreType, "warehouse", StringComparison.OrdinalIgnoreCase);
        var meta = isWarehouse ? "Склад" : "Аптека";
        if (item.NearestExpiry is { } expiry)
            meta += $" · срок {expiry:dd.MM.yyyy}";

        return new ListRow(
            item.StoreName,
            meta,
            null,
            item.QuantityBase.ToString("0.###"),
            Theme.Primary,
            leading: new IconChip(
                isWarehouse ? "\uE558" : "\uE8D1",
                isWarehouse ? Theme.AccentIndigo : Theme.AccentTeal,
                isWarehouse ? Theme.AccentIndigoSoft : Theme.AccentTealSoft,
                40,
                20));
    }
}
