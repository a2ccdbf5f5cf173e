using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Media.FaceAnalysis;
using Windows.Storage.Streams;
using Ixroto.Application.Erp;
using Ixroto.Application.FaceRecognition;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Network;
using Ixroto.Domain.Sales;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Ixroto.Licensing;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using QRCoder;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    private Microsoft.UI.Xaml.Controls.Border BuildTransferCard(TransferDto transfer)
    {
        var stack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 8 };
        var header = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        header.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        header.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = $"{transfer.SourceStoreName} → {transfer.DestinationStoreName}",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 15, Foreground = Res("IxrotoTextBrush"),
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
        });
        // The badge is aligned to the top so it stays level with the first line when a long
        // store-name pair wraps.
        var badge = MakeBadge(TransferStatusLabel(transfer.Status), TransferStatusBrushKey(transfer.Status));
        badge.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top;
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(badge, 1);
        header.Children.Add(badge);
        stack.Children.Add(header);
        stack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = $"Запрошено {transfer.RequestedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm} · позиций: {transfer.Lines.Count}",
            Foreground = Res("IxrotoMutedTextBrush"), FontSize = 12, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
        });
        foreach (var l in transfer.Lines)
        {
            var row = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
            row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
            row.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = TransferProductName(l.ProductId), Foreground = Res("IxrotoTextBrush"), TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center });
            var qty = new Microsoft.UI.Xaml.Controls.TextBlock { Text = $"{FmtQty((double)l.QuantityBase)} ед", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Res("IxrotoAccentDarkBrush"), VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(qty, 1);
            row.Children.Add(qty);
            stack.Children.Add(row);
        }
        // Accept and Reject appear only for transfers waiting on this user's acceptance. Other
        // requested transfers show a waiting note instead.
        if (IsAwaitingMyAcceptance(transfer))
        {
            var actions = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0) };
            var acceptTransfer = new Microsoft.UI.Xaml.Controls.Button { Content = "Принять", Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Microsoft.UI.Xaml.Style };
            var rejectTransfer = new Microsoft.UI.Xaml.Controls.Button { Content = "Отклонить" };
            acceptTransfer.Click += (_, _) => _ = ResolveErpTransferAsync(transfer, true, acceptTransfer, rejectTransfer);
            rejectTransfer.Click += (_, _) => _ = ResolveErpTransferAsync(transfer, false, acceptTransfer, rejectTransfer);
            actions.Children.Add(acceptTransfer);
            actions.Children.Add(rejectTransfer);
            stack.Children.Add(actions);
        }
        else if (transfer.Status == TransferStatus.Requested)
        {
            stack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = $"Ожидает подтверждения аптекой «{transfer.DestinationStoreName}».", Foreground = Res("IxrotoMutedTextBrush"), FontSize = 12, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });
        }
        return WrapCard(stack);
    }

    // Names come from the loaded product list; unknown products show a short id.
    private string TransferProductName(Guid productId) =>
        products.FirstOrDefault(x => x.Id == productId)?.NameRu ?? $"Товар {productId.ToString("N")[..8]}";

    // Another copy stands in MainWindow.ErpPricesTransfers.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Statuses without a label fall back to the enum name.
    /// </summary>
    private static string TransferStatusLabel(TransferStatus status) => status switch
    {
        TransferStatus.Requested => "Запрошено", TransferStatus.Accepted => "Принято",
        TransferStatus.Rejected => "Отклонено", TransferStatus.Cancelled => "Отменено", TransferStatus.Draft => "Черновик", _ => status.ToString()
    };
#endif

    // Another copy stands in MainWindow.ErpPricesTransfers.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Any status without its own colour uses the muted brush.
    /// </summary>
    private static string TransferStatusBrushKey(TransferStatus status) => status switch
    {
        TransferStatus.Requested => "IxrotoWarnBrush", TransferStatus.Accepted => "IxrotoSuccessBrush",
        TransferStatus.Rejected => "IxrotoDangerBrush", _ => "IxrotoMutedTextBrush"
    };
#endif

    // Another copy stands in MainWindow.ErpTransferDecision.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async Task ResolveErpTransferAsync(TransferDto transfer, bool accept, Microsoft.UI.Xaml.Controls.Button acceptButton, Microsoft.UI.Xaml.Controls.Button rejectButton)
    {
        // Both buttons are disabled for the whole request so a second click cannot send a second
        // resolve for the same transfer.
        acceptButton.IsEnabled = false; rejectButton.IsEnabled = false;
        await RunTask(accept ? "Принимаю перемещение…" : "Отклоняю перемещение…", async () =>
        {
            var resolved = await JsonContentHelper.ReadAsync<TransferDto>(await HttpClient.PostAsJsonAsync($"/stock-transfers/{transfer.Id}/resolve", new TransferResolutionRequest(accept), JsonOptions, CancellationToken));
            // Swaps in the server's copy of this transfer and re-sorts newest first, so the queue
            // stays in RequestedAtUtc order even if the resolved record carries a different
            // timestamp.
            erpTransfers = erpTransfers.Select(x => x.Id == resolved.Id ? resolved : x).OrderByDescending(x => x.RequestedAtUtc).ToList();
            RenderWarehouseTransferQueue();
            if (warehouseTransferContent?.Content is Microsoft.UI.Xaml.Controls.StackPanel p)
            {
                var status = accept
                    ? $"Принято: запас перемещён в «{resolved.DestinationStoreName}». Дождитесь синхронизации аптеки (обычно до 2–3 минут)."
                    : "Перемещение отклонено.";
                if (p.Children.OfType<Microsoft.UI.Xaml.Controls.TextBlock>().FirstOrDefault(x => Equals(x.Tag, "transfer-status")) is { } t)
                {
                    t.Text = status; t.Foreground = Res(accept ? "IxrotoSuccessBrush" : "IxrotoTextBrush"); t.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                }
                else
                {
                    // The status line is found again by its "transfer-status" tag, so repeated
                    // accept/reject actions reuse one line instead of stacking new ones. It is
                    // inserted at index 1, just under the panel's first child.
                    p.Children.Insert(1, new Microsoft.UI.Xaml.Controls.TextBlock { Tag = "transfer-status", Text = status, Foreground = Res(accept ? "IxrotoSuccessBrush" : "IxrotoTextBrush"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 13, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });
                }
            }
        });
        // Runs only after RunTask returns. The queue has usually been re-rendered by then, so
        // these buttons may belong to a card that is no longer shown.
        acceptButton.IsEnabled = true; rejectButton.IsEnabled = true;
    }
#endif

    // ---- "Мои аптеки": pharmacy network, developer/business admin only.

    // Another copy stands in MainWindow.SetupAndMarketplaceDialogs.cs (CreatePharmacyAsync), the one built.
#if IXROTO_OTHER_VERSION
    // Developer adds a pharmacy under an existing business by EDRPOU and seeds the first
    // business admin. If the tenant is new, the business is created here as well.
    private async Task ShowAddPharmacyDialogAsync()
    {
        var (content, nameBox, edrpouBox, login, password) = DevicePrompts.BuildCreatePharmacyForm();
        var dialog = BuildThemedDialog("Новая аптека", string.Empty, "Создать", "Отмена", content);
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var tenantName = nameBox.Text.Trim();
        var edrpou = Ixroto.Domain.Common.Edrpou.Normalize(edrpouBox.Text);
        // Normalize returns null for invalid input, and the form stops before any request is sent.
        if (edrpou is null) { ShowAction("ЕДРПОУ должен содержать 8–10 цифр."); return; }
        await RunTask("Создаю аптеку…", async () =>
        {
            // A temporary password is generated only when the admin leaves the field empty.
            // Otherwise the typed password is sent unchanged.
            var tempPassword = password.Password.Length == 0 ? GenerateTempPassword() : null;
            var tenant = await JsonContentHelper.ReadAsync<CreatedTenantDto>(
                await HttpClient.PostAsJsonAsync("/tenants", new CreateTenantRequest(tenantName, edrpou, login.Text.Trim(), tempPassword ?? password.Password), JsonOptions, CancellationToken));
            // An empty string is passed when the admin typed the password, which makes
            // ShowTempPasswordAsync skip the QR code and print no password.
            await ShowTempPasswordAsync(tenant.BusinessName, login.Text.Trim(), password.Password.Length == 0 ? tempPassword! : string.Empty, $"{tenant.BusinessName} — {tenant.StoreName}");
        });
    }
#endif

    // Another copy stands in MainWindow.SetupAndMarketplaceDialogs.cs (CreateEmployeeAsync), the one built.
#if IXROTO_OTHER_VERSION
    private async Task ShowCreateEmployeeDialogAsync(Guid targetStoreId, string storeName, bool warehouse)
    {
        var (content, nameBox, login, password) = DevicePrompts.BuildCreateEmployeeForm(warehouse);
        var dialog = BuildThemedDialog("Новый сотрудник", string.Empty, "Создать", "Отмена", content);
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await RunTask("Создаю сотрудника…", async () =>
        {
            var tempPassword = password.Password.Length == 0 ? GenerateTempPassword() : null;
            var account = await JsonContentHelper.ReadAsync<EmployeeAccountCreatedDto>(
                await HttpClient.PostAsJsonAsync("/employees", new CreateEmployeeRequest(nameBox.Text.Trim(), null, login.Text.Trim(), tempPassword ?? password.Password, targetStoreId), JsonOptions, CancellationToken));
            await ShowTempPasswordAsync(account.DisplayName, account.UserName, password.Password.Length == 0 ? tempPassword! : string.Empty, storeName);
            await LoadErpDataAsync();
        });
    }
#endif

    // Another copy stands in MainWindow.ErpPricesTransfers.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async Task ShowTempPasswordAsync(string displayName, string userName, string password, string storeName)
    {
        var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 8 };
        // Render a QR code of the plaintext password so the new operator can scan it with
        // the pharmacy phone instead of having it dictated or typed twice. Generated locally
        // (QRCoder, pure managed code) — the password never leaves this machine. Skipped
        // when the operator typed their own password (nothing to transfer).
        if (!string.IsNullOrWhiteSpace(password))
        {
            var qrView = new Microsoft.UI.Xaml.Controls.Image
            {
                Width = 180, Height = 180,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 4),
                Source = QrCodeImages.PngSource(password, 180),
            };
            panel.Children.Add(qrView);
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = "Пароль можно передать, отсканировав QR-код с телефона аптеки.",
                Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 6),
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, Foreground = Res("IxrotoMutedTextBrush"),
            });
        }
        foreach (var line in new[] { ($"Сотрудник: {displayName}", true), ($"Логин: {userName}", false), (string.IsNullOrWhiteSpace(password) ? "Пароль выбран администратором." : $"Пароль: {password}", string.IsNullOrWhiteSpace(password)) })
        {
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = line.Item1, FontWeight = line.Item2 ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
                IsTextSelectionEnabled = true, Foreground = Res(line.Item2 ? "IxrotoTextBrush" : "IxrotoMutedTextBrush"),
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
            });
        }
        panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = $"Аптека: {storeName}\nНа складе пароль обычно не нужен: оператор входит только в рамках сохранённой связки.", Margin = new Microsoft.UI.Xaml.Thickness(0, 6, 0, 0), TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, Foreground = Res("IxrotoMutedTextBrush") });
        await BuildThemedDialog("Доступ создан", string.Empty, "Готово", content: panel).ShowAsync();
    }
#endif

    // Temporary password fallback when the admin leaves the field blank; the operator can
    // sign in immediately without the admin dictating a password out loud.
    private static string GenerateTempPassword()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // The 32-symbol alphabet leaves out the look-alikes I, O, 0 and 1. Eight symbols drawn
        // with the cryptographic RandomNumberGenerator give 32^8 = 2^40 possible passwords.
        return new string(Enumerable.Range(0, 8).Select(_ => alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());
    }

    // The purchase-request API returns a free-form priority string. Known values get a
    // label; any other text is shown as is, and a blank value shows "—".
    private static string UrgencyLabel(string? priority) => priority?.ToLowerInvariant() switch
    {
        "critical" => "Критично",
        "high" => "Высокий",
        "medium" => "Средний",
        "low" => "Низкий",
        _ => string.IsNullOrWhiteSpace(priority) ? "—" : priority!
    };

    private static string UrgencyBrush(string? priority) => priority?.ToLowerInvariant() switch
    {
        "critical" => "IxrotoDangerBrush",
        "high" => "IxrotoWarnBrush",
        "medium" => "IxrotoAccentBrush",
        "low" => "IxrotoMutedTextBrush",
        _ => "IxrotoMutedTextBrush"
    };

    /// <summary>
    /// Launches the separate IXROTO ERP application from an explicit executable path,
    /// passing the API address, device and business through environment variables.
    /// </summary>
    private void LaunchErpApp()
    {
        if (!CanUseErp)
        {
            ShowAction("Раздел «Мои аптеки» доступен только владельцу или администратору.");
            return;
        }

        var erpExecutable = FindErpApp();
        if (erpExecutable is null)
        {
            ShowAction("Приложение IXROTO ERP не найдено. Обновите IXROTO — ERP устанавливается рядом с POS.");
            return;
        }

        try
        {
            // UseShellExecute must stay false. The Environment entries below are applied to the
            // child process only when the shell is not used.
            var startInfo = new ProcessStartInfo(erpExecutable)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(erpExecutable) ?? Environment.CurrentDirectory
            };
            // The API address is forwarded from this process's environment, with a fixed default
            // when it is unset.
            startInfo.Environment["IXROTO_API_URL"] = Environment.GetEnvironmentVariable("IXROTO_API_URL") ?? "https://pos-api.example";
            startInfo.Environment["IXROTO_DEVICE_ID"] = deviceId;
            startInfo.Environment["IXROTO_BUSINESS_ID"] = businessId.ToString();
            var storeName = Environment.GetEnvironmentVariable("IXROTO_STORE_NAME");
            // The store name is forwarded only when it is set and not blank, so the child never
            // receives an empty value.
            if (!string.IsNullOrWhiteSpace(storeName))
                startInfo.Environment["IXROTO_STORE_NAME"] = storeName;

            // Process.Start can return null without throwing, so that case is reported separately
            // from the exception path.
            if (Process.Start(startInfo) is null)
                ShowAction("Windows не вернул процесс IXROTO ERP.");
            else
                ShowAction("Открываю IXROTO ERP…");
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось открыть IXROTO ERP: " + ex.Message);
        }
    }

    private static string? FindErpApp()
    {
        // Candidates are checked in order and the first existing file wins, so the order in
        // ErpExecutableCandidates sets the priority.
        foreach (var candidate in ErpExecutableCandidates())
        {
            if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    private static IEnumerable<string> ErpExecutableCandidates()
    {
        // ProcessPath can be null, in which case the app base directory stands in as the POS
        // folder.
        var processPath = Environment.ProcessPath;
        var posDir = !string.IsNullOrWhiteSpace(processPath)
            ? Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory
            : AppContext.BaseDirectory;

        // Trailing separators are trimmed first. Without that, GetParent on "dir\" returns the
        // same folder rather than its parent.
        var analysisHostDir = Directory.GetParent(posDir.TrimEnd(Path.DirectorySeparatorChar))?.FullName;
        if (analysisHostDir is not null)
            yield return Path.Combine(analysisHostDir, "Ixroto.Erp.WinUI", "Ixroto.Erp.WinUI.exe");

        // Next candidate: the ERP executable placed directly beside the POS executable.
        yield return Path.Combine(posDir, "Ixroto.Erp.WinUI.exe");

        // Next come the two layouts under the per-user LocalApplicationData install folder.
        var current = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IXROTO",
            "current");
        yield return Path.Combine(current, "Ixroto.Erp.WinUI", "Ixroto.Erp.WinUI.exe");
        yield return Path.Combine(current, "Ixroto.Erp.WinUI.exe");

        // Last, every ancestor of the POS folder is searched for Debug and Release build outputs,
        // both x64-specific and not, until the drive root, where Parent is null.
        var dir = new DirectoryInfo(posDir);
        while (dir is not null)
        {
            yield return Path.Combine(dir.FullName, "src", "Ixroto.Erp.WinUI", "bin", "x64", "Debug", "net9.0-windows10.0.19041.0", "win-x64", "Ixroto.Erp.WinUI.exe");
            yield return Path.Combine(dir.FullName, "src", "Ixroto.Erp.WinUI", "bin", "x64", "Release", "net9.0-windows10.0.19041.0", "win-x64", "Ixroto.Erp.WinUI.exe");
            yield return Path.Combine(dir.FullName, "src", "Ixroto.Erp.WinUI", "bin", "Debug", "net9.0-windows10.0.19041.0", "win-x64", "Ixroto.Erp.WinUI.exe");
            yield return Path.Combine(dir.FullName, "src", "Ixroto.Erp.WinUI", "bin", "Release", "net9.0-windows10.0.19041.0", "win-x64", "Ixroto.Erp.WinUI.exe");
            dir = dir.Parent;
        }
    }

    /// <summary>
    /// Created on first use and then reused for this window's local database.
    /// </summary>
    private SqliteFaceStore FaceStore =>
        faceStoreInstance ??= new SqliteFaceStore("Data Source=" + localDbPath);

    private void StartFaceTracking()
    {
        // Only one loop may run. A live token source means tracking is already started.
        if (faceTrackingCts is not null) return;
        // The camera is set before the loop starts, because the loop reads faceCamera on every
        // round.
        faceCamera = CameraStore.Load().FirstOrDefault(c => c.FaceTrackingEnabled); // the loop must see the current camera
        faceTrackingCts = new CancellationTokenSource();
        var token = faceTrackingCts.Token;
        // The token is passed to Task.Run too, so a cancel that lands before the task starts keeps
        // it from running.
        _ = Task.Run(() => RunLiveFaceAnalyticsAsync(token), token);
    }

    private void StopFaceTracking()
    {
        // Cancel can throw once the source is disposed. Stopping is best-effort, so any exception
        // is ignored.
        try { faceTrackingCts?.Cancel(); } catch { }
    }

    private void PublishFaceTrackingCamera()
    {
        faceCamera = cameras.FirstOrDefault(c => c.FaceTrackingEnabled);
        // The loop itself handles this flag. On its next round it reloads collections, marks
        // templates dirty and clears the per-camera and per-user throttles.
        faceTrackingReset = true;
    }

    // Another copy stands in MainWindow.SyncSignInFaceLoop.cs (RunLiveFaceAnalyticsAsync, which reads the
    // camera through CameraRelaySession), the one built; this one reads a recorder this program lacks.
#if IXROTO_OTHER_VERSION
    // One loop for all recorded cameras. It parks while recording is off, a camera preview
    // is open or no tracking camera is set; otherwise it reads at most one frame per camera
    // per MinFrameInterval and feeds it to enrollment or identification.
    private async Task FaceTrackingLoopAsync(CancellationToken token)
    {
        var store = FaceStore;
        // Per camera: the last frame read, and the last attendance write per user.
        var lastFrameUtc = new Dictionary<Guid, DateTimeOffset>();
        var lastSightingWriteUtc = new Dictionary<Guid, DateTimeOffset>();
        try
        {
            var collections = await store.ListCollectionsAsync(token);
            while (!token.IsCancellationRequested)
            {
                if (faceTrackingReset)
                {
                    faceTrackingReset = false;
                    collections = await store.ListCollectionsAsync(token);
                    faceTemplatesDirty = true;
                    lastFrameUtc.Clear();
                    lastSightingWriteUtc.Clear();
                }
                // While parked, the on-screen identities are cleared so the panel never shows
                // people seen before tracking stopped.
                if (!faceRecordingEnabled || facePreviewOpen || faceCamera is null || (cameraRecorder?.Sources.Count ?? 0) == 0)
                {
                    activeFaceIdentities.Clear();
                    RefreshFaceAttendancePanel();
                    // A cancel during the wait ends the loop instead of surfacing as an exception.
                    try { await Task.Delay(TimeSpan.FromSeconds(1), token); } catch (OperationCanceledException) { break; }
                    continue;
                }

                // Stale identities are expired before new frames are read, so the panel reflects
                // only recent sightings.
                await ExpireFaceIdentitiesAsync(token);

                var sources = cameraRecorder?.Sources ?? [];
                // A camera without a face collection has nothing to match against. The check below
                // parks the loop in that case.
                var collection = collections.FirstOrDefault(c => c.DeviceId == faceCamera.Id);

                // Nothing to track this round: wait instead of spinning.
                if (sources.Count == 0 || collection is null || cameraRecorder!.GetStatus(faceCamera.Id) != CameraRecordingStatus.Running)
                {
                    try { await Task.Delay(TimeSpan.FromSeconds(1), token); } catch (OperationCanceledException) { break; }
                    continue;
                }

                foreach (var source in sources)
                {
                    if (token.IsCancellationRequested) break;
                    var id = source.DeviceId;
                    // This limits each camera to at most one frame per MinFrameInterval.
                    if (lastFrameUtc.TryGetValue(id, out var last) && DateTimeOffset.UtcNow - last < MinFrameInterval)
                        continue;

                    byte[]? jpeg;
                    // A poll that yields nothing new just retries on the next iteration.
                    try { jpeg = await source.ReadLatestFrameForRecordingAsync(token); }
                    catch (OperationCanceledException) { break; }
                    catch { continue; }
                    // A null frame means nothing new. The timestamp is left alone so the camera is
                    // polled again next round.
                    if (jpeg is null) continue;
                    lastFrameUtc[id] = DateTimeOffset.UtcNow;

                    // One byte per pixel (Gray8). For example, a 640×480 frame would need 307,200
                    // bytes.
                    var grayFrame = new byte[FaceFrameWidth * FaceFrameHeight];
                    var decoded = await DecodeGrayFrameAsync(jpeg, grayFrame);
                    if (!decoded || token.IsCancellationRequested) continue;
                    // The fullscreen view receives the same gray frame only while it shows the
                    // tracking camera.
                    if (cameraFullscreenId == faceCamera.Id && id == faceCamera.Id) FeedFullscreenAnalyticsFrame(grayFrame);

                    var faces = await DetectFacesAsync(faceDetector, grayFrame);
                    if (token.IsCancellationRequested) break;

                    // Templates are reloaded before any matching, so a just-finished enrollment is
                    // recognised in the same round.
                    await ReloadFaceTemplatesIfDirtyAsync(token);
                    if (token.IsCancellationRequested) break;
                    // Frames from any camera other than the tracking one are read and throttled
                    // but never matched.
                    if (faceCamera is null || faceCamera.Id != id) continue; // camera switched mid-iteration

                    // The field is copied to a local, because the enrollment handler can set
                    // faceEnrollment to null partway through.
                    var enrollment = faceEnrollment;
                    if (enrollment is not null)
                    {
                        // While an enrollment is open, frames only collect samples and no
                        // attendance is recorded.
                        await HandleEnrollmentFrameAsync(enrollment, faces, grayFrame, token);
                        continue;
                    }

                    await IdentifyAndRecordAsync(faces, grayFrame, lastSightingWriteUtc, token);
                    if (token.IsCancellationRequested) break;
                }

                // One round per second; a camera that could not be polled retries next round.
                try { await Task.Delay(TimeSpan.FromSeconds(1), token); } catch (OperationCanceledException) { break; }
            }
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Best-effort: a face-tracking failure must never take the POS process down.
        }
        finally
        {
            // Runs on every exit, including cancellation, so the panel is always emptied.
            activeFaceIdentities.Clear();
            RefreshFaceAttendancePanel();
        }
    }
#endif

    // Reloads enrolled templates only when faceTemplatesDirty is set and caches them for
    // the frame loop, so the database is not read on every frame.
    private async Task ReloadFaceTemplatesIfDirtyAsync(CancellationToken token)
    {
        // A failed load leaves the flag set, so the next call retries.
        if (!faceTemplatesDirty) return;
        try
        {
            var records = await FaceStore.ListFaceTemplatesAsync(token);
            enrolledFaceRecords = records;
            enrolledFaceTemplates = records.Select(r => r.Templates).ToList();
            faceEnrolledCount = records.Count;
            // The flag is cleared only after templates and count are both replaced.
            faceTemplatesDirty = false;
            UpdateFaceRecognitionStatusLine();
        }
        catch (OperationCanceledException) { throw; }
        catch { } // keep the cached templates; the next round retries
    }

    private async Task HandleEnrollmentFrameAsync(
        FaceEnrollmentCapture enrollment,
        IReadOnlyList<BitmapBounds> faces,
        byte[] grayFrame,
        CancellationToken token)
    {
        if (enrollment.Cancelled)
        {
            // A cancelled enrollment is dropped here, and the loop goes back to identifying on the
            // next frame.
            faceEnrollment = null;
            return;
        }
        if (faces.Count == 0)
        {
            enrollment.ReportProgress("Лицо не видно. Подойдите ближе и смотрите в камеру.");
            return;
        }
        // Enrollment needs exactly one face, so that samples cannot mix two people.
        if (faces.Count > 1)
        {
            enrollment.ReportProgress("В кадре несколько лиц — в кадре должен быть только один сотрудник.");
            return;
        }
        var nowUtc = DateTimeOffset.UtcNow;
        // Samples are spaced by SampleSpacing so the ten samples cover slightly different poses.
        if (nowUtc - enrollment.LastSampleUtc < FaceEnrollmentCapture.SampleSpacing) return;

        var descriptor = ComputeFaceDescriptor(grayFrame, faces[0]);
        if (descriptor is null) return;
        enrollment.Samples.Add(descriptor);
        enrollment.LastSampleUtc = nowUtc;

        // Ten spaced samples are required before the templates are saved.
        if (enrollment.Samples.Count < 10)
        {
            enrollment.ReportProgress("Смотрите в камеру, слегка поворачивайте голову…");
            return;
        }

        try
        {
            var templates = new PersonTemplates(enrollment.UserId, enrollment.Samples);
            await FaceStore.UpsertFaceTemplatesAsync(enrollment.UserId, enrollment.DisplayName, templates, token);
            faceEnrollment = null;
            faceTemplatesDirty = true;
            enrollment.ReportCompleted();
            RefreshFaceAttendancePanel();
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            // On a save failure the capture is still cleared, so the loop does not keep adding
            // samples to a failed enrollment.
            faceEnrollment = null;
            enrollment.ReportFailed("Не удалось сохранить шаблоны лица. Попробуйте ещё раз.");
        }
    }

    private static async Task<bool> DecodeGrayFrameAsync(byte[] jpeg, byte[] grayFrame)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream))
            {
                writer.WriteBytes(jpeg);
                await writer.StoreAsync();
            }
            // Writing leaves the stream positioned at its end. Without rewinding, the decoder
            // would read nothing.
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            using var software = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Gray8, BitmapAlphaMode.Ignore);
            // The decoded bitmap must fit the FaceFrameWidth × FaceFrameHeight buffer. If the copy
            // throws, it is caught below and the frame is skipped.
            software.CopyToBuffer(grayFrame.AsBuffer());
            return true;
        }
        catch
        {
            // Corrupt jpeg / decode error: skip the frame, retry on the next round.
            return false;
        }
    }

    private static async Task<IReadOnlyList<BitmapBounds>> DetectFacesAsync(FaceDetector detector, byte[] grayFrame)
    {
        // The buffer is read as a Gray8 bitmap of the fixed frame size, the same layout
        // DecodeGrayFrameAsync filled.
        using var detectBitmap = SoftwareBitmap.CreateCopyFromBuffer(
            grayFrame.AsBuffer(), BitmapPixelFormat.Gray8, FaceFrameWidth, FaceFrameHeight);
        var results = await detector.DetectFacesAsync(detectBitmap);
        return results.Select(f => f.FaceBox).ToList();
    }

    // Pads the detected box by FaceCropPadding on each side, crops and equalizes the face
    // and computes its LBPH descriptor.
    private static float[]? ComputeFaceDescriptor(byte[] grayFrame, BitmapBounds box)
    {
        try
        {
            // The padding scales with the box. For example, a 100-pixel-wide box with a padding of
            // 0.2 gets 20 pixels per side, giving a 140-pixel crop.
            var padX = (int)Math.Round(box.Width * FaceCropPadding);
            var padY = (int)Math.Round(box.Height * FaceCropPadding);
            var face = GrayFace.ExtractFace(
                grayFrame, FaceFrameWidth, FaceFrameHeight,
                (int)box.X - padX, (int)box.Y - padY,
                (int)box.Width + 2 * padX, (int)box.Height + 2 * padY);
            GrayFace.EqualizeHistogram(face);
            return LbphModel.ComputeDescriptor(face);
        }
        catch
        {
            // Degenerate crop: skip this face, keep the rest of the frame's identification.
            return null;
        }
    }

    // Identifies up to four faces per frame and records a sighting for each recognised
    // user, at most one write per user per FaceSightingThrottle.
    private async Task IdentifyAndRecordAsync(
        IReadOnlyList<BitmapBounds> faces,
        byte[] grayFrame,
        Dictionary<Guid, DateTimeOffset> lastSightingWriteUtc,
        CancellationToken token)
    {
        // Templates are null before the first load. In that case, and when no one is enrolled,
        // nothing is matched.
        var enrolled = enrolledFaceTemplates ?? Array.Empty<PersonTemplates>();
        if (enrolled.Count == 0) return;
        var wroteSighting = false;
        // At most four faces are matched per frame, which caps the per-frame cost in crowded
        // scenes.
        foreach (var box in faces.Take(4))
        {
            var descriptor = ComputeFaceDescriptor(grayFrame, box);
            if (descriptor is null) continue;
            if (FaceIdentifier.Identify(descriptor, enrolled) is not { } match) continue;
            var nowUtc = DateTimeOffset.UtcNow;
            // This applies the per-user write throttle. It is shared by all cameras and reset
            // together with the loop state.
            if (lastSightingWriteUtc.TryGetValue(match.UserId, out var last) && nowUtc - last < FaceSightingThrottle) continue;
            try
            {
                await FaceStore.RecordSightingAsync(match.UserId, nowUtc, token);
                // The throttle timestamp is set only after a successful write, so a failed write
                // is retried on the user's next sighting.
                lastSightingWriteUtc[match.UserId] = nowUtc;
                wroteSighting = true;
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }

        // The panel is refreshed once per frame rather than once per sighting.
        if (wroteSighting) RefreshFaceAttendancePanel();
    }
}
