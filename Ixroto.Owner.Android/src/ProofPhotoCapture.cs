using Android.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Media;

namespace Ixroto.Owner.Android;

/// <summary>
/// Фото-подтверждение: снимок с камеры телефона. Сжимаем до ≤1600 px и JPEG q75,
/// чтобы он укладывался в лимит 5 МБ.
/// </summary>
public static class ProofPhotoCapture
{
    const int MaxSide = 1600;
    const int JpegQuality = 75;

    /// <summary>
    /// Делает фото камерой и возвращает сжатые JPEG-байты (или null при отмене/ошибке).
    /// </summary>
    public static async Task<byte[]?> CaptureAsync(Page host)
    {
        try
        {
            var status = await Permissions.RequestAsync<Permissions.Camera>();
            if (status != PermissionStatus.Granted)
            {
                await host.DisplayAlert("Камера", "Разрешите доступ к камере, чтобы прикрепить фото-подтверждение.", "Ок");
                return null;
            }

            if (!MediaPicker.Default.IsCaptureSupported)
            {
                await host.DisplayAlert("Камера", "Съёмка недоступна на этом устройстве.", "Ок");
                return null;
            }

            var photo = await MediaPicker.Default.CapturePhotoAsync(new MediaPickerOptions { Title = "Фото-подтверждение" });
            if (photo == null) return null;

            await using var source = await photo.OpenReadAsync();
            using var buffer = new MemoryStream();
            await source.CopyToAsync(buffer);
            var raw = buffer.ToArray();

            var compressed = Downscale(raw);
            // The raw bytes are used only when Downscale returns null, and they still have to pass
            // the 5 MB check below.
            var bytes = compressed ?? raw;
            if (bytes.Length > 5 * 1024 * 1024)
            {
                await host.DisplayAlert("Фото", "Фото получилось больше 5 МБ и его не удалось сжать. Попробуйте снять ещё раз.", "Ок");
                return null;
            }

            return bytes;
        }
        catch
        {
            // Любая ошибка съёмки — тихо пропускаем фото.
            return null;
        }
    }

    /// <summary>
    /// Уменьшает длинную сторону до ≤1600 px и перекодирует в JPEG q75. Полноразмерный кадр камеры
    /// грузим через <see cref="BitmapFactory.Options.InSampleSize"/> — декодер сам берёт
    /// только нужную часть потока. Если JPEG больше 5 МБ, пробуем качество 60 и 45.
    /// </summary>
    static byte[]? Downscale(byte[] raw)
    {
        try
        {
            var boundsOnly = new BitmapFactory.Options { InJustDecodeBounds = true };
            // InJustDecodeBounds reads only the image size and allocates no pixels, so even a
            // full-size camera frame is cheap to measure.
            BitmapFactory.DecodeByteArray(raw, 0, raw.Length, boundsOnly);

            var width = boundsOnly.OutWidth;
            var height = boundsOnly.OutHeight;
            // Data that cannot be decoded returns null, and the caller then falls back to the raw
            // bytes.
            if (width <= 0 || height <= 0) return null;

            var longSide = Math.Max(width, height);
            var sample = 1;
            // Прореживаем вдвое, пока длинная сторона после этого остаётся не меньше MaxSide.
            while (longSide / (sample * 2) >= MaxSide) sample *= 2;

            // For a 4000×3000 frame, sample becomes 2 because 4000/4 = 1000 would fall below 1600.
            // The frame decodes at 2000×1500 and is then scaled to 1600×1200.
            var opts = new BitmapFactory.Options { InSampleSize = sample };
            using var sampled = BitmapFactory.DecodeByteArray(raw, 0, raw.Length, opts);
            if (sampled == null) return null;

            // The ratio is capped at 1 so smaller images are never enlarged. Math.Max(1, …) keeps
            // each side at least one pixel.
            var ratio = Math.Min(1.0, (double)MaxSide / Math.Max(sampled.Width, sampled.Height));
            using var scaled = ratio < 1.0
                ? global::Android.Graphics.Bitmap.CreateScaledBitmap(
                    sampled,
                    Math.Max(1, (int)(sampled.Width * ratio)),
                    Math.Max(1, (int)(sampled.Height * ratio)),
                    true)!
                : sampled;

            // Снижаем качество, пока JPEG не уложится в 5 МБ.
            foreach (var quality in new[] { JpegQuality, 60, 45 })
            {
                using var output = new MemoryStream();
                scaled.Compress(global::Android.Graphics.Bitmap.CompressFormat.Jpeg!, quality, output);
                var bytes = output.ToArray();
                // Output without the FF D8 start marker counts as a failed encode, so the caller
                // keeps the raw photo.
                if (bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8) // JPEG SOI
                {
                    if (bytes.Length <= 5 * 1024 * 1024) return bytes;
                    continue;
                }

                return null;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }
}
