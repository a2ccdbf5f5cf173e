using System.Net.Http;
using System.Security.Cryptography;
using Ixroto.Application.Billing;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace Ixroto.Owner.Android;

/// <summary>
/// Self-update of the phone app: asks the server for the latest Android release, downloads the
/// APK into the cache folder, checks its SHA-256 and hands it to the system installer.
/// </summary>
public sealed class AppUpdater
{
    public const string ReleasePath = "/api/launcher/releases/latest?channel=android";
    private const string PackageFileName = "ixroto-update.apk";

    private readonly ApiClient api;
    private readonly SessionState session;
    private string? packagePath;

    public AppUpdater(ApiClient api, SessionState session)
    {
        this.api = api;
        this.session = session;
    }

    public UpdateState CurrentState { get; private set; } = UpdateState.Idle;
    public AppReleaseDto? Available { get; private set; }
    public string AvailableVersion => Available?.Version ?? string.Empty;
    public bool UpdateExists => Available is not null;
    /// <summary>Fraction from 0 to 1 of the package downloaded.</summary>
    public double Progress { get; private set; }
    public string? StatusMessage { get; private set; }
    /// <summary>The owner closed the update banner; kept for the app's lifetime.</summary>
    public bool BannerDismissed { get; set; }
    public event Action? StateChanged;

    /// <summary>
    /// A check the user did not ask for stays quiet on failure. A found update starts downloading
    /// in the background, so the update gate, the settings page and the More tab's banner show its
    /// progress and then offer to install it.
    /// </summary>
    public async Task CheckAsync(bool userInitiated = false)
    {
        if (CurrentState is UpdateState.Downloading or UpdateState.Verifying) return;
        try
        {
            var release = await api.GetAsync<AppReleaseDto>(ReleasePath);
            if (release is null || !IsNewer(release.Version))
            {
                Available = null;
                SetState(UpdateState.UpToDate, "У вас последняя версия.");
                return;
            }
            Available = release;
            SetState(UpdateState.Available, $"Доступно обновление {release.Version}.");
            _ = DownloadAsync();
        }
        catch (Exception ex)
        {
            if (userInitiated) SetState(UpdateState.Failed, "Не удалось проверить обновления: " + Formats.Friendly(ex));
        }
    }

    public async Task DownloadAsync()
    {
        if (Available is not { } release) return;
        try
        {
            Progress = 0;
            SetState(UpdateState.Downloading, "Скачиваем обновление...");
            var url = release.DownloadUrl.StartsWith('/') ? session.ApiUrl.TrimEnd('/') + release.DownloadUrl : release.DownloadUrl;
            var path = Path.Combine(FileSystem.CacheDirectory, PackageFileName);
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Options.Set(ApiResilienceHandler.TimeoutOption, TimeSpan.FromMinutes(10));
                using var response = await ApiClient.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = File.Create(path);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    if (total > 0)
                    {
                        Progress = (double)done / total;
                        StateChanged?.Invoke();
                    }
                }
            }

            SetState(UpdateState.Verifying, "Проверяем пакет...");
            string digest;
            await using (var package = File.OpenRead(path))
                digest = Convert.ToHexString(await SHA256.HashDataAsync(package));
            if (!string.Equals(digest, release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                SetState(UpdateState.Failed, "Пакет обновления повреждён, скачайте заново.");
                return;
            }
            packagePath = path;
            Progress = 1;
            SetState(UpdateState.Ready, $"Обновление {release.Version} готово к установке.");
        }
        catch (Exception ex)
        {
            SetState(UpdateState.Failed, "Обновление не скачано: " + Formats.Friendly(ex));
        }
    }

    /// <summary>Opens the downloaded package with the system installer.</summary>
    public void Install()
    {
        if (CurrentState != UpdateState.Ready || packagePath is null) return;
        _ = InstallAsync(packagePath);
    }

    private async Task InstallAsync(string path)
    {
        try { await Launcher.Default.OpenAsync(new OpenFileRequest("IXROTO", new ReadOnlyFile(path, "application/vnd.android.package-archive"))); }
        catch (Exception ex) { SetState(UpdateState.Failed, "Установка не запустилась: " + Formats.Friendly(ex)); }
    }

    private static bool IsNewer(string version)
    {
        string current;
        try { current = AppInfo.Current.VersionString; }
        catch { current = "0"; }
        return Version.TryParse(version, out var offered)
            && (!Version.TryParse(current, out var installed) || offered > installed);
    }

    private void SetState(UpdateState state, string? message)
    {
        CurrentState = state;
        StatusMessage = message;
        StateChanged?.Invoke();
    }
}
