/*
 * Window event handlers for three jobs: importing inventory from a spreadsheet or CSV file,
 * turning camera JPEG frames into grayscale bytes for analytics, and deleting a customer. The
 * import runs in order: pick a file, parse it, optionally ask the user to map columns and re-parse
 * the same workbook, review the rows, commit them, then refresh the UI. Both JPEG helpers decode
 * into a caller-supplied buffer and return 0 or false on any failure instead of throwing.
 */
using Ixroto.Application.Importing;
using Ixroto.Application.Analytics;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Ixroto.Application.Security;
using Ixroto.Domain.Customers;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Security;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.Graphics.Imaging;
using Windows.UI;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using QRCoder;
using WinRT.Interop;

using Ixroto.Licensing;
using Ixroto.Application.Reports;
using Microsoft.UI.Xaml.Media.Imaging;
using QRCoder;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async void ImportInventoryExcel_OnClick(object? sender, RoutedEventArgs e)
    {
        // If the inventory-edit check fails, the handler stops before a file picker is shown.
        if (!RequireDirectInventoryEdit()) return;

        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            FileTypeFilter = { ".xlsx", ".xls", ".csv" }
        };
        // A desktop WinUI picker needs an owner window handle, or showing it fails.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));

        var file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            ShowAction("Импорт отменен.");
            return;
        }

        try
        {
            await using var stream = await file.OpenStreamForReadAsync();
            var parsed = await inventoryImportService.ParseInventoryImportAsync(stream, file.Name, products, suppliers, CancellationToken.None);

            // When columns cannot be matched automatically, the user maps them. The already loaded
            // workbook is then parsed again, so the file is not read a second time.
            if (parsed.DetectedMap.RequiresMapping)
            {
                var map = await ShowImportColumnMappingDialogAsync(parsed);
                if (map is null)
                {
                    ShowAction("Импорт отменен.");
                    return;
                }
                parsed = inventoryImportService.ParseWorkbook(parsed.Workbook, map, products, suppliers);
            }

            // This check runs after any re-mapping, so a mapping that yields no product rows ends
            // the import here.
            if (parsed.Rows.Count == 0)
            {
                ShowAction("Импорт не выполнен: не найдено строк с товарами.");
                return;
            }

            // A null outcome or an empty row list from the review dialog is both treated as
            // cancellation.
            var outcome = await ShowImportReviewDialogAsync(parsed.Rows, parsed.Warnings, null, false);
            if (outcome is null || outcome.Rows.Count == 0)
            {
                ShowAction("Импорт отменен.");
                return;
            }

            // Only rows kept in the review dialog are committed. The returned counts feed the
            // summary message below.
            var result = await CommitFlexibleImportRowsAsync(outcome.Rows, file.Name);
            PlaySuccessAnimation("Excel импортирован");
            RefreshAll(null);
            ShowAction($"Импорт завершен: товаров {result.ProductsTouched}, партий {result.LotsAdded}, поставщиков {result.SuppliersTouched}. Пропущено строк: {result.SkippedRows}.");
        }
        catch (Exception ex)
        {
            ShowAction("Импорт не выполнен: " + ex.Message);
        }
    }

    private static async Task<int> FeedVisitorCounterAsync(byte[] jpeg, byte[] grayFrame, VisitorCounter counter)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream))
            {
                writer.WriteBytes(jpeg);
                await writer.StoreAsync();
                await writer.FlushAsync();
                // Detaching keeps the stream open when the writer is disposed. Seek(0) then
                // rewinds it so the decoder reads from the first byte.
                writer.DetachStream();
            }
            stream.Seek(0);

            var decoder = await BitmapDecoder.CreateAsync(stream);
            var transform = new BitmapTransform
            {
                ScaledWidth = 160,
                ScaledHeight = 120,
                InterpolationMode = BitmapInterpolationMode.Fant
            };
            var provider = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Ignore,
                transform,
                ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.DoNotColorManage);
            var pixels = provider.DetachPixelData();
            // Bgra8 uses 4 bytes per pixel, so a 160×120 decode gives 76,800 bytes. Any grayFrame
            // longer than 19,200 bytes makes the method return 0.
            if (pixels.Length < grayFrame.Length * 4) return 0;

            for (int i = 0, p = 0; i < grayFrame.Length; i++, p += 4)
            {
                // Bytes come in B, G, R, A order. The weights 29 + 150 + 77 add up to 256, so a
                // right shift by 8 gives a luma value from 0 to 255. White (255,255,255) gives
                // 255, and pure red gives 77·255 >> 8 = 76.
                grayFrame[i] = (byte)((29 * pixels[p] + 150 * pixels[p + 1] + 77 * pixels[p + 2]) >> 8);
            }

            // The return value is whatever the counter reports for this frame. Decode or feed
            // errors are swallowed and return 0.
            return counter.Feed(grayFrame, AnalyticsFrameWidth, AnalyticsFrameHeight);
        }
        catch
        {
            return 0;
        }
    }

    private static async Task<bool> DecodeJpegToGrayAsync(byte[] jpeg, byte[] grayFrame)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream))
            {
                writer.WriteBytes(jpeg);
                await writer.StoreAsync();
                await writer.FlushAsync();
                writer.DetachStream();
            }
            stream.Seek(0);

            var decoder = await BitmapDecoder.CreateAsync(stream);
            var transform = new BitmapTransform
            {
                ScaledWidth = 640,
                ScaledHeight = 480,
                InterpolationMode = BitmapInterpolationMode.Fant
            };
            var provider = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Ignore,
                transform,
                ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.DoNotColorManage);
            var pixels = provider.DetachPixelData();
            // At 640×480 the decode holds 1,228,800 bytes, which is enough for a grayFrame of up
            // to 307,200 bytes.
            if (pixels.Length < grayFrame.Length * 4) return false;

            for (int i = 0, p = 0; i < grayFrame.Length; i++, p += 4)
            {
                grayFrame[i] = (byte)((29 * pixels[p] + 150 * pixels[p + 1] + 77 * pixels[p + 2]) >> 8);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    private async void DeleteCustomer_OnClick(object? sender, RoutedEventArgs e)
    {
        // The customer comes from the Tag of the clicked element. If there is no Customer there,
        // the click does nothing.
        if ((sender as FrameworkElement)?.Tag is not Customer customer) return;

        try
        {
            await operationalStore.DeleteCustomerAsync(customer.Id, CancellationToken.None);
            // The list is reloaded only after a successful delete. If the delete throws, the
            // current list stays as it is.
            await LoadCustomersAsync();
            ShowAction($"Клиент «{customer.Name}» удалён.");
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось удалить клиента: " + ex.Message);
        }
    }
}
