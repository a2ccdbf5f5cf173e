using Microsoft.Maui.Storage;
using System.Collections.Generic;

namespace Ixroto.Owner.Android;

/// <summary>
/// Создаёт хранилище. При первом запуске после обновления переносит данные из
/// Preferences в SQLite (без потери), далее работает только SQLite.
/// </summary>
public static class MobileLocalStore
{
    internal static readonly string[] OwnerAnalyticsCacheKeys =
    [
        "owner_home_today",
        "owner_home_7d",
        "owner_home_30d",
        "owner_sales_today",
        "owner_sales_7d",
        "owner_sales_30d",
        "owner_staff_today",
        "owner_staff_7d",
        "owner_staff_30d",
        "owner_inventory",
        "owner_finance"
    ];

    public static IMobileLocalStore Create()
    {
        try
        {
            var store = new SqliteMobileLocalStore();
            // Migration runs on every start: once the keys are cleaned up it finds nothing, but a
            // launch that fell back to the preferences store left its queued sales there, and they
            // move before the cleanup below. The storageVersion marker is written after the first
            // migration has succeeded.
            MigrateFromPreferences(store);
            if (store.GetValue("storageVersion") is null)
            {
                store.SetValue("storageVersion", "2");
            }
            // Runs on every successful start, not only right after migration. Preference keys are
            // removed only after the SQLite store was created and migrated.
            CleanupMigratedPreferenceKeys();
            return store;
        }
        catch
        {
            return new PreferencesMobileLocalStore();
        }
    }

    private static void MigrateFromPreferences(SqliteMobileLocalStore store)
    {
        var prefs = new PreferencesMobileLocalStore();
        var products = prefs.LoadProducts();
        // Empty collections are skipped, so existing SQLite data is not overwritten with nothing.
        if (products.Count > 0)
        {
            store.SaveProducts(products);
        }
        // Queued sales and scans join those already in SQLite; a sale already there is kept once.
        var pendingSales = prefs.LoadPendingSales();
        if (pendingSales.Count > 0)
        {
            store.SavePendingSales([.. store.LoadPendingSales().UnionBy(pendingSales, sale => sale.Id)]);
        }
        var pendingScans = prefs.LoadPendingScans();
        if (pendingScans.Count > 0)
        {
            store.SavePendingScans([.. store.LoadPendingScans().Union(pendingScans)]);
        }
        // Only cache keys listed in OwnerAnalyticsCacheKeys are copied; the cleanup removes the
        // same list, so the two must stay in sync.
        foreach (var key in OwnerAnalyticsCacheKeys)
        {
            var cached = prefs.GetCache(key);
            if (!string.IsNullOrWhiteSpace(cached))
            {
                store.SetCache(key, cached);
            }
        }
    }

    private static void CleanupMigratedPreferenceKeys()
    {
        Preferences.Default.Remove("productSnapshot");
        Preferences.Default.Remove("pendingMobileSales");
        Preferences.Default.Remove("pendingScans");
        foreach (var key in OwnerAnalyticsCacheKeys)
        {
            Preferences.Default.Remove(key);
        }
    }
}
