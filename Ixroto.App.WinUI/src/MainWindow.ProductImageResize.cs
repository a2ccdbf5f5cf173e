/*
 * Turns a picked image file into JPEG bytes for a product image. It decodes the file and scales it
 * so its longer oriented side is at most 1280 pixels. It then re-encodes it as JPEG, lowering the
 * quality until the result is 300 KiB or less or the quality reaches a floor. The scaled pixels
 * are decoded once and reused for every encoding attempt.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Windows.UI;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Ixroto.Application;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Network;
using Ixroto.Domain.Sales;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using Windows.UI.ViewManagement;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task<byte[]?> PrepareProductImageAsync(Windows.Storage.StorageFile file)
    {
        using var source = await file.OpenAsync(Windows.Storage.FileAccessMode.Read);
        var decoder = await BitmapDecoder.CreateAsync(source);
        var scaleFactor = 1.0;
        // Oriented sizes take EXIF rotation into account; a 4000×3000 photo gives a factor of 0.32
        // and 1280×960, while images at or below 1280 keep their size.
        var longEdge = Math.Max(decoder.OrientedPixelWidth, decoder.OrientedPixelHeight);
        if (longEdge > 1280)
            scaleFactor = 1280.0 / longEdge;

        // Max(1, …) keeps a very thin image from rounding one side down to zero pixels.
        var transform = new BitmapTransform
        {
            ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.OrientedPixelWidth * scaleFactor)),
            ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.OrientedPixelHeight * scaleFactor)),
            InterpolationMode = BitmapInterpolationMode.Fant
        };

        // The same scaled size and BGRA format with alpha ignored are passed to the encoder below,
        // so the byte buffer matches what SetPixelData expects.
        var pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Ignore,
            transform,
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.DoNotColorManage);
        var pixelBytes = pixels.DetachPixelData();

        var quality = 0.72f;
        while (true)
        {
            using var destination = new InMemoryRandomAccessStream();
            var properties = new BitmapPropertySet
            {
                { "ImageQuality", new BitmapTypedValue(quality, Windows.Foundation.PropertyType.Single) }
            };
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, destination, properties);
            encoder.SetPixelData(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Ignore,
                transform.ScaledWidth,
                transform.ScaledHeight,
                96,
                96,
                pixelBytes);
            await encoder.FlushAsync();

            var bytes = new byte[destination.Size];
            // The encoder has written to the stream, so reading starts back at position 0 to copy
            // the whole JPEG.
            using var reader = new DataReader(destination.GetInputStreamAt(0));
            await reader.LoadAsync((uint)destination.Size);
            reader.ReadBytes(bytes);
            // Quality steps through 0.72, 0.60, 0.48 and 0.36, and the last result is returned
            // whatever its size, so at most four encodes run.
            if (bytes.Length <= 300 * 1024 || quality <= 0.41f)
                return bytes;
            quality -= 0.12f;
        }
    }
}
