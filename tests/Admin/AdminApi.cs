/*
 * Sends the admin console's requests to the test server. The four verb helpers build a request
 * against the fixture's base address, and each one goes through SendAsync, which adds the key,
 * sends the request and turns the reply body into the requested type or throws. CreatePlanAsync
 * builds on PostAsync to give tests a fresh plan.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Ixroto.Application.Billing;
using Ixroto.Domain.Billing;
using Ixroto.Tests.CentralServer;

namespace Ixroto.Tests.Admin;

/// <summary>
/// The admin console's HTTP calls as its MainWindow makes them: each request carries the
/// X-IXROTO-ADMIN-KEY header, bodies are web JSON, and a failure throws with "status: body".
/// </summary>
public sealed class AdminApi(CentralServerFixture server, string adminKey = CentralServerFixture.AdminKey)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client per AdminApi is reused for every call it makes.
    /// </summary>
    private readonly HttpClient http = new();

    /// <summary>
    /// Leading slashes are trimmed so the path joins BaseAddress directly. With a base ending in
    /// "/", the path "/api/admin/plans" gives base + "api/admin/plans" rather than a double slash.
    /// </summary>
    public Task<T> GetAsync<T>(string path) => SendAsync<T>(new HttpRequestMessage(HttpMethod.Get, server.BaseAddress + path.TrimStart('/')));

    public Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest body) =>
        SendAsync<TResponse>(new HttpRequestMessage(HttpMethod.Post, server.BaseAddress + path.TrimStart('/')) { Content = JsonContent.Create(body, options: JsonOptions) });

    public Task<TResponse> PutAsync<TRequest, TResponse>(string path, TRequest body) =>
        SendAsync<TResponse>(new HttpRequestMessage(HttpMethod.Put, server.BaseAddress + path.TrimStart('/')) { Content = JsonContent.Create(body, options: JsonOptions) });

    public Task DeleteAsync(string path) => SendAsync<object>(new HttpRequestMessage(HttpMethod.Delete, server.BaseAddress + path.TrimStart('/')));

    private async Task<T> SendAsync<T>(HttpRequestMessage request)
    {
        // The request is disposed once its reply is read, so each HttpRequestMessage the helpers
        // build is sent only once.
        using (request)
        {
            request.Headers.Add("X-IXROTO-ADMIN-KEY", adminKey);
            using var response = await http.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();
            // The status code is put first so callers can check it with a prefix, as in "401: ..."
            // for a refused key.
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"{(int)response.StatusCode}: {json}");
            // When T is object, as DeleteAsync and the suspend and reactivate posts ask, the body
            // is not parsed and a new object is returned as the result.
            return typeof(T) == typeof(object) || string.IsNullOrWhiteSpace(json) ? (T)new object() : JsonSerializer.Deserialize<T>(json, JsonOptions)!;
        }
    }

    /// <summary>A monthly plan, created as CreatePlan_Click does.</summary>
    public Task<PlanDto> CreatePlanAsync(decimal amount = 180m) => PostAsync<CreatePlanRequest, PlanDto>("/api/admin/plans",
        new CreatePlanRequest("plan-" + Guid.NewGuid().ToString("N")[..6], "Plan " + Guid.NewGuid().ToString("N")[..4], BillingInterval.Month, amount, "TJS", null, true));
}
