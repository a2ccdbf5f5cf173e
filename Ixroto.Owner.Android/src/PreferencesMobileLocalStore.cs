/*
 * Implements the local store on MAUI Preferences with three kinds of keys. Single values are
 * stored under a "kv_" prefix. Each list is stored as one JSON string under a fixed key. Cache
 * entries are stored under the caller's key unchanged, with a companion key holding the write
 * time. Saving a null or empty list removes its key, and loading a missing or unreadable list
 * returns an empty list, so list callers never receive null.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace Ixroto.Owner.Android;

/// <summary>
/// The store kept in Preferences, as the app did before SQLite; still read once to migrate, and
/// used when the SQLite file cannot be opened. Each list is one JSON value.
/// </summary>
public sealed class PreferencesMobileLocalStore : IMobileLocalStore
{
    private const string ProductsKey = "productSnapshot";
    private const string PendingSalesKey = "pendingMobileSales";
    private const string PendingScansKey = "pendingScans";
    private const string ValuePrefix = "kv_";
    private const string CacheStampSuffix = "_updatedAtUtc";

    /// <summary>
    /// The prefix keeps value keys apart from the list and cache keys; an absent key returns null.
    /// </summary>
    public string? GetValue(string key) => Preferences.Default.Get<string?>(ValuePrefix + key, null);

    /// <summary>
    /// A null value removes the key instead of storing an empty string.
    /// </summary>
    public void SetValue(string key, string? value)
    {
        if (value is null) Preferences.Default.Remove(ValuePrefix + key);
        else Preferences.Default.Set(ValuePrefix + key, value);
    }

    public void Remove(string key) => Preferences.Default.Remove(ValuePrefix + key);

    public List<ProductDto> LoadProducts() => LoadList<ProductDto>(ProductsKey);

    public void SaveProducts(List<ProductDto>? products) => SaveList(ProductsKey, products);

    public List<PendingMobileSale> LoadPendingSales() => LoadList<PendingMobileSale>(PendingSalesKey);

    public void SavePendingSales(List<PendingMobileSale>? sales) => SaveList(PendingSalesKey, sales);

    public List<PendingScan> LoadPendingScans() => LoadList<PendingScan>(PendingScansKey);

    public void SavePendingScans(List<PendingScan>? scans) => SaveList(PendingScansKey, scans);

    /// <summary>
    /// A blank stored string reads the same as no entry.
    /// </summary>
    public string? GetCache(string key)
    {
        var json = Preferences.Default.Get(key, string.Empty);
        return string.IsNullOrWhiteSpace(json) ? null : json;
    }

    /// <summary>
    /// Clearing removes the stamp too, so GetCacheUpdatedAt returns null afterwards.
    /// </summary>
    public void SetCache(string key, string? json)
    {
        if (json is null)
        {
            Preferences.Default.Remove(key);
            Preferences.Default.Remove(key + CacheStampSuffix);
            return;
        }
        Preferences.Default.Set(key, json);
        // The round-trip "O" format keeps the offset and full precision, so GetCacheUpdatedAt
        // parses back the same instant.
        Preferences.Default.Set(key + CacheStampSuffix, DateTimeOffset.UtcNow.ToString("O"));
    }

    /// <summary>
    /// A missing stamp comes back as an empty string, TryParse fails on it, and the result is null.
    /// </summary>
    public DateTimeOffset? GetCacheUpdatedAt(string key) =>
        DateTimeOffset.TryParse(Preferences.Default.Get(key + CacheStampSuffix, string.Empty), out var stamp) ? stamp : null;

    public void ClearOwnerAnalyticsCache()
    {
        // Goes through SetCache with null so each analytics entry loses its stamp as well.
        foreach (var key in MobileLocalStore.OwnerAnalyticsCacheKeys) SetCache(key, null);
    }

    /// <summary>
    /// Any failure, including malformed JSON, yields an empty list. The bad value stays stored
    /// until the next save for that key overwrites or removes it.
    /// </summary>
    private static List<T> LoadList<T>(string key)
    {
        try
        {
            var json = Preferences.Default.Get(key, string.Empty);
            return string.IsNullOrWhiteSpace(json)
                ? new List<T>()
                : JsonSerializer.Deserialize<List<T>>(json, ApiClient.JsonOptions) ?? new List<T>();
        }
        catch { return new List<T>(); }
    }

    /// <summary>
    /// An empty list removes the key instead of writing "[]"; loading afterwards gives an empty
    /// list either way.
    /// </summary>
    private static void SaveList<T>(string key, List<T>? items)
    {
        if (items is null || items.Count == 0) Preferences.Default.Remove(key);
        else Preferences.Default.Set(key, JsonSerializer.Serialize(items, ApiClient.JsonOptions));
    }
}
