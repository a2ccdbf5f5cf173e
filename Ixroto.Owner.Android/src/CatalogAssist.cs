using Ixroto.Application.Catalog;
using Microsoft.Maui.ApplicationModel;

namespace Ixroto.Owner.Android;

/// <summary>
/// Suggestions from the shared drug catalogue while a product name is typed, and a quiet
/// submission of new names to it. Neither ever shows an error: a failed call means no
/// suggestions.
/// </summary>
public sealed class CatalogAssist
{
    public static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(350);
    private const int MinQueryLength = 2;

    private readonly ApiClient api;
    private CancellationTokenSource? pending;

    public CatalogAssist(ApiClient api)
    {
        this.api = api;
    }

    /// <summary>
    /// Searches once typing pauses; each new call cancels the previous one, so only the latest
    /// text is answered. A query shorter than two characters renders an empty list at once.
    /// </summary>
    public void SearchDebounced(string? text, Action<IReadOnlyList<CatalogSearchItemDto>> render, int limit)
    {
        pending?.Cancel();
        var query = text?.Trim() ?? string.Empty;
        if (query.Length < MinQueryLength)
        {
            render(Array.Empty<CatalogSearchItemDto>());
            return;
        }
        var cancellation = pending = new CancellationTokenSource();
        _ = SearchAsync(query, render, limit, cancellation.Token);
    }

    private async Task SearchAsync(string query, Action<IReadOnlyList<CatalogSearchItemDto>> render, int limit, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(Debounce, cancellationToken);
            var items = await api.GetAsync<List<CatalogSearchItemDto>>(
                $"/api/mobile/catalog/search?q={Uri.EscapeDataString(query)}&limit={limit}");
            if (cancellationToken.IsCancellationRequested) return;
            MainThread.BeginInvokeOnMainThread(() => render(items ?? new List<CatalogSearchItemDto>()));
        }
        catch { /* подсказки необязательны */ }
    }

    /// <summary>Adds a name the catalogue lacks; sent without waiting, failures are ignored.</summary>
    public void SubmitBestEffort(string name, decimal referencePrice, int packSize, string manufacturer)
    {
        _ = SubmitAsync(new CatalogSubmitRequest(name, referencePrice, packSize, manufacturer));
    }

    private async Task SubmitAsync(CatalogSubmitRequest request)
    {
        try
        {
            using var response = await api.PostAsJsonRawAsync("/api/mobile/catalog/submit", request);
        }
        catch { /* каталог пополняется при следующей возможности */ }
    }
}
