/*
 * Handles four window actions: deleting a finance entry and reloading the finance view, detecting
 * faces in a grayscale frame, showing a diagnostics dialog built from session fields and the
 * pending-sync summary, and discovering network cameras so one can be added. Results reach the
 * user through ShowAction status text. The delete and camera-search handlers turn exceptions into
 * messages. The face helper returns an empty list on any failure, so callers cannot tell "no face"
 * from an error. The camera search disables its button while it runs and restores it in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Ixroto.Application;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Finance;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Ixroto.Domain;
using Ixroto.Licensing;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.Devices;
using Windows.Media.FaceAnalysis;
using Windows.Media.MediaProperties;
using Windows.Networking.Sockets;
using Windows.Security.Cryptography.Core;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using QRCoder;
using WinRT.Interop;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async void DeleteFinanceEntry_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag must carry the FinanceEntry. Any other sender or tag exits
        // silently, with no message.
        if ((sender as FrameworkElement)?.Tag is not FinanceEntry entry)
        {
            return;
        }

        try
        {
            await operationalStore.DeleteFinanceEntryAsync(entry.Id, CancellationToken.None);
            // The reload runs only after the delete completes without throwing. If the delete
            // throws, the list is left as it was and the error text is shown instead.
            await LoadFinanceAsync();
            ShowAction("Запись удалена.");
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось удалить запись: " + ex.Message);
        }
    }

    /// <summary>
    /// grayFrame must hold FaceFrameWidth × FaceFrameHeight bytes, one Gray8 byte per pixel; for
    /// example, width 320 and height 240 need 76,800 bytes. A size mismatch makes
    /// CreateCopyFromBuffer throw, which ends in the empty result below.
    /// </summary>
    private static async Task<IReadOnlyList<BitmapBounds>> DetectFaceBoxesAsync(byte[] grayFrame, FaceDetector detector)
    {
        try
        {
            using var source = SoftwareBitmap.CreateCopyFromBuffer(grayFrame.AsBuffer(), BitmapPixelFormat.Gray8, FaceFrameWidth, FaceFrameHeight);
            SoftwareBitmap? converted = null;
            try
            {
                var input = source;
                // A conversion happens only when the detector rejects Gray8, and it uses the first
                // supported format. The converted copy is disposed in finally, while source is
                // disposed by its using declaration.
                if (!FaceDetector.IsBitmapPixelFormatSupported(BitmapPixelFormat.Gray8))
                {
                    converted = SoftwareBitmap.Convert(source, FaceDetector.GetSupportedBitmapPixelFormats().First());
                    input = converted;
                }

                var faces = await detector.DetectFacesAsync(input);
                if (faces.Count == 0)
                {
                    return Array.Empty<BitmapBounds>();
                }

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
            // This catch has no filter, so a conversion, detection or buffer error all yield an
            // empty list.
            return Array.Empty<BitmapBounds>();
        }
    }

    private async void ShowDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        // Pending and failed outbox counts, plus the last sync time, come from the local store for
        // the current storeId.
        var summary = await localStore.GetPendingSyncSummaryAsync(storeId, CancellationToken.None);

        // The API line shows IXROTO_API_URL, or a fixed address when the variable is unset. The
        // last sync is shown in local time with the short "g" pattern, or "нет" if there is none.
        var text =
            $"Локальная БД: {localDbPath}\n" +
            $"API: {Environment.GetEnvironmentVariable("IXROTO_API_URL") ?? "https://pos-api.example"}\n" +
            $"Business: {businessId}\n" +
            $"Store: {storeId}\n" +
            $"Session: {sessionId}\n" +
            $"Device: {deviceId}\n" +
            $"Пользователь: {currentUser.DisplayName} / {currentUser.Role}\n" +
            $"Смена кассира: {(cashierSessionStarted ? "активна" : "не активна")}, закрыта: {cashierSessionClosed}\n" +
            $"Товаров: {products.Count}, партий: {lots.Count}, поставщиков: {suppliers.Count}\n" +
            $"Чеков в памяти: {completedSales.Count}, аудит: {auditEvents.Count}, pending outbox на устройстве: {summary.PendingCount}, failed: {summary.FailedCount}, last sync: {summary.LastSyncedAtUtc?.LocalDateTime.ToString("g") ?? "нет"}";

        // The dialog must get the window's XamlRoot before it can be shown. The 420 height cap
        // makes long text scroll.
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
        // This line runs only after the dialog closes, because ShowAsync completes on close.
        ShowAction("Диагностика открыта.");
    }

    private async void FindCameras_Click(object sender, RoutedEventArgs e)
    {
        var button = sender as Button;
        try
        {
            // The sender may not be a Button, and then the button updates here and in finally are
            // skipped.
            if (button is not null)
            {
                button.IsEnabled = false;
                button.Content = "Ищем...";
            }

            ShowAction("Ищем камеры в сети (до 6 секунд)...");
            // Discovery waits at most six seconds before the result is checked.
            var cameras = await CameraDiscovery.DiscoverAsync(TimeSpan.FromSeconds(6));
            if (cameras.Count == 0)
            {
                ShowAction("Камеры не найдены. Проверьте, что камеры и компьютер в одной сети.");
                return;
            }

            var list = new ListView { SelectionMode = ListViewSelectionMode.Single };
            // The display strings keep the order of cameras, so SelectedIndex maps straight back
            // to the camera list when adding.
            list.ItemsSource = cameras.Select(camera => camera.Host + "  ·  " + camera.Hint).ToList();

            var dialog = new ContentDialog
            {
                Title = $"Найдено камер: {cameras.Count}",
                Content = new ScrollViewer { Content = list, MaxHeight = 320 },
                PrimaryButtonText = "Добавить",
                CloseButtonText = "Закрыть",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.Content.XamlRoot
            };

            // Adding needs both the primary button and a selection. Pressing Добавить with nothing
            // selected just closes the dialog.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && list.SelectedIndex >= 0)
            {
                // Only the host goes on to the camera dialog. The hint shown in the list is
                // dropped.
                await ShowCameraDialogAsync(null, cameras[list.SelectedIndex].Host);
            }
        }
        catch (Exception ex)
        {
            ShowAction("Поиск камер не удался: " + ex.Message);
        }
        finally
        {
            // This runs on every exit path, including the early return when no cameras are found.
            // So the button is always re-enabled with the label "Найти камеры".
            if (button is not null)
            {
                button.IsEnabled = true;
                button.Content = "Найти камеры";
            }
        }
    }
}
