/*
 * Covers several actions of the main window: opening a cashier shift, showing a new employee's
 * one-time login, recording and sending chat voice messages, and toggling a product as a favorite.
 * A shift opens on the server after the user confirms, and falls back to a local session when
 * AlphaMode is enabled. Voice recording is a two-step toggle on the chat mic button. The capture,
 * file, thread id, stopwatch and chatRecording fields carry state from the call that starts a
 * recording to the call that stops it. Favorites change the in-memory products list first and are
 * then saved to the local store.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Ixroto.Application;
using Ixroto.Application.Sessions;
using Ixroto.Domain.Inventory;
using Windows.Media.Capture;
using Windows.Storage;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Declining the dialog, or a failed start outside AlphaMode, leaves cashierSessionStarted
    /// false before ApplyRoleAccess runs.
    /// </summary>
    private async Task StartCashierSessionIfNeededAsync()
    {
        // The pending count is read before the dialog so it can appear in the prompt and be passed
        // to StartLocalCashierSession.
        var pendingSummary = await localStore.GetPendingSyncSummaryAsync(storeId);
        var offline = AlphaMode.IsEnabled;
        var content = offline
            ? pendingSummary.PendingCount > 0
                ? $"На устройстве есть несинхронизированные операции: {pendingSummary.PendingCount}. Они сохранены локально и не будут удалены. Можно начать смену и синхронизировать позже."
                : "Смена будет открыта на этом устройстве. Если сервер доступен, IXROTO также обновит склад перед началом работы."
            : "Для работы кассира нужно подключиться к серверу, получить актуальный склад и открыть смену.";

        var dialog = new ContentDialog
        {
            Title = "Начать смену",
            Content = content,
            PrimaryButtonText = "Начать смену",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            cashierSessionStarted = false;
            ApplyRoleAccess();
            ShowAction("Смена не начата. Касса скрыта до открытия смены.");
            return;
        }

        try
        {
            // A server session is skipped only when the client is unauthenticated and offline mode
            // is on; an unauthenticated client outside AlphaMode still calls StartSessionAsync and
            // ends up in the catch.
            if (!syncClient.IsAuthenticated && offline)
            {
                // Alpha-офлайн вход работает локально: серверную сессию не открываем.
                StartLocalCashierSession(pendingSummary.PendingCount, "Серверная сессия не открывалась: вход выполнен локально.");
                return;
            }

            var response = await syncClient.StartSessionAsync(new StartCashierSessionRequest(storeId, sessionId, deviceId, Environment.MachineName));
            // Both shift flags are set before the snapshot is applied and before ApplyRoleAccess
            // runs.
            cashierSessionStarted = true;
            cashierSessionClosed = false;
            await ApplyServerSnapshotSafelyAsync(response.Snapshot);
            ApplyRoleAccess();
            PlaySuccessAnimation("Смена начата");
            ShowAction($"Смена начата: {response.Session.StartedAtUtc.LocalDateTime:g}. Касса готова к работе.");
            ScanBox.Focus(FocusState.Programmatic);
        }
        catch (Exception ex)
        {
            // Every exception in the try block comes here, including one raised after
            // StartSessionAsync has already returned. In AlphaMode each of them becomes a local
            // session.
            if (offline)
            {
                // Сервер недоступен, но по сохранённому входу можно работать офлайн.
                StartLocalCashierSession(pendingSummary.PendingCount, $"Сервер недоступен: {ex.Message}");
                return;
            }

            cashierSessionStarted = false;
            ApplyRoleAccess();
            ShowAction($"Смена не начата: {ex.Message}. Кассир не может работать без подключения.");
        }
    }

    /// <summary>
    /// The password appears only in this modal dialog; the status message after it repeats the
    /// login but not the password.
    /// </summary>
    private async Task ShowCashierAccessAsync(string displayName, string storeName, string userName, string password)
    {
        var accessForm = new StackPanel { Spacing = 8 };
        accessForm.Children.Add(new TextBlock { Text = $"Сотрудник «{displayName}» создан для «{storeName}». Передайте эти данные для входа — временный пароль показывается один раз.", TextWrapping = TextWrapping.Wrap });
        accessForm.Children.Add(new TextBlock { Text = $"Логин: {userName}", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        accessForm.Children.Add(new TextBlock { Text = $"Пароль: {password}", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        var accessDialog = new ContentDialog
        {
            Title = "Данные для входа",
            Content = accessForm,
            CloseButtonText = "Готово",
            XamlRoot = Content.XamlRoot
        };
        await accessDialog.ShowAsync();
        ShowAction($"Сотрудник создан: {userName}. Временный пароль показан один раз.");
    }

    /// <summary>
    /// While recording, the same call stops and sends instead. The recording check therefore comes
    /// before the thread-selection and sending checks.
    /// </summary>
    private async Task SendChatVoiceAsync()
    {
        if (chatMicButton is null)
        {
            return;
        }
        if (chatRecording)
        {
            await StopChatVoiceRecordingAndSendAsync();
            return;
        }
        if (chatSelectedThreadId is not { } threadId)
        {
            ShowAction("Сначала выберите чат.");
            return;
        }
        if (chatAttachmentSending)
        {
            return;
        }

        // The button stays disabled while the capture initializes, so a second click cannot start
        // another capture; finally re-enables it on success and on failure.
        chatMicButton.IsEnabled = false;
        MediaCapture? capture = null;
        try
        {
            capture = new MediaCapture();
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                StreamingCaptureMode = StreamingCaptureMode.Audio
            });
            // The trailing separator is trimmed from the temp path before it is opened as a
            // StorageFolder. The "N" GUID format gives each recording a new file name.
            var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar));
            var file = await folder.CreateFileAsync($"ixroto-voice-{Guid.NewGuid():N}.m4a", CreationCollisionOption.ReplaceExisting);
            await capture.StartRecordToStorageFileAsync(Windows.Media.MediaProperties.MediaEncodingProfile.CreateM4a(Windows.Media.MediaProperties.AudioEncodingQuality.Auto), file);
            // Shared recording state is assigned only after recording has actually started, so the
            // stop path never sees a half-built capture.
            chatMediaCapture = capture;
            chatRecordingFile = file;
            chatRecordingThreadId = threadId;
            chatRecordingStopwatch = System.Diagnostics.Stopwatch.StartNew();
            chatRecording = true;
            chatMicButton.Content = "⏹ 0:00";
            StartChatRecordingTimer();
            ToolTipService.SetToolTip(chatMicButton, "Остановить и отправить");
            ShowAction("Идёт запись голосового сообщения. Нажмите ⏹, чтобы отправить.");
        }
        catch (Exception ex)
        {
            // Disposes the capture and clears every recording field, so the next press starts over
            // from the idle state.
            capture?.Dispose();
            chatMediaCapture = null;
            chatRecordingFile = null;
            chatRecordingThreadId = null;
            chatRecordingStopwatch = null;
            chatRecording = false;
            ShowAction($"Микрофон недоступен: {ex.Message}. Проверьте подключение микрофона и доступ в настройках Windows (Конфиденциальность → Микрофон).");
        }
        finally
        {
            chatMicButton.IsEnabled = true;
        }
    }

    private async Task StopChatVoiceRecordingAndSendAsync()
    {
        // Returns silently unless the button, capture, file and thread id are all present.
        if (chatMicButton is null || chatMediaCapture is not { } capture || chatRecordingFile is not { } file || chatRecordingThreadId is not { } threadId)
        {
            return;
        }
        // State is cleared and the button disabled before the first await, so a repeated click
        // cannot stop or dispose the same capture twice.
        chatRecording = false;
        StopChatRecordingTimer();
        chatMicButton.IsEnabled = false;
        chatRecordingStopwatch?.Stop();
        // The duration is rounded with Math.Round's default to-even rule and is never below 1. For
        // example, 0.4 s becomes 1, 2.5 s becomes 2 and 3.6 s becomes 4. A missing stopwatch also
        // gives 1.
        var durationSec = (int)Math.Max(1, Math.Round(chatRecordingStopwatch?.Elapsed.TotalSeconds ?? 1));
        chatMediaCapture = null;
        chatRecordingFile = null;
        chatRecordingThreadId = null;
        chatRecordingStopwatch = null;

        try
        {
            // If stopping fails, the capture is disposed and the button reset without reading the
            // file.
            await capture.StopRecordAsync();
        }
        catch (Exception ex)
        {
            capture.Dispose();
            ResetChatMicButton();
            ShowAction($"Не удалось записать голосовое: {ex.Message}");
            return;
        }
        capture.Dispose();

        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(file.Path);
        }
        catch (Exception ex)
        {
            ResetChatMicButton();
            ShowAction($"Не удалось прочитать запись: {ex.Message}");
            return;
        }
        // The temp file is deleted once its bytes are in memory, before the empty and size checks.
        TryDeleteChatTempFile(file.Path);
        if (bytes.Length == 0)
        {
            ResetChatMicButton();
            ShowAction("Запись пустая — голосовое не отправлено.");
            return;
        }
        // The limit comes from ChatAttachmentPolicy.MaxBytes with the same 0 that is later passed
        // to SendChatAttachmentCoreAsync.
        if (bytes.Length > Ixroto.Application.Chat.ChatAttachmentPolicy.MaxBytes(0))
        {
            ResetChatMicButton();
            ShowAction("Голосовое сообщение слишком длинное: запись превышает 3 МБ. Запишите короче.");
            return;
        }

        // The ellipsis shows while the send runs; the button is reset afterwards whatever the send
        // did.
        chatMicButton.Content = "…";
        await SendChatAttachmentCoreAsync(threadId, 0, "voice.m4a", "audio/mp4", bytes, durationSec);
        ResetChatMicButton();
    }

    /// <summary>
    /// The button's Tag carries the product. The toggle finds the list entry by Id and replaces it
    /// with a with-copy that flips IsFavorite.
    /// </summary>
    private async void OnProductToggleFavorite(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not Product product)
        {
            return;
        }
        // Looking up by Id toggles the current list entry, not the instance stored in the Tag.
        var index = products.FindIndex(p => p.Id == product.Id);
        if (index < 0)
        {
            return;
        }
        var updated = products[index] with { IsFavorite = !products[index].IsFavorite };
        // The list is updated before saving, so if the save throws, the error is shown but the
        // toggled value stays in memory.
        products[index] = updated;
        try
        {
            await localStore.SetProductPresentationAsync(updated.Id, updated.IsFavorite, updated.ImagePath);
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось сохранить избранное: {ex.Message}");
        }
        // Passes the current scan text as the filter, or null when ScanBox is null.
        RefreshAll(ScanBox?.Text);
        ShowAction(updated.IsFavorite ? $"«{updated.NameRu}» добавлен в избранное." : $"«{updated.NameRu}» убран из избранного.");
    }
}
