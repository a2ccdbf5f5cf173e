/*
 * Resolves which business and store the app runs as, and where that store's local database file
 * lives. Load picks the ids and CreateContext builds a per-store folder. On first use, the older
 * single database at the app data root may be copied into that folder, but only when a marker file
 * ties it to the same store. File and parse errors in license reading, copying or marker checks
 * are swallowed, so resolution falls back instead of failing.
 */
using Ixroto.Application;
using System.Text.Json;

namespace Ixroto.App.WinUI;

sealed record RuntimeStoreContext(Guid BusinessId, Guid StoreId, string LocalDatabasePath)
{
    static readonly Guid DefaultBusinessId = Guid.Parse("00000000-0000-0000-0000-000000000001");
    static readonly Guid DefaultStoreId = Guid.Parse("11111111-1111-1111-1111-111111111111");

    public static RuntimeStoreContext Load(string appDataPath)
    {
        if (AlphaMode.IsEnabled) return CreateContext(appDataPath, AlphaMode.BusinessId, AlphaMode.StoreId);
        // Each id follows this precedence: environment variable, then the license file, then the
        // fixed default. An unparsable value at any step falls through to the next one.
        var businessId = ReadGuidEnvironment("IXROTO_BUSINESS_ID") ?? ReadGuidFromLicense(appDataPath, "businessId") ?? DefaultBusinessId;
        var storeId = ReadGuidEnvironment("IXROTO_STORE_ID") ?? ReadGuidFromLicense(appDataPath, "storeId") ?? DefaultStoreId;
        return CreateContext(appDataPath, businessId, storeId);
    }

    static RuntimeStoreContext CreateContext(string appDataPath, Guid businessId, Guid storeId)
    {
        // Format N gives 32 hex digits without hyphens, so each business and store pair gets its
        // own nested folder.
        var storeDirectory = Path.Combine(appDataPath, "stores", businessId.ToString("N"), storeId.ToString("N"));
        Directory.CreateDirectory(storeDirectory);
        var newPath = Path.Combine(storeDirectory, "ixroto-local.db");
        TryCopyLegacyDatabase(appDataPath, newPath, businessId, storeId);
        return new RuntimeStoreContext(businessId, storeId, newPath);
    }

    static Guid? ReadGuidEnvironment(string name) => Guid.TryParse(Environment.GetEnvironmentVariable(name), out var value) ? value : null;

    static Guid? ReadGuidFromLicense(string appDataPath, string propertyName)
    {
        try
        {
            var licensePath = Path.Combine(appDataPath, "ixroto-license.json");
            if (!File.Exists(licensePath)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(licensePath));
            return document.RootElement.TryGetProperty(propertyName, out var value) && Guid.TryParse(value.GetString(), out var id) ? id : null;
        }
        catch
        {
            return null;
        }
    }

    static void TryCopyLegacyDatabase(string appDataPath, string newDatabasePath, Guid businessId, Guid storeId)
    {
        var legacyPath = Path.Combine(appDataPath, "ixroto-local.db");
        // The copy happens only once, because an existing per-store database is never overwritten.
        if (File.Exists(newDatabasePath) || !File.Exists(legacyPath) || !LegacyDatabaseMatchesStore(appDataPath, businessId, storeId)) return;
        try
        {
            File.Copy(legacyPath, newDatabasePath);
            // The -wal and -shm companion files go along with the main file, each only if it
            // exists and is not already at the target.
            CopyIfExists(legacyPath + "-wal", newDatabasePath + "-wal");
            CopyIfExists(legacyPath + "-shm", newDatabasePath + "-shm");
        }
        catch
        {
        }
    }

    static bool LegacyDatabaseMatchesStore(string appDataPath, Guid businessId, Guid storeId)
    {
        var markerPath = Path.Combine(appDataPath, "licensed-business-store.txt");
        // Without a marker, the legacy database is claimed only by the default store id, whatever
        // the business id is.
        if (!File.Exists(markerPath)) return storeId == DefaultStoreId;
        try
        {
            var expected = $"{businessId:N}:{storeId:N}";
            return string.Equals(File.ReadAllText(markerPath).Trim(), expected, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    static void CopyIfExists(string source, string target)
    {
        if (File.Exists(source) && !File.Exists(target)) File.Copy(source, target);
    }
}
