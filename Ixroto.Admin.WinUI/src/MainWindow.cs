using System.Collections.Generic;
using System.Formats.Asn1;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO.Compression;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Ixroto.Application.Billing;
using Ixroto.Application.Catalog;
using Ixroto.Application.Security;
using Ixroto.Domain.Billing;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;

namespace Ixroto.Admin.WinUI;

public sealed partial class MainWindow
{
    private static void EnsureUpdatableInstallLocation()
    {
        // The probe below writes a real file, because write permission is the only thing the
        // updater needs. A folder that merely exists or is readable is not enough.
        var baseDir = Path.GetFullPath(AppContext.BaseDirectory);
        try
        {
            // A fresh GUID in the name keeps the probe from colliding with a leftover probe or
            // with a second instance running the same check.
            var probe = Path.Combine(baseDir, $".doruadmin-write-test-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Program Files is checked only to pick the message, so the user gets a concrete place
            // to move the app. Either way the update is refused.
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var isProtected =
                (!string.IsNullOrEmpty(programFiles) && baseDir.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(programFilesX86) && baseDir.StartsWith(programFilesX86, StringComparison.OrdinalIgnoreCase));

            throw new InvalidOperationException(isProtected
                ? $"Автообновление невозможно: DORUADMIN запущен из Program Files без права записи ({baseDir}). Перенесите папку программы в место с правом записи (например, {Path.Combine(AdminDataRoot, "app")}) и запустите оттуда."
                : $"Автообновление невозможно: нет права записи в папку программы ({baseDir}). Запустите DORUADMIN из папки, доступной для записи.");
        }
    }

    private async Task DownloadUpdateAsync(string downloadUrl, string target)
    {
        // The download goes to a side file, so an interrupted transfer never leaves a truncated
        // package under the target name. A stale side file from an earlier attempt is removed
        // first.
        var partial = target + ".partial";
        if (File.Exists(partial))
        {
            File.Delete(partial);
        }

        // ResponseHeadersRead lets the body be streamed to disk in 96 KiB chunks instead of being
        // buffered whole in memory.
        using var response = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var totalBytes = response.Content.Headers.ContentLength;
        var downloadedBytes = 0L;
        await using var source = await response.Content.ReadAsStreamAsync();
        await using (var destination = File.Create(partial))
        {
            var buffer = new byte[96 * 1024];
            while (true)
            {
                var read = await source.ReadAsync(buffer);
                if (read <= 0)
                {
                    break;
                }

                await destination.WriteAsync(buffer.AsMemory(0, read));
                downloadedBytes += read;

                // Without a Content-Length the percentage is unknown, so the bar stays at 0 and
                // only the byte count advances. For example, 48 MiB of 96 MiB shows as 50%.
                if (totalBytes is > 0)
                {
                    var percent = Math.Clamp(downloadedBytes * 100d / totalBytes.Value, 0d, 100d);
                    SetUpdateProgress(percent, $"Скачивание обновления: {percent:0}% ({FormatBytes(downloadedBytes)} из {FormatBytes(totalBytes.Value)})");
                }
                else
                {
                    SetUpdateProgress(0, $"Скачивание обновления: {FormatBytes(downloadedBytes)}");
                }
            }
        }

        // The completeness check runs only when the server sent a length. With no length, a short
        // body is accepted as is.
        if (totalBytes is > 0 && downloadedBytes != totalBytes.Value)
        {
            File.Delete(partial);
            throw new InvalidOperationException($"Загрузка неполная: получено {FormatBytes(downloadedBytes)} из {FormatBytes(totalBytes.Value)}. Повторите попытку.");
        }

        // The finished file replaces the target only after it is complete, so the target is either
        // the old file or a whole new download.
        if (File.Exists(target))
        {
            File.Delete(target);
        }

        File.Move(partial, target);
    }

    private static async Task<string> Sha256Async(string filePath)
    {
        await using var stream = File.OpenRead(filePath);
        var hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash);
    }

    private async Task<bool> VerifyUpdateSignatureAsync(string packagePath, string downloadUrl)
    {
        try
        {
            // The digest is computed before the signature fetch and passed as raw bytes, not hex,
            // to the verifier.
            byte[] digest;
            await using (var packageStream = File.OpenRead(packagePath))
            {
                digest = await SHA256.HashDataAsync(packageStream);
            }

            var signature = await FetchSignatureAsync(downloadUrl);
            if (signature is null)
            {
                LogUpdateSecurityEvent($"Update REFUSED: signature file missing or unreadable for {downloadUrl}.");
                return false;
            }

            if (!ReleaseSignatureVerifier.Verify(digest, signature))
            {
                LogUpdateSecurityEvent($"Update REFUSED: ECDSA signature verification failed for {downloadUrl} (sha256={Convert.ToHexString(digest)}).");
                return false;
            }

            LogUpdateSecurityEvent($"Update signature OK for {downloadUrl} (sha256={Convert.ToHexString(digest)}).");
            return true;
        }
        catch (Exception ex)
        {
            LogUpdateSecurityEvent($"Update REFUSED: signature check error for {downloadUrl}: {ex.Message}");
            return false;
        }
    }

    private async Task<string?> FetchSignatureAsync(string downloadUrl)
    {
        var signatureUrl = BuildSignatureUrl(downloadUrl);
        // Each attempt gets its own 15-second timeout, so the worst case is about 30 seconds.
        // Timeouts and network errors fall to the catch block and retry. Other non-success codes
        // retry through the continue.
        const int attempts = 2;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var response = await http.GetAsync(signatureUrl, timeout.Token);
                if (!response.IsSuccessStatusCode)
                {
                    LogUpdateSecurityEvent($"Signature fetch failed: HTTP {(int)response.StatusCode} for {signatureUrl} (attempt {attempt}).");
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        // No retry on a definitive 404: the artifact genuinely lacks a signature.
                        return null;
                    }

                    continue;
                }

                // A blank or whitespace-only signature body is treated the same as a missing one.
                var text = (await response.Content.ReadAsStringAsync(timeout.Token)).Trim();
                return text.Length == 0 ? null : text;
            }
            catch (Exception ex)
            {
                LogUpdateSecurityEvent($"Signature fetch error for {signatureUrl} (attempt {attempt}): {ex.Message}");
            }
        }

        return null;
    }

    private static string BuildSignatureUrl(string downloadUrl)
    {
        // The signature sits beside the package with a .sig suffix on the path. Any query string
        // is kept after it, so "a/pkg.zip?t=1" becomes "a/pkg.zip.sig?t=1".
        var queryIndex = downloadUrl.IndexOf('?');
        return queryIndex < 0
            ? downloadUrl + ".sig"
            : downloadUrl.Substring(0, queryIndex) + ".sig" + downloadUrl.Substring(queryIndex);
    }

    private void RefuseUnsignedUpdate(string packagePath)
    {
        try
        {
            // Deleting the refused package keeps it from being picked up later. A delete failure
            // is only logged, so the banner below is still shown.
            if (File.Exists(packagePath))
            {
                File.Delete(packagePath);
            }
        }
        catch (Exception ex)
        {
            LogUpdateSecurityEvent($"Failed to delete refused update package {packagePath}: {ex.Message}");
        }

        UpdateBanner.Visibility = Visibility.Visible;
        UpdateProgressText.Text = "Обновление не прошло проверку подписи и было отклонено. Попробуем позже.";
        UpdateProgressBar.IsIndeterminate = false;
        UpdateProgressBar.Value = 0;
        SetStatus("Обновление не прошло проверку подписи и было отклонено. Попробуем позже.");
    }

    private static void LogUpdateSecurityEvent(string message)
    {
        try
        {
            Directory.CreateDirectory(AdminDataRoot);
            File.AppendAllText(
                Path.Combine(AdminDataRoot, "update-signature.log"),
                $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostic logging is best-effort and must never throw into updater paths.
        }
    }

    private static async Task<string> ExtractToStagingAsync(string packagePath, string version)
    {
        Directory.CreateDirectory(AdminDataRoot);
        // The staging name is unique only to the second. The delete below covers a retry of the
        // same version within the same second.
        var stagingDirectory = Path.Combine(AdminDataRoot, $"staging-{SafeFileName(version, "update")}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}");
        if (Directory.Exists(stagingDirectory))
        {
            Directory.Delete(stagingDirectory, recursive: true);
        }

        Directory.CreateDirectory(stagingDirectory);
        // Extraction runs on a worker thread so the UI stays responsive for large packages.
        await Task.Run(() => ZipFile.ExtractToDirectory(packagePath, stagingDirectory, overwriteFiles: true));
        return stagingDirectory;
    }

    private static string ResolvePackageRoot(string extractedDir)
    {
        if (File.Exists(Path.Combine(extractedDir, "Ixroto.Admin.WinUI.exe")))
        {
            return extractedDir;
        }

        // The archive may nest the payload in a subfolder: locate the real
        // root by finding the executable at the shallowest depth.
        var nested = FindFirstExecutable(extractedDir, "Ixroto.Admin.WinUI.exe");
        // If no executable is found anywhere, the extraction root is used unchanged.
        return nested is null ? extractedDir : Path.GetDirectoryName(nested)!;
    }

    private static string? FindFirstExecutable(string root, string executableName)
    {
        // Depth is the separator count, so the shallowest match wins. Ties are broken by path so
        // the choice does not depend on enumeration order.
        return Directory.EnumerateFiles(root, executableName, SearchOption.AllDirectories)
            .OrderBy(static path => path.Count(static ch => ch == Path.DirectorySeparatorChar || ch == Path.AltDirectorySeparatorChar))
            .ThenBy(static path => path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    private void LaunchSwapHelperAndExit(string packageRoot, string version)
    {
        var pid = Environment.ProcessId;
        // The trailing separator is trimmed because a path ending in a backslash right before a
        // closing quote makes robocopy read it as an escaped quote.
        var installDir = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // If the process path is unavailable, the executable name is assumed to live in the
        // install folder.
        var runningExe = Environment.ProcessPath ?? Path.Combine(installDir, "Ixroto.Admin.WinUI.exe");
        // The script lives in the data folder, not the install folder, because /MIR would delete a
        // file it does not find in the package. The millisecond stamp keeps repeated updates from
        // overwriting a running script.
        var scriptPath = Path.Combine(
            AdminDataRoot,
            $"apply-update-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}.cmd");

        // The helper waits for this process to exit, mirrors the verified package over the
        // install directory (/MIR deletes files the new package removed), discards the staged
        // extraction, and relaunches the app. It runs from a hidden cmd.exe so the
        // mirror completes even after this process is gone.
        var script = $$"""
        @echo off
        setlocal
        :waitloop
        tasklist /FI "PID eq {{pid}}" 2>nul | find "{{pid}}" >nul
        if not errorlevel 1 (
            timeout /t 1 /nobreak >nul
            goto waitloop
        )
        robocopy "{{packageRoot}}" "{{installDir}}" /MIR /NFL /NDL /NJH /NJS /NC /NS /R:3 /W:1 >nul
        if %errorlevel% GEQ 8 goto :fail
        rmdir /s /q "{{packageRoot}}" 2>nul
        start "" "{{runningExe}}"
        goto :done
        :fail
        start "" "{{runningExe}}"
        :done
        del "%~f0"
        """;
        // UTF-8 without a BOM, because cmd.exe would treat a BOM as part of the first line and
        // break "@echo off".
        File.WriteAllText(scriptPath, script, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        using var _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", $"/c \"{scriptPath}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            WorkingDirectory = AdminDataRoot
        });

        SetStatus($"Обновление {version} применяется. DORUADMIN перезапустится автоматически.");
        // Exiting right after the start releases the file locks the helper's wait loop is waiting
        // on.
        Microsoft.UI.Xaml.Application.Current.Exit();
    }

    private static string DisplayVersion(AppReleaseDto release)
    {
        // At least two numeric components are required here. Anything else is shown as "0.0.0".
        var match = Regex.Match(release.Version?.Trim() ?? string.Empty, @"\d+(?:\.\d+){1,3}");
        return match.Success ? match.Value : "0.0.0";
    }

    private static bool IsNewerVersion(string candidate, string current)
    {
        // A candidate that cannot be parsed is never newer. A current version that cannot be
        // parsed makes any valid candidate newer.
        return Version.TryParse(NormalizeVersion(candidate), out var candidateVersion)
               && (!Version.TryParse(NormalizeVersion(current), out var currentVersion) || candidateVersion.CompareTo(currentVersion) > 0);
    }

    private static string NormalizeVersion(string value)
    {
        var match = Regex.Match(value?.Trim() ?? string.Empty, @"\d+(?:\.\d+){0,3}");
        var parts = (match.Success ? match.Value : "0.0.0").Split('.', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (parts.Count < 3)
        {
            parts.Add("0");
        }

        return string.Join('.', parts.Take(4));
    }

    private static string SafeFileName(string? value, string fallback)
    {
        // Invalid characters become '-'. A blank input, or a result that is blank after trimming,
        // falls back to the given name.
        var safe = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(invalid, '-');
        }

        return string.IsNullOrWhiteSpace(safe) ? fallback : safe;
    }

    private static string FormatBytes(long bytes)
    {
        string[] suffix = ["B", "KB", "MB", "GB"];
        double value = bytes;
        var index = 0;
        // The unit stops at GB, so larger sizes show as many GB. For example, 1023 gives "1023 B"
        // and 1536 gives "1.5 KB".
        while (value >= 1024 && index < suffix.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return index == 0 ? $"{bytes} {suffix[index]}" : $"{value:0.0} {suffix[index]}";
    }

    /// <summary>
    /// Every error becomes status text, so exceptions from async void handlers that go through here
    /// do not reach the dispatcher. The busy ring is always cleared.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        try
        {
            BusyRing.IsActive = true;
            await operation();
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
        finally
        {
            BusyRing.IsActive = false;
        }
    }

    private async Task<TResponse> GetAsync<TResponse>(string path)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ApiBase + path);
        // Every call except GetAnonymousAsync carries the admin key header.
        request.Headers.Add("X-IXROTO-ADMIN-KEY", AdminKey);
        using var response = await http.SendAsync(request);
        return await ReadResponseAsync<TResponse>(response);
    }

    private async Task<TResponse> GetAnonymousAsync<TResponse>(string path)
    {
        using var response = await http.GetAsync(ApiBase + path);
        return await ReadResponseAsync<TResponse>(response);
    }

    private async Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, ApiBase + path)
        {
            Content = JsonContent.Create(body, options: JsonOptions)
        };
        request.Headers.Add("X-IXROTO-ADMIN-KEY", AdminKey);
        using var response = await http.SendAsync(request);
        return await ReadResponseAsync<TResponse>(response);
    }

    private async Task<TResponse> PutAsync<TRequest, TResponse>(string path, TRequest body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, ApiBase + path)
        {
            Content = JsonContent.Create(body, options: JsonOptions)
        };
        request.Headers.Add("X-IXROTO-ADMIN-KEY", AdminKey);
        using var response = await http.SendAsync(request);
        return await ReadResponseAsync<TResponse>(response);
    }

    private async Task DeleteAsync(string path)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, ApiBase + path);
        request.Headers.Add("X-IXROTO-ADMIN-KEY", AdminKey);
        using var response = await http.SendAsync(request);
        await ReadResponseAsync<object>(response);
    }

    private static async Task<TResponse> ReadResponseAsync<TResponse>(HttpResponseMessage response)
    {
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The status code and raw body go into the message, which RunAsync then shows as the
            // status.
            throw new InvalidOperationException($"{(int)response.StatusCode}: {json}");
        }

        // DeleteAsync passes object so that no response body is deserialized.
        if (typeof(TResponse) == typeof(object) || string.IsNullOrWhiteSpace(json))
        {
            return (TResponse)new object();
        }

        return JsonSerializer.Deserialize<TResponse>(json, JsonOptions)
               ?? throw new InvalidOperationException("API returned an empty response.");
    }

    private DateTimeOffset ReadSubscriptionEndUtc()
    {
        // With no date picked, the end defaults to one month from now. The time defaults to 23:59
        // and is taken as UTC.
        var date = SubscriptionEndsPicker.Date ?? DateTimeOffset.UtcNow.AddMonths(1);
        var hour = 23;
        var minute = 59;
        // Each part is clamped rather than rejected. "25:70" gives 23:59, and "9" gives 09:59
        // because the minutes keep their default.
        var parts = SubscriptionTimeBox.Text.Split(':', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 1 && int.TryParse(parts[0], out var parsedHour))
        {
            hour = Math.Clamp(parsedHour, 0, 23);
        }

        if (parts.Length >= 2 && int.TryParse(parts[1], out var parsedMinute))
        {
            minute = Math.Clamp(parsedMinute, 0, 59);
        }

        return new DateTimeOffset(date.Year, date.Month, date.Day, hour, minute, 0, TimeSpan.Zero);
    }

    private string ReadCurrency() =>
        string.IsNullOrWhiteSpace(PlanCurrencyBox.Text) ? "TJS" : PlanCurrencyBox.Text.Trim().ToUpperInvariant();

    private static decimal ParseDecimal(string text, string fieldName)
    {
        // The current culture is tried first, then invariant. With comma decimals, "12,5" parses
        // on the first try and "12.5" on the fallback.
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var value)
            || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
        {
            return value;
        }

        throw new InvalidOperationException($"Поле \"{fieldName}\" указано неверно.");
    }

    private static int ParseInt(string text, int fallback = 0) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var value) ? value : fallback;

    private static void SelectEnum<T>(ComboBox comboBox, IReadOnlyList<EnumOption<T>> options, T value)
        where T : struct, Enum
    {
        comboBox.SelectedItem = options.FirstOrDefault(x => EqualityComparer<T>.Default.Equals(x.Value, value));
    }

    private async void SearchCatalog_Click(object sender, RoutedEventArgs e)
    {
        catalogPage = 1;
        await RunAsync(RefreshCatalogAsync);
    }

    private async void CatalogStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes fired during setup, before a key is entered, or by code that sets the
        // suppress flag do not trigger a reload.
        if (suppressCatalogFilter || !catalogInitialized || string.IsNullOrWhiteSpace(AdminKey))
        {
            return;
        }

        catalogPage = 1;
        await RunAsync(RefreshCatalogAsync);
    }

    private async void CatalogPendingQueue_Click(object sender, RoutedEventArgs e)
    {
        // The flag stops the programmatic selection from firing a second refresh through
        // SelectionChanged.
        suppressCatalogFilter = true;
        CatalogStatusFilter.SelectedItem = catalogStatusOptions.FirstOrDefault(x => x.Value == "pending");
        suppressCatalogFilter = false;
        catalogPage = 1;
        await RunAsync(RefreshCatalogAsync);
    }

    private async void CatalogPrev_Click(object sender, RoutedEventArgs e)
    {
        if (catalogPage <= 1)
        {
            return;
        }

        catalogPage--;
        await RunAsync(RefreshCatalogAsync);
    }

    /// <summary>
    /// No upper bound is checked here. The button is disabled on the last page by
    /// RefreshCatalogAsync.
    /// </summary>
    private async void CatalogNext_Click(object sender, RoutedEventArgs e)
    {
        catalogPage++;
        await RunAsync(RefreshCatalogAsync);
    }

    private async void AddCatalog_Click(object sender, RoutedEventArgs e)
    {
        // The editor runs outside RunAsync, so the busy ring is not shown while the user is
        // typing.
        var request = await ShowCatalogEditorAsync("Добавить товар", null);
        if (request is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            var item = await PostAsync<AdminCatalogUpsertRequest, AdminCatalogItemDto>("/api/admin/catalog", request);
            SetStatus($"Товар добавлен: {item.Name}.");
            catalogPage = 1;
            await RefreshCatalogAsync();
        });
    }

    private async void EditCatalog_Click(object sender, RoutedEventArgs e)
    {
        // Each row button carries its item DTO in Tag. A sender without one is ignored.
        if (sender is not Button button || button.Tag is not AdminCatalogItemDto item)
        {
            return;
        }

        var request = await ShowCatalogEditorAsync($"Редактировать: {item.Name}", item);
        if (request is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            var updated = await PutAsync<AdminCatalogUpsertRequest, AdminCatalogItemDto>($"/api/admin/catalog/{item.Id}", request);
            SetStatus($"Товар обновлён: {updated.Name}.");
            await RefreshCatalogAsync();
        });
    }

    private async void DeleteCatalog_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not AdminCatalogItemDto item)
        {
            return;
        }

        await RunAsync(async () =>
        {
            await DeleteAsync($"/api/admin/catalog/{item.Id}");
            SetStatus($"Товар удалён: {item.Name}.");
            await RefreshCatalogAsync();
        });
    }

    private async void ApproveCatalog_Click(object sender, RoutedEventArgs e)
    {
        await ReviewCatalogAsync(sender, true);
    }

    private async void RejectCatalog_Click(object sender, RoutedEventArgs e)
    {
        await ReviewCatalogAsync(sender, false);
    }

    private async Task ReviewCatalogAsync(object sender, bool approve)
    {
        if (sender is not Button button || button.Tag is not AdminCatalogItemDto item)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // The endpoint takes an empty JSON object. The returned item is not used, because the
            // list is reloaded.
            await PostAsync<object, AdminCatalogItemDto>($"/api/admin/catalog/{item.Id}/{(approve ? "approve" : "reject")}", new { });
            SetStatus(approve ? $"Товар одобрен: {item.Name}." : $"Товар отклонён: {item.Name}.");
            await RefreshCatalogAsync();
        });
    }

    private async Task RefreshCatalogAsync()
    {
        if (string.IsNullOrWhiteSpace(AdminKey))
        {
            return;
        }

        // An empty status means no status filter is sent.
        var status = (CatalogStatusFilter.SelectedItem as CatalogStatusOption)?.Value ?? string.Empty;
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(status))
        {
            query.Add("status=" + Uri.EscapeDataString(status));
        }

        var search = CatalogSearchBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(search))
        {
            query.Add("q=" + Uri.EscapeDataString(search));
        }

        query.Add($"page={catalogPage}");
        query.Add($"pageSize={CatalogPageSize}");

        var result = await GetAsync<AdminCatalogListDto>("/api/admin/catalog?" + string.Join('&', query));
        // The page number the server returns is adopted, never below 1, so a page request out of
        // range shows what the server actually served.
        catalogPage = Math.Max(1, result.Page);
        catalogViews = result.Items.Select(CatalogItemView.From).ToList();
        CatalogList.ItemsSource = catalogViews;

        // For example, 120 items give 3 pages, and zero items still show "page 1 of 1".
        var pages = Math.Max(1, (int)Math.Ceiling(result.Total / (double)CatalogPageSize));
        CatalogSummaryText.Text = $"Найдено: {result.Total} · показано на странице: {catalogViews.Count}";
        CatalogPageText.Text = $"Стр. {catalogPage} из {pages}";
        CatalogPrevButton.IsEnabled = catalogPage > 1;
        CatalogNextButton.IsEnabled = catalogPage < pages;
        CatalogEmptyText.Visibility = catalogViews.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

#if IXROTO_ADMIN_OTHER_VERSION // Another version's copy (retail fields: category, prices, SKU, image); ShowCatalogEditorAsync in MainWindow.CatalogEditorAndViews.cs, which fits the medicine catalog and CatalogItemView, is the one built.
    private async Task<AdminCatalogUpsertRequest?> ShowCatalogEditorAsync(string title, AdminCatalogItemDto? existing)
    {
        var status = new ComboBox
        {
            Header = "Статус",
            DisplayMemberPath = nameof(CatalogStatusOption.Label),
            ItemsSource = catalogStatusOptions
        };
        var category = new ComboBox
        {
            Header = "Категория",
            ItemsSource = catalogResponse?.Categories ?? Enumerable.Empty<string>()
        };
        var subcategory = new ComboBox
        {
            Header = "Подкатегория",
            ItemsSource = catalogResponse?.Subcategories ?? Enumerable.Empty<string>()
        };
        var name = new TextBox { Header = "Название" };
        var description = new TextBox { Header = "Описание", AcceptsReturn = true, MinHeight = 74 };
        var price = new TextBox { Header = "Старая цена", Text = "0" };
        var newPrice = new TextBox { Header = "Новая цена" };
        var sku = new TextBox { Header = "Артикул" };
        var barcode = new TextBox { Header = "Штрихкод" };
        var presetCategory = string.IsNullOrWhiteSpace(existing?.Category) ? AdminDesktopCatalogPresets.MedsCategory : existing.Category?.Trim();
        var presetSubcategory = string.IsNullOrWhiteSpace(existing?.Subcategory) ? AdminDesktopCatalogPresets.MedsCategory : existing.Subcategory?.Trim();
        // A missing status becomes empty, and the selection below then falls back to "pending".
        var presetStatus = Convert.ToString(existing?.Status, CultureInfo.InvariantCulture);

        status.SelectedItem = catalogStatusOptions.FirstOrDefault(x =>
            string.Equals(x.Value, string.IsNullOrEmpty(presetStatus) ? "pending" : presetStatus, StringComparison.OrdinalIgnoreCase));
        category.Text = presetCategory;
        subcategory.Text = presetSubcategory;
        name.Text = existing?.Name ?? string.Empty;
        description.Text = existing?.Description ?? string.Empty;
        price.Text = (existing?.Price ?? 0).ToString(CultureInfo.CurrentCulture);
        newPrice.Text = existing?.NewPrice?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        sku.Text = existing?.Sku ?? string.Empty;
        barcode.Text = existing?.Barcode ?? string.Empty;

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new InfoBar
        {
            IsOpen = true,
            Severity = InfoBarSeverity.Informational,
            Title = AdminDesktopCatalogPresets.CategoryManagementTitle,
            Message = AdminDesktopCatalogPresets.ProductAssignmentMessage
        });
        panel.Children.Add(status);
        panel.Children.Add(category);
        panel.Children.Add(subcategory);
        panel.Children.Add(name);
        panel.Children.Add(description);
        panel.Children.Add(price);
        panel.Children.Add(newPrice);
        var meta = new Grid
        {
            ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            }
        };
        sku.HorizontalAlignment = HorizontalAlignment.Stretch;
        barcode.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetColumn(sku, 0);
        Grid.SetColumn(barcode, 1);
        meta.Children.Add(sku);
        meta.Children.Add(barcode);
        panel.Children.Add(meta);

        var saved = false;
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = title,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            Content = new ScrollViewer
            {
                MaxHeight = 560,
                Width = 500,
                Content = panel
            }
        };

        // Validation runs inside the click handler, so setting Cancel keeps the dialog open with
        // the user's input intact.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (status.SelectedItem is not CatalogStatusOption selectedStatus
                || string.IsNullOrWhiteSpace(category.Text)
                || string.IsNullOrWhiteSpace(subcategory.Text)
                || string.IsNullOrWhiteSpace(name.Text)
                || !TryParsePrice(price.Text, out _)
                || (!string.IsNullOrWhiteSpace(newPrice.Text) && !TryParsePrice(newPrice.Text, out _)))
            {
                args.Cancel = true;
                SetStatus("Проверьте заполнение: статус, категория, подкатегория, название и корректная цена обязательны.");
                return;
            }

            saved = true;
            // The result leaves the handler through a field. It is read and cleared right after
            // ShowAsync, so a later dialog cannot pick up a stale request.
            pendingCatalogRequest = new AdminCatalogUpsertRequest(
                selectedStatus.Value,
                category.Text.Trim(),
                subcategory.Text.Trim(),
                name.Text.Trim(),
                string.IsNullOrWhiteSpace(description.Text) ? null : description.Text.Trim(),
                price.Text.Trim(),
                string.IsNullOrWhiteSpace(newPrice.Text) ? null : newPrice.Text.Trim(),
                string.IsNullOrWhiteSpace(sku.Text) ? null : sku.Text.Trim(),
                string.IsNullOrWhiteSpace(barcode.Text) ? null : barcode.Text.Trim(),
                ImageBase64: null,
                ImageFileName: null);
        };

        await dialog.ShowAsync();
        // Closing with Cancel or Escape leaves the saved flag false and returns null.
        if (!saved)
        {
            return null;
        }

        var request = pendingCatalogRequest;
        pendingCatalogRequest = null;
        return request;
    }
#endif

    private static bool TryParsePrice(string text, out decimal value) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value)
        || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    private void SetStatus(string message) => StatusText.Text = message;
}
