/*
 * Client for the warehouse transfer-task queue: listing, the badge counters, each status
 * transition, line picking, and photo upload and download. Transitions go through PostAsync, which
 * turns every outcome into a (task, error) pair. Line and photo calls return only an error string,
 * or null on success. ReadErrorAsync is the single place where a failed response becomes a
 * user-facing message, and it is used by every path that reports errors.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Ixroto.Owner.Android
{
    /// <summary>
    /// Wrapper for /api/erp/transfer-tasks/* — the shared warehouse queue. Methods
    /// throw nothing on HTTP errors; they return null + the human-readable message so the caller
    /// can show it to the user.
    /// </summary>
    public sealed class TransferTaskService
    {
        private readonly ApiClient api;

        /// <summary>5 MB upper bound for a photo upload.</summary>
        public const int MaxPhotoBytes = 5 * 1024 * 1024;

        public TransferTaskService(ApiClient api)
        {
            this.api = api;
        }

        public async Task<List<TransferTaskRow>> ListAsync(string? statusFilter = null)
        {
            // A blank filter lists all tasks. A filter value is URL-escaped, so values with spaces
            // or & stay a single query parameter.
            var path = string.IsNullOrWhiteSpace(statusFilter)
                ? "/api/erp/transfer-tasks"
                : $"/api/erp/transfer-tasks?status={Uri.EscapeDataString(statusFilter)}";
            // A null result from GetAsync becomes an empty list, so callers never need a null
            // check here.
            return await api.GetAsync<List<TransferTaskRow>>(path) ?? new List<TransferTaskRow>();
        }

        public Task<TransferTaskRow?> GetAsync(Guid taskId)
            => api.GetAsync<TransferTaskRow>($"/api/erp/transfer-tasks/{taskId}");

        public Task<TransferTaskBadge?> GetBadgeAsync()
            => api.GetAsync<TransferTaskBadge>("/api/erp/transfer-tasks/badge");

        public Task<(TransferTaskRow? task, string? error)> CreateAsync(TransferTaskCreateRequest request)
            => PostAsync("/api/erp/transfer-tasks", request);

        /// <summary>
        /// The (object?)null cast fixes TReq to object. A bare null literal would give the generic
        /// PostAsync no type to infer.
        /// </summary>
        public Task<(TransferTaskRow? task, string? error)> ApproveAsync(Guid taskId)
            => PostAsync($"/api/erp/transfer-tasks/{taskId}/approve", (object?)null);

        public Task<(TransferTaskRow? task, string? error)> DeclineAsync(Guid taskId, string? reason)
            => PostAsync($"/api/erp/transfer-tasks/{taskId}/decline", new TransferTaskDeclineRequest(reason));

        public Task<(TransferTaskRow? task, string? error)> StartPickingAsync(Guid taskId)
            => PostAsync($"/api/erp/transfer-tasks/{taskId}/start-picking", (object?)null);

        /// <summary>
        /// Returns null on success, the server's message on a non-success status, or a
        /// connection-failure message with Formats.Friendly's text if sending throws.
        /// </summary>
        public async Task<string?> SetLinePickedAsync(Guid taskId, Guid lineId, decimal picked)
        {
            try
            {
                using var request = api.AuthorizedRequest(HttpMethod.Put, $"/api/erp/transfer-tasks/{taskId}/lines/{lineId}");
                request.Content = JsonContent.Create(new TransferTaskSetPickedRequest(picked), options: ApiClient.JsonOptions);
                using var response = await ApiClient.Http.SendAsync(request);
                return response.IsSuccessStatusCode ? null : await ReadErrorAsync(response);
            }
            catch (Exception ex)
            {
                return "Нет связи: " + Formats.Friendly(ex);
            }
        }

        public Task<(TransferTaskRow? task, string? error)> ReadyAsync(Guid taskId)
            => PostAsync($"/api/erp/transfer-tasks/{taskId}/ready", (object?)null);

        public Task<(TransferTaskRow? task, string? error)> TakeAsync(Guid taskId)
            => PostAsync($"/api/erp/transfer-tasks/{taskId}/take", (object?)null);

        public Task<(TransferTaskRow? task, string? error)> DeliveredAsync(Guid taskId)
            => PostAsync($"/api/erp/transfer-tasks/{taskId}/delivered", (object?)null);

        public Task<(TransferTaskRow? task, string? error)> CancelAsync(Guid taskId)
            => PostAsync($"/api/erp/transfer-tasks/{taskId}/cancel", (object?)null);

        /// <summary>Raw JPEG upload. Returns null on success, a human message on failure. Large frames use <see cref="ApiClient.UploadTimeout"/>.</summary>
        public async Task<string?> UploadPhotoAsync(Guid taskId, string kind, byte[] jpegBytes)
        {
            // An oversized photo is rejected locally with a retake message, and nothing is sent.
            if (jpegBytes.Length > MaxPhotoBytes)
                return "Фото получилось больше 5 МБ — попробуйте снять ещё раз.";

            try
            {
                using var request = api.AuthorizedRequest(HttpMethod.Post, $"/api/erp/transfer-tasks/{taskId}/photos?kind={kind}");
                request.Content = new ByteArrayContent(jpegBytes);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                // Photo uploads carry ApiClient.UploadTimeout under
                // ApiResilienceHandler.TimeoutOption in the request options instead of the regular
                // per-request limit.
                request.Options.Set(ApiResilienceHandler.TimeoutOption, ApiClient.UploadTimeout);
                using var response = await ApiClient.Http.SendAsync(request);
                return response.IsSuccessStatusCode ? null : await ReadErrorAsync(response);
            }
            catch (Exception ex)
            {
                return "Нет связи: " + Formats.Friendly(ex);
            }
        }

        /// <summary>
        /// Returns the raw bytes, or null for a non-success status or any exception. Callers cannot
        /// tell a missing photo from a network failure.
        /// </summary>
        public async Task<byte[]?> GetPhotoAsync(Guid taskId, Guid photoId)
        {
            try
            {
                using var request = api.AuthorizedRequest(HttpMethod.Get, $"/api/erp/transfer-tasks/{taskId}/photos/{photoId}");
                using var response = await ApiClient.Http.SendAsync(request);
                return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A success status with a body that fails to deserialize throws inside the try, so it is
        /// reported as a connection-failure message rather than as a server error.
        /// </summary>
        private async Task<(TransferTaskRow? task, string? error)> PostAsync<TReq>(string path, TReq? request)
        {
            try
            {
                using var response = await api.PostAsJsonRawAsync(path, request);
                if (!response.IsSuccessStatusCode)
                {
                    var message = await ReadErrorAsync(response);
                    return (null, message);
                }
                var task = await response.Content.ReadFromJsonAsync<TransferTaskRow>(ApiClient.JsonOptions);
                return (task, null);
            }
            catch (Exception ex)
            {
                return (null, "Нет связи: " + Formats.Friendly(ex));
            }
        }

        /// <summary>
        /// Shows the root "message" string when the body is a JSON object that has one. A non-JSON
        /// body, a non-object root, a non-string or blank message all fall back, and the resulting
        /// exceptions are swallowed. For a 409 with a plain-text body, the fallback text ends with
        /// "(HTTP 409)."
        /// </summary>
        private static async Task<string> ReadErrorAsync(HttpResponseMessage response)
        {
            try
            {
                var json = await response.Content.ReadAsStringAsync();
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("message", out var m) && !string.IsNullOrWhiteSpace(m.GetString()))
                    return m.GetString()!;
            }
            catch { }
            return $"Не выполнено (HTTP {(int)response.StatusCode}).";
        }
    }
}
