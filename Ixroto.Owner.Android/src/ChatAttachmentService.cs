/*
 * Sends and fetches chat attachments through the authorized API client, and shrinks photos on the
 * device before they are sent. The upload puts the kind, the escaped file name and an optional
 * duration in the query, posts the raw bytes, and returns either the parsed message or a text to
 * show the user. The download reports an expired file (HTTP 410) apart from every other failure.
 * CompressImage is static and does not use the API client: it decodes, downsamples, rescales and
 * JPEG-encodes an image, and returns null when no result fits the image limit.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Android.Graphics;
using Ixroto.Application.Chat;
using Microsoft.Maui.Storage;

namespace Ixroto.Owner.Android;

/// <summary>
/// Голосовые, фото и файлы в чатах владельца. Медиа хранится на сервере ограниченное время, затем удаляется.
/// </summary>
public sealed class ChatAttachmentService
{
    public static readonly TimeSpan Retention = TimeSpan.FromDays(3);
    public const int KindVoice = 0;
    public const int KindImage = 1;
    public const int KindFile = 2;

    public const int MaxVoiceBytes = 3 * 1024 * 1024;
    public const int MaxImageBytes = 2 * 1024 * 1024;
    public const int MaxFileBytes = 10 * 1024 * 1024;
    private const int MaxImageSide = 1280;
    /// <summary>До этого размера фото отправляется без дальнейшего сжатия.</summary>
    private const int TargetImageBytes = 300 * 1024;

    private readonly ApiClient _api;

    public ChatAttachmentService(ApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Never throws. On success Message is set and Error is null; every failure, including an
    /// exception, returns a null Message with an error text.
    /// </summary>
    public async Task<(ChatMessageDto? Message, string? Error)> UploadAttachmentAsync(
        Guid threadId, int kind, string fileName, string contentType, byte[] bytes, int? durationSeconds = null)
    {
        try
        {
            var url = $"/api/chat/threads/{threadId}/attachments?kind={kind}&fileName={Uri.EscapeDataString(fileName)}";
            if (durationSeconds is { } duration)
            {
                url += $"&duration={duration}";
            }

            using var request = _api.AuthorizedRequest(HttpMethod.Post, url);
            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
            request.Options.Set(ApiResilienceHandler.TimeoutOption, ApiClient.UploadTimeout);
            using var response = await ApiClient.Http.SendAsync(request);
            // HTTP 429 gets its own wait-a-minute text, checked before the general failure branch
            // that would otherwise handle it.
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                return (null, "Слишком много сообщений — подождите минуту.");
            }
            if (!response.IsSuccessStatusCode)
            {
                return (null, await Formats.ReadErrorAsync(response, "Вложение не отправлено."));
            }
            var payload = await response.Content.ReadFromJsonAsync<ChatMessageDto>(ApiClient.JsonOptions);
            // A success status whose JSON body parses to null still counts as a failed send.
            return payload is null ? (null, "Вложение не отправлено.") : (payload, null);
        }
        catch (Exception exception)
        {
            return (null, "Нет связи: " + Formats.Friendly(exception));
        }
    }

    /// <summary>Скачивает вложение. fileDeleted = сервер удалил файл (срок хранения истёк).</summary>
    public async Task<(byte[]? Bytes, bool FileDeleted)> GetAttachmentBytesAsync(Guid attachmentId)
    {
        try
        {
            using var request = _api.AuthorizedRequest(HttpMethod.Get, $"/api/chat/attachments/{attachmentId}");
            request.Options.Set(ApiResilienceHandler.TimeoutOption, ApiClient.UploadTimeout);
            using var response = await ApiClient.Http.SendAsync(request);
            // Only 410 Gone is reported as FileDeleted. Any other status or exception gives (null,
            // false), so callers cannot tell a network error from another server refusal.
            if (response.StatusCode == System.Net.HttpStatusCode.Gone)
            {
                return (null, true);
            }
            if (!response.IsSuccessStatusCode)
            {
                return (null, false);
            }
            return (await response.Content.ReadAsByteArrayAsync(), false);
        }
        catch
        {
            return (null, false);
        }
    }

    /// <summary>Читаемая версия: сжатие до ~300 КБ, файнал до 2 МБ.</summary>
    public static byte[]? CompressImage(byte[] raw)
    {
        try
        {
            var bounds = new BitmapFactory.Options { InJustDecodeBounds = true };
            BitmapFactory.DecodeByteArray(raw, 0, raw.Length, bounds);
            if (bounds.OutWidth <= 0 || bounds.OutHeight <= 0)
            {
                return null;
            }

            // Power-of-two subsampling doubles while half the sampled side still reaches 1280. For
            // example, with a 4000 px side, 4000/2 = 2000 ≥ 1280 gives sample 2, then 4000/4 =
            // 1000 stops the loop, so the image decodes at about 2000 px.
            var longest = Math.Max(bounds.OutWidth, bounds.OutHeight);
            var sample = 1;
            while (longest / (sample * 2) >= MaxImageSide)
            {
                sample *= 2;
            }
            var options = new BitmapFactory.Options { InSampleSize = sample };
            using var full = BitmapFactory.DecodeByteArray(raw, 0, raw.Length, options);
            if (full is null)
            {
                return null;
            }

            // Exact rescale so the longest side is at most 1280, never enlarging: continuing the
            // example, 1280/2000 = 0.64 turns 2000 into 1280. Each side is kept at least 1 pixel.
            var scale = Math.Min(1d, MaxImageSide / (double)Math.Max(full.Width, full.Height));
            using var scaled = scale < 1
                ? Bitmap.CreateScaledBitmap(full, Math.Max(1, (int)(full.Width * scale)), Math.Max(1, (int)(full.Height * scale)), true)
                : full;
            byte[]? smallest = null;
            // Qualities run from high to low. The first encoding at or under 300 KB is returned at
            // once; otherwise the smallest one is kept.
            foreach (var quality in new[] { 72, 60, 45, 35 })
            {
                using var output = new MemoryStream();
                scaled.Compress(Bitmap.CompressFormat.Jpeg!, quality, output);
                var data = output.ToArray();
                // Output must begin with the JPEG start-of-image bytes FF D8. If it does not, the
                // loop stops and keeps any earlier result.
                if (data.Length <= 2 || data[0] != 0xFF || data[1] != 0xD8)
                {
                    break;
                }
                if (data.Length <= TargetImageBytes)
                {
                    return data; // уже компактно
                }
                if (smallest is null || data.Length < smallest.Length)
                {
                    smallest = data;
                }
            }
            // Null if no valid encoding fits within 2 MB.
            return smallest is not null && smallest.Length <= MaxImageBytes ? smallest : null;
        }
        catch
        {
            return null;
        }
    }
}
