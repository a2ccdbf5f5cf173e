/*
 * Keeps the mobile session's settings and access token on the device, mirrors a server reference
 * snapshot of products, suppliers, lots and stock transfers in memory and in a local cache, sends
 * stock intake, transfer and photo requests, and polls a supply badge count on a timer.
 * SessionState is shared. SnapshotStore.RefreshAsync reads its StoreId, and SupplyRequestsPoller
 * reads its AccessToken. Requests go out through ApiClient.AuthorizedRequest or PostAsJsonRawAsync
 * and the shared ApiClient.Http. AccessToken starts null in memory, so ReadTokenAsync has to run
 * before BusinessId or UserId can fall back to token claims.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;
using Ixroto.Domain;
using Ixroto.Domain.Network;
using System.Net.Sockets;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.ApplicationModel;

namespace Ixroto.Owner.Android;
/// <summary>
/// Most values live in Preferences and survive a restart. AccessToken, CurrentSessionId,
/// CashierSessionStarted and ReturnMode are plain in-memory properties and reset with the instance.
/// </summary>
public sealed class SessionState
{
    public const string DefaultApiUrl = "https://pos.example";
    private const string TokenKey = "ixroto_mobile_access_token";

    /// <summary>
    /// Static callback that ClearTokenAsync invokes after removing the token. When nothing is
    /// assigned, logout simply skips it.
    /// </summary>
    public static Action? SharedStateReset { get; set; }

    public string ApiUrl
    {
        get => Preferences.Default.Get("apiUrl", DefaultApiUrl);
        set => Preferences.Default.Set("apiUrl", value);
    }
    public string? AccessToken { get; set; }
    public string OwnerName
    {
        get => Preferences.Default.Get("ownerName", string.Empty);
        set => Preferences.Default.Set("ownerName", value ?? string.Empty);
    }
    public string BusinessName
    {
        get => Preferences.Default.Get("businessName", string.Empty);
        set => Preferences.Default.Set("businessName", value ?? string.Empty);
    }
    public string StoreName
    {
        get => Preferences.Default.Get("storeName", string.Empty);
        set => Preferences.Default.Set("storeName", value ?? string.Empty);
    }
    public Guid StoreId
    {
        // A missing or unparseable stored value yields Guid.Empty, which RefreshAsync treats as no
        // store chosen.
        get => Guid.TryParse(Preferences.Default.Get("storeId", string.Empty), out var id) ? id : Guid.Empty;
        set => Preferences.Default.Set("storeId", value.ToString());
    }
    public Guid BusinessId
    {
        // Старые login-ответы не содержали businessId: в этом случае
        // восстановим значение из signed JWT claim, который сервер уже выпустил.
        get
        {
            // A stored Guid.Empty counts as missing, so the token claim is tried instead.
            if (Guid.TryParse(Preferences.Default.Get("businessId", string.Empty), out var id) && id != Guid.Empty)
                return id;
            var fromToken = ReadGuidClaimFromToken(AccessToken, "business_id");
            // Only a non-empty claim is written back, so later reads skip token parsing. With no
            // token loaded the result is Empty and nothing is stored.
            if (fromToken != Guid.Empty)
                Preferences.Default.Set("businessId", fromToken.ToString());
            return fromToken;
        }
        set => Preferences.Default.Set("businessId", value.ToString());
    }
    /// <summary>
    /// Not cached. It is decoded from the token on every read and is Empty when no token is loaded.
    /// </summary>
    public Guid UserId => ReadGuidClaimFromToken(AccessToken, "sub");

    /// <summary>
    /// Takes the middle segment of a three-part dot-separated token, turns base64url into standard
    /// base64, pads it and parses it as JSON. Any failure along the way, including a non-string
    /// claim value, returns Guid.Empty.
    /// </summary>
    private static Guid ReadGuidClaimFromToken(string? token, string claimName)
    {
        try
        {
            var parts = token?.Split('.');
            if (parts?.Length != 3) return Guid.Empty;
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four. A 10-character payload gets (4 - 2) % 4 = 2 '='
            // characters, and a 12-character one gets (4 - 0) % 4 = 0.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            return doc.RootElement.TryGetProperty(claimName, out var value) && Guid.TryParse(value.GetString(), out var guid)
                ? guid
                : Guid.Empty;
        }
        catch { return Guid.Empty; }
    }
    public string LastMode
    {
        get => Preferences.Default.Get("lastMode", "owner");
        set => Preferences.Default.Set("lastMode", value);
    }
    public UserRole Role
    {
        // Старый токен без claim трактуем как владельца — прежнее поведение
        // для действующих сессий не меняется.
        get => Enum.TryParse(Preferences.Default.Get("userRole", string.Empty), out UserRole role)
            ? role
            : UserRole.Owner;
        set => Preferences.Default.Set("userRole", value.ToString());
    }
    // Сервер прислал этот список при входе. Если ключа нет (старый сервер) —
    // считаем, что ограничений нет: лишь бы не потерять уже показанные функции.
    public IReadOnlyList<string> DisabledFeatures
    {
        get
        {
            try
            {
                var raw = Preferences.Default.Get("disabledFeatures", string.Empty);
                // Stored as a JSON string array. An empty value means no restrictions, and
                // malformed JSON also degrades to an empty list.
                return string.IsNullOrWhiteSpace(raw)
                    ? Array.Empty<string>()
                    : JsonSerializer.Deserialize<string[]>(raw) ?? Array.Empty<string>();
            }
            catch { return Array.Empty<string>(); }
        }
        // A null or empty list is stored as an empty string rather than "[]", which the getter
        // reads back as no restrictions.
        set => Preferences.Default.Set("disabledFeatures", value is { Count: > 0 }
            ? JsonSerializer.Serialize(value)
            : string.Empty);
    }
    /// <summary>
    /// Only cashiers are restricted, so an owner sees every feature whatever the list holds.
    /// Matching is case-sensitive ordinal.
    /// </summary>
    public bool IsFeatureDisabled(string feature) =>
        Role == UserRole.Cashier && DisabledFeatures.Contains(feature, StringComparer.Ordinal);
    public Guid CurrentSessionId { get; set; }
    public bool CashierSessionStarted { get; set; }
    public bool ReturnMode { get; set; }

    /// <summary>
    /// Generated once as "android-" plus 32 hex digits from the N format, then persisted. Later
    /// calls return the same value until preferences are cleared.
    /// </summary>
    public string DeviceId()
    {
        var existing = Preferences.Default.Get("mobileDeviceId", string.Empty);
        if (!string.IsNullOrWhiteSpace(existing)) return existing;
        var deviceId = $"android-{Guid.NewGuid():N}";
        Preferences.Default.Set("mobileDeviceId", deviceId);
        return deviceId;
    }
    public async Task<string?> ReadTokenAsync()
    {
        // If SecureStorage throws, this reads the plain Preferences copy that SaveTokenAsync
        // writes in its own fallback.
        try { AccessToken = await SecureStorage.Default.GetAsync(TokenKey); }
        catch { AccessToken = Preferences.Default.Get(TokenKey, string.Empty); }
        return AccessToken;
    }
    public async Task SaveTokenAsync(string token)
    {
        AccessToken = token;
        // SessionExpiry.Reset runs on every new token, before it is persisted.
        SessionExpiry.Reset();
        try
        {
            await SecureStorage.Default.SetAsync(TokenKey, token);
            // After a successful secure write, any plain copy left by an earlier fallback is
            // deleted, so only one place holds the token.
            Preferences.Default.Remove(TokenKey);
        }
        catch { Preferences.Default.Set(TokenKey, token); }
    }
    public async Task ClearTokenAsync()
    {
        AccessToken = null;
        // A failure in SecureStorage is swallowed so that the Preferences removal and the
        // SharedStateReset callback still run.
        try { SecureStorage.Default.Remove(TokenKey); } catch { }
        Preferences.Default.Remove(TokenKey);
        SharedStateReset?.Invoke();
        await Task.CompletedTask;
    }
}

/// <summary>
/// The public lists are replaced as a whole by Apply or TryLoadCached. Version increments on Clear,
/// Apply and TryLoadCached, so consumers can compare it to detect a change. IsFresh stays false
/// until Apply runs, because LastRefreshUtc starts at DateTime.MinValue and TryLoadCached never
/// sets it.
/// </summary>
public sealed class SnapshotStore
{
    public static readonly TimeSpan FreshnessWindow = TimeSpan.FromMinutes(5);

    private readonly IMobileLocalStore store;
    private readonly ApiClient api;
    private readonly SessionState session;

    public List<ProductDto> Products { get; } = new();
    public List<SupplierDto> Suppliers { get; } = new();
    public List<SupplierItemDto> SupplierItems { get; } = new();
    public List<LotDto> Lots { get; } = new();
    public List<StockTransfer> StockTransfers { get; } = new();
    public SnapshotStore(IMobileLocalStore store, ApiClient api, SessionState session)
    {
        this.store = store; this.api = api; this.session = session;
    }
    public DateTime LastRefreshUtc { get; private set; }
    public bool IsFresh => DateTime.UtcNow - LastRefreshUtc < FreshnessWindow;
    public int Version { get; private set; }
    public void Clear()
    {
        Products.Clear(); Suppliers.Clear(); SupplierItems.Clear(); Lots.Clear();
        StockTransfers.Clear();
        Version++;
    }
    public void Apply(ReferenceSnapshot snapshot)
    {
        LastRefreshUtc = DateTime.UtcNow;
        Version++;
        // Products persist through SaveProducts, and the other lists as JSON under cache keys.
        // TryLoadCached reads from the same keys, so the key strings must match in both places.
        Products.Clear(); Products.AddRange(snapshot.Products); store.SaveProducts(snapshot.Products);
        Suppliers.Clear(); Suppliers.AddRange(snapshot.Suppliers);
        SupplierItems.Clear(); SupplierItems.AddRange(snapshot.SupplierItems);
        Lots.Clear(); Lots.AddRange(snapshot.Lots);
        // A null transfer list becomes empty in memory. It is serialized as null, which
        // LoadCachedList later turns back into an empty list.
        StockTransfers.Clear(); StockTransfers.AddRange(snapshot.StockTransfers ?? new());
        // Справочник целиком в одном снимке — кэшируем его полностью.
        store.SetCache("snapshotSuppliers", JsonSerializer.Serialize(snapshot.Suppliers, ApiClient.JsonOptions));
        store.SetCache("snapshotSupplierItems", JsonSerializer.Serialize(snapshot.SupplierItems, ApiClient.JsonOptions));
        store.SetCache("snapshotLots", JsonSerializer.Serialize(snapshot.Lots, ApiClient.JsonOptions));
        store.SetCache("snapshotStockTransfers", JsonSerializer.Serialize(snapshot.StockTransfers, ApiClient.JsonOptions));
    }
    public bool TryLoadCached()
    {
        // If products are already in memory, nothing is reloaded and the other lists keep their
        // contents. The result is false when the cache has no products, even if other lists were
        // loaded.
        if (Products.Count > 0) return true;
        Products.AddRange(store.LoadProducts());
        Suppliers.Clear(); Suppliers.AddRange(LoadCachedList<SupplierDto>("snapshotSuppliers"));
        SupplierItems.Clear(); SupplierItems.AddRange(LoadCachedList<SupplierItemDto>("snapshotSupplierItems"));
        Lots.Clear(); Lots.AddRange(LoadCachedList<LotDto>("snapshotLots"));
        StockTransfers.Clear(); StockTransfers.AddRange(LoadCachedList<StockTransfer>("snapshotStockTransfers"));
        Version++;
        return Products.Count > 0;
    }
    /// <summary>
    /// Lots of one product, earliest expiration first.
    /// </summary>
    public List<LotDto> LotsFor(Guid productId) => Lots.Where(x => x.ProductId == productId).OrderBy(x => x.ExpirationDate).ToList();
    public decimal StockBase(Guid productId) => Lots.Where(x => x.ProductId == productId).Sum(x => x.QuantityBase);
    // Отдельный остаток торгового зала: лоты по-прежнему живут в базовой калибровке
    // (склад + зал), а здесь мы считаем, сколько из них лежит на полке.
    public decimal SalesFloorStock(Guid productId)
    {
        var qty = 0m;
        foreach (var t in StockTransfers)
        {
            if (t.Status != TransferStatus.Completed || t.ProductId != productId) continue;
            if (t.ToLocation == StockLocation.SalesFloor) qty += t.QuantityBase;
            if (t.FromLocation == StockLocation.SalesFloor) qty -= t.QuantityBase;
        }
        return Math.Clamp(qty, 0m, Math.Max(StockBase(productId), 0m));
    }

    // Остаток на складе: общий запас за вычетом того, что лежит в торговом зале.
    public decimal WarehouseStock(Guid productId) => StockBase(productId) - SalesFloorStock(productId);
    public bool IsOnSalesFloor(Guid productId) => SalesFloorStock(productId) > 0;
    /// <summary>
    /// A missing, blank, literal null or malformed cache entry all yield an empty list.
    /// </summary>
    private List<T> LoadCachedList<T>(string cacheKey)
    {
        try
        {
            var raw = store.GetCache(cacheKey);
            return string.IsNullOrWhiteSpace(raw)
                ? new List<T>()
                : JsonSerializer.Deserialize<List<T>>(raw, ApiClient.JsonOptions) ?? new List<T>();
        }
        catch { return new List<T>(); }
    }
    public async Task<(bool ok, string message)> RefreshAsync()
    {
        // Every failure path returns a message instead of throwing, so callers only check ok.
        if (session.StoreId == Guid.Empty) return (false, "Сначала выполните вход и выберите аптеку.");
        try
        {
            using var request = api.AuthorizedRequest(HttpMethod.Get, $"/api/mobile/pos/snapshot?storeId={session.StoreId}");
            using var response = await ApiClient.Http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                var error = await Formats.ReadErrorAsync(response, "Не удалось обновить справочник.");
                return (false, error);
            }
            var snapshot = await response.Content.ReadFromJsonAsync<ReferenceSnapshot>(ApiClient.JsonOptions);
            if (snapshot == null) return (false, "Сервер вернул пустой справочник.");
            // Apply runs only for a successful, non-null body, so a failed refresh leaves the
            // current lists and LastRefreshUtc untouched.
            Apply(snapshot);
            return (true, $"Справочник обновлен: товаров {Products.Count}.");
        }
        catch (Exception ex) { return (false, "Справочник не обновлен: " + Formats.Friendly(ex)); }
    }
    /// <summary>
    /// A blank query returns all products sorted by name, up to max. Otherwise the term is trimmed
    /// and matched exactly against the barcode, ignoring case, or through Formats.Contains on name
    /// and SKU.
    /// </summary>
    public List<ProductDto> Search(string? query, int max)
    {
        IEnumerable<ProductDto> q = Products;
        var term = query?.Trim();
        if (!string.IsNullOrWhiteSpace(term)) q = Products.Where(x => string.Equals(x.Barcode, term, StringComparison.OrdinalIgnoreCase) || Formats.Contains(x.NameRu, term) || Formats.Contains(x.Sku, term));
        return q.OrderBy(x => x.NameRu).Take(max).ToList();
    }
    /// <summary>
    /// A barcode match wins over a name or SKU match. Within each kind, the first product in list
    /// order is returned, not a sorted one.
    /// </summary>
    public ProductDto? FindOne(string query)
    {
        var value = query.Trim();
        return Products.FirstOrDefault(x => string.Equals(x.Barcode, value, StringComparison.OrdinalIgnoreCase))
            ?? Products.FirstOrDefault(x => Formats.Contains(x.NameRu, value) || Formats.Contains(x.Sku, value));
    }
}

/// <summary>
/// Each method sends a single request and returns errors as text instead of throwing. A success can
/// still carry a null result if the body deserializes to null.
/// </summary>
public sealed class StockIntakeService
{
    private ApiClient api;
    public StockIntakeService(ApiClient api)
    {
        this.api = api;
    }

    /// <summary>Приёмка остатков одним запросом, без повтора.</summary>
    public async Task<(StockIntakeResult? Result, string? Error)> SubmitAsync(StockIntakeRequest request)
    {
        try
        {
            using var response = await api.PostAsJsonRawAsync("/api/mobile/stock-intake", request);
            if (!response.IsSuccessStatusCode)
            {
                var error = await Formats.ReadErrorAsync(response, "Остатки не внесены.");
                return (null, error);
            }
            var result = await response.Content.ReadFromJsonAsync<StockIntakeResult>(ApiClient.JsonOptions);
            return (result, null);
        }
        catch (Exception ex) { return (null, "Нет связи: " + Formats.Friendly(ex)); }
    }

    /// <summary>Перемещение через то же одно-запросное касание, что и приёмка остатков.</summary>
    public async Task<(StockMoveResult? Result, string? Error)> MoveStockAsync(StockMoveRequest request)
    {
        try
        {
            using var response = await api.PostAsJsonRawAsync("/api/mobile/stock-transfer", request);
            if (!response.IsSuccessStatusCode)
            {
                var error = await Formats.ReadErrorAsync(response, "Перемещение не выполнено.");
                return (null, error);
            }
            var result = await response.Content.ReadFromJsonAsync<StockMoveResult>(ApiClient.JsonOptions);
            return (result, null);
        }
        catch (Exception ex) { return (null, "Нет связи: " + Formats.Friendly(ex)); }
    }
    public async Task<string?> UploadImageAsync(Guid productId, Guid storeId, byte[] jpegBytes)
    {
        // The limit is 5,242,880 bytes and is checked before any network call. The method returns
        // null on success and a message otherwise.
        if (jpegBytes.Length > 5 * 1024 * 1024) return "Фото больше 5 МБ.";
        try
        {
            using var request = api.AuthorizedRequest(HttpMethod.Post, $"/api/mobile/products/{productId:N}/image?storeId={storeId:N}");
            request.Content = new ByteArrayContent(jpegBytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            // Sets ApiResilienceHandler.TimeoutOption to ApiClient.UploadTimeout on this request
            // only.
            request.Options.Set(ApiResilienceHandler.TimeoutOption, ApiClient.UploadTimeout);
            using var response = await ApiClient.Http.SendAsync(request);
            return response.IsSuccessStatusCode ? null : await Formats.ReadErrorAsync(response, "Фото не загружено.");
        }
        catch (Exception ex) { return "Нет связи: " + Formats.Friendly(ex); }
    }

    public async Task<byte[]?> GetImageAsync(string relativePath)
    {
        // Only paths beginning with "/api/" are fetched. Anything else, and every HTTP or network
        // failure, returns null.
        if (string.IsNullOrWhiteSpace(relativePath) || !relativePath.StartsWith("/api/", StringComparison.Ordinal)) return null;
        try
        {
            using var request = api.AuthorizedRequest(HttpMethod.Get, relativePath);
            using var response = await ApiClient.Http.SendAsync(request);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : null;
        }
        catch { return null; }
    }
}

/// <summary>
/// EnsureStarted wires up polling once: an immediate poll, one per Interval from the dispatcher
/// timer, and one whenever the window resumes. The fetching flag keeps polls from overlapping.
/// Changed fires only when the requested count differs from the last one seen, and lastCount starts
/// at -1 so the first successful result, even zero, raises it.
/// </summary>
public sealed class SupplyRequestsPoller
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);

    private readonly SessionState session;
    private readonly SupplyService supply;
    private IDispatcherTimer? timer;
    private bool started, fetching, foreground = true;
    private int lastCount = -1;

    public SupplyRequestsPoller(SessionState session, SupplyService supply)
    {
        this.session = session;
        this.supply = supply;
    }

    public int PendingCount { get; private set; }
    public event Action? Changed;

    public void EnsureStarted()
    {
        if (started) return;
        // Returns without setting started, so a later call can still start polling once an
        // Application exists.
        if (Microsoft.Maui.Controls.Application.Current is null) return;
        started = true;
        // Наблюдаем за активностью окна: когда приложение свёрнуто,
        // опрос пропускается и сетевой запрос не идёт.
        var window = Microsoft.Maui.Controls.Application.Current.Windows.Count > 0 ? Microsoft.Maui.Controls.Application.Current.Windows[0] : null;
        if (window is not null)
        {
            window.Stopped += (_, _) => foreground = false;
            window.Resumed += (_, _) => { foreground = true; _ = PollOnceAsync(); };
        }
        // IDispatcherTimer стреляет в основном потоке — делать HTTP
        // из него безопасно и не трогает UI.
        timer = Microsoft.Maui.Controls.Application.Current.Dispatcher.CreateTimer();
        timer.Interval = Interval;
        timer.Tick += (_, _) => _ = PollOnceAsync();
        timer.Start();
        _ = PollOnceAsync();
    }

    public async Task PollOnceAsync()
    {
        // A skipped poll is not queued. The next tick or resume tries again.
        if (!foreground || fetching) return;
        // Тариф уже закрыт или токена нет — опрашивать нечего.
        if (!supply.CachedEnabled || string.IsNullOrWhiteSpace(session.AccessToken)) return;
        fetching = true;
        try
        {
            var badge = await supply.GetMarketplaceBadgeAsync();
            // A null badge leaves PendingCount and lastCount unchanged.
            if (badge is null) return;
            if (badge.Requested == lastCount) return;
            lastCount = badge.Requested;
            PendingCount = badge.Requested;
            // The event is posted to the main thread, so subscribers can update the UI directly.
            MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());
        }
        catch { /* ошибка опроса никогда не ломает экран */ }
        finally { fetching = false; }
    }
}
