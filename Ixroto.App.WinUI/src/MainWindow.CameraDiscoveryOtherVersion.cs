/*
 * Handles three main-window button actions and a face-detection helper for the partial window
 * class. Deleting a finance entry removes it from the operational store, reloads the finance view
 * and reports the outcome through ShowAction. Diagnostics reads the pending sync summary and shows
 * window state in a scrollable dialog. Camera discovery disables its button, searches the network
 * for six seconds, lists the hosts found and opens the camera editor for the chosen one.
 * DetectFacesAsync wraps a Gray8 frame of FaceFrameWidth by FaceFrameHeight in a bitmap, converts
 * it if the detector rejects Gray8, and returns just the face boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Ixroto.Application;
using Ixroto.Domain.Finance;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics.Imaging;
using Windows.Media.FaceAnalysis;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async void DeleteFinanceEntry_Click(object sender, RoutedEventArgs e)
    {
        // The entry comes from the clicked element's Tag; any other sender or tag makes the click
        // do nothing.
        if ((sender as FrameworkElement)?.Tag is not FinanceEntry entry) return;

        try
        {
            await operationalStore.DeleteFinanceEntryAsync(entry.Id, CancellationToken.None);
            // The reload runs only after the delete succeeds, and a failure in either step goes to
            // the catch, which shows the exception message.
            await LoadFinanceAsync();
            ShowAction("Запись удалена.");
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось удалить запись: " + ex.Message);
        }
    }

    // returns the face boxes found in a grayscale frame, or none on failure
    private static async Task<IReadOnlyList<BitmapBounds>> DetectFacesAsync(byte[] grayFrame, FaceDetector detector)
    {
        try
        {
            // Failures in creating, converting or detecting fall to the outer catch, so callers
            // get an empty list instead of an exception.
            using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(grayFrame.AsBuffer(), BitmapPixelFormat.Gray8, FaceFrameWidth, FaceFrameHeight);
            SoftwareBitmap? converted = null;
            try
            {
                var input = bitmap;
                if (!FaceDetector.IsBitmapPixelFormatSupported(BitmapPixelFormat.Gray8))
                {
                    // Uses the first format the detector lists. The converted copy is owned here
                    // and disposed in the finally, while the original bitmap is disposed by its
                    // using.
                    converted = SoftwareBitmap.Convert(bitmap, FaceDetector.GetSupportedBitmapPixelFormats().First());
                    input = converted;
                }

                var faces = await detector.DetectFacesAsync(input);
                // With no faces, the shared empty array is returned instead of allocating a list.
                if (faces.Count == 0) return Array.Empty<BitmapBounds>();

                var boxes = new List<BitmapBounds>(faces.Count);
                foreach (var face in faces)
                {
                    boxes.Add(face.FaceBox);
                }
                return boxes;
            }
            finally
            {
                converted?.Dispose();
            }
        }
        catch
        {
            return Array.Empty<BitmapBounds>();
        }
    }

    private async void ShowDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        // The summary is fetched when the dialog opens, so pending and failed counts are current
        // then. Last sync shows in local short format, or a placeholder when it is null.
        var sync = await localStore.GetPendingSyncSummaryAsync(storeId, CancellationToken.None);

        var text =
            $"Локальная БД: {localDbPath}\n" +
            $"API: {Environment.GetEnvironmentVariable("IXROTO_API_URL") ?? "https://api.pos.example"}\n" +
            $"Business: {businessId}\n" +
            $"Store: {storeId}\n" +
            $"Session: {sessionId}\n" +
            $"Device: {deviceId}\n" +
            $"Пользователь: {currentUser.DisplayName} / {currentUser.Role}\n" +
            $"Смена кассира: {(cashierSessionStarted ? "активна" : "не активна")}, закрыта: {cashierSessionClosed}\n" +
            $"Товаров: {products.Count}, партий: {lots.Count}, поставщиков: {suppliers.Count}\n" +
            $"Чеков в памяти: {completedSales.Count}, аудит: {auditEvents.Count}, pending outbox на устройстве: {sync.PendingCount}, failed: {sync.FailedCount}, last sync: {sync.LastSyncedAtUtc?.LocalDateTime.ToString("g") ?? "нет"}";

        var dialog = new ContentDialog
        {
            Title = "Диагностика IXROTO",
            Content = new ScrollViewer
            {
                Content = new TextBlock { Text = text, TextWrapping = TextWrapping.WrapWholeWords },
                MaxHeight = 420
            },
            CloseButtonText = "Закрыть",
            XamlRoot = this.Content.XamlRoot
        };
        await dialog.ShowAsync();
        // Runs only after the dialog closes, because ShowAsync completes on close.
        ShowAction("Диагностика открыта.");
    }

    private async void DiscoverCameras_Click(object sender, RoutedEventArgs e)
    {
        // If the sender is not a Button, the busy-state changes are skipped.
        var button = sender as Button;
        try
        {
            if (button != null)
            {
                button.IsEnabled = false;
                button.Content = "Ищем...";
            }
            ShowAction("Ищем камеры в сети (до 6 секунд)...");

            var cameras = await CameraDiscovery.DiscoverAsync(TimeSpan.FromSeconds(6));
            if (cameras.Count == 0)
            {
                ShowAction("Камеры не найдены. Проверьте, что камеры и компьютер в одной сети.");
                return;
            }

            var list = new ListView
            {
                SelectionMode = ListViewSelectionMode.Single,
                ItemsSource = cameras.Select(c => c.Host + "  ·  " + c.Hint).ToList()
            };
            var dialog = new ContentDialog
            {
                Title = $"Найдено камер: {cameras.Count}",
                Content = new ScrollViewer { Content = list, MaxHeight = 320 },
                PrimaryButtonText = "Добавить",
                CloseButtonText = "Закрыть",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.Content.XamlRoot
            };

            // Needs both the primary button and a selection; pressing it with nothing selected
            // just closes the dialog.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && list.SelectedIndex >= 0)
            {
                // Opens the editor, passing null and the selected camera's host.
                await ShowCameraEditorAsync(null, cameras[list.SelectedIndex].Host);
            }
        }
        catch (Exception ex)
        {
            ShowAction("Поиск камер не удался: " + ex.Message);
        }
        finally
        {
            // Also runs after the early return when no cameras are found and after errors, so the
            // button is re-enabled and relabeled on those paths too.
            if (button != null)
            {
                button.IsEnabled = true;
                button.Content = "Найти камеры";
            }
        }
    }
}
