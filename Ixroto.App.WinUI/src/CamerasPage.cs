/*
 * Polls one network camera for still images over HTTP, pushes each decoded frame into a XAML
 * Image, and reports connection state through a callback. Start launches a background loop that
 * first tries each candidate snapshot URL, with and without preemptive Basic credentials, and then
 * keeps the first one that returned an image. Frames and status both reach the UI through the
 * DispatcherQueue. Stop cancels the shared token and disposes the HttpClient.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using Windows.Storage.Streams;

namespace Ixroto.App.WinUI;

/// <summary>
/// Outcome of one snapshot request. StatusCode is 0 when no HTTP response arrived, and Bytes is set
/// only for a successful image.
/// </summary>
internal readonly record struct FetchResult(FetchOutcome Outcome, int StatusCode, byte[]? Bytes)
{
    /// <summary>
    /// None is the lowest-ranked starting value for Worse. It is also what discovery returns when
    /// there are no candidate URLs.
    /// </summary>
    public static readonly FetchResult None = new(FetchOutcome.Other, 0, null);
    /// <summary>
    /// Ok always records 200, even when the actual response was another 2xx code.
    /// </summary>
    public static FetchResult Ok(byte[] bytes) => new(FetchOutcome.Success, 200, bytes);
    public static FetchResult Fail(FetchOutcome outcome, int statusCode) => new(outcome, statusCode, null);
}

internal sealed class CameraPoller
{
    private const int FrameIntervalMs = 800;
    private const int RetryBackoffMs = 3000;

    private readonly PharmacyCamera camera;
    private readonly Image target;
    private readonly Action<CameraStatus> report;
    private readonly DispatcherQueue dispatcher;
    private readonly CancellationTokenSource cts = new();

    /// <summary>
    /// LoopAsync creates this client and FindWorkingCandidateAsync uses it with the null-forgiving
    /// operator. It stays null until the loop starts.
    /// </summary>
    private HttpClient? http;
    /// <summary>
    /// Set once discovery succeeds, together with useExplicitBasic. After that, every iteration
    /// fetches only this URL, and later failures are reported without rerunning discovery.
    /// </summary>
    private string? workingUrl;
    private bool useExplicitBasic;

    public CameraPoller(PharmacyCamera camera, Image target, Action<CameraStatus> report, DispatcherQueue dispatcher)
    {
        this.camera = camera;
        this.target = target;
        this.report = report;
        this.dispatcher = dispatcher;
    }

    public void Start() => _ = LoopAsync(cts.Token);

    public void Stop()
    {
        // Cancelling ends LoopAsync at its next check or delay. Both calls swallow exceptions, so
        // Stop can run more than once.
        try { cts.Cancel(); } catch { }
        try { http?.Dispose(); } catch { }
        http = null;
    }

    private async Task LoopAsync(CancellationToken token)
    {
        // The password is unprotected once per loop and reused for the handler credentials and for
        // any explicit Basic header.
        string password = CameraStore.UnprotectPassword(camera.ProtectedPassword);

        var handler = new HttpClientHandler
        {
            Credentials = new NetworkCredential(camera.UserName, password),
            PreAuthenticate = true,
        };
        // Один клиент живёт всё время опроса: Basic-аутентификация кэшируется,
        // ядро держит соединение и не забивает камеру новыми TCP-сессиями.
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };

        ReportState(CameraConnState.Connecting, "Подключение…");

        // Each pass fetches one frame. Success shows it and waits 800 ms; any failure reports an
        // error message and waits 3000 ms before retrying.
        while (!token.IsCancellationRequested)
        {
            FetchResult result;
            try
            {
                result = workingUrl is null
                    ? await FindWorkingCandidateAsync(password, token)
                    : await FetchAsync(http, workingUrl!, camera.UserName, password, useExplicitBasic, token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation of the poller's own token escapes FetchAsync and discovery and ends
                // the loop here.
                break;
            }
            catch (Exception)
            {
                result = FetchResult.Fail(FetchOutcome.Other, 0);
            }

            // Checked again so that a frame or error finishing after Stop is not shown.
            if (token.IsCancellationRequested)
            {
                break;
            }

            // A successful response with an empty body counts as a failure and is reported through
            // DescribeError.
            if (result.Outcome == FetchOutcome.Success && result.Bytes is { Length: > 0 })
            {
                ShowFrame(result.Bytes!);
                await SafeDelay(FrameIntervalMs, token);
            }
            else
            {
                ReportState(CameraConnState.Error, DescribeError(result));
                await SafeDelay(RetryBackoffMs, token);
            }
        }
    }

    /// <summary>Перебирает vendor-ветки, пока одна не вернёт кадр.</summary>
    private async Task<FetchResult> FindWorkingCandidateAsync(string password, CancellationToken token)
    {
        // Keeps the most informative failure across candidates, so a 401 on one URL outweighs a
        // 404 on another.
        var best = FetchResult.None;
        foreach (string url in CameraStore.SnapshotCandidates(camera))
        {
            token.ThrowIfCancellationRequested();

            // The first attempt relies on the handler's challenge-response credentials.
            FetchResult result = await FetchAsync(http!, url, camera.UserName, password, false, token);
            if (result.Outcome == FetchOutcome.Success)
            {
                workingUrl = url;
                useExplicitBasic = false;
                return result;
            }

            if (result.Outcome == FetchOutcome.Unauthorized)
            {
                // Некоторым прошивкам мешает 401-рукопожатие — отправляем Basic сразу.
                FetchResult preemptive = await FetchAsync(http!, url, camera.UserName, password, true, token);
                if (preemptive.Outcome == FetchOutcome.Success)
                {
                    workingUrl = url;
                    useExplicitBasic = true;
                    return preemptive;
                }
                // Worse keeps result unless preemptive ranks higher. Unauthorized already has the
                // top rank, so the first 401 is what is kept.
                result = Worse(result, preemptive);
            }

            // Example: candidates returning Timeout, then NotFound, then Unauthorized move best
            // from None to Timeout, then NotFound, and finally Unauthorized.
            best = Worse(best, result);
        }

        return best;
    }

    public static async Task<FetchResult> FetchAsync(
        HttpClient http, string url, string user, string password, bool explicitBasic, CancellationToken token)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The header is built by hand as Base64 of the UTF-8 "user:password" string, so it
            // goes out with the first request.
            if (explicitBasic)
            {
                string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            }

            using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            // Because the request uses ResponseHeadersRead, status and content type are checked
            // before the body is downloaded. The body is read only for an image response.
            int code = (int)response.StatusCode;

            if (code == (int)HttpStatusCode.Unauthorized)
            {
                return FetchResult.Fail(FetchOutcome.Unauthorized, code);
            }

            if (code == (int)HttpStatusCode.NotFound)
            {
                return FetchResult.Fail(FetchOutcome.NotFound, code);
            }

            if (!response.IsSuccessStatusCode)
            {
                return FetchResult.Fail(FetchOutcome.HttpError, code);
            }

            string mediaType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
            // A 2xx response whose content type is missing or does not start with "image" counts
            // as Other, not as a frame.
            if (!mediaType.StartsWith("image", StringComparison.OrdinalIgnoreCase))
            {
                return FetchResult.Fail(FetchOutcome.Other, code);
            }

            return FetchResult.Ok(await response.Content.ReadAsByteArrayAsync(token));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancellation from the poller's own token is rethrown so the loop can stop.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Any other cancellation here is the HttpClient's 5-second timeout, and it becomes a
            // Timeout result.
            return FetchResult.Fail(FetchOutcome.Timeout, 0);
        }
        catch (HttpRequestException)
        {
            // Connection-level failures get the same Timeout outcome with status 0.
            return FetchResult.Fail(FetchOutcome.Timeout, 0);
        }
        catch (Exception)
        {
            return FetchResult.Fail(FetchOutcome.Other, 0);
        }
    }

    /// <summary>
    /// Returns whichever result has the higher rank and keeps a on a tie. Success and Other both
    /// rank 0.
    /// </summary>
    public static FetchResult Worse(FetchResult a, FetchResult b)
        => Rank(b.Outcome) > Rank(a.Outcome) ? b : a;

    private static int Rank(FetchOutcome outcome) => outcome switch
    {
        FetchOutcome.Unauthorized => 4,
        FetchOutcome.NotFound => 3,
        FetchOutcome.HttpError => 2,
        FetchOutcome.Timeout => 1,
        _ => 0,
    };

    /// <summary>
    /// Timeout and every unranked outcome, including a successful but empty frame, share the same
    /// no-response message.
    /// </summary>
    private static string DescribeError(FetchResult result) => result.Outcome switch
    {
        FetchOutcome.Unauthorized => "Неверный логин или пароль",
        FetchOutcome.NotFound => "Поток не найден — проверьте марку/канал",
        FetchOutcome.Timeout => "Камера не отвечает (проверьте IP и сеть)",
        FetchOutcome.HttpError => $"Ошибка камеры: HTTP {result.StatusCode}",
        _ => "Камера не отвечает (проверьте IP и сеть)",
    };

    /// <summary>
    /// The TryEnqueue result is ignored, so a status the dispatcher does not accept is dropped.
    /// </summary>
    private void ReportState(CameraConnState state, string message)
    {
        // Сетевые задачи живут в фоновом потоке — статус отдаём строго через диспетчер UI.
        dispatcher.TryEnqueue(() => report(new CameraStatus(state, message)));
    }

    private void ShowFrame(byte[] bytes)
    {
        // Decoding and assigning the BitmapImage run on the UI thread, where the Image and the
        // report callback are used. Every decoded frame also reports Online.
        dispatcher.TryEnqueue(async () =>
        {
            try
            {
                var bitmap = new BitmapImage();
                using var stream = new InMemoryRandomAccessStream();
                using (var writer = new DataWriter(stream))
                {
                    writer.WriteBytes(bytes);
                    await writer.StoreAsync();
                    await writer.FlushAsync();
                    // Detaching keeps the stream open when the writer is disposed at the end of
                    // this block.
                    writer.DetachStream();
                }

                // Writing left the position at the end, so the stream is rewound before the bitmap
                // reads it.
                stream.Seek(0);
                await bitmap.SetSourceAsync(stream);

                target.Source = bitmap;
                report(new CameraStatus(CameraConnState.Online, string.Empty));
            }
            catch
            {
                // Повреждённый кадр — пропускаем, следующий цикл запросит снова.
            }
        });
    }

    /// <summary>
    /// Swallows cancellation, so a Stop during the wait ends the loop through its while condition
    /// rather than an exception.
    /// </summary>
    private static async Task SafeDelay(int milliseconds, CancellationToken token)
    {
        try
        {
            await Task.Delay(milliseconds, token);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
