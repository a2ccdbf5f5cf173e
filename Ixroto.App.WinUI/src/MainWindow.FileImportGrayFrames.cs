/*
 * Handles three window actions: importing inventory from a spreadsheet file, turning JPEG frames
 * into small grayscale buffers, and deleting a customer. The import path runs picker, parse,
 * optional column mapping, review dialog and commit, and stops with a status message whenever the
 * user cancels or no rows are found. Both frame helpers decode a JPEG into BGRA pixels at a fixed
 * size and write one weighted luminance byte per pixel into a caller-supplied buffer, returning a
 * neutral value instead of throwing. Results and failures are reported through ShowAction.
 */
using Ixroto.Application.Analytics;
using Ixroto.Application.Importing; // InventoryImportService
using Ixroto.Domain.Customers;
using Ixroto.Domain.Inventory;
using Microsoft.UI.Xaml;
using System.IO;
using Windows.Graphics.Imaging;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async void ImportInventoryFromFile()
    {
        // Stops before the picker opens when direct inventory editing is not permitted.
        if (!RequireDirectInventoryEdit()) return;

        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            FileTypeFilter = { ".xlsx", ".xls", ".csv" }
        };
        // Desktop WinUI pickers must be bound to the owning window handle before they are shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        if (file == null)
        {
            ShowAction("Импорт отменен.");
            return;
        }

        try
        {
            await using (var stream = await file.OpenStreamForReadAsync())
            {
                // The first pass detects columns automatically; the result keeps the workbook so
                // it can be parsed again without rereading the stream.
                var parse = await inventoryImportService.ParseInventoryImportAsync(stream, file.Name, products, suppliers, CancellationToken.None);
                if (parse.DetectedMap.RequiresMapping)
                {
                    var map = await ShowImportColumnMappingDialogAsync(parse);
                    if (map == null)
                    {
                        ShowAction("Импорт отменен.");
                        return;
                    }
                    // Parses the already loaded workbook again with the user's mapping, replacing
                    // the auto-detected result.
                    parse = inventoryImportService.ParseWorkbook(parse.Workbook, map, products, suppliers);
                }

                if (parse.Rows.Count == 0)
                {
                    ShowAction("Импорт не выполнен: не найдено строк с товарами.");
                    return;
                }

                var review = await ShowImportReviewDialogAsync(parse.Rows, parse.Warnings, null, false);
                // A review that returns no rows counts as a cancel, the same as closing the
                // dialog.
                if (review == null || review.Rows.Count == 0)
                {
                    ShowAction("Импорт отменен.");
                    return;
                }

                var result = await CommitFlexibleImportRowsAsync(review.Rows, file.Name, false);
                PlaySuccessAnimation("Excel импортирован");
                // Refreshes after the commit so the views show the new products and lots.
                RefreshAll(null);
                ShowAction($"Импорт завершен: товаров {result.ProductsTouched} (новых {result.CreatedProducts}, обновлено {result.UpdatedProducts}), партий {result.LotsAdded}, поставщиков {result.SuppliersTouched}. Пропущено строк: {result.SkippedRows}.");
            }
        }
        catch (Exception ex)
        {
            // Failures from parsing, the dialogs or the commit all land here; because the method
            // is async void, this catch keeps exceptions from escaping onto the UI thread.
            ShowAction("Импорт не выполнен: " + ex.Message);
        }
    }

    // Downsamples a JPEG to 160×120 uint8 grayscale and feeds it to the
    // visitor counter of the analytics overlay.
    public static async Task<int> PollAnalyticsAsync(byte[] jpeg, byte[] grayFrame, VisitorCounter counter)
    {
        try {
            using var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream))
            {
                writer.WriteBytes(jpeg);
                await writer.StoreAsync();
                await writer.FlushAsync();
                // Detaching before the writer is disposed keeps the stream open for the decoder.
                writer.DetachStream();
            }
            // Writing leaves the position at the end, so the stream is rewound before decoding.
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            BitmapTransform t = new() { ScaledWidth = 160, ScaledHeight = 120, InterpolationMode = BitmapInterpolationMode.Fant };
            var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, t, ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
            var data = pixels.DetachPixelData();
            // Needs four BGRA bytes per output pixel; 160×120 gives 76,800 bytes, enough for a
            // buffer of up to 19,200 pixels.
            if (data.Length < grayFrame.Length * 4) return 0;
            for (int i = 0, p = 0; i < grayFrame.Length; i++, p += 4)
                grayFrame[i] = (byte)((29 * data[p] + 150 * data[p+1] + 77 * data[p+2]) >> 8);
            return counter.Feed(grayFrame, AnalyticsFrameWidth, AnalyticsFrameHeight);
        }
        catch { return 0; }
    }

    // Downsamples a JPEG to 640×480 uint8 grayscale; false when the frame
    // could not be decoded or is too small for the buffer.
    private static async Task<bool> TryLoadGrayFrameAsync(byte[] jpeg, byte[] grayFrame)
    {
        try {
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
            BitmapTransform t = new() { ScaledWidth = 640, ScaledHeight = 480, InterpolationMode = BitmapInterpolationMode.Fant };
            var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, t, ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
            var data = pixels.DetachPixelData();
            // Same rule at 640×480: 1,228,800 bytes cover a buffer of up to 307,200 pixels.
            if (data.Length < grayFrame.Length * 4) return false;
            for (int i = 0, p = 0; i < grayFrame.Length; i++, p += 4)
                grayFrame[i] = (byte)((29 * data[p] + 150 * data[p+1] + 77 * data[p+2]) >> 8);
            return true;
        }
        catch { return false; }
    }

    private async void DeleteCustomerButton_Click(object sender, RoutedEventArgs e)
    {
        // Each button carries its customer in Tag; any other sender or tag is ignored.
        if ((sender as FrameworkElement)?.Tag is not Customer customer) return;

        try
        {
            await operationalStore.DeleteCustomerAsync(customer.Id, CancellationToken.None);
            // Reloads customers from the store so the deleted entry disappears from the list.
            await LoadCustomersAsync();
            ShowAction("Клиент «" + customer.Name + "» удалён.");
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось удалить клиента: " + ex.Message);
        }
    }
}
