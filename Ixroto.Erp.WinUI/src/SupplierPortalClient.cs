/*
 * Wraps the supplier routes of the central server in typed calls. LoginAsync posts the credentials
 * without a token and keeps the returned access token in the one mutable field. Every later call
 * goes through SendCoreAsync, which attaches that token as a bearer header when one is held, and
 * then through one of the two SendAsync overloads, which check the status with IxrotoHttpErrors
 * and, for typed calls, read the JSON reply. Login must therefore come before any call the server
 * guards, and Logout only drops the token held here.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Ixroto.Application;
using Ixroto.Application.Suppliers;
using Ixroto.Infrastructure.Http;

namespace Ixroto.Erp.WinUI;

/// <summary>
/// Client of the supplier portal: a supplier that is not an Ixroto business signs in by email
/// (POST /api/supplier/auth/login) and then uses the supplier routes under /api/supplier with its
/// own bearer token. A failed call throws CentralSyncException, as HttpCentralSyncClient does.
/// </summary>
internal sealed class SupplierPortalClient
{
    /// <summary>
    /// The paths below are relative, so this HttpClient needs a BaseAddress to resolve them.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Null before login and after Logout; every request reads it, so one instance serves one
    /// supplier session at a time.
    /// </summary>
    private string? _accessToken;

    public SupplierPortalClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<SupplierLoginResult> LoginAsync(SupplierLoginRequest request, CancellationToken ct)
    {
        // Posted straight through the HttpClient rather than SendCoreAsync, so no token held from
        // an earlier session goes out with the login.
        using var response = await _httpClient.PostAsJsonAsync("/api/supplier/auth/login", request, ct);
        await IxrotoHttpErrors.EnsureSuccessAsync(response, "Supplier login", ct);
        var result = await response.Content.ReadFromJsonAsync<SupplierLoginResult>(ct)
            ?? throw new CentralSyncException("Supplier login returned an empty response.");
        // Stored only after the status check and the read succeed; a failed login throws first and
        // leaves any previous token in place.
        _accessToken = result.AccessToken;
        return result;
    }

    /// <summary>
    /// Only clears the token held here; no request is sent to the server.
    /// </summary>
    public void Logout() => _accessToken = null;

    public Task<SupplierProfileDto> UpdateProfileAsync(SupplierProfileUpdateRequest request, CancellationToken ct) =>
        SendAsync<SupplierProfileDto>(HttpMethod.Put, "/api/supplier/profile", request, "Update supplier profile", ct);

    public Task<IReadOnlyList<SupplierCatalogOfferDto>> ListCatalogAsync(CancellationToken ct) =>
        SendAsync<IReadOnlyList<SupplierCatalogOfferDto>>(HttpMethod.Get, "/api/supplier/catalog", null, "List catalog", ct);

    public Task<SupplierCatalogOfferDto> CreateOfferAsync(SupplierCatalogOfferUpsertRequest request, CancellationToken ct) =>
        SendAsync<SupplierCatalogOfferDto>(HttpMethod.Post, "/api/supplier/catalog", request, "Create offer", ct);

    public Task<SupplierCatalogOfferDto> UpdateOfferAsync(Guid offerId, SupplierCatalogOfferUpsertRequest request, CancellationToken ct) =>
        SendAsync<SupplierCatalogOfferDto>(HttpMethod.Put, $"/api/supplier/catalog/{offerId}", request, "Update offer", ct);

    /// <summary>
    /// Awaits the ValueTask overload so that this method can return a plain Task.
    /// </summary>
    public async Task DeleteOfferAsync(Guid offerId, CancellationToken ct) =>
        await SendAsync(HttpMethod.Delete, $"/api/supplier/catalog/{offerId}", "Delete offer", ct);

    public Task<SupplierLinkDto> RedeemInviteAsync(string inviteCode, CancellationToken ct) =>
        SendAsync<SupplierLinkDto>(HttpMethod.Post, "/api/supplier/links", new RedeemSupplierInviteRequest(inviteCode), "Redeem invite", ct);

    public Task<IReadOnlyList<SupplierLinkDto>> ListLinksAsync(CancellationToken ct) =>
        SendAsync<IReadOnlyList<SupplierLinkDto>>(HttpMethod.Get, "/api/supplier/links", null, "List links", ct);

    public ValueTask RevokeLinkAsync(Guid linkId, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, $"/api/supplier/links/{linkId}/revoke", "Revoke link", ct);

    public Task<DistributionOrderDto> CreateOrderAsync(CreateDistributionOrderRequest request, CancellationToken ct) =>
        SendAsync<DistributionOrderDto>(HttpMethod.Post, "/api/supplier/orders", request, "Create order", ct);

    /// <summary>
    /// limit and offset go into the query string as given, with no range check here.
    /// </summary>
    public Task<IReadOnlyList<DistributionOrderDto>> ListOrdersAsync(int limit, int offset, CancellationToken ct) =>
        SendAsync<IReadOnlyList<DistributionOrderDto>>(HttpMethod.Get, $"/api/supplier/orders?limit={limit}&offset={offset}", null, "List orders", ct);

    public ValueTask CancelOrderAsync(Guid orderId, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, $"/api/supplier/orders/{orderId}/cancel", "Cancel order", ct);

    public Task<IReadOnlyList<MarketplaceOrderDto>> ListMarketplaceRequestsAsync(int limit, int offset, CancellationToken ct) =>
        SendAsync<IReadOnlyList<MarketplaceOrderDto>>(HttpMethod.Get, $"/api/supplier/marketplace/requests?limit={limit}&offset={offset}", null, "List requests", ct);

    public Task<MarketplaceBadgeDto> GetMarketplaceRequestsBadgeAsync(CancellationToken ct) =>
        SendAsync<MarketplaceBadgeDto>(HttpMethod.Get, "/api/supplier/marketplace/requests/badge", null, "Get requests badge", ct);

    /// <summary>
    /// Sends a POST with no content, because SendCoreAsync adds a body only when one is given.
    /// </summary>
    public Task<MarketplaceOrderDto> ConfirmMarketplaceRequestAsync(Guid orderId, CancellationToken ct) =>
        SendAsync<MarketplaceOrderDto>(HttpMethod.Post, $"/api/supplier/marketplace/requests/{orderId}/confirm", null, "Confirm request", ct);

    public Task<MarketplaceOrderDto> DeclineMarketplaceRequestAsync(Guid orderId, DeclineMarketplaceOrderRequest request, CancellationToken ct) =>
        SendAsync<MarketplaceOrderDto>(HttpMethod.Post, $"/api/supplier/marketplace/requests/{orderId}/decline", request, "Decline request", ct);

    /// <summary>
    /// A reply whose JSON is null throws; with action "List catalog" the message is "List catalog
    /// returned an empty response.". The response is disposed once the body has been read.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string action, CancellationToken ct)
    {
        using var response = await SendCoreAsync(method, path, body, ct);
        await IxrotoHttpErrors.EnsureSuccessAsync(response, action, ct);
        return await response.Content.ReadFromJsonAsync<T>(ct)
            ?? throw new CentralSyncException($"{action} returned an empty response.");
    }

    /// <summary>
    /// For calls whose reply body is not needed: only the status is checked, and the response is
    /// disposed.
    /// </summary>
    private async ValueTask SendAsync(HttpMethod method, string path, string action, CancellationToken ct)
    {
        using var response = await SendCoreAsync(method, path, null, ct);
        await IxrotoHttpErrors.EnsureSuccessAsync(response, action, ct);
    }

    private Task<HttpResponseMessage> SendCoreAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        var request = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            // The body is serialized by its runtime type.
            request.Content = JsonContent.Create(body, body.GetType());
        }

        // The header is set on this request message, not on the HttpClient's default headers, so
        // other users of the same HttpClient never receive this token; a null or blank token sends
        // no Authorization header.
        if (!string.IsNullOrWhiteSpace(_accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        }

        return _httpClient.SendAsync(request, ct);
    }
}
