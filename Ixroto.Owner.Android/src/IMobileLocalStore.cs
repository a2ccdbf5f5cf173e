using System.Collections.Generic;

namespace Ixroto.Owner.Android
{
    /// <summary>
    /// Local mobile store contract for the merged owner + POS app.
    /// It holds the cache (products, pending sales, pending scans and
    /// cached payloads) plus key/value settings.
    /// </summary>
    public interface IMobileLocalStore
    {
        // Key/value settings.
        string? GetValue(string key);
        /// <summary>
        /// A null value is accepted here.
        /// </summary>
        void SetValue(string key, string? value);
        void Remove(string key);

        // POS products cache.
        List<ProductDto>? LoadProducts();
        /// <summary>
        /// Null may be passed; LoadProducts returns a nullable list, unlike the two queue loaders.
        /// </summary>
        void SaveProducts(List<ProductDto>? products);

        // Offline POS sale queue.
        List<PendingMobileSale> LoadPendingSales();
        /// <summary>
        /// Replaces the whole queue; callers load, change and save the full list.
        /// </summary>
        void SavePendingSales(List<PendingMobileSale>? sales);

        // Offline scan queue.
        List<PendingScan> LoadPendingScans();
        void SavePendingScans(List<PendingScan>? scans);

        // Cached payloads.
        string? GetCache(string key);
        void SetCache(string key, string? json);
        /// <summary>
        /// Null when nothing is cached under the key.
        /// </summary>
        System.DateTimeOffset? GetCacheUpdatedAt(string key);

        void ClearOwnerAnalyticsCache();
    }
}
