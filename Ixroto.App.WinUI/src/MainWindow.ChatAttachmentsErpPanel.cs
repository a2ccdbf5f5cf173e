using Ixroto.Application.Importing;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Security;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Ixroto.Licensing;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using WinRtAppDeviceWatcher = Windows.Devices.Enumeration.DeviceWatcher;
using WinRtDeviceClass = Windows.Devices.Enumeration.DeviceClass;
using WinRtGraphicsCapturePicker = Windows.Graphics.Capture.GraphicsCapturePicker;
using WinRtGraphicsCaptureItem = Windows.Graphics.Capture.GraphicsCaptureItem;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    private enum ErpTab { Dashboard, Network, Replenishment, Search, Prices, Transfers }

    /// <summary>
    /// The clip is written to a temp file named after the attachment, so replaying the same
    /// attachment overwrites one file instead of creating another. The previous player is disposed
    /// before a new one is made, so only one is ever held.
    /// </summary>
    private void PlayChatVoice(Guid attachmentId, byte[] bytes)
    {
        try
        {
            var path = Path.Combine(Path.GetTempPath(), $"ixroto-chat-voice-{attachmentId:N}.m4a");
            File.WriteAllBytes(path, bytes);
            chatVoicePlayer?.Dispose();
            chatVoicePlayer = new Windows.Media.Playback.MediaPlayer
            {
                Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(path))
            };
            chatVoicePlayer.MediaOpened += (player, _) =>
            {
                // The preferred rate is applied again once the media opens. Errors are swallowed
                // so that a rejected rate leaves playback at normal speed instead of failing.
                try { player.PlaybackSession.PlaybackRate = chatVoicePreferredRate; } catch { }
            };
            chatVoicePlayer.PlaybackSession.PlaybackRate = chatVoicePreferredRate;
            chatVoicePlayer.Play();
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось воспроизвести голосовое: " + ex.Message);
        }
    }

    private async Task OpenChatImageAsync(Guid attachmentId, string attachmentName, byte[] bytes)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer());
            // WriteAsync leaves the stream position at the end; it must be rewound before the
            // bitmap reads it.
            stream.Seek(0);
            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream);
            var image = new Image
            {
                Source = bitmap,
                Stretch = Stretch.Uniform,
                MaxWidth = 720,
                MaxHeight = 560
            };
            var save = new Button
            {
                Content = "Сохранить в папку…",
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // Saving uses the same in-memory bytes; no file is written until the user picks a
            // target.
            save.Click += async (_, _) => await SaveChatFileAsync(attachmentName, bytes);
            var panel = new StackPanel { Spacing = 12, MinWidth = 420 };
            panel.Children.Add(image);
            panel.Children.Add(new TextBlock { Text = attachmentName, Foreground = Res("IxrotoMutedTextBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
            panel.Children.Add(save);
            var dialog = new ContentDialog
            {
                Title = "Просмотр фото",
                Content = panel,
                CloseButtonText = "Закрыть",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot,
                RequestedTheme = ActualTheme()
            };
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось открыть фото: " + ex.Message);
        }
    }

    private async Task SaveChatFileAsync(string attachmentName, byte[] bytes)
    {
        try
        {
            var picker = new FileSavePicker();
            // Desktop WinUI 3 pickers need the owner window handle before they are shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
            var safeName = string.IsNullOrWhiteSpace(attachmentName) ? "ixroto-file" : attachmentName;
            picker.SuggestedFileName = Path.GetFileNameWithoutExtension(safeName);
            var extension = Path.GetExtension(safeName);
            // The picker needs at least one file type. For example, "report.pdf" gives the name
            // "report" and the choice "PDF" with ".pdf". A name without an extension is offered as
            // ".bin" under "Все файлы", and a blank name becomes "ixroto-file".
            picker.FileTypeChoices.Add(string.IsNullOrWhiteSpace(extension) ? "Все файлы" : extension.TrimStart('.').ToUpperInvariant(), [string.IsNullOrWhiteSpace(extension) ? ".bin" : extension]);
            var file = await picker.PickSaveFileAsync();
            // A null file means the user cancelled; nothing is written and no message is shown.
            if (file is null) return;
            await FileIO.WriteBytesAsync(file, bytes);
            ShowAction("Файл сохранён: " + file.Path);
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось сохранить файл: " + ex.Message);
        }
    }

    private static void TryDeleteChatTempFile(string path)
    {
        // Best effort: a locked or missing file is left as is.
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// Binary units with at most one decimal, and the separator follows the current culture. 500
    /// gives "500 Б", 1536 gives "1.5 КБ", 1048576 gives "1 МБ".
    /// </summary>
    private static string FormatChatSize(long bytes) => bytes switch
    {
        >= 1024 * 1024 => $"{bytes / (1024d * 1024):0.#} МБ",
        >= 1024 => $"{bytes / 1024d:0.#} КБ",
        _ => bytes + " Б"
    };

    private static string ChatTimeLabel(DateTimeOffset value)
    {
        var local = value.ToLocalTime();
        // Today's messages show only the time; older ones show day and month with no year. Both
        // sides are compared in local time.
        return local.Date == DateTimeOffset.Now.Date ? local.ToString("HH:mm") : local.ToString("dd.MM HH:mm");
    }

    // Another copy stands in MainWindow.Stock.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// async void handler, so every failure must be caught here or it would escape to the
    /// dispatcher. The permission check runs before any dialog opens.
    /// </summary>
    private async void EnterStock_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit())
        {
            return;
        }
        try
        {
            await ShowEnterStockDialogAsync();
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось внести остатки: " + ex.Message);
        }
    }
#endif

    // Another version of the stock intake (file, photo and phone-camera scans through helpers this
    // program lacks); the build takes stock in with EnterStockAsync (MainWindow.EnterStockDialog.cs), which
    // EnterStock_Click in MainWindow.Stock.cs opens.
#if IXROTO_OTHER_VERSION
    private async Task ShowEnterStockDialogAsync()
    {
            var panel = new StackPanel { Spacing = 16, MinWidth = 660 };
            panel.Children.Add(new TextBlock
            {
                Text = "Внесите список из файла, сфотографируйте цели для клиента или отсканируйте товары по одному. " +
                       "Фото можно приложить к строкам вручную и сохранить в базу вместе с остатками.",
                Foreground = Res("IxrotoMutedTextBrush"),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 700
            });

            var actions = new WrapPanel { ItemSpacing = 8, RowSpacing = 8 };
            StackPanel resultPanel = null;
            async Task RunAsync(string sourceLabel, Func<Task<ImportReviewResult>> operation)
            {
                try
                {
                    var review = await operation();
                    // With no rows, the review dialog is skipped and the first warning is shown,
                    // or a generic hint when there are no warnings.
                    if (review.Rows.Count == 0)
                    {
                        ShowAction(review.Warnings.Count > 0
                            ? review.Warnings[0]
                            : "Не нашли товары. Проверьте файл, выбранный лист или качество фотографии.");
                        return;
                    }
                    var rowPhotos = new Dictionary<ImportReviewRow, string>();
                    var commit = await ShowImportReviewDialogAsync(review, sourceLabel, null, rowPhotos);
                    // Results are written into resultPanel, which is assigned only after the
                    // buttons are built. The guard keeps a stray early call from dereferencing
                    // null.
                    if (resultPanel is null) return;
                    var committed = commit?.ImportedRows ?? [];
                    // Photos are attached before the summary is drawn, so matched products already
                    // carry their images when the template picker is built.
                    await AttachEnterStockPhotosAsync(committed, rowPhotos);
                    resultPanel.Children.Clear();
                    resultPanel.Children.Add(new TextBlock
                    {
                        Text = $"{sourceLabel}: распознано {review.Rows.Count}, проверено и загружено {committed.Count} строк, " +
                               $"добавлено новых {commit?.AddedCount ?? 0}, обновлено {commit?.UpdatedCount ?? 0}, пропущено {rowPhotos.Count} фото.",
                        Foreground = Res("IxrotoMutedTextBrush"),
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 700
                    });
                    // An empty commit result gets a red note instead of the template picker, which
                    // would have nothing to offer.
                    if (committed.Count > 0)
                    {
                        resultPanel.Children.Add(BuildImportReviewTemplatePicker(committed));
                    }
                    else
                    {
                        resultPanel.Children.Add(new TextBlock
                        {
                            Text = "Сервер не вернул созданные товары — повторите импорт. Локальные изменения могут записаться после синхронизации.",
                            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ColorHelper.FromArgb(255, 239, 68, 68)),
                            TextWrapping = TextWrapping.Wrap,
                            MaxWidth = 700
                        });
                    }
                }
                catch (OperationCanceledException)
                {
                    ShowAction($"{sourceLabel} отменён.");
                }
                catch (Exception ex)
                {
                    ShowAction($"{sourceLabel}. Проверьте источник и попробуйте снова. ({ex.Message})");
                }
            }

            async Task ScanOneAsync()
            {
                try
                {
                    var review = new ImportReview();
                    var hint = FormatHint(ImportFormatCatalog.PhotoScanFormats());
                    // A paired device is used when exclusive access to it can be taken; the
                    // finally block releases it even if the scan fails. Without the device, the
                    // scan falls back to the computer camera.
                    if (_deviceScanCapability.TryAcquireExclusive())
                    {
                        try
                        {
                            await RunDeviceScanOnceAsync(
                                DeviceCameraScanSession.ReviewModeClientFriendly,
                                _ =>
                                {
                                },
                                (status, _) => ShowAction(status),
                                "Телефон отправит строку, точное фото этой строки и фото товара для клиента.");
                            return;
                        }
                        finally
                        {
                            _deviceScanCapability.ReleaseExclusive();
                        }
                    }

                    await ScanPhotoViaCameraAsync(
                        hint,
                        file => MapPhotoQueueItem(file, hint),
                        review);
                }
                catch (OperationCanceledException)
                {
                    ShowAction("Фотоскан отменён.");
                }
                catch (Exception ex)
                {
                    ShowAction($"Не удалось распознать фото. Проверьте источник и попробуйте снова. ({ex.Message})");
                }
            }

            ToggleButton startButton = null;
            Button fileButton = null;
            Button photoButton = null;
            Button cameraButton = null;
            Button deviceButton = null;

            // Null checks are needed because these buttons are captured as locals before they are
            // created.
            void SetStartButtonsBusy(bool busy)
            {
                if (startButton is not null) startButton.IsChecked = busy;
                if (fileButton is not null) fileButton.IsEnabled = !busy;
                if (photoButton is not null) photoButton.IsEnabled = !busy;
                if (cameraButton is not null) cameraButton.IsEnabled = !busy;
                if (deviceButton is not null) deviceButton.IsEnabled = true;
            }

            // Single-entry guard shared by the file, photo, camera and device buttons. The check
            // and the set happen with no await between them on the UI thread, so two clicks cannot
            // both pass. The finally block clears the flag even when the operation throws or is
            // cancelled.
            async Task RunWithLockAsync(Func<Task> operation)
            {
                if (busy)
                {
                    ShowAction("Подождите, идёт предыдущее распознавание.");
                    return;
                }
                busy = true;
                SetStartButtonsBusy(true);
                try
                {
                    await operation();
                }
                finally
                {
                    busy = false;
                    SetStartButtonsBusy(false);
                }
            }

            startButton = new ToggleButton
            {
                Content = "Старт",
                FontWeight = FontWeights.SemiBold,
                MinWidth = 132,
                Padding = new Thickness(18, 10, 18, 10)
            };
            // A ToggleButton flips IsChecked before Click runs, so the toggle is undone here while
            // another recognition holds the busy flag. This button checks the flag but does not
            // take it.
            startButton.Click += async (_, _) =>
            {
                if (busy)
                {
                    startButton.IsChecked = false;
                    return;
                }
                await StartStartupScanAsync(startButton, async (capture, review, ct) =>
                {
                    var image = ImportImageReadRequest.From(capture.State, ImportFormatCatalog.PhotoScanFormats());
                    // A null recognition result becomes an exception, so the startup scan never
                    // gets an empty review.
                    return await RecognizeScanReviewAsync(image, "Загруженное фото", ct)
                        ?? throw new InvalidOperationException("Не удалось распознать фото.");
                });
            };
            actions.Children.Add(startButton);

            fileButton = new Button { Content = "Файл…", MinWidth = 126, Padding = new Thickness(16, 10, 16, 10) };
            fileButton.Click += async (_, _) => await RunWithLockAsync(() => RunAsync(
                $"Импорт файла ({FormatHint(ImportFormatCatalog.All)})",
                () => ShowAndRecognizeImportAsync()));
            actions.Children.Add(fileButton);

            photoButton = new Button { Content = "Загрузить фото…", MinWidth = 168, Padding = new Thickness(16, 10, 16, 10) };
            photoButton.Click += async (_, _) => await RunWithLockAsync(async () =>
            {
                var hint = FormatHint(ImportFormatCatalog.PhotoScanFormats());
                var review = await ShowImportFilePickerAsync(hint, ImportFormatCatalog.PhotoScanFormats());
                if (review is not null)
                {
                    await RunAsync(hint, () => Task.FromResult(review));
                }
            });
            actions.Children.Add(photoButton);

            cameraButton = new Button { Content = "Камера компьютера", MinWidth = 170, Padding = new Thickness(16, 10, 16, 10) };
            cameraButton.Click += async (_, _) => await RunWithLockAsync(ScanOneAsync);
            actions.Children.Add(cameraButton);

            deviceButton = new Button { Content = "Телефон / ПК", MinWidth = 144, Padding = new Thickness(16, 10, 16, 10) };
            deviceButton.Click += async (_, _) => await RunWithLockAsync(async () =>
            {
                TrySeedDeviceScanOriginImport();
                var fileOriginCaptured = false;
                PresentationFormSnapshot coordinatorSnapshot = null;
                PresentationFormSnapshotCoordinator coordinator = null;
                var deviceVersionConflictRetries = 0;
                var resp = await ScanViaDeviceCameraAsync(
                    TimeSpan.FromMinutes(5),
                    _ => { },
                    (status, fileBytes) =>
                    {
                        // Only the first callback that carries file bytes becomes the pending
                        // origin file, with the status text as its name. fileOriginCaptured is
                        // reset when a restart round begins, so each round can capture one file
                        // again.
                        if (!fileOriginCaptured && fileBytes is not null)
                        {
                            _pendingImportOriginFile = new PendingFile
                            {
                                Name = status,
                                Bytes = fileBytes.ToArray(),
                                Source = "device-file"
                            };
                            fileOriginCaptured = true;
                        }
                        // The first non-blank status creates the snapshot and its coordinator.
                        // Both stay null if no status arrives, and then nothing is published after
                        // the commit.
                        if (!string.IsNullOrWhiteSpace(status) && coordinatorSnapshot is null)
                        {
                            coordinatorSnapshot = new PresentationFormSnapshot("device-file", null, status.Trim());
                            coordinator = new PresentationFormSnapshotCoordinator(
                                () => coordinatorSnapshot,
                                _ => ValueTask.CompletedTask);
                        }
                    },
                    DeviceCameraScanSession.ReviewModeClientFriendly,
                    "Телефон отправит строку, точное фото этой строки, фото товара для клиента и исходный файл.");
                // A null response means the device session produced nothing to review.
                if (resp is null) return;
                var continueImport = true;
                // Each pass reviews one phone response. The loop ends on a missing review, a plain
                // finish, incomplete server attachments, a missing restart id, an unknown restart
                // reason, or a phone wait that returns no review.
                while (continueImport)
                {
                    // Saved before resp is replaced, because the phone-correction wait below
                    // passes it as the baseline. The phone delta then lands in the document that
                    // was just written, not in a new one.
                    var previousImportId = resp.ImportId;
                    resp = await WaitForPhoneResponseIfPendingAsync(
                        resp,
                        call => call.WithAcceptMobileBarcode(),
                        call => call.WithAcceptAnyBarcode(),
                        TimeSpan.FromMinutes(5),
                        "Финальное фото товара ещё не достигло сервера и пока недоступно для вставки в документ. В документ пока вставлены найденные реквизиты и фото.",
                        context => $"Финальное фото товара ещё не достигло сервера и пока недоступно для вставки в документ. В документ пока вставлены найденные реквизиты и фото.");
                    if (resp?.Review is null)
                    {
                        break;
                    }
                    var sourceLabel = $"Телефон или ПК ({ImportFormatCatalog.Describe(resp.Review.Source)})";
                    // Read before the review dialog, so the summary says whether an origin file
                    // was pending when this round started.
                    var importOriginCaptured = _pendingImportOriginFile is not null;
                    var rowPhotos = new Dictionary<ImportReviewRow, string>();
                    var importNote = ImportPhotoArrivalNote(resp, rowPhotos.Count > 0);
                    // Recognition of every row photo is started here without awaiting, and the
                    // review dialog receives the running tasks. Photos with a blank path are
                    // skipped. If two photos share a row, the later one wins.
                    var resultTasks = new Dictionary<ImportReviewRow, Task<ImportReviewResult>>();
                    foreach (var photo in resp.Photos)
                    {
                        if (string.IsNullOrWhiteSpace(photo.Path))
                        {
                            continue;
                        }
                        try
                        {
                            // A synchronous throw while starting one recognition is swallowed, so
                            // one unreadable photo does not stop the other rows.
                            resultTasks[photo.Row] = RecognizeScanReviewAsync(
                                ImportImageReadRequest.FromPath(photo.Path, ImportFormatCatalog.PhotoScanFormats()), sourceLabel);
                        }
                        catch
                        {
                        }
                    }
                    var commit = await ShowImportReviewDialogAsync(resp.Review, sourceLabel, importNote, rowPhotos, resultTasks);
                    var committed = commit?.ImportedRows ?? [];
                    await AttachEnterStockPhotosAsync(committed, rowPhotos);
                    resultPanel.Children.Clear();
                    var infoStack = new StackPanel { Spacing = 4, MinWidth = 700 };
                    var infoPanel = new TextBlock
                    {
                        Text = $"{sourceLabel}: распознано {resp.Review.Rows.Count}, проверено и загружено {committed.Count} строк, добавлено новых {commit?.AddedCount ?? 0}, обновлено {commit?.UpdatedCount ?? 0}, пропущено {rowPhotos.Count} фото." +
                               (importOriginCaptured ? " Исходный файл отправлен на сервер вместе с импортом." : ""),
                        Foreground = Res("IxrotoMutedTextBrush"),
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 700
                    };
                    infoStack.Children.Add(infoPanel);
                    resultPanel.Children.Add(infoStack);
                    if (committed.Count == 0)
                    {
                        resultPanel.Children.Add(new TextBlock
                        {
                            Text = "Сервер не вернул созданные товары — повторите импорт. Локальные изменения могут записаться после синхронизации.",
                            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ColorHelper.FromArgb(255, 239, 68, 68)),
                            TextWrapping = TextWrapping.Wrap,
                            MaxWidth = 700
                        });
                    }
                    else
                    {
                        resultPanel.Children.Add(BuildImportReviewTemplatePicker(committed));
                    }
                    if (coordinator is not null)
                    {
                        await coordinator.PublishAsync(ApplyPresentationFormSnapshotAsync);
                    }
                    // When commit is null, the comparison null > 0 is false, so a missing commit
                    // counts as "no incomplete attachments" and falls through to the RestartScan
                    // check below.
                    var hasIncompleteImportAttachments = commit?.IncompleteAttachmentNames.Count > 0;
                    if (hasIncompleteImportAttachments)
                    {
                        // Lists at most three names. With five names, the text is the first three
                        // joined by commas plus " и ещё 2".
                        var incompleteAttachments = string.Join(", ", commit.IncompleteAttachmentNames.Take(3));
                        var moreCount = commit.IncompleteAttachmentNames.Count - 3;
                        if (moreCount > 0)
                        {
                            incompleteAttachments += $" и ещё {moreCount}";
                        }
                        resultPanel.Children.Add(new TextBlock
                        {
                            Text = $"Документ загружен, но серверные вложения не полностью доступны: {incompleteAttachments}. Повторите выгрузку или дождитесь синхронизации файлов.",
                            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ColorHelper.FromArgb(255, 239, 68, 68)),
                            TextWrapping = TextWrapping.Wrap,
                            MaxWidth = 700
                        });
                        ShowAction($"Импорт ({ImportFormatCatalog.Describe(resp.Review.Source)}) записан, но вложения не вернулись с сервера. Повторите выгрузку документа.");
                        continueImport = false;
                    }
                    else if (commit?.RestartScan != true)
                    {
                        ShowAction($"Импорт ({ImportFormatCatalog.Describe(resp.Review.Source)}) выполнен.");
                        continueImport = false;
                    }
                    else if (string.IsNullOrWhiteSpace(commit.RestartImportId))
                    {
                        ShowAction("Повторное сканирование не запущено: сервер не вернул идентификатор новой заявки.");
                        continueImport = false;
                    }
                    else
                    {
                        // Lets the next device round capture its own origin file.
                        fileOriginCaptured = false;
                        if (string.Equals(commit.RestartReason, "phone_correction", StringComparison.OrdinalIgnoreCase))
                        {
                            resultPanel.Children.Add(new TextBlock
                            {
                                Text = coordinator is not null
                                    ? "Документ уже записан на ПК. Телефон перешёл в режим доработки: сделайте новый снимок или выберите товар вручную — строка докачается в этот же документ."
                                    : "Телефон перешёл в режим доработки: сделайте новый снимок или выберите товар вручную — строка докачается в этот же документ.",
                                Foreground = Res("IxrotoMutedTextBrush"),
                                TextWrapping = TextWrapping.Wrap,
                                MaxWidth = 700
                            });
                            ShowAction($"Импорт записан ({ImportFormatCatalog.Describe(resp.Review.Source)}). Продолжайте распознавание на телефоне.");
                            // The buttons show busy during the wait of up to 15 minutes for the
                            // phone; the finally block restores them even if the wait throws.
                            SetStartButtonsBusy(true);
                            try
                            {
                                resp = await WaitForPhoneResponseIfPendingAsync(
                                    call => call
                                        .WithPreserveBaseline(previousImportId)
                                        .WithAcceptPhoneDelta()
                                        .WithAcceptMobileBarcode(),
                                    internalCall => internalCall
                                        .WithPreserveBaseline(previousImportId)
                                        .WithAcceptPhoneDelta()
                                        .WithAcceptAnyBarcode(),
                                    TimeSpan.FromMinutes(15),
                                    "Финальное фото товара ещё не достигло сервера и пока недоступно для вставки в документ.");
                            }
                            finally
                            {
                                SetStartButtonsBusy(false);
                            }
                            // With no review, the wait has ended with nothing new. The document is
                            // already saved, and the label falls back to "mobile_photo" when no
                            // committed row gives a source.
                            if (resp?.Review is null)
                            {
                                ShowAction($"Ожидание продолжения на телефоне завершено. Документ ({ImportFormatCatalog.Describe(commit.ImportedRows.FirstOrDefault()?.Source ?? "mobile_photo")}) уже сохранён.");
                                continueImport = false;
                            }
                        }
                        else if (string.Equals(commit.RestartReason, "import_version_conflict", StringComparison.OrdinalIgnoreCase))
                        {
                            // The counter rises before the check at the session-scan branch. The
                            // first conflict in this run makes it 1 and restarts the session scan;
                            // from the second conflict on it is 2 or more, and only the note is
                            // shown.
                            deviceVersionConflictRetries++;
                            // The completion token is read here, before any wait, so the restarted
                            // session uses the value current at the moment of the conflict.
                            var completionToken = ImportCompletionTokenDraft;
                            if (coordinator is not null)
                            {
                                resultPanel.Children.Add(new TextBlock
                                {
                                    Text = "Документ уже записан на ПК. Телефон перешёл в режим доработки: сделайте новый снимок или выберите товар вручную — строка докачается в этот же документ.",
                                    Foreground = Res("IxrotoMutedTextBrush"),
                                    TextWrapping = TextWrapping.Wrap,
                                    MaxWidth = 700
                                });
                                ShowAction($"Импорт записан ({ImportFormatCatalog.Describe(resp.Review.Source)}). Продолжайте распознавание на телефоне.");
                                SetStartButtonsBusy(true);
                                try
                                {
                                    resp = await WaitForPhoneResponseIfPendingAsync(
                                        call => call
                                            .WithPreserveBaseline(previousImportId)
                                            .WithAcceptPhoneDelta()
                                            .WithAcceptMobileBarcode(),
                                        internalCall => internalCall
                                            .WithPreserveBaseline(previousImportId)
                                            .WithAcceptPhoneDelta()
                                            .WithAcceptAnyBarcode(),
                                        TimeSpan.FromMinutes(15),
                                        "Финальное фото товара ещё не достигло сервера и пока недоступно для вставки в документ.",
                                        _ => persistentStatus);
                                }
                                finally
                                {
                                    SetStartButtonsBusy(false);
                                }
                                if (resp?.Review is null)
                                {
                                    ShowAction($"Ожидание продолжения на телефоне завершено. Документ ({ImportFormatCatalog.Describe(commit.ImportedRows.FirstOrDefault()?.Source ?? "mobile_photo")}) уже сохранён.");
                                    continueImport = false;
                                }
                            }
                            else
                            {
                                resultPanel.Children.Add(new TextBlock
                                {
                                    Text = "Документ уже записан на ПК, а телефон обновил распознанные строки. Проверьте таблицу и запустите сравнение заново.",
                                    Foreground = Res("IxrotoMutedTextBrush"),
                                    TextWrapping = TextWrapping.Wrap,
                                    MaxWidth = 700
                                });
                                if (deviceVersionConflictRetries < 2)
                                {
                                    ShowAction($"Документ записан, но телефон прислал обновление. Ещё раз проверьте таблицу.");
                                    await StartSessionScanAsyncInternal(completionToken, startButton, async (capture, review, ct) => {
                                        var image = ImportImageReadRequest.From(capture.State, ImportFormatCatalog.PhotoScanFormats());
                                        return await RecognizeScanReviewAsync(image, "Загруженное фото", ct) ?? new ImportReview();
                                    }, (type, phone, bt) => {}, (status, bytes) => {
                                        if (!string.IsNullOrWhiteSpace(status)) ShowAction(status);
                                    });
                                }
                                continueImport = false;
                            }
                        }
                        else
                        {
                            // Any other restart reason ends the loop, because this code has no way
                            // to continue it.
                            ShowAction($"Импорт записан ({ImportFormatCatalog.Describe(resp.Review.Source)}), но обновление телефона получено в неожиданном формате.");
                            continueImport = false;
                        }
                    }
                }
            });
            actions.Children.Add(deviceButton);

            // Assigned before the dialog is shown, so every button handler finds the panel when it
            // runs.
            resultPanel = new StackPanel { Spacing = 12, MinWidth = 700 };
            panel.Children.Add(actions);
            panel.Children.Add(resultPanel);
            var dialog = new ContentDialog
            {
                Title = "Внести остатки",
                Content = panel,
                CloseButtonText = "Закрыть",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot,
                Background = Res("IxrotoSurfaceBrush"),
                Foreground = Res("IxrotoTextBrush"),
                RequestedTheme = ActualTheme()
            };
            await dialog.ShowAsync();
    }
#endif

    // После коммита импорта прикладывает файлы строк к созданному товару. Строка может ссылаться
    // по штрихкоду или по названию, как показывает обзор; надёжно сопоставляются только однозначные совпадения.
    private async Task AttachEnterStockPhotosAsync(
        IReadOnlyList<ImportReviewRow> committed,
        IReadOnlyDictionary<ImportReviewRow, string> rowPhotos)
    {
        foreach (var row in committed)
        {
            if (!rowPhotos.TryGetValue(row, out var photoPath) || string.IsNullOrWhiteSpace(photoPath))
            {
                continue;
            }
            var barcode = row.Barcode?.Trim();
            var name = row.Name?.Trim();
            Product product = null;
            if (!string.IsNullOrWhiteSpace(barcode))
            {
                // Matching tries the barcode first and falls back to the trimmed Russian name.
                // Both comparisons ignore case. Zero or several matches leave the row without a
                // photo, so an ambiguous row never gets someone else's image.
                var matches = products.Where(p => string.Equals(p.Barcode, barcode, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count == 1)
                {
                    product = matches[0];
                }
            }
            if (product is null && !string.IsNullOrWhiteSpace(name))
            {
                var matches = products.Where(p => string.Equals(p.NameRu?.Trim(), name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count == 1)
                {
                    product = matches[0];
                }
            }
            if (product is null)
            {
                continue;
            }
            // The product came from this list, so its index is found. The list holds records, and
            // a new record replaces the old entry by index.
            var index = products.FindIndex(p => p.Id == product.Id);
            var stored = CopyProductImage(product.Id, photoPath);
            // When the image copy returns null, the in-memory product is left unchanged.
            if (stored is null)
            {
                continue;
            }
            products[index] = product with { ImagePath = stored };
            // A failure to persist is swallowed; the in-memory product keeps the new image path
            // for this session.
            try
            {
                await localStore.SetProductPresentationAsync(product.Id, product.IsFavorite, stored);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Only owners and administrators may open the chain panel.
    /// </summary>
    private bool CanUseErp => currentUser.Role is UserRole.Owner or UserRole.Administrator;

    /// <summary>
    /// Other roles are sent back to the dashboard. The panel is built once and reused, and every
    /// entry opens the Network tab and reloads the chain without awaiting it.
    /// </summary>
    private void InitErpPanel()
    {
        if (!CanUseErp)
        {
            ShowAction("Раздел «Мои аптеки» доступен только владельцу или администратору.");
            ShowPanel("dashboard");
            return;
        }
        if (!erpPanelBuilt)
        {
            BuildErpPanel();
            erpPanelBuilt = true;
        }
        ShowErpTab(ErpTab.Network);
        LoadChainAsync();
    }

    private void OpenErpNetwork_Click(object sender, RoutedEventArgs e) => LaunchErpApp();

    private void AddPharmacyFromSettings_Click(object sender, RoutedEventArgs e) => LaunchErpApp();

    private async Task<bool> EnsureErpAuthAsync()
    {
        if (syncClient.IsAuthenticated)
        {
            return true;
        }
        return await EnsureSyncAuthenticatedAsync(false);
    }

    /// <summary>
    /// Three rows: summary card, tab bar with toolbar, and sections. All sections share one grid
    /// cell, and only the section whose tab is active should be visible. The host is cleared first
    /// so a rebuild does not stack a second copy.
    /// </summary>
    private void BuildErpPanel()
    {
        var root = new Grid { RowSpacing = 12 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new StackPanel { Spacing = 4 };
        header.Children.Add(new TextBlock { Text = "Сеть аптек", FontWeight = FontWeights.Bold, FontSize = 18, Foreground = Res("IxrotoTextBrush") });
        erpHeaderStats = new TextBlock { Text = "Загружаем сводку по сети…", Foreground = Res("IxrotoMutedTextBrush"), FontSize = 13, TextWrapping = TextWrapping.Wrap };
        erpHeaderBest = new TextBlock { Foreground = Res("IxrotoMutedTextBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        header.Children.Add(erpHeaderStats);
        header.Children.Add(erpHeaderBest);
        var headerCard = WrapCard(header);
        Grid.SetRow(headerCard, 0);
        root.Children.Add(headerCard);

        var tabs = new Grid();
        tabs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        tabs.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var tabBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The dashboard tab starts collapsed; Network is the tab checked at start.
        erpTabDashboardButton = new ToggleButton { Content = "Главный дашборд", MinWidth = 150, Visibility = Visibility.Collapsed };
        erpTabNetworkButton = new ToggleButton { Content = "Сеть", IsChecked = true, MinWidth = 110 };
        erpTabReplenishButton = new ToggleButton { Content = "Пополнение", MinWidth = 130 };
        erpTabSearchButton = new ToggleButton { Content = "Поиск товара", MinWidth = 130 };
        erpTabPricesButton = new ToggleButton { Content = "Цены", MinWidth = 110 };
        erpTabTransfersButton = new ToggleButton { Content = "Перемещения сети", MinWidth = 160 };
        erpTabDashboardButton.Click += (_, _) => ShowErpTab(ErpTab.Dashboard);
        erpTabNetworkButton.Click += (_, _) => ShowErpTab(ErpTab.Network);
        erpTabReplenishButton.Click += (_, _) => ShowErpTab(ErpTab.Replenishment);
        erpTabSearchButton.Click += (_, _) => ShowErpTab(ErpTab.Search);
        erpTabPricesButton.Click += (_, _) => ShowErpTab(ErpTab.Prices);
        erpTabTransfersButton.Click += (_, _) => ShowErpTab(ErpTab.Transfers);
        tabBar.Children.Add(erpTabDashboardButton);
        tabBar.Children.Add(erpTabNetworkButton);
        tabBar.Children.Add(erpTabReplenishButton);
        tabBar.Children.Add(erpTabSearchButton);
        tabBar.Children.Add(erpTabPricesButton);
        tabBar.Children.Add(erpTabTransfersButton);
        tabs.Children.Add(tabBar);

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var addButton = new Button { Content = "＋ Добавить аптеку / склад" };
        addButton.Click += async (_, _) =>
        {
            await CreatePharmacyAsync();
            await LoadChainAsync();
        };
        toolbar.Children.Add(addButton);
        var refreshButton = new Button { Content = "Обновить" };
        refreshButton.Click += (_, _) => _ = LoadChainAsync();
        toolbar.Children.Add(refreshButton);
        Grid.SetColumn(toolbar, 1);
        tabs.Children.Add(toolbar);
        Grid.SetRow(tabs, 1);
        root.Children.Add(tabs);

        var sections = new Grid();
        sections.Children.Add(BuildDashboardSection());
        sections.Children.Add(BuildNetworkSection());
        sections.Children.Add(BuildReplenishSection());
        sections.Children.Add(BuildSearchSection());
        sections.Children.Add(BuildPricesSection());
        sections.Children.Add(BuildTransfersSection());
        Grid.SetRow(sections, 2);
        root.Children.Add(sections);

        ErpPanelHost.Children.Clear();
        ErpPanelHost.Children.Add(root);
    }

    private FrameworkElement BuildNetworkSection()
    {
        erpNetworkStatus = new TextBlock { Text = "Загружаем аптеки…", Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        // Cards sit in fixed 258 by 240 cells, so content taller than that is clipped rather than
        // growing the row.
        erpCardGrid = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 258, ItemHeight = 240 };
        var inner = new StackPanel();
        inner.Children.Add(erpNetworkStatus);
        inner.Children.Add(erpCardGrid);
        erpNetworkSection = new StackPanel();
        erpNetworkSection.Children.Add(WrapScroll(inner));
        return erpNetworkSection;
    }

    private FrameworkElement BuildReplenishSection()
    {
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        controls.Children.Add(new TextBlock { Text = "Склад:", VerticalAlignment = VerticalAlignment.Center, Foreground = Res("IxrotoTextBrush") });
        erpWarehouseCombo = new ComboBox { MinWidth = 240, PlaceholderText = "Выберите склад" };
        controls.Children.Add(erpWarehouseCombo);
        var calculate = new Button { Content = "Рассчитать" };
        calculate.Click += (_, _) => _ = RefreshErpReplenishmentAsync();
        controls.Children.Add(calculate);

        erpReplenishStatus = new TextBlock { Text = "Выберите склад и нажмите «Рассчитать», чтобы увидеть, что и куда отправить.", Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        erpReplenishResults = new StackPanel { Spacing = 12 };
        // Starts disabled, so nothing can be sent before a calculation.
        erpReplenishApplyButton = new Button { Content = "Отправить", Margin = new Thickness(0, 12, 0, 0), IsEnabled = false, Style = global::Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Style };
        erpReplenishApplyButton.Click += (_, _) => _ = ApplyReplenishmentAsync();

        var inner = new StackPanel();
        inner.Children.Add(controls);
        inner.Children.Add(erpReplenishStatus);
        inner.Children.Add(erpReplenishResults);
        inner.Children.Add(erpReplenishApplyButton);

        // Replenishment and Search start collapsed; only the Network section is visible at first.
        erpReplenishSection = new StackPanel { Visibility = Visibility.Collapsed };
        erpReplenishSection.Children.Add(WrapScroll(inner));
        return erpReplenishSection;
    }

    private FrameworkElement BuildSearchSection()
    {
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        erpSearchBox = new TextBox { PlaceholderText = "Название товара…", MinWidth = 280 };
        // Enter in the box starts the same search as the button.
        erpSearchBox.KeyDown += (sender, e) => { if (e.Key == Windows.System.VirtualKey.Enter) _ = SearchChainStockAsync(); };
        controls.Children.Add(erpSearchBox);
        var searchButton = new Button { Content = "Найти" };
        searchButton.Click += (_, _) => _ = SearchChainStockAsync();
        controls.Children.Add(searchButton);
        erpSearchStatus = new TextBlock { Text = "Найдите товар, чтобы увидеть, в какой аптеке он есть, сколько и до какого срока.", Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        erpSearchResults = new StackPanel { Spacing = 8 };

        var inner = new StackPanel();
        inner.Children.Add(controls);
        inner.Children.Add(erpSearchStatus);
        inner.Children.Add(erpSearchResults);

        erpSearchSection = new StackPanel { Visibility = Visibility.Collapsed };
        erpSearchSection.Children.Add(WrapScroll(inner));
        return erpSearchSection;
    }
}
