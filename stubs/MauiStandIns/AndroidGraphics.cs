// Stands in for Android.Graphics.Bitmap and BitmapFactory (Mono.Android): the members the app
// calls, handing the real work (decode, scale, crop, pixels, JPEG encode) on to SkiaSharp.
// Pixels are Android's packed ARGB ints, unpremultiplied.
using System.Runtime.InteropServices;
using SkiaSharp;

namespace Android.Graphics
{
    public sealed class Bitmap : IDisposable
    {
        private SKBitmap? pixels;

        private Bitmap(SKBitmap pixels) => this.pixels = pixels;

        public int Width => Pixels.Width;
        public int Height => Pixels.Height;

        private SKBitmap Pixels => pixels ?? throw new InvalidOperationException("Can't use a recycled bitmap.");

        public sealed class Config
        {
            private Config() { }

            public static Config? Argb8888 { get; } = new();
        }

        public sealed class CompressFormat
        {
            private CompressFormat(SKEncodedImageFormat format) => Format = format;

            internal SKEncodedImageFormat Format { get; }

            public static CompressFormat? Jpeg { get; } = new(SKEncodedImageFormat.Jpeg);
        }

        internal static Bitmap FromSkia(SKBitmap source)
        {
            // One layout for every bitmap: BGRA bytes in memory are Android's ARGB ints.
            if (source.ColorType == SKColorType.Bgra8888 && source.AlphaType == SKAlphaType.Unpremul) return new Bitmap(source);
            var converted = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
            using (source)
            using (var pixmap = source.PeekPixels())
            {
                if (!pixmap.ReadPixels(converted.Info, converted.GetPixels(), converted.RowBytes))
                    throw new InvalidOperationException("Can't convert the image.");
            }
            return new Bitmap(converted);
        }

        public static Bitmap? CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            var scaled = src.Pixels.Resize(new SKImageInfo(dstWidth, dstHeight, SKColorType.Bgra8888, SKAlphaType.Unpremul),
                filter ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear) : new SKSamplingOptions(SKFilterMode.Nearest));
            return scaled is null ? null : new Bitmap(scaled);
        }

        /// <summary>
        /// The config is ignored here: every bitmap is 32-bit BGRA, unpremultiplied, whatever is
        /// asked.
        /// </summary>
        public static Bitmap? CreateBitmap(int[] colors, int width, int height, Config config)
        {
            var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
            Marshal.Copy(colors, 0, bitmap.GetPixels(), width * height);
            return new Bitmap(bitmap);
        }

        public static Bitmap? CreateBitmap(Bitmap source, int x, int y, int width, int height)
        {
            var cropped = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
            return source.Pixels.ExtractSubset(cropped, SKRectI.Create(x, y, width, height))
                ? new Bitmap(cropped.Copy())
                : null;
        }

        public void GetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
        {
            var row = new int[Pixels.Width];
            for (var line = 0; line < height; line++)
            {
                Marshal.Copy(Pixels.GetPixels() + (y + line) * Pixels.RowBytes, row, 0, Pixels.Width);
                Array.Copy(row, x, pixels, offset + line * stride, width);
            }
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using var image = SKImage.FromBitmap(Pixels);
            using var data = image.Encode(format.Format, quality);
            if (data is null) return false;
            data.SaveTo(stream);
            return true;
        }

        public void Recycle()
        {
            pixels?.Dispose();
            pixels = null;
        }

        public void Dispose() => Recycle();
    }

    public static class BitmapFactory
    {
        public sealed class Options
        {
            public bool InJustDecodeBounds { get; set; }
            public int InSampleSize { get; set; }
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }
        }

        public static Bitmap? DecodeByteArray(byte[] data, int offset, int length) =>
            DecodeByteArray(data, offset, length, null);

        public static Bitmap? DecodeByteArray(byte[] data, int offset, int length, Options? opts)
        {
            using var codec = SKCodec.Create(new MemoryStream(data, offset, length));
            if (codec is null)
            {
                if (opts is not null) { opts.OutWidth = -1; opts.OutHeight = -1; }
                return null;
            }
            // Any sample size divides the size here, but Android rounds it down to a power of two:
            // with InSampleSize 3, a 300 by 300 image comes out 100 by 100 here and 150 by 150 on
            // a phone.
            var sample = Math.Max(1, opts?.InSampleSize ?? 1);
            var width = Math.Max(1, codec.Info.Width / sample);
            var height = Math.Max(1, codec.Info.Height / sample);
            if (opts is not null) { opts.OutWidth = width; opts.OutHeight = height; }
            if (opts?.InJustDecodeBounds == true) return null;
            var full = SKBitmap.Decode(codec);
            if (full is null) return null;
            var bitmap = Bitmap.FromSkia(full);
            if (sample == 1) return bitmap;
            using (bitmap) return Bitmap.CreateScaledBitmap(bitmap, width, height, true);
        }
    }
}
