/*
 * Keeps the mobile app's offline data in one SQLite file: a product catalogue, queues of pending
 * sales and scans, a cache of JSON strings with their update time, and a string key/value table.
 * Each public method opens its own connection through Open and disposes it when done, so the
 * connection string is the only state shared between calls. Products and queue items are stored
 * whole as JSON written with ApiClient.JsonOptions. Each save replaces the whole table in one
 * transaction, and each load reads rows back in rowid order, which is the order of the last save.
 */
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Text.Json;

namespace Ixroto.Owner.Android;

/// <summary>
/// Implements IMobileLocalStore. The constructor builds the schema, so every instance can be used
/// as soon as it exists.
/// </summary>
public sealed class SqliteMobileLocalStore : IMobileLocalStore
{
    private readonly string connectionString;

    public SqliteMobileLocalStore()
    {
        // The database file has a fixed name in the app data directory, so every instance opens
        // the same file.
        var dbPath = Path.Combine(FileSystem.AppDataDirectory, "ixroto_mobile.db3");
        connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Every statement uses "if not exists", so running this on each construction leaves
        // existing tables and data alone. The extra product columns are indexed per store; loads
        // read only the json column.
        cmd.CommandText =
            "create table if not exists products(" +
            "    id text primary key," +
            "    store_id text not null," +
            "    name_ru text not null," +
            "    barcode text," +
            "    sku text," +
            "    json text not null);" +
            "create index if not exists ix_products_store_name on products(store_id, name_ru);" +
            "create index if not exists ix_products_store_barcode on products(store_id, barcode);" +
            "create table if not exists pending_sales(" +
            "    id text primary key," +
            "    created_at_utc text not null," +
            "    json text not null);" +
            "create table if not exists pending_scans(" +
            "    id text primary key," +
            "    created_at_utc text not null," +
            "    json text not null);" +
            "create table if not exists response_cache(" +
            "    cache_key text primary key," +
            "    updated_at_utc text not null," +
            "    json text not null);" +
            "create table if not exists kv(" +
            "    key text primary key," +
            "    value text not null);";
        // One command runs all the schema statements in order.
        cmd.ExecuteNonQuery();
    }

    public string? GetValue(string key)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select value from kv where key = $key";
        cmd.Parameters.AddWithValue("$key", key);
        // A missing key gives no row, so ExecuteScalar returns null and the method returns null.
        return cmd.ExecuteScalar() as string;
    }

    public void SetValue(string key, string value)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // This is an upsert: the key is the primary key, so it holds at most one row and a second
        // write overwrites the value.
        cmd.CommandText = "insert into kv(key, value) values($key, $value) on conflict(key) do update set value = excluded.value";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Removing a key that is not stored changes nothing and does not throw.
    /// </summary>
    public void Remove(string key)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "delete from kv where key = $key";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.ExecuteNonQuery();
    }

    public List<ProductDto> LoadProducts() => LoadJsonRows<ProductDto>("select json from products order by rowid");

    public void SaveProducts(List<ProductDto> products)
    {
        using var conn = Open();
        // The delete and all inserts commit together. If an insert throws, for example on two
        // products with the same Id, the transaction is disposed without Commit and the earlier
        // catalogue stays.
        using var tx = conn.BeginTransaction();
        using (var delete = conn.CreateCommand())
        {
            delete.Transaction = tx;
            delete.CommandText = "delete from products";
            delete.ExecuteNonQuery();
        }
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "insert into products(id, store_id, name_ru, barcode, sku, json)\nvalues($id, $storeId, $nameRu, $barcode, $sku, $json)";
        // The parameters are created once and only their values change for each product, so one
        // prepared insert is reused.
        var id = cmd.Parameters.Add("$id", SqliteType.Text);
        var storeId = cmd.Parameters.Add("$storeId", SqliteType.Text);
        var nameRu = cmd.Parameters.Add("$nameRu", SqliteType.Text);
        var barcode = cmd.Parameters.Add("$barcode", SqliteType.Text);
        var sku = cmd.Parameters.Add("$sku", SqliteType.Text);
        var json = cmd.Parameters.Add("$json", SqliteType.Text);
        foreach (var product in products)
        {
            id.Value = product.Id.ToString();
            storeId.Value = product.StoreId.ToString();
            nameRu.Value = product.NameRu;
            // A null barcode or sku is stored as SQL NULL. The cast to object? lets ?? fall back
            // to DBNull.Value.
            barcode.Value = (object?)product.Barcode ?? DBNull.Value;
            sku.Value = (object?)product.Sku ?? DBNull.Value;
            json.Value = JsonSerializer.Serialize(product, ApiClient.JsonOptions);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public List<PendingMobileSale> LoadPendingSales() => LoadJsonRows<PendingMobileSale>("select json from pending_sales order by rowid");

    /// <summary>
    /// The sale Id becomes the row key, so duplicate Ids in the list roll back the whole save.
    /// CompletedAtUtc is written in the round-trip "O" format.
    /// </summary>
    public void SavePendingSales(List<PendingMobileSale> sales) =>
        ReplaceQueue("pending_sales", sales, sale => (sale.Id.ToString(), sale.CompletedAtUtc.ToString("O")));

    public List<PendingScan> LoadPendingScans() => LoadJsonRows<PendingScan>("select json from pending_scans order by rowid");

    /// <summary>
    /// Each scan gets a new 32-hex-digit Guid ("N" format) on every save, so row ids never collide
    /// but are not stable between saves.
    /// </summary>
    public void SavePendingScans(List<PendingScan> scans) =>
        ReplaceQueue("pending_scans", scans, scan => (Guid.NewGuid().ToString("N"), scan.CreatedAtUtc.ToString("O")));

    /// <summary>
    /// Returns null when the key has no cached entry.
    /// </summary>
    public string? GetCache(string key)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select json from response_cache where cache_key = $key";
        cmd.Parameters.AddWithValue("$key", key);
        return cmd.ExecuteScalar() as string;
    }

    public void SetCache(string key, string json)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Writing an existing key replaces both the JSON and its timestamp, so GetCacheUpdatedAt
        // reports the last write.
        cmd.CommandText = "insert into response_cache(cache_key, updated_at_utc, json)\nvalues($key, $updatedAt, $json)\non conflict(cache_key) do update set updated_at_utc = excluded.updated_at_utc, json = excluded.json";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$updatedAt", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$json", json);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when the key is missing, when the stored text does not parse, or when any
    /// database error occurs.
    /// </summary>
    public DateTimeOffset? GetCacheUpdatedAt(string key)
    {
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "select updated_at_utc from response_cache where cache_key = $key";
            cmd.Parameters.AddWithValue("$key", key);
            var raw = cmd.ExecuteScalar() as string;
            // RoundtripKind reads back the "O" strings written by SetCache with their offset, so
            // the parsed time matches the stored UTC instant.
            return raw != null && DateTimeOffset.TryParse(
                raw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var parsed)
                ? parsed
                : null;
        }
        catch
        {
            return null;
        }
    }

    public void ClearOwnerAnalyticsCache()
    {
        // Deletes only the fixed key list in MobileLocalStore.OwnerAnalyticsCacheKeys and leaves
        // other cache entries in place.
        var keys = MobileLocalStore.OwnerAnalyticsCacheKeys;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        var parameterNames = new string[keys.Length];
        for (var i = 0; i < keys.Length; i++)
        {
            // Each key gets its own numbered parameter. For three keys the SQL ends in "in
            // ($k0,$k1,$k2)".
            parameterNames[i] = $"$k{i}";
            cmd.Parameters.AddWithValue(parameterNames[i], keys[i]);
        }
        cmd.CommandText = "delete from response_cache where cache_key in (" + string.Join(",", parameterNames) + ")";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Shared by both queue tables, which use the same id, created_at_utc and json columns. The
    /// table name goes into the SQL text directly because SQLite cannot bind identifiers; the
    /// callers here pass literal names.
    /// </summary>
    private void ReplaceQueue<T>(string table, List<T> items, Func<T, (string Id, string CreatedAt)> keys)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        using (var delete = conn.CreateCommand())
        {
            delete.Transaction = tx;
            delete.CommandText = "delete from " + table;
            delete.ExecuteNonQuery();
        }
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "insert into " + table + "(id, created_at_utc, json) values($id, $createdAt, $json)";
        var id = cmd.Parameters.Add("$id", SqliteType.Text);
        var createdAt = cmd.Parameters.Add("$createdAt", SqliteType.Text);
        var json = cmd.Parameters.Add("$json", SqliteType.Text);
        foreach (var item in items)
        {
            // The delegate supplies the key column and the timestamp column. The json column holds
            // the whole item.
            var (itemId, itemCreatedAt) = keys(item);
            id.Value = itemId;
            createdAt.Value = itemCreatedAt;
            json.Value = JsonSerializer.Serialize(item, ApiClient.JsonOptions);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Any failure, such as a bad JSON row, discards the rows read so far and returns an empty
    /// list. A row whose JSON is "null" is skipped.
    /// </summary>
    private List<T> LoadJsonRows<T>(string sql)
    {
        try
        {
            var values = new List<T>();
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var item = JsonSerializer.Deserialize<T>(reader.GetString(0), ApiClient.JsonOptions);
                if (item != null) values.Add(item);
            }
            return values;
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Returns an open connection that the caller must dispose.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(connectionString);
        conn.Open();
        return conn;
    }
}
