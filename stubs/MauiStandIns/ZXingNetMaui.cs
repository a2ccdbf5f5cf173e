// Stands in for ZXing.Net.Maui / ZXing.Net.Maui.Controls (the camera barcode reader view), which
// is not served here and needs a camera: the types and members the app calls, with no camera
// behind the view, so BarcodesDetected is raised only by Detect.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace ZXing.Net.Maui
{
    [Flags]
    public enum BarcodeFormat
    {
        None = 0,
        Aztec = 1,
        Codabar = 2,
        Code39 = 4,
        Code93 = 8,
        Code128 = 16,
        DataMatrix = 32,
        Ean8 = 64,
        Ean13 = 128,
        Itf = 256,
        MaxiCode = 512,
        Pdf417 = 1024,
        QrCode = 2048,
        Rss14 = 4096,
        RssExpanded = 8192,
        UpcA = 16384,
        UpcE = 32768,
        UpcEanExtension = 65536,
    }

    public static class BarcodeFormats
    {
        public const BarcodeFormat OneDimensional =
            BarcodeFormat.Codabar | BarcodeFormat.Code39 | BarcodeFormat.Code93 | BarcodeFormat.Code128 |
            BarcodeFormat.Ean8 | BarcodeFormat.Ean13 | BarcodeFormat.Itf | BarcodeFormat.Rss14 |
            BarcodeFormat.RssExpanded | BarcodeFormat.UpcA | BarcodeFormat.UpcE | BarcodeFormat.UpcEanExtension;
    }

    public sealed record BarcodeReaderOptions
    {
        public BarcodeFormat Formats { get; init; }
        public bool AutoRotate { get; init; }
        public bool TryHarder { get; init; }
        public bool TryInverted { get; init; }
        public bool Multiple { get; init; }
    }

    public sealed class BarcodeResult
    {
        public BarcodeResult(string value, BarcodeFormat format)
        {
            Value = value;
            Format = format;
        }

        public string Value { get; }
        public BarcodeFormat Format { get; }
    }

    public sealed class BarcodeDetectionEventArgs : EventArgs
    {
        public BarcodeDetectionEventArgs(BarcodeResult[] results) => Results = results;

        public BarcodeResult[] Results { get; }
    }
}

namespace ZXing.Net.Maui.Controls
{
    public class CameraBarcodeReaderView : View
    {
        public BarcodeReaderOptions Options { get; set; } = new();
        public bool IsDetecting { get; set; }
        public bool IsTorchOn { get; set; }

        public event EventHandler<BarcodeDetectionEventArgs>? BarcodesDetected;

        /// <summary>What a camera frame with a readable code would raise; no camera here.</summary>
        public void Detect(params BarcodeResult[] results)
        {
            if (IsDetecting) BarcodesDetected?.Invoke(this, new BarcodeDetectionEventArgs(results));
        }
    }

    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseBarcodeReader(this MauiAppBuilder builder) => builder;
    }
}
