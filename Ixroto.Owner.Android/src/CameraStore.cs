using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Ixroto.Owner.Android;

/// <summary>
/// Хранит и выдаёт IP-камеры, подключённые к сети аптеки.
/// <para>
/// Камера в сервере не сохраняется — это настройка устройства, поэтому список держим
/// в локальном хранилище. Построение RTSP-адресов и снимки — статические операции,
/// они не зависят от платформы.
/// </para>
/// </summary>
public sealed class CameraStore
{
    public const string BrandHikvision = "Hikvision";
    public const string BrandDahua = "Dahua";
    public const string BrandOther = "Other";

    private const string StorageKey = "cameras";

    private readonly IMobileLocalStore store;

    public CameraStore(IMobileLocalStore store)
    {
        this.store = store;
    }

    public List<PharmacyCamera> Load()
    {
        try
        {
            var raw = store.GetValue(StorageKey);
            // Missing or whitespace-only storage and a JSON "null" all load as an empty list.
            return string.IsNullOrWhiteSpace(raw)
                ? new List<PharmacyCamera>()
                : JsonSerializer.Deserialize<List<PharmacyCamera>>(raw, ApiClient.JsonOptions) ?? new List<PharmacyCamera>();
        }
        catch
        {
            // Битый JSON не должен ронять приложение: без камер аптека всё равно работает.
            return new List<PharmacyCamera>();
        }
    }

    public void Save(List<PharmacyCamera> cameras)
    {
        store.SetValue(StorageKey, JsonSerializer.Serialize(cameras, ApiClient.JsonOptions));
    }

    public void Add(PharmacyCamera camera)
    {
        // Add does not check for duplicate Id values. Use Update when a camera might already
        // exist.
        var cameras = Load();
        cameras.Add(camera);
        Save(cameras);
    }

    public void Remove(Guid id)
    {
        var cameras = Load();
        cameras.RemoveAll(camera => camera.Id == id);
        Save(cameras);
    }

    public void Update(PharmacyCamera camera)
    {
        var cameras = Load();
        // Update is an upsert: an unknown Id is appended instead of being rejected.
        var index = cameras.FindIndex(existing => existing.Id == camera.Id);
        if (index < 0)
        {
            cameras.Add(camera);
        }
        else
        {
            cameras[index] = camera;
        }

        Save(cameras);
    }

    public void SetStatus(Guid id, CameraStatus status)
    {
        try
        {
            var cameras = Load();
            var index = cameras.FindIndex(camera => camera.Id == id);
            // An unknown Id or an unchanged status returns without writing storage.
            if (index < 0 || cameras[index].Status == status)
            {
                return;
            }

            // This replaces the list entry with a copy that differs only in Status.
            cameras[index] = cameras[index] with { Status = status };
            Save(cameras);
        }
        catch
        {
            // Статус — косметика: сетка продолжает работать и без посчитанного статуса.
        }
    }

    /// <summary>
    /// Бренд словом пользователю: «Другая марка» звучит дружелюбнее, чем «Other».
    /// </summary>
    public static string BrandTitle(string brand) => brand switch
    {
        BrandHikvision => BrandHikvision,
        BrandDahua => BrandDahua,
        _ => "Другая марка",
    };

    /// <summary>
    /// RTSP-адрес потока камеры. Логин и пароль экранируются: в них бывают спец-символы,
    /// без экранирования адрес разбирается неверно.
    /// </summary>
    public static string BuildRtspUri(PharmacyCamera camera, bool substream)
    {
        var user = Uri.EscapeDataString(camera.UserName ?? string.Empty);
        var pass = Uri.EscapeDataString(camera.Password ?? string.Empty);

        return camera.Brand switch
        {
            BrandHikvision =>
                $"rtsp://{user}:{pass}@{camera.Host}:{camera.RtspPort}/Streaming/Channels/{camera.Channel}0{(substream ? 2 : 1)}",
            BrandDahua =>
                $"rtsp://{user}:{pass}@{camera.Host}:{camera.RtspPort}/cam/realmonitor?channel={camera.Channel}&subtype={(substream ? 1 : 0)}",
            _ =>
                // У других марок нумерации нет — даём корень с авторизацией.
                $"rtsp://{user}:{pass}@{camera.Host}:{camera.RtspPort}/",
        };
    }

    /// <summary>
    /// RTSP-воспроизведение архива: диапазон задан прямо в адресе.
    /// Hikvision ждёт время в UTC, Dahua — локальное время.
    /// </summary>
    public static string BuildHikvisionPlaybackUri(string host, int port, int channel, string user, string pass, DateTime startUtc, DateTime endUtc)
    {
        var auth = Uri.EscapeDataString(user) + ":" + Uri.EscapeDataString(pass) + "@";
        // The 'T' and 'Z' are literal characters, so the values must already be in UTC. No
        // conversion happens here.
        return $"rtsp://{auth}{host}:{port}/Streaming/tracks/{channel}01?starttime={startUtc:yyyyMMdd'T'HHmmss'Z'}&endtime={endUtc:yyyyMMdd'T'HHmmss'Z'}";
    }

    public static string BuildDahuaPlaybackUri(string host, int port, int channel, string user, string pass, DateTime startLocal, DateTime endLocal)
    {
        var auth = Uri.EscapeDataString(user) + ":" + Uri.EscapeDataString(pass) + "@";
        return $"rtsp://{auth}{host}:{port}/cam/playback?channel={channel}&subtype=0&starttime={startLocal:yyyy_MM_dd_HH_mm_ss}&endtime={endLocal:yyyy_MM_dd_HH_mm_ss}";
    }

    /// <returns>Адрес или <c>null</c> — «Другая марка» архива не поддерживает.</returns>
    public static string? BuildPlaybackUri(PharmacyCamera camera, DateTime start, DateTime end)
    {
        return camera.Brand switch
        {
            BrandHikvision => BuildHikvisionPlaybackUri(camera.Host, camera.RtspPort, camera.Channel, camera.UserName ?? string.Empty, camera.Password ?? string.Empty, start.ToUniversalTime(), end.ToUniversalTime()),
            BrandDahua => BuildDahuaPlaybackUri(camera.Host, camera.RtspPort, camera.Channel, camera.UserName ?? string.Empty, camera.Password ?? string.Empty, start, end),
            _ => null,
        };
    }

    /// <summary>
    /// Адреса статичного снимка по выбранной марке; для «другой марки» — адреса обеих марок.
    /// </summary>
    public static IEnumerable<string> SnapshotCandidates(PharmacyCamera camera)
    {
        var host = camera.Host;
        // A channel below 1 is raised to 1, so channel 0 gives ".../101/picture" and not
        // ".../001/picture".
        var channel = camera.Channel < 1 ? 1 : camera.Channel;

        IEnumerable<string> hikvision()
        {
            yield return $"http://{host}/ISAPI/Streaming/channels/{channel}01/picture";
            yield return $"http://{host}/Streaming/Channels/{channel}01/picture";
            // This ONVIF address does not depend on the channel, so it always returns the first
            // profile.
            yield return "http://" + host + "/onvif-http/snapshot?Profile_1";
        }

        IEnumerable<string> dahua()
        {
            yield return $"http://{host}/cgi-bin/snapshot.cgi?channel={channel}";
            yield return $"http://{host}/cgi-bin/snapshot.cgi?channel={channel}&subtype=1";
        }

        return camera.Brand switch
        {
            BrandHikvision => hikvision(),
            BrandDahua => dahua(),
            _ => hikvision().Concat(dahua()),
        };
    }

    /// <summary>
    /// Клиент снимков с учётными данными камеры и заданным таймаутом.
    /// </summary>
    public static HttpClient CreateSnapshotClient(string userName, string password, TimeSpan timeout)
    {
        var client = new HttpClient(new HttpClientHandler
        {
            Credentials = new NetworkCredential(userName ?? string.Empty, password ?? string.Empty),
        })
        {
            Timeout = timeout,
        };

        return client;
    }

    /// <summary>
    /// Тянет один статичный кадр. Кадр берём только по image/* или по сигнатуре картинки:
    /// без такой проверки «снимок» с login-страницы рисовался бы как фото камеры.
    /// </summary>
    public static async Task<SnapshotAttempt> FetchSnapshotAsync(HttpClient client, string url, string userName, string password, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await GetWithAuthAsync(client, url, userName, password, cancellationToken);
            var status = (int)response.StatusCode;

            if (!response.IsSuccessStatusCode)
            {
                return new SnapshotAttempt(null, null, status switch
                {
                    401 or 403 => SnapshotOutcome.Unauthorized,
                    404 => SnapshotOutcome.NotFound,
                    _ => SnapshotOutcome.HttpError,
                }, status);
            }

            var mediaType = response.Content.Headers.ContentType?.MediaType;
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            var looksLikeImage = (mediaType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ?? false)
                || LooksLikeImage(bytes);

            return bytes.Length > 0 && looksLikeImage
                ? new SnapshotAttempt(bytes, url, SnapshotOutcome.Success, status)
                // 200 без картинки — почти всегда login-страница либо чужая прошивка:
                // пробуем следующие адреса, а не пишем об успехе.
                : new SnapshotAttempt(null, null, SnapshotOutcome.NotFound, status);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Отмену вызывающего не выдаём за молчание камеры.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Свой таймаут клиента: камера не ответила вовремя.
            return new SnapshotAttempt(null, null, SnapshotOutcome.Timeout, 0);
        }
        catch (HttpRequestException)
        {
            return new SnapshotAttempt(null, null, SnapshotOutcome.NetworkError, 0);
        }
        catch
        {
            // Any other failure during the request or the read is also reported as a network
            // error, so the loop moves on to the next address.
            return new SnapshotAttempt(null, null, SnapshotOutcome.NetworkError, 0);
        }
    }

    /// <summary>
    /// Снимок с камеры: сначала заготовленный адрес, затем остальные точки.
    /// При неудаче возвращается самый содержательный из полученных отказов.
    /// </summary>
    public static async Task<SnapshotAttempt> GrabSnapshotAsync(HttpClient client, PharmacyCamera camera, string preferredUrl, CancellationToken cancellationToken)
    {
        var urls = new List<string>();
        if (!string.IsNullOrEmpty(preferredUrl))
        {
            urls.Add(preferredUrl);
        }

        foreach (var candidate in SnapshotCandidates(camera))
        {
            // Duplicates are dropped and the order is kept, so the preferred address is fetched
            // only once and always first.
            if (!urls.Contains(candidate))
            {
                urls.Add(candidate);
            }
        }

        // This starts at rank 0, so it is replaced only by a strictly more informative failure. If
        // every fetch fails with a network error, a NetworkError result is returned.
        var worst = new SnapshotAttempt(null, null, SnapshotOutcome.NetworkError, 0);

        foreach (var url in urls)
        {
            // Cancellation is checked between addresses as well as inside each fetch, so no new
            // request starts after a cancel.
            cancellationToken.ThrowIfCancellationRequested();

            var attempt = await FetchSnapshotAsync(client, url, camera.UserName, camera.Password, cancellationToken);
            if (attempt.Ok)
            {
                return attempt;
            }

            // «Доступ закрыт» важнее «не найден», а тот — сетевой ошибки и таймаута.
            if (FailureRank(attempt.Outcome) > FailureRank(worst.Outcome))
            {
                worst = attempt;
            }
        }

        return worst;
    }

    /// <summary>
    /// Проверяет камеру, перебирая марки: сначала выбранную, затем другую.
    /// Марка, по адресу которой пришёл снимок, и есть марка камеры.
    /// </summary>
    public static async Task<VerifyResult> VerifyAsync(string host, int channel, string userName, string password, string preferredBrand, TimeSpan perAttempt)
    {
        // Any brand other than Dahua, including "Other", tries Hikvision first.
        var order = preferredBrand == BrandDahua
            ? new[] { BrandDahua, BrandHikvision }
            : new[] { BrandHikvision, BrandDahua };

        using var client = CreateSnapshotClient(userName, password, perAttempt);
        var sawAuthFailure = false;

        foreach (var brand in order)
        {
            // This camera is a throwaway probe that is never stored. The RTSP port plays no part
            // in snapshot addresses, which use only the host and channel.
            var candidate = new PharmacyCamera(Guid.Empty, string.Empty, host, 554, brand, channel, userName, password, CameraStatus.Unknown);

            // Only the first address for each brand is tried, so verification makes at most one
            // fetch per brand. Each HTTP request is bounded by perAttempt.
            var url = SnapshotCandidates(candidate).First();
            // No caller token is used. A slow camera ends in the client timeout and comes back as
            // a Timeout outcome, not as an exception.
            var attempt = await FetchSnapshotAsync(client, url, userName, password, CancellationToken.None);
            if (attempt.Ok)
            {
                return new VerifyResult(VerifyOutcome.Connected, brand);
            }

            // Отказ в доступе отличает неверный пароль от молчащей камеры.
            if (attempt.Outcome == SnapshotOutcome.Unauthorized)
            {
                sawAuthFailure = true;
            }
        }

        return sawAuthFailure
            ? new VerifyResult(VerifyOutcome.WrongPassword, null)
            : new VerifyResult(VerifyOutcome.NoResponse, null);
    }

    private static async Task<HttpResponseMessage> GetWithAuthAsync(HttpClient client, string url, string userName, string password, CancellationToken cancellationToken)
    {
        // The body is not buffered here. The caller reads it and owns the disposal of the returned
        // response.
        var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            return response;
        }

        // The 401 response is released before the retry so its connection can be reused.
        response.Dispose();

        // Повтор с явной Basic-авторизацией, если встроенная не подошла.
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The Basic header is "user:pass" encoded as UTF-8 and then Base64. A null name or
        // password is concatenated as an empty string.
        var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);

        return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    private static bool LooksLikeImage(byte[] bytes)
    {
        // JPEG (FF D8 FF) и реже PNG — на случай прошивки без image/* заголовка.
        return bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF
            || (bytes.Length >= 4 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47);
    }

    /// <summary>
    /// A higher rank means a more informative failure. Success and NetworkError both rank 0.
    /// </summary>
    private static int FailureRank(SnapshotOutcome outcome) => outcome switch
    {
        SnapshotOutcome.Unauthorized => 4,
        SnapshotOutcome.NotFound => 3,
        SnapshotOutcome.HttpError => 2,
        SnapshotOutcome.Timeout => 1,
        _ => 0,
    };
}
