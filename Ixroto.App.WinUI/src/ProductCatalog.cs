using Ixroto.Application.Catalog;
using Ixroto.Infrastructure.Http;

namespace Ixroto.App.WinUI;

/// <summary>
/// The shared product catalogue of the central server as the product dialog uses it: a search
/// (GET /api/mobile/catalog/search, signed in), the items found so far for a second look-up by
/// name, and the catalogue photo of an item saved into a local folder.
/// </summary>
internal sealed class ProductCatalog(HttpCentralSyncClient client, string imageFolder)
{
    private const int SearchLimit = 20;
    private readonly Dictionary<Guid, ProductCatalogItem> found = [];

    public async Task<IReadOnlyList<ProductCatalogItem>> SearchAsync(string query)
    {
        if (string.IsNullOrWhiteSpace(query) || !client.IsAuthenticated)
        {
            return [];
        }

        var hits = await client.SearchCatalogAsync(query.Trim(), SearchLimit, CancellationToken.None);
        var items = hits.Select(hit => new ProductCatalogItem(
            hit.Id,
            hit.Name,
            "Лекарства",
            hit.PackSize > 1 ? $"Упаковка №{hit.PackSize}" : "Штука",
            hit.ReferencePrice,
            string.IsNullOrWhiteSpace(hit.Manufacturer) ? null : hit.Manufacturer,
            null)).ToList();
        foreach (var item in items)
        {
            found[item.Id] = item;
        }

        return items;
    }

    /// <summary>The items found so far whose normalized name contains the query's.</summary>
    public IEnumerable<ProductCatalogItem> Search(string query)
    {
        var needle = CatalogNormalization.Normalize(query);
        return found.Values.Where(x => CatalogNormalization.Normalize(x.Name).Contains(needle, StringComparison.Ordinal));
    }

    /// <summary>
    /// Saves the item's catalogue photo as a local file and gives its path, or null when the item
    /// has none or it can't be fetched.
    /// </summary>
    public async Task<string?> DownloadImageAsync(ProductCatalogItem item)
    {
        if (!item.HasImage || !Uri.TryCreate(item.ImageUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var bytes = await http.GetByteArrayAsync(uri);
            Directory.CreateDirectory(imageFolder);
            var path = Path.Combine(imageFolder, item.Id.ToString("N") + (Path.GetExtension(uri.AbsolutePath) is { Length: > 0 } ext ? ext : ".jpg"));
            await File.WriteAllBytesAsync(path, bytes);
            return path;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return null;
        }
    }
}
