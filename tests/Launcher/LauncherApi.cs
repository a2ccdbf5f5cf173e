using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Ixroto.Application.Billing;
using Ixroto.Domain.Billing;
using Ixroto.Tests.CentralServer;

namespace Ixroto.Tests.Launcher;

/// <summary>
/// The launcher's HTTP calls as its MainWindow makes them: the same routes and DTOs, web JSON, and
/// the owner's bearer token once signed in.
/// </summary>
public sealed class LauncherApi(CentralServerFixture server)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http = new() { BaseAddress = server.BaseAddress };

    public void SetAccessToken(string? token) =>
        http.DefaultRequestHeaders.Authorization = token is null ? null : new AuthenticationHeaderValue("Bearer", token);

    public Task<HttpResponseMessage> GetAsync(string path) => http.GetAsync(path);

    public Task<HttpResponseMessage> PostAsync<TRequest>(string path, TRequest request) => http.PostAsJsonAsync(path, request, JsonOptions);

    public static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
        return JsonSerializer.Deserialize<T>(body, JsonOptions)!;
    }

    /// <summary>Registers a new business as RegisterTrial_Click does and keeps its owner's token.</summary>
    public async Task<(RegisterBusinessRequest Request, RegisterBusinessResult Result)> RegisterAsync()
    {
        var request = new RegisterBusinessRequest("Pharmacy " + Guid.NewGuid().ToString("N")[..6], "Owner", $"owner-{Guid.NewGuid():N}@mail.test",
            "owner-pass", "PC-1", "device-1", "fp-1");
        var result = await ReadAsync<RegisterBusinessResult>(await PostAsync("/api/launcher/register", request));
        SetAccessToken(result.AccessToken);
        return (request, result);
    }

    /// <summary>A plan put straight into the server's state (AdminTests publish plans through the admin route).</summary>
    public PlanDto AddPlan(bool isActive = true)
    {
        var plan = new PlanDto(Guid.NewGuid(), "plan-" + Guid.NewGuid().ToString("N")[..6], "Plan " + Guid.NewGuid().ToString("N")[..4],
            BillingInterval.Monthly, 180m, "TJS", isActive);
        lock (server.State) server.State.Plans[plan.Id] = plan;
        return plan;
    }
}
