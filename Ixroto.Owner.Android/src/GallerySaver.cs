/*
 * Writes a JPEG byte array into the device's shared image collection. It inserts a MediaStore row
 * with the display name, JPEG type and a Pictures/IXROTO folder, then streams the bytes into the
 * content URI that the insert returns. Every failure, whether the platform returns null or throws,
 * comes back as false with a message the caller can show, never as an exception.
 */
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Provider;
using Microsoft.Maui.ApplicationModel;

namespace Ixroto.Owner.Android;

/// <summary>
/// Складывает JPEG в галерею устройства через MediaStore.
/// </summary>
public static class GallerySaver
{
    /// <returns><c>false</c> — <paramref name="error"/> готов к показу как есть.</returns>
    public static bool TrySaveJpeg(byte[] bytes, string displayName, out string? error)
    {
        try
        {
            // The current activity is used when there is one; otherwise the application context
            // still reaches the same content resolver.
            var context = Platform.CurrentActivity ?? global::Android.App.Application.Context;
            var resolver = context.ContentResolver;
            if (resolver is null)
            {
                error = "Нет доступа к хранилищу устройства.";
                return false;
            }
            using var values = new ContentValues();
            values.Put(MediaStore.IMediaColumns.DisplayName, displayName);
            values.Put(MediaStore.IMediaColumns.MimeType, "image/jpeg");
            // RelativePath places the file in Pictures/IXROTO. The MediaStore column exists only
            // from Android 10 (API 29).
            values.Put(MediaStore.MediaColumns.RelativePath, "Pictures/IXROTO");

            // The insert creates the gallery entry before any bytes exist; a null URI means the
            // provider refused to create it.
            var imageUri = resolver.Insert(MediaStore.Images.Media.ExternalContentUri, values);
            if (imageUri is null)
            {
                error = "Не удалось создать файл в галерее.";
                return false;
            }

            using var stream = resolver.OpenOutputStream(imageUri);
            if (stream is null)
            {
                error = "Не удалось открыть файл для записи.";
                return false;
            }

            stream.Write(bytes, 0, bytes.Length);
            error = null;
            return true;
        }
        catch (Exception exception)
        {
            // The exception becomes display text through Formats.Friendly, so the out parameter is
            // set on every path.
            error = Formats.Friendly(exception);
            return false;
        }
    }
}
