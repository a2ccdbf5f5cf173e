/*
 * Shows a list of open customer debts, fetched from a mobile finance endpoint and mirrored as raw
 * JSON in the local store under "finance_debts". On appearing, the page reuses the cached list if
 * the last successful server load is within SnapshotStore.FreshnessWindow; otherwise it runs
 * LoadAsync, which shows any cache first and then replaces it with server data. The loading flag
 * keeps the refresh button and appearance loads from overlapping. A static timestamp shared by all
 * instances records the last successful fetch, and opening a debt's detail page resets it.
 */
using System.Net.Http.Json;

namespace Ixroto.Owner.Android.Pages.Finance;

public sealed class DebtsQuickPage : ContentPage
{
    private readonly ApiClient api;
    private readonly IMobileLocalStore localStore;
    private readonly Label statusLabel;
    private readonly Button refreshButton;
    /// <summary>
    /// Every render path clears this host before calling RenderDebts, because RenderDebts only
    /// appends rows.
    /// </summary>
    private readonly VerticalStackLayout listHost = new() { Spacing = 8 };
    /// <summary>
    /// Set synchronously before LoadCoreAsync's first await, so a second UI-thread caller sees it
    /// and returns at once.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Stays at default until a server load succeeds, so OnAppearing computes a very large age and
    /// takes the load path.
    /// </summary>
    private static DateTime lastFreshUtc;

    public DebtsQuickPage()
    {
        api = AppServices.Get<ApiClient>();
        localStore = AppServices.Get<IMobileLocalStore>();
        Title = "Долги клиентов";
        BackgroundColor = Theme.Background;
        statusLabel = UI.Muted("Готово.");

        var grid = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) }
        };

        refreshButton = UI.IconButton("\uE5D5", null, null, 48, 22);
        refreshButton.VerticalOptions = LayoutOptions.Start;
        refreshButton.Clicked += async (_, _) => await ManualRefreshAsync();
        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8
        };
        header.Add(new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                new Label { Text = "Долги клиентов", FontSize = 26, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary },
                UI.Muted("Открытые долги. Нажмите на должника, чтобы принять оплату.")
            }
        }, 0, 0);
        header.Add(refreshButton, 1, 0);

        grid.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 22, 16, 24),
                Spacing = 14,
                Children = { header, listHost }
            }
        }, 0, 0);

        grid.Add(new VerticalStackLayout
        {
            Children =
            {
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                new Border
                {
                    BackgroundColor = Colors.White,
                    StrokeThickness = 0,
                    Padding = new Thickness(14, 10),
                    Content = statusLabel
                }
            }
        }, 0, 1);

        Content = grid;
    }

    /// <summary>
    /// The method is async void, so every error is caught here instead of escaping to the caller.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            // If the cache is missing, whitespace, "null" or unparseable, TryRenderCache returns
            // false and the page falls back to a full load.
            if (DateTime.UtcNow - lastFreshUtc < SnapshotStore.FreshnessWindow
                && TryRenderCache("finance_debts", value =>
                {
                    listHost.Children.Clear();
                    RenderDebts(value);
                }))
            {
                SetStatus("Показаны сохранённые данные.");
            }
            else
            {
                await LoadAsync(true);
            }
        }
        catch (Exception ex)
        {
            SetStatus("Ошибка загрузки: " + Formats.Friendly(ex));
        }
    }

    private async Task ManualRefreshAsync()
    {
        // Returns before touching the button, so a load already in flight keeps control of the
        // list.
        if (loading) return;
        refreshButton.IsEnabled = false;
        try
        {
            await LoadAsync(useCacheFirst: true);
        }
        catch (Exception ex)
        {
            SetStatus("Ошибка загрузки: " + Formats.Friendly(ex));
        }
        finally
        {
            refreshButton.IsEnabled = true;
        }
    }

    private async Task LoadAsync(bool useCacheFirst)
    {
        if (loading) return;
        loading = true;
        try
        {
            await LoadCoreAsync(useCacheFirst);
        }
        finally
        {
            loading = false;
        }
    }

    private async Task LoadCoreAsync(bool useCacheFirst)
    {
        // A skeleton list is shown only when no cached text exists; otherwise the cache render
        // below replaces it.
        listHost.Children.Clear();
        if (string.IsNullOrWhiteSpace(localStore.GetCache("finance_debts")))
        {
            listHost.Children.Add(SkeletonView.SkeletonList(4));
        }
        // Becomes true once a cache or server list has replaced the placeholder; it picks the
        // status message and decides whether the retry view appears.
        var rendered = false;
        void RenderAll(List<DebtDto> value)
        {
            rendered = true;
            listHost.Children.Clear();
            RenderDebts(value);
        }

        if (useCacheFirst && TryRenderCache("finance_debts", RenderAll))
        {
            SetStatus("Показаны сохранённые данные. Обновляем...");
        }

        try
        {
            using var request = api.AuthorizedRequest(HttpMethod.Get, "/api/mobile/finance/debts");
            using var response = await ApiClient.Http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                // Deserialization runs off the UI thread; a parse exception goes to the catch
                // below, and the cache is then not overwritten.
                var debts = await Task.Run(() => System.Text.Json.JsonSerializer.Deserialize<List<DebtDto>>(json, ApiClient.JsonOptions));
                // Cached only once it has deserialized, so a body that fails to parse leaves the
                // earlier copy for the cache reads.
                localStore.SetCache("finance_debts", json);
                // A body of "null" deserializes to null: it is still cached, but nothing is
                // rendered and lastFreshUtc is unchanged.
                if (debts is not null)
                {
                    RenderAll(debts);
                    SetStatus("Данные обновлены.");
                    lastFreshUtc = DateTime.UtcNow;
                }
            }
            else if (rendered || TryRenderCache("finance_debts", RenderAll))
            {
                SetStatus("Не удалось обновить — показаны сохранённые данные.");
            }
            else
            {
                // The server's error text is shown only when neither an earlier render nor the
                // cache produced a list.
                var detail = await Formats.ReadErrorAsync(response, "Не удалось загрузить долги.");
                SetStatus(detail);
            }
        }
        catch (Exception)
        {
            // This catch handles any failure in the request block, including deserialization and
            // rendering errors, not only network errors.
            if (rendered || TryRenderCache("finance_debts", RenderAll))
            {
                SetStatus("Нет связи — показаны сохранённые данные.");
            }
            else
            {
                SetStatus("Нет связи с сервером. Проверьте подключение.");
            }
        }

        // Reached when nothing rendered; the retry skips the cache because the cache just failed
        // to produce a list.
        if (!rendered)
        {
            listHost.Children.Clear();
            listHost.Children.Add(new EmptyStateView(
                "\uE627",
                "Не удалось загрузить долги. Проверьте подключение.",
                "Повторить",
                () => _ = LoadAsync(useCacheFirst: false),
                Theme.AccentRose,
                Theme.AccentRoseSoft));
        }
    }

    /// <summary>
    /// Returns true only after render has run without throwing; an exception thrown by render is
    /// also swallowed and reported as false.
    /// </summary>
    private bool TryRenderCache(string cacheKey, Action<List<DebtDto>> render)
    {
        var cached = localStore.GetCache(cacheKey);
        if (string.IsNullOrWhiteSpace(cached)) return false;
        try
        {
            var debts = System.Text.Json.JsonSerializer.Deserialize<List<DebtDto>>(cached, ApiClient.JsonOptions);
            if (debts is null) return false;
            render(debts);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void RenderDebts(List<DebtDto> debts)
    {
        // A debt is open only if it is not closed and still owes money; for example, an unclosed
        // debt with RemainingAmount 0 is hidden.
        var open = debts.Where(x => x.ClosedAtUtc is null && x.RemainingAmount > 0).ToList();
        if (open.Count == 0)
        {
            listHost.Children.Add(new EmptyStateView("\uE86C", "Открытых долгов нет.", null, null, Theme.AccentEmerald, Theme.AccentEmeraldSoft));
            return;
        }
        // Newest debts come first; each row's tap handler captures its own item, so it opens the
        // matching detail page.
        foreach (var item in open.OrderByDescending(x => x.CreatedAtUtc))
        {
            // The subtitle combines the store name with the creation date converted to the
            // device's local time.
            listHost.Children.Add(new ListRow(item.DebtorName, $"{item.StoreName} · {item.CreatedAtUtc.LocalDateTime:dd.MM.yyyy}",
                null, Formats.MoneyText(item.RemainingAmount), Theme.Danger, null, false,
                () => OpenDetail(item),
                tile: new Avatar(item.DebtorName, 40)));
        }
    }

    // A payment on the detail page can change the list, so the next appearance loads from the server.
    private Task OpenDetail(DebtDto item)
    {
        lastFreshUtc = default;
        return Navigation.PushAsync(new DebtDetailPage(item));
    }

    private void SetStatus(string message) => statusLabel.Text = message;
}
