/*
 * Improves product photos entirely on the phone through two independent paths. Background removal
 * decodes the JPEG with its longest side capped, runs a 320×320 ONNX segmentation model loaded
 * lazily from the app package, and rescales its output mask to the photo. It then blends the
 * background toward white, crops around the confident region and re-encodes the result.
 * Auto-enhance applies gray-world white balance, a 1% black/white level stretch and a mild
 * saturation boost. Both public methods run on the thread pool and report any failure as null; a
 * one-slot semaphore serializes use of the shared inference session.
 */
using Android.Graphics;
using Ixroto.Domain;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.Maui.Storage;

namespace Ixroto.Owner.Android;

/// <summary>
/// Улучшение фото на телефоне: вырезка фона моделью Silueta и автокоррекция
/// баланса белого, уровней и насыщенности.
/// </summary>
public sealed class OnDeviceImageEnhancer : IProductImageEnhancer
{
    /// <summary>
    /// The model input and output are square at this size; the photo is squashed to it regardless
    /// of aspect ratio.
    /// </summary>
    private const int ModelSize = 320;
    /// <summary>
    /// The longest side of any decoded photo is capped here, which also caps the output size.
    /// </summary>
    private const int MaxOutputSide = 1600;
    private const string ModelAsset = "silueta.onnx";

    /// <summary>
    /// These per-channel values are subtracted from the input channels, and Std divides them, in
    /// the same order (R, G, B) as the tensor planes.
    /// </summary>
    private static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
    private static readonly float[] Std = { 0.229f, 0.224f, 0.225f };

    /// <summary>
    /// Only one slot, so at most one session.Run executes at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private InferenceSession? session;
    /// <summary>
    /// Set before the model is loaded, so a failed or too-small load is never retried and session
    /// stays null for the object's lifetime.
    /// </summary>
    private bool modelChecked;
    private string? inputName;
    private string? outputName;

    /// <summary>
    /// Whether the app package carries the background-removal model; without it the app uses
    /// NoopImageEnhancer (MauiProgram).
    /// </summary>
    public static bool ModelPresent => FileSystem.AppPackageFileExistsAsync(ModelAsset).GetAwaiter().GetResult();

    public string Engine => "На устройстве (Silueta AI)";

    public bool CanRemoveBackground => true;

    public async Task<byte[]?> RemoveBackgroundAsync(byte[] jpeg, CancellationToken cancellationToken)
    {
        try
        {
            // Any exception, including cancellation or a semaphore wait that was cancelled, is
            // swallowed and reported as null.
            return await Task.Run(() => RemoveBackgroundCore(jpeg, cancellationToken), cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    public async Task<byte[]?> AutoEnhanceAsync(byte[] jpeg, CancellationToken cancellationToken)
    {
        try
        {
            return await Task.Run(() => AutoEnhanceCore(jpeg), cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    private byte[]? RemoveBackgroundCore(byte[] jpeg, CancellationToken cancellationToken)
    {
        EnsureModelProbed();
        if (session is null || inputName is null || outputName is null)
        {
            return null;
        }

        using var source = DecodeCapped(jpeg);
        if (source is null)
        {
            return null;
        }

        var width = source.Width;
        var height = source.Height;

        // Aspect ratio is not preserved here; the mask is later stretched back separately along
        // each axis.
        var model = Bitmap.CreateScaledBitmap(source, ModelSize, ModelSize, true)!;
        var input = new DenseTensor<float>(new[] { 1, 3, ModelSize, ModelSize });
        try
        {
            var pixels = new int[ModelSize * ModelSize];
            model.GetPixels(pixels, 0, ModelSize, 0, 0, ModelSize, ModelSize);
            // Channels are scaled by the brightest channel value in the image, not by 255. For
            // example, if the brightest value is 200, a channel of 200 becomes 1.0 and 100 becomes
            // 0.5. Starting at 1 avoids dividing by zero on an all-black image.
            var maxVal = 1;
            foreach (var p in pixels)
            {
                var r = (p >> 16) & 0xFF;
                if (r > maxVal)
                {
                    maxVal = r;
                }
                var g = (p >> 8) & 0xFF;
                if (g > maxVal)
                {
                    maxVal = g;
                }
                var b = p & 0xFF;
                if (b > maxVal)
                {
                    maxVal = b;
                }
            }
            for (var y = 0; y < ModelSize; y++)
            {
                for (var x = 0; x < ModelSize; x++)
                {
                    var p = pixels[y * ModelSize + x];
                    var r = ((p >> 16) & 0xFF) / (float)maxVal;
                    var g = ((p >> 8) & 0xFF) / (float)maxVal;
                    var b = (p & 0xFF) / (float)maxVal;
                    // Each channel goes into its own plane of the 1×3×320×320 tensor (NCHW
                    // layout).
                    input[0, 0, y, x] = (r - Mean[0]) / Std[0];
                    input[0, 1, y, x] = (g - Mean[1]) / Std[1];
                    input[0, 2, y, x] = (b - Mean[2]) / Std[2];
                }
            }
        }
        finally
        {
            // The scaled copy is needed only for its pixels, so it is freed even if filling the
            // tensor throws.
            model.Recycle();
        }

        cancellationToken.ThrowIfCancellationRequested();

        float[] raw;
        gate.Wait(cancellationToken);
        try
        {
            using var results = session.Run(new[]
            {
                NamedOnnxValue.CreateFromTensor(inputName, input),
            });
            // The output tensor is flattened; its first 320×320 values are read as the mask in row
            // order.
            raw = results.First(r => r.Name == outputName).AsTensor<float>().ToArray();
        }
        finally
        {
            gate.Release();
        }

        var minV = float.MaxValue;
        var maxV = float.MinValue;
        foreach (var v in raw)
        {
            if (v < minV)
            {
                minV = v;
            }

            if (v > maxV)
            {
                maxV = v;
            }
        }

        // The raw output is rescaled to 0..1. For example, if the values range from −2 to 6, a raw
        // 2 gives (2 − (−2)) / 8 = 0.5. A nearly flat output carries no foreground signal, so no
        // image is produced.
        var range = maxV - minV;
        if (range <= 1e-6f)
        {
            return null;
        }

        var mask = new float[ModelSize * ModelSize];
        for (var i = 0; i < mask.Length; i++)
        {
            mask[i] = (raw[i] - minV) / range;
        }

        var sourcePixels = new int[width * height];
        source.GetPixels(sourcePixels, 0, width, 0, 0, width, height);
        // The pixels are already copied out, so the source bitmap's native memory is released
        // before the full-size result is built.
        source.Recycle();

        // Maps pixel 0 to mask 0 and pixel width−1 to mask 319. For example, at width 1600 the
        // scale is 319/1599 ≈ 0.1995, so x = 1599 samples at 319.0.
        var scaleX = (ModelSize - 1f) / Math.Max(1, width - 1);
        var scaleY = (ModelSize - 1f) / Math.Max(1, height - 1);

        var minX = width;
        var minY = height;
        var maxX = 0;
        var maxY = 0;

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var confidence = SampleBilinear(mask, x * scaleX, y * scaleY);
                var index = y * width + x;
                var pixel = sourcePixels[index];

                // Фон смешивается с белым пропорционально уверенности маски.
                var r = (pixel >> 16) & 0xFF;
                var g = (pixel >> 8) & 0xFF;
                var b = pixel & 0xFF;

                // At confidence 1 the original color is kept, and at 0 it becomes pure white. For
                // example, at 0.5 a channel of 100 gives 50 + 127.5 + 0.5 = 178.
                var outR = (int)(r * confidence + 255f * (1f - confidence) + 0.5f);
                var outG = (int)(g * confidence + 255f * (1f - confidence) + 0.5f);
                var outB = (int)(b * confidence + 255f * (1f - confidence) + 0.5f);

                // Alpha is forced opaque; the removed background is white, not transparent.
                sourcePixels[index] = unchecked((int)0xFF000000) | (outR << 16) | (outG << 8) | outB;

                // The bounding box tracks only pixels the mask judges more likely foreground than
                // background.
                if (confidence > 0.5f)
                {
                    if (x < minX)
                    {
                        minX = x;
                    }

                    if (x > maxX)
                    {
                        maxX = x;
                    }

                    if (y < minY)
                    {
                        minY = y;
                    }

                    if (y > maxY)
                    {
                        maxY = y;
                    }
                }
            }
        }

        var result = Bitmap.CreateBitmap(sourcePixels, width, height, Bitmap.Config.Argb8888!)!;
        Bitmap? cropped = null;
        try
        {
            var output = result;
            // When no pixel passed 0.5, minX stays at width and maxX at 0, so this test fails and
            // the full image is kept.
            if (maxX > minX && maxY > minY)
            {
                // The padding is 6% of the box plus 8 px. For example, a box 1000 px wide gets 68
                // px on each side, clamped to the image edges.
                var padX = (int)((maxX - minX) * 0.06f) + 8;
                var padY = (int)((maxY - minY) * 0.06f) + 8;
                var left = Math.Max(0, minX - padX);
                var top = Math.Max(0, minY - padY);
                var cropWidth = Math.Min(width - left, maxX - minX + 1 + (2 * padX));
                var cropHeight = Math.Min(height - top, maxY - minY + 1 + (2 * padY));

                // A crop is made only when it actually removes something; otherwise the uncropped
                // result is encoded.
                if (cropWidth > 0 && cropHeight > 0 && (cropWidth < width || cropHeight < height))
                {
                    cropped = Bitmap.CreateBitmap(result, left, top, cropWidth, cropHeight)!;
                    output = cropped;
                }
            }

            return Encode(output);
        }
        finally
        {
            // The output is always one of these two bitmaps, so both are freed after encoding.
            cropped?.Recycle();
            result.Recycle();
        }
    }

    private static float SampleBilinear(float[] mask, float fx, float fy)
    {
        var x0 = (int)fx;
        var y0 = (int)fy;
        // At the last row or column the neighbor is clamped to itself. For example, fx = 319 gives
        // x0 = x1 = 319 and tx = 0.
        var x1 = Math.Min(x0 + 1, ModelSize - 1);
        var y1 = Math.Min(y0 + 1, ModelSize - 1);
        var tx = fx - x0;
        var ty = fy - y0;

        var v00 = mask[y0 * ModelSize + x0];
        var v10 = mask[y0 * ModelSize + x1];
        var v01 = mask[y1 * ModelSize + x0];
        var v11 = mask[y1 * ModelSize + x1];

        var top = v00 + ((v10 - v00) * tx);
        var bottom = v01 + ((v11 - v01) * tx);
        return top + ((bottom - top) * ty);
    }

    private static byte[]? AutoEnhanceCore(byte[] jpeg)
    {
        using var bitmap = DecodeCapped(jpeg);
        if (bitmap is null)
        {
            return null;
        }

        var width = bitmap.Width;
        var height = bitmap.Height;
        var pixels = new int[width * height];
        bitmap.GetPixels(pixels, 0, width, 0, 0, width, height);

        double sumR = 0;
        double sumG = 0;
        double sumB = 0;
        foreach (var pixel in pixels)
        {
            sumR += (pixel >> 16) & 0xFF;
            sumG += (pixel >> 8) & 0xFF;
            sumB += pixel & 0xFF;
        }

        var count = pixels.Length;
        var meanR = sumR / count;
        var meanG = sumG / count;
        var meanB = sumB / count;
        var mean = (meanR + meanG + meanB) / 3.0;

        // Gray-world balance scales each channel toward the overall mean. For example, means R
        // 120, G 100 and B 80 give a mean of 100, gainR ≈ 0.83 and gainB = 1.25. Near-black
        // channels keep a gain of 1.
        var gainR = meanR > 1 ? mean / meanR : 1.0;
        var gainG = meanG > 1 ? mean / meanG : 1.0;
        var gainB = meanB > 1 ? mean / meanB : 1.0;

        var histogram = new int[256];
        foreach (var pixel in pixels)
        {
            var r = (pixel >> 16) & 0xFF;
            var g = (pixel >> 8) & 0xFF;
            var b = pixel & 0xFF;
            // The integer weights sum to 1000, so luma stays within 0..255 and is a valid
            // histogram index.
            var luma = (r * 299 + g * 587 + b * 114) / 1000;
            histogram[luma]++;
        }

        // Чёрная и белая точки — по 1% самых тёмных и самых светлых пикселей.
        var clip = (int)(count * 0.01);
        var blackLevel = 0;
        var whiteLevel = 255;
        var running = 0;

        for (var level = 0; level < 256; level++)
        {
            running += histogram[level];
            // The black level is the first level whose cumulative count exceeds the clip. For
            // example, with 1,000,000 pixels the clip is 10,000.
            if (running > clip)
            {
                blackLevel = level;
                break;
            }
        }

        running = 0;
        for (var level = 255; level >= 0; level--)
        {
            running += histogram[level];
            if (running > clip)
            {
                whiteLevel = level;
                break;
            }
        }

        // The span is at least 1, so a flat image cannot divide by zero. Levels of 20..220 give a
        // stretch of 255/200 = 1.275.
        var span = Math.Max(1, whiteLevel - blackLevel);
        var stretch = 255.0 / span;

        for (var i = 0; i < pixels.Length; i++)
        {
            var pixel = pixels[i];
            var r = Clamp(((((pixel >> 16) & 0xFF) * gainR) - blackLevel) * stretch);
            var g = Clamp(((((pixel >> 8) & 0xFF) * gainG) - blackLevel) * stretch);
            var b = Clamp((((pixel & 0xFF) * gainB) - blackLevel) * stretch);

            var luma = (r * 0.299) + (g * 0.587) + (b * 0.114);
            // Each channel's distance from luma grows by 12%, raising saturation while keeping
            // brightness roughly unchanged.
            r = Clamp(luma + ((r - luma) * 1.12));
            g = Clamp(luma + ((g - luma) * 1.12));
            b = Clamp(luma + ((b - luma) * 1.12));

            pixels[i] = unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b;
        }

        using var enhanced = Bitmap.CreateBitmap(pixels, width, height, Bitmap.Config.Argb8888!)!;
        return Encode(enhanced);
    }

    /// <summary>
    /// Clamps to 0..255 and rounds to nearest. For example, 254.6 gives 255 and −3 gives 0.
    /// </summary>
    private static int Clamp(double v) => v < 0 ? 0 : v > 255 ? 255 : (int)(v + 0.5);

    private static Bitmap? DecodeCapped(byte[] jpeg)
    {
        var full = BitmapFactory.DecodeByteArray(jpeg, 0, jpeg.Length);
        if (full is null)
        {
            return null;
        }

        var side = Math.Max(full.Width, full.Height);
        if (side <= MaxOutputSide)
        {
            return full;
        }

        // For example, a 4000×3000 photo gets a scale of 0.4 and becomes 1600×1200. The full-size
        // bitmap is freed once the scaled copy exists.
        var scale = (double)MaxOutputSide / side;
        var scaled = Bitmap.CreateScaledBitmap(
            full,
            Math.Max(1, (int)(full.Width * scale)),
            Math.Max(1, (int)(full.Height * scale)),
            true)!;
        full.Recycle();
        return scaled;
    }

    private static byte[] Encode(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        // Both enhancement paths re-encode as JPEG at quality 90.
        bitmap.Compress(Bitmap.CompressFormat.Jpeg!, 90, stream);
        return stream.ToArray();
    }

    private void EnsureModelProbed()
    {
        if (modelChecked)
        {
            return;
        }

        modelChecked = true;

        try
        {
            using var stream = FileSystem.OpenAppPackageFileAsync(ModelAsset).GetAwaiter().GetResult();
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            var model = buffer.ToArray();
            // A file under 1 KB is treated as no model, so RemoveBackgroundCore returns null.
            if (model.Length < 1024)
            {
                return;
            }

            // Single-threaded sessions keep inference from competing with the UI for CPU cores.
            var options = new SessionOptions { IntraOpNumThreads = 1, InterOpNumThreads = 1 };
            options.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
            session = new InferenceSession(model, options);
            // Only the first declared input and output are used; the model is assumed to expose
            // the mask there.
            inputName = session.InputMetadata.Keys.First();
            outputName = session.OutputMetadata.Keys.First();
        }
        catch
        {
            session = null;
        }
    }
}
