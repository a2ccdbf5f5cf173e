/*
 * Implements ICentralSyncClient as an HTTP client for a central server's JSON API, addressed by
 * relative paths. LoginAsync or LoginErpAsync stores a bearer token in one mutable field, and
 * every other call attaches that token to its own request message through SendAuthorizedAsync or
 * an equivalent hand-built request. Each method sends one request and checks the status, either
 * inline by throwing CentralSyncException with the numeric code and reason phrase, or through
 * EnsureSuccessAsync. It then deserializes the JSON body while the response is still undisposed. A
 * missing list body becomes an empty array and a missing single object throws, except where a
 * method handles it differently. Catalog search, catalog submit and both camera pushes swallow
 * every failure and return an empty result instead.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Ixroto.Application;
using Ixroto.Application.AiOnboarding;
using Ixroto.Application.Catalog;
using Ixroto.Application.Chat;
using Ixroto.Application.Erp;
using Ixroto.Application.Suppliers;
using Ixroto.Application.Mobile;
using Ixroto.Application.Sessions;

namespace Ixroto.Infrastructure.Http;

/// <summary>
/// Holds one HttpClient and at most one bearer token. Because the token lives on this instance,
/// every caller sharing the instance shares one login, and whichever login ran last decides the
/// identity sent on later calls.
/// </summary>
public sealed class HttpCentralSyncClient : ICentralSyncClient
{
    /// <summary>
    /// Every path used here is relative, such as /api/users. These paths resolve against this
    /// client's BaseAddress, so one must be set before any call; HttpClient rejects a relative
    /// request URI when no base address exists.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Null until a login succeeds, and null again after ClearAuth. Each place that attaches the
    /// header first checks IsNullOrWhiteSpace, so a blank token sends no Authorization header at
    /// all.
    /// </summary>
    private string? _accessToken;

    /// <summary>
    /// The HttpClient comes from the caller and is never disposed or reconfigured here. This class
    /// relies on the client's base address and timeout as the caller set them.
    /// </summary>
    public HttpCentralSyncClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// True only for a non-blank token. A login whose result carries a null or whitespace
    /// AccessToken still overwrites the field, which leaves this false even though the login call
    /// itself succeeded.
    /// </summary>
    public bool IsAuthenticated => !string.IsNullOrWhiteSpace(_accessToken);

    /// <summary>
    /// Drops the stored token and also nulls the client's default Authorization header, so later
    /// requests carry no bearer from either source. It sends nothing to the server. PushLogoutAsync
    /// only attaches the bearer while a token is stored, so running it after this method sends the
    /// logout without one.
    /// </summary>
    public void ClearAuth()
    {
        _accessToken = null;
        _httpClient.DefaultRequestHeaders.Authorization = null;
    }

    public string BaseAddressText =>
        _httpClient.BaseAddress?.ToString().TrimEnd('/') ?? "не задан";

    /// <summary>
    /// Posts the credentials with PostAsJsonAsync directly rather than through SendAuthorizedAsync,
    /// so no bearer header goes out even if an older token is still stored. A non-success status
    /// throws before _accessToken is touched, which leaves any previous token in place.
    /// </summary>
    public async Task<LoginResult> LoginAsync(LoginRequest request, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync("/api/auth/login", request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new CentralSyncException($"Login sync failed: {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        // A body consisting of the JSON literal null deserializes to null and becomes an
        // exception, so a caller never receives a null LoginResult.
        var result = await response.Content.ReadFromJsonAsync<LoginResult>(cancellationToken)
            ?? throw new CentralSyncException("Login sync returned an empty response.");
        // The new token replaces the old one only after both the status check and deserialization
        // have passed; from here on, every authorized call sends it.
        _accessToken = result.AccessToken;
        return result;
    }

    /// <summary>
    /// Follows the same flow as LoginAsync on the ERP login route, with its own request type but
    /// the same LoginResult shape. Both logins write the one shared token field, so the most recent
    /// call wins.
    /// </summary>
    public async Task<LoginResult> LoginErpAsync(ErpLoginRequest request, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync("/api/erp/auth/login", request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new CentralSyncException($"ERP login failed: {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        var result = await response.Content.ReadFromJsonAsync<LoginResult>(cancellationToken)
            ?? throw new CentralSyncException("ERP login returned an empty response.");
        _accessToken = result.AccessToken;
        return result;
    }

    /// <summary>
    /// Reports an HTTP failure as a value instead of throwing. A non-success status or a null body
    /// yields a SyncPushResult with Accepted false, no rejected ids and one message, stamped with
    /// the local UTC time. Exceptions from the send itself, such as network errors or cancellation,
    /// still propagate, and the stored token is kept.
    /// </summary>
    public async Task<SyncPushResult> PushLogoutAsync(SyncPushRequest request, CancellationToken cancellationToken)
    {
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/sync/logout")
        {
            Content = JsonContent.Create(request)
        };
        // The bearer is set on this one message rather than on DefaultRequestHeaders, so the
        // shared HttpClient's headers stay untouched by this call.
        if (!string.IsNullOrWhiteSpace(_accessToken))
        {
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        }

        using var response = await _httpClient.SendAsync(httpRequest, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // Example: a 401 response with reason phrase Unauthorized yields Messages containing
            // "Logout sync failed: 401 Unauthorized" and Accepted false.
            return new SyncPushResult(
                Accepted: false,
                ProcessedAt: DateTimeOffset.UtcNow,
                RejectedEventIds: [],
                Messages: [$"Logout sync failed: {(int)response.StatusCode} {response.ReasonPhrase}"]);
        }

        return await response.Content.ReadFromJsonAsync<SyncPushResult>(cancellationToken)
            ?? new SyncPushResult(false, DateTimeOffset.UtcNow, [], ["Logout sync returned an empty response."]);
    }

    /// <summary>
    /// Session start, heartbeat and end each post JSON through SendAuthorizedAsync and throw
    /// CentralSyncException carrying the numeric status and reason phrase on failure. The using
    /// declaration keeps the response alive until the body is read at the end of the method, which
    /// is required because reading after disposal fails.
    /// </summary>
    public async Task<StartCashierSessionResult> StartSessionAsync(
        StartCashierSessionRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAuthorizedAsync(HttpMethod.Post, "/api/sessions/start", request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new CentralSyncException($"Start session failed: {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        // A null body throws rather than returning null, so callers can rely on a
        // StartCashierSessionResult being present whenever no exception was raised.
        return await response.Content.ReadFromJsonAsync<StartCashierSessionResult>(cancellationToken)
            ?? throw new CentralSyncException("Start session returned an empty response.");
    }

    /// <summary>
    /// Returns the session as the server now reports it. A failed beat throws instead of returning
    /// the caller's previous copy, so the caller must decide whether a missed heartbeat ends its
    /// loop.
    /// </summary>
    public async Task<CashierSessionDto> HeartbeatSessionAsync(
        CashierSessionHeartbeatRequest request,
        CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(HttpMethod.Post, "/api/sessions/heartbeat", request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new CentralSyncException($"Session heartbeat failed: {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        return await response.Content.ReadFromJsonAsync<CashierSessionDto>(cancellationToken)
               ?? throw new CentralSyncException("Session heartbeat returned an empty response.");
    }

    /// <summary>
    /// Returns the server's final state of the session. As with start and heartbeat, both a failed
    /// status and a null body throw CentralSyncException.
    /// </summary>
    public async Task<CashierSessionDto> EndSessionAsync(
        EndCashierSessionRequest request,
        CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(HttpMethod.Post, "/api/sessions/end", request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new CentralSyncException($"End session failed: {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        return await response.Content.ReadFromJsonAsync<CashierSessionDto>(cancellationToken)
               ?? throw new CentralSyncException("End session returned an empty response.");
    }

    /// <summary>
    /// The Guid is formatted in its default hyphenated form, which needs no URL escaping. A
    /// successful response with a null body yields an empty list, not an error; only single-object
    /// reads treat a missing body as a failure.
    /// </summary>
    public async Task<IReadOnlyList<UserManagementDto>> GetUsersAsync(
        Guid storeId,
        CancellationToken cancellationToken)
    {
        // The explicit object? type argument is needed because a bare null gives the compiler
        // nothing to infer TRequest from. With a null request, the helper attaches no body.
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get,
            $"/api/users?storeId={storeId}",
            null,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new CentralSyncException($"Get users failed: {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<UserManagementDto>>(cancellationToken)
               ?? Array.Empty<UserManagementDto>();
    }

    /// <summary>
    /// From this method on, status checks go through EnsureSuccessAsync rather than an inline
    /// CentralSyncException, so the failure format is whatever IxrotoHttpErrors produces for the
    /// action label "Create user".
    /// </summary>
    public async Task<UserManagementDto> CreateUserAsync(CreateStoreUserRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(HttpMethod.Post, "/api/users", request, cancellationToken);
        await EnsureSuccessAsync(response, "Create user", cancellationToken);

        return await response.Content.ReadFromJsonAsync<UserManagementDto>(cancellationToken)
               ?? throw new CentralSyncException("Create user returned an empty response.");
    }

    /// <summary>
    /// Sends a PUT to /api/users/{userId}. UpdateEmployeeAsync sends the same
    /// UpdateStoreUserRequest type to the mobile users route instead, and the two must not be mixed
    /// up when changing either path.
    /// </summary>
    public async Task<UserManagementDto> UpdateUserAsync(
        Guid userId,
        UpdateStoreUserRequest request,
        CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Put,
            $"/api/users/{userId}",
            request,
            cancellationToken);
        await EnsureSuccessAsync(response, "Update user", cancellationToken);

        return await response.Content.ReadFromJsonAsync<UserManagementDto>(cancellationToken)
               ?? throw new CentralSyncException("Update user returned an empty response.");
    }

    /// <summary>
    /// days is placed in the query without any range check. For example, store S with days 7 gives
    /// /api/cashier-sessions?storeId=S&amp;days=7; zero or negative values are passed on for the
    /// server to interpret.
    /// </summary>
    public async Task<IReadOnlyList<CashierSessionDto>> GetCashierSessionsAsync(
        Guid storeId,
        int days,
        CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get,
            $"/api/cashier-sessions?storeId={storeId}&days={days}",
            null,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new CentralSyncException($"Get cashier sessions failed: {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<CashierSessionDto>>(cancellationToken)
               ?? Array.Empty<CashierSessionDto>();
    }

    /// <summary>
    /// Uses the same store-and-days query shape and inline failure as GetCashierSessionsAsync, but
    /// reads a list of CashierAnalyticsDto; a null body becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<CashierAnalyticsDto>> GetCashierAnalyticsAsync(
        Guid storeId,
        int days,
        CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get,
            $"/api/analytics/cashiers?storeId={storeId}&days={days}",
            null,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new CentralSyncException($"Get cashier analytics failed: {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<CashierAnalyticsDto>>(cancellationToken)
               ?? Array.Empty<CashierAnalyticsDto>();
    }

    /// <summary>
    /// Uses the same query pattern as the two previous analytics reads, against the
    /// special-operations route. Here too an empty list can mean either no data or a null body.
    /// </summary>
    public async Task<IReadOnlyList<SpecialOperationDto>> GetSpecialOperationsAsync(
        Guid storeId,
        int days,
        CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get,
            $"/api/analytics/special-operations?storeId={storeId}&days={days}",
            null,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new CentralSyncException($"Get special operations failed: {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<SpecialOperationDto>>(cancellationToken)
               ?? Array.Empty<SpecialOperationDto>();
    }

    /// <summary>
    /// Reads plan limits with the same per-request bearer header as the other reads. A
    /// non-success status is reported through EnsureSuccessAsync like the other head-office calls.
    /// </summary>
    public async Task<IReadOnlyList<PlanLimitDto>> GetPlanLimitsAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get,
            "/api/erp/plan-limits",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, "Get plan limits", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<PlanLimitDto>>(cancellationToken)
               ?? Array.Empty<PlanLimitDto>();
    }

    /// <summary>
    /// Reads a single dashboard object, so a null body throws instead of falling back to a default,
    /// unlike the list reads around it.
    /// </summary>
    public async Task<ErpDashboardSummaryDto> GetErpDashboardAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get,
            "/api/erp/dashboard/summary",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, "Get ERP dashboard", cancellationToken);

        return await response.Content.ReadFromJsonAsync<ErpDashboardSummaryDto>(cancellationToken)
               ?? throw new CentralSyncException("Get ERP dashboard returned an empty response.");
    }

    /// <summary>
    /// Regions, cities and pharmacies each pair a GET that lists items with a POST that creates one
    /// on the same path. Lists fall back to an empty array, and created items must come back
    /// non-null.
    /// </summary>
    public async Task<IReadOnlyList<RegionDto>> GetRegionsAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get,
            "/api/erp/regions",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, "Get regions", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<RegionDto>>(cancellationToken)
               ?? Array.Empty<RegionDto>();
    }

    /// <summary>
    /// Posts the JSON request through SendAuthorizedAsync and returns the region as the server
    /// stored it, so any server-assigned fields come from that response, not from the request.
    /// </summary>
    public async Task<RegionDto> CreateRegionAsync(CreateRegionRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(HttpMethod.Post, "/api/erp/regions", request, cancellationToken);
        await EnsureSuccessAsync(response, "Create region", cancellationToken);

        return await response.Content.ReadFromJsonAsync<RegionDto>(cancellationToken)
               ?? throw new CentralSyncException("Create region returned an empty response.");
    }

    public async Task<IReadOnlyList<CityDto>> GetCitiesAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get,
            "/api/erp/cities",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, "Get cities", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<CityDto>>(cancellationToken)
               ?? Array.Empty<CityDto>();
    }

    /// <summary>
    /// Creates a city with the same POST-and-echo flow as CreateRegionAsync. Any checks on the
    /// request data are left to the server.
    /// </summary>
    public async Task<CityDto> CreateCityAsync(CreateCityRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(HttpMethod.Post, "/api/erp/cities", request, cancellationToken);
        await EnsureSuccessAsync(response, "Create city", cancellationToken);

        return await response.Content.ReadFromJsonAsync<CityDto>(cancellationToken)
               ?? throw new CentralSyncException("Create city returned an empty response.");
    }

    public async Task<IReadOnlyList<PharmacyDto>> GetPharmaciesAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get,
            "/api/erp/pharmacies",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, "Get pharmacies", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<PharmacyDto>>(cancellationToken)
               ?? Array.Empty<PharmacyDto>();
    }

    /// <summary>
    /// Creates a pharmacy with the same flow; the returned PharmacyDto is the value to keep, since
    /// the request type does not carry the resulting state.
    /// </summary>
    public async Task<PharmacyDto> CreatePharmacyAsync(CreatePharmacyRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(HttpMethod.Post, "/api/erp/pharmacies", request, cancellationToken);
        await EnsureSuccessAsync(response, "Create pharmacy", cancellationToken);

        return await response.Content.ReadFromJsonAsync<PharmacyDto>(cancellationToken)
               ?? throw new CentralSyncException("Create pharmacy returned an empty response.");
    }

    /// <summary>
    /// Sends a PUT to the pharmacy's state subresource, with the store id in the path and the new
    /// state in the JSON body. The updated pharmacy comes back and must be non-null.
    /// </summary>
    public async Task<PharmacyDto> SetPharmacyStateAsync(
        Guid storeId, SetPharmacyStateRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Put, $"/api/erp/pharmacies/{storeId}/state", request, cancellationToken);
        await EnsureSuccessAsync(response, "Set pharmacy state", cancellationToken);

        return await response.Content.ReadFromJsonAsync<PharmacyDto>(cancellationToken)
               ?? throw new CentralSyncException("Set pharmacy state returned an empty response.");
    }

    /// <summary>
    /// The GET and the POST in UpdateSyncHealthAsync share one path, so only the HTTP method
    /// decides whether the server reads or updates sync health.
    /// </summary>
    public async Task<IReadOnlyList<SyncHealthDto>> GetSyncHealthAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, "/api/erp/sync-health", null, cancellationToken);
        await EnsureSuccessAsync(response, "Get sync health", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<SyncHealthDto>>(cancellationToken)
               ?? Array.Empty<SyncHealthDto>();
    }

    /// <summary>
    /// Posts one health update and returns the resulting SyncHealthDto. A null body throws, so the
    /// caller never has to handle a missing update result.
    /// </summary>
    public async Task<SyncHealthDto> UpdateSyncHealthAsync(
        UpdateSyncHealthRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, "/api/erp/sync-health", request, cancellationToken);
        await EnsureSuccessAsync(response, "Update sync health", cancellationToken);

        return await response.Content.ReadFromJsonAsync<SyncHealthDto>(cancellationToken)
               ?? throw new CentralSyncException("Update sync health returned an empty response.");
    }

    /// <summary>
    /// Lists transfers. Transfers and transfer tasks live on separate routes, and the methods below
    /// each act on only one of the two.
    /// </summary>
    public async Task<IReadOnlyList<TransferDto>> GetTransfersAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, "/api/erp/transfers", null, cancellationToken);
        await EnsureSuccessAsync(response, "Get transfers", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<TransferDto>>(cancellationToken)
               ?? Array.Empty<TransferDto>();
    }

    public async Task<TransferDto> CreateTransferAsync(
        CreateTransferRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, "/api/erp/transfers", request, cancellationToken);
        await EnsureSuccessAsync(response, "Create transfer", cancellationToken);

        return await response.Content.ReadFromJsonAsync<TransferDto>(cancellationToken)
               ?? throw new CentralSyncException("Create transfer returned an empty response.");
    }

    /// <summary>
    /// Resolving posts an AcceptTransferRequest to the transfer's resolve subpath. The transfer id
    /// in the path selects the record, and the returned TransferDto reflects the outcome.
    /// </summary>
    public async Task<TransferDto> ResolveTransferAsync(
        Guid transferId, AcceptTransferRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, $"/api/erp/transfers/{transferId}/resolve", request, cancellationToken);
        await EnsureSuccessAsync(response, "Resolve transfer", cancellationToken);

        return await response.Content.ReadFromJsonAsync<TransferDto>(cancellationToken)
               ?? throw new CentralSyncException("Resolve transfer returned an empty response.");
    }

    public async Task<IReadOnlyList<TransferTaskDto>> GetTransferTasksAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, "/api/erp/transfer-tasks", null, cancellationToken);
        await EnsureSuccessAsync(response, "Get transfer tasks", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<TransferTaskDto>>(cancellationToken)
               ?? Array.Empty<TransferTaskDto>();
    }

    /// <summary>
    /// When the body is null, returns a badge whose five counts are all zero instead of throwing,
    /// so a badge display can always show numbers. A failed status still goes through
    /// EnsureSuccessAsync.
    /// </summary>
    public async Task<TransferTaskBadgeDto> GetTransferTaskBadgeAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, "/api/erp/transfer-tasks/badge", null, cancellationToken);
        await EnsureSuccessAsync(response, "Transfer task badge", cancellationToken);

        return await response.Content.ReadFromJsonAsync<TransferTaskBadgeDto>(cancellationToken)
               ?? new TransferTaskBadgeDto(0, 0, 0, 0, 0);
    }

    /// <summary>
    /// Creates a transfer task from a JSON request, and the server's TransferTaskDto is returned.
    /// The lifecycle calls below then address the task by its id.
    /// </summary>
    public async Task<TransferTaskDto> CreateTransferTaskAsync(
        CreateTransferTaskRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, "/api/erp/transfer-tasks", request, cancellationToken);
        await EnsureSuccessAsync(response, "Create transfer task", cancellationToken);

        return await response.Content.ReadFromJsonAsync<TransferTaskDto>(cancellationToken)
               ?? throw new CentralSyncException("Create transfer task returned an empty response.");
    }

    /// <summary>
    /// Posts with no body: the null request means SendAuthorizedAsync sets no Content, so the
    /// request also carries no Content-Type. The task id in the path is the only input.
    /// </summary>
    public async Task<TransferTaskDto> ApproveTransferTaskAsync(Guid taskId, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Post, $"/api/erp/transfer-tasks/{taskId}/approve", null, cancellationToken);
        await EnsureSuccessAsync(response, "Approve transfer task", cancellationToken);

        return await response.Content.ReadFromJsonAsync<TransferTaskDto>(cancellationToken)
               ?? throw new CentralSyncException("Approve transfer task returned an empty response.");
    }

    /// <summary>
    /// Unlike approve, decline carries a JSON body, the DeclineTransferTaskRequest, posted to the
    /// task's decline subpath.
    /// </summary>
    public async Task<TransferTaskDto> DeclineTransferTaskAsync(
        Guid taskId, DeclineTransferTaskRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, $"/api/erp/transfer-tasks/{taskId}/decline", request, cancellationToken);
        await EnsureSuccessAsync(response, "Decline transfer task", cancellationToken);

        return await response.Content.ReadFromJsonAsync<TransferTaskDto>(cancellationToken)
               ?? throw new CentralSyncException("Decline transfer task returned an empty response.");
    }

    /// <summary>
    /// Start picking, ready and cancel, like approve, are bodiless POSTs to a subpath of the task.
    /// Each returns the task's new state, and each throws if the body is null.
    /// </summary>
    public async Task<TransferTaskDto> StartPickingTransferTaskAsync(
        Guid taskId, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Post, $"/api/erp/transfer-tasks/{taskId}/start-picking", null, cancellationToken);
        await EnsureSuccessAsync(response, "Start picking", cancellationToken);

        return await response.Content.ReadFromJsonAsync<TransferTaskDto>(cancellationToken)
               ?? throw new CentralSyncException("Start picking returned an empty response.");
    }

    /// <summary>
    /// Sends a PUT to one line of one task and checks only the status; any response body is
    /// disposed unread, so the caller must reload the task to see its updated lines.
    /// </summary>
    public async Task SetTransferTaskLinePickedAsync(
        Guid taskId, Guid lineId, SetPickedLineRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Put, $"/api/erp/transfer-tasks/{taskId}/lines/{lineId}", request, cancellationToken);
        await EnsureSuccessAsync(response, "Set picked line", cancellationToken);
    }

    /// <summary>
    /// Marks the task ready with a bodiless POST and returns the updated task, following the same
    /// pattern as start picking.
    /// </summary>
    public async Task<TransferTaskDto> ReadyTransferTaskAsync(Guid taskId, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Post, $"/api/erp/transfer-tasks/{taskId}/ready", null, cancellationToken);
        await EnsureSuccessAsync(response, "Ready transfer task", cancellationToken);

        return await response.Content.ReadFromJsonAsync<TransferTaskDto>(cancellationToken)
               ?? throw new CentralSyncException("Ready transfer task returned an empty response.");
    }

    /// <summary>
    /// Cancels the task with a bodiless POST; the returned TransferTaskDto is the server's view
    /// after cancellation.
    /// </summary>
    public async Task<TransferTaskDto> CancelTransferTaskAsync(Guid taskId, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Post, $"/api/erp/transfer-tasks/{taskId}/cancel", null, cancellationToken);
        await EnsureSuccessAsync(response, "Cancel transfer task", cancellationToken);

        return await response.Content.ReadFromJsonAsync<TransferTaskDto>(cancellationToken)
               ?? throw new CentralSyncException("Cancel transfer task returned an empty response.");
    }

    /// <summary>
    /// Builds its request by hand because the body is raw JPEG bytes typed image/jpeg, which the
    /// JSON-only SendAuthorizedAsync cannot send. The kind value becomes the kind query parameter,
    /// and the bearer is attached exactly as the helper does it.
    /// </summary>
    public async Task UploadTransferTaskPhotoAsync(
        Guid taskId, string kind, byte[] jpeg, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"/api/erp/transfer-tasks/{taskId}/photos?kind={kind}");
        var content = new ByteArrayContent(jpeg);
        content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        request.Content = content;

        if (!string.IsNullOrWhiteSpace(_accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        }

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, "Upload proof photo", cancellationToken);
    }

    /// <summary>
    /// Any non-success status, including 404 or 401, returns null rather than throwing, so a caller
    /// cannot tell a missing photo from a refused request. Transport failures still throw.
    /// </summary>
    public async Task<byte[]?> GetTransferTaskPhotoAsync(
        Guid taskId, Guid photoId, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get,
            $"/api/erp/transfer-tasks/{taskId}/photos/{photoId}",
            null,
            cancellationToken);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadAsByteArrayAsync(cancellationToken)
            : null;
    }

    /// <summary>
    /// Reads feature flags for every manager in one list. A null body gives an empty list, which a
    /// caller can read as no managers.
    /// </summary>
    public async Task<IReadOnlyList<ManagerFeaturesDto>> GetManagerFeaturesAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, "/api/erp/staff/manager-features", null, cancellationToken);
        await EnsureSuccessAsync(response, "Manager features", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<ManagerFeaturesDto>>(cancellationToken)
               ?? Array.Empty<ManagerFeaturesDto>();
    }

    /// <summary>
    /// Sends a PUT of one user's feature settings and checks only the status; it returns nothing,
    /// so a caller that needs the new state must call GetManagerFeaturesAsync again.
    /// </summary>
    public async Task SetManagerFeaturesAsync(
        Guid userId, UpdateManagerFeaturesRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Put, $"/api/erp/staff/manager-features/{userId}", request, cancellationToken);
        await EnsureSuccessAsync(response, "Set manager features", cancellationToken);
    }

    /// <summary>
    /// Thresholds use a list-plus-upsert pair on one path. There is no separate update route, so
    /// the server must decide from the request whether to insert or replace.
    /// </summary>
    public async Task<IReadOnlyList<StockThresholdDto>> GetThresholdsAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, "/api/erp/thresholds", null, cancellationToken);
        await EnsureSuccessAsync(response, "Get thresholds", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<StockThresholdDto>>(cancellationToken)
               ?? Array.Empty<StockThresholdDto>();
    }

    /// <summary>
    /// Posts the threshold and returns the stored StockThresholdDto, which must be non-null.
    /// </summary>
    public async Task<StockThresholdDto> UpsertThresholdAsync(
        UpsertStockThresholdRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, "/api/erp/thresholds", request, cancellationToken);
        await EnsureSuccessAsync(response, "Upsert threshold", cancellationToken);

        return await response.Content.ReadFromJsonAsync<StockThresholdDto>(cancellationToken)
               ?? throw new CentralSyncException("Upsert threshold returned an empty response.");
    }

    /// <summary>
    /// A null, empty or whitespace query returns an empty list without sending any request. Every
    /// other failure also returns an empty list, whether it is a bad status, a null body, a network
    /// error or a JSON error. The catch-all swallows OperationCanceledException too, so cancelling
    /// yields an empty result instead of throwing.
    /// </summary>
    public async Task<IReadOnlyList<CatalogSearchItemDto>> SearchCatalogAsync(
        string query, int limit, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<CatalogSearchItemDto>();
        }
        try
        {
            // The query text is escaped and limit is passed as is; for example, "ibuprofen 200"
            // with limit 20 gives ?q=ibuprofen%20200&limit=20.
            var path = $"/api/mobile/catalog/search?q={Uri.EscapeDataString(query)}&limit={limit}";
            using var response = await SendAuthorizedAsync<object?>(
                HttpMethod.Get, path, null, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return Array.Empty<CatalogSearchItemDto>();
            }
            return await response.Content.ReadFromJsonAsync<IReadOnlyList<CatalogSearchItemDto>>(cancellationToken)
                   ?? Array.Empty<CatalogSearchItemDto>();
        }
        catch
        {
            return Array.Empty<CatalogSearchItemDto>();
        }
    }

    /// <summary>
    /// Returns null for a blank name without sending anything, and also returns null for every
    /// later failure, so null alone does not tell a caller which step failed.
    /// </summary>
    public async Task<CatalogSubmitResult?> SubmitCatalogAsync(
        string name, decimal referencePrice, int packSize, string manufacturer, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        try
        {
            // The name is trimmed and a null manufacturer becomes an empty string, so neither goes
            // out as null; price and pack size are sent without any range check.
            var request = new CatalogSubmitRequest(name.Trim(), referencePrice, packSize, manufacturer ?? string.Empty);
            using var response = await SendAuthorizedAsync(
                HttpMethod.Post, "/api/mobile/catalog/submit", request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            // A success status whose body is the JSON literal null also yields null here, with no
            // exception.
            return await response.Content.ReadFromJsonAsync<CatalogSubmitResult>(cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fire-and-forget: every outcome is absorbed, so a caller learns nothing about whether the
    /// server received the registry, and cancellation is swallowed as well.
    /// </summary>
    public async Task PushCameraRegistryAsync(
        Guid storeId, IReadOnlyList<CameraRegistryEntry> cameras, CancellationToken cancellationToken)
    {
        try
        {
            // A null camera list is sent as an empty list, so the server receives an empty
            // registry rather than a null field.
            var request = new CameraRegistryRequest(storeId, cameras ?? Array.Empty<CameraRegistryEntry>());
            using var response = await SendAuthorizedAsync(
                HttpMethod.Post, "/api/mobile/cameras/registry", request, cancellationToken);
            // The status is read only to be discarded; the response is disposed and no result
            // reaches the caller.
            _ = response.IsSuccessStatusCode;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sends one frame as raw image/jpeg bytes through a hand-built request, with the camera id in
    /// the path and the store id in the query. Like the registry push, every failure is silent.
    /// </summary>
    public async Task PushCameraFrameAsync(
        Guid storeId, Guid cameraId, byte[] jpeg, CancellationToken cancellationToken)
    {
        // A null or empty frame returns before any request is built, so no empty POST reaches the
        // relay route.
        if (jpeg == null || jpeg.Length == 0)
        {
            return;
        }
        try
        {
            var path = $"/api/mobile/cameras/relay/{cameraId}?storeId={storeId}";
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, path);
            var content = new ByteArrayContent(jpeg);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            httpRequest.Content = content;
            if (!string.IsNullOrWhiteSpace(_accessToken))
            {
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            }
            using var response = await _httpClient.SendAsync(httpRequest, cancellationToken);
            _ = response.IsSuccessStatusCode;
        }
        catch
        {
        }
    }

    /// <summary>
    /// days is passed straight into the query. The chain summary is a single object, so a null body
    /// throws.
    /// </summary>
    public async Task<ChainSummaryDto> GetChainSummaryAsync(
        int days, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, $"/api/erp/chain/summary?days={days}", null, cancellationToken);
        await EnsureSuccessAsync(response, "Get chain summary", cancellationToken);

        return await response.Content.ReadFromJsonAsync<ChainSummaryDto>(cancellationToken)
               ?? throw new CentralSyncException("Get chain summary returned an empty response.");
    }

    /// <summary>
    /// Shares the blank-query short-circuit with SearchCatalogAsync. Unlike that method, it lets
    /// HTTP failures surface through EnsureSuccessAsync and does not catch transport or
    /// cancellation exceptions.
    /// </summary>
    public async Task<IReadOnlyList<StockSearchItemDto>> SearchChainStockAsync(
        string query, int limit, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<StockSearchItemDto>();
        }

        var path = $"/api/erp/stock/search?q={Uri.EscapeDataString(query)}&limit={limit}";
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, path, null, cancellationToken);
        await EnsureSuccessAsync(response, "Chain stock search", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<StockSearchItemDto>>(cancellationToken)
               ?? Array.Empty<StockSearchItemDto>();
    }

    /// <summary>
    /// The warehouse id and days both go into the query; for example, warehouse W with days 30
    /// gives ?warehouseId=W&amp;days=30. The returned plan must be non-null.
    /// </summary>
    public async Task<ReplenishmentPlanDto> GetReplenishmentPlanAsync(
        Guid warehouseId, int days, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, $"/api/erp/replenishment?warehouseId={warehouseId}&days={days}", null, cancellationToken);
        await EnsureSuccessAsync(response, "Get replenishment plan", cancellationToken);

        return await response.Content.ReadFromJsonAsync<ReplenishmentPlanDto>(cancellationToken)
               ?? throw new CentralSyncException("Get replenishment plan returned an empty response.");
    }

    /// <summary>
    /// Posts an ApplyReplenishmentRequest to the apply route and returns the server's
    /// ApplyReplenishmentResult, which is a separate result type from the plan itself.
    /// </summary>
    public async Task<ApplyReplenishmentResult> ApplyReplenishmentAsync(
        ApplyReplenishmentRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, "/api/erp/replenishment/apply", request, cancellationToken);
        await EnsureSuccessAsync(response, "Apply replenishment", cancellationToken);

        return await response.Content.ReadFromJsonAsync<ApplyReplenishmentResult>(cancellationToken)
               ?? throw new CentralSyncException("Apply replenishment returned an empty response.");
    }

    /// <summary>
    /// Posts a batch price push and returns the server's PricePushResult; a null body throws.
    /// </summary>
    public async Task<PricePushResult> PushPricesAsync(
        PricePushRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, "/api/erp/price-push", request, cancellationToken);
        await EnsureSuccessAsync(response, "Push prices", cancellationToken);

        return await response.Content.ReadFromJsonAsync<PricePushResult>(cancellationToken)
               ?? throw new CentralSyncException("Push prices returned an empty response.");
    }

    /// <summary>
    /// Reads a summary over the given number of days, with days passed unchecked into the query.
    /// </summary>
    public async Task<ErpAnalyticsSummaryDto> GetErpAnalyticsAsync(
        int days, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, $"/api/erp/analytics/summary?days={days}", null, cancellationToken);
        await EnsureSuccessAsync(response, "Get analytics summary", cancellationToken);

        return await response.Content.ReadFromJsonAsync<ErpAnalyticsSummaryDto>(cancellationToken)
               ?? throw new CentralSyncException("Get analytics summary returned an empty response.");
    }

    /// <summary>
    /// Returns staff grouped in StoreStaffDto items; a null body becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<StoreStaffDto>> GetStaffByStoreAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, "/api/erp/staff", null, cancellationToken);
        await EnsureSuccessAsync(response, "Get staff by store", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<StoreStaffDto>>(cancellationToken)
               ?? Array.Empty<StoreStaffDto>();
    }

    /// <summary>
    /// Unlike GetStaffByStoreAsync, this takes a days window and returns one StaffRosterDto, which
    /// must be non-null.
    /// </summary>
    public async Task<StaffRosterDto> GetStaffRosterAsync(int days, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, $"/api/erp/staff/roster?days={days}", null, cancellationToken);
        await EnsureSuccessAsync(response, "Get staff roster", cancellationToken);

        return await response.Content.ReadFromJsonAsync<StaffRosterDto>(cancellationToken)
               ?? throw new CentralSyncException("Get staff roster returned an empty response.");
    }

    /// <summary>
    /// Uses the same UpdateStoreUserRequest and UserManagementDto as UpdateUserAsync but sends a
    /// PUT to the mobile users route.
    /// </summary>
    public async Task<UserManagementDto> UpdateEmployeeAsync(
        Guid userId,
        UpdateStoreUserRequest request,
        CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Put,
            $"/api/mobile/users/{userId}",
            request,
            cancellationToken);
        await EnsureSuccessAsync(response, "Update employee", cancellationToken);

        return await response.Content.ReadFromJsonAsync<UserManagementDto>(cancellationToken)
               ?? throw new CentralSyncException("Update employee returned an empty response.");
    }

    /// <summary>
    /// Posts to the mobile users route, which wraps the new user in MobileCreateUserResult. Only
    /// its User is returned, and any other field of that wrapper is dropped here.
    /// </summary>
    public async Task<UserManagementDto> CreateEmployeeAsync(
        CreateStoreUserRequest request,
        CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post,
            "/api/mobile/users",
            request,
            cancellationToken);
        await EnsureSuccessAsync(response, "Create employee", cancellationToken);

        var result = await response.Content.ReadFromJsonAsync<MobileCreateUserResult>(cancellationToken)
                     ?? throw new CentralSyncException("Create employee returned an empty response.");
        return result.User;
    }

    /// <summary>
    /// Lists chat threads for the logged-in identity; because no store or user id is passed, which
    /// threads come back depends on the bearer token alone.
    /// </summary>
    public async Task<IReadOnlyList<ChatThreadDto>> ListChatThreadsAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, "/api/chat/threads", null, cancellationToken);
        await EnsureSuccessAsync(response, "List chat threads", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<ChatThreadDto>>(cancellationToken)
               ?? Array.Empty<ChatThreadDto>();
    }

    /// <summary>
    /// Creates a thread from a JSON request and returns the server's ChatThreadDto, which holds the
    /// thread id used by the message calls below.
    /// </summary>
    public async Task<ChatThreadDto> CreateChatThreadAsync(
        CreateChatThreadRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, "/api/chat/threads", request, cancellationToken);
        await EnsureSuccessAsync(response, "Create chat thread", cancellationToken);

        return await response.Content.ReadFromJsonAsync<ChatThreadDto>(cancellationToken)
               ?? throw new CentralSyncException("Create chat thread returned an empty response.");
    }

    /// <summary>
    /// afterSeq and limit are passed through unchanged; for example, afterSeq 120 with limit 50
    /// gives ?afterSeq=120&amp;limit=50. A null body becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ChatMessageDto>> ListChatMessagesAsync(
        Guid threadId, long afterSeq, int limit, CancellationToken cancellationToken)
    {
        var query = $"/api/chat/threads/{threadId}/messages?afterSeq={afterSeq}&limit={limit}";
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, query, null, cancellationToken);
        await EnsureSuccessAsync(response, "List chat messages", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<ChatMessageDto>>(cancellationToken)
               ?? Array.Empty<ChatMessageDto>();
    }

    /// <summary>
    /// Posts a text message to the thread and returns the stored message as the server reports it.
    /// </summary>
    public async Task<ChatMessageDto> SendChatMessageAsync(
        Guid threadId, SendChatMessageRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, $"/api/chat/threads/{threadId}/messages", request, cancellationToken);
        await EnsureSuccessAsync(response, "Send chat message", cancellationToken);

        return await response.Content.ReadFromJsonAsync<ChatMessageDto>(cancellationToken)
               ?? throw new CentralSyncException("Send chat message returned an empty response.");
    }

    /// <summary>
    /// Posts the read marker and checks only the status; nothing is returned, so a caller that
    /// needs new unread counts must call GetChatUnreadAsync.
    /// </summary>
    public async Task MarkChatReadAsync(
        Guid threadId, MarkChatReadRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, $"/api/chat/threads/{threadId}/read", request, cancellationToken);
        await EnsureSuccessAsync(response, "Mark chat read", cancellationToken);
    }

    /// <summary>
    /// The unread summary is a single object, so a null body throws rather than defaulting to zero
    /// counts as the transfer task badge does.
    /// </summary>
    public async Task<ChatUnreadDto> GetChatUnreadAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, "/api/chat/unread", null, cancellationToken);
        await EnsureSuccessAsync(response, "Get chat unread", cancellationToken);

        return await response.Content.ReadFromJsonAsync<ChatUnreadDto>(cancellationToken)
               ?? throw new CentralSyncException("Get chat unread returned an empty response.");
    }

    /// <summary>
    /// Only the file name is escaped. kind is an int and needs no escaping, and duration is
    /// appended only when a value is supplied; for example, kind 2, file "voice note.ogg" and
    /// duration 14 give ?kind=2&amp;fileName=voice%20note.ogg&amp;duration=14.
    /// </summary>
    public async Task<ChatMessageDto> SendChatAttachmentAsync(
        Guid threadId, int kind, string fileName, string contentType, byte[] bytes,
        int? durationSeconds, CancellationToken cancellationToken)
    {
        var query = $"/api/chat/threads/{threadId}/attachments?kind={kind}&fileName={Uri.EscapeDataString(fileName)}";
        if (durationSeconds is { } d)
        {
            query += $"&duration={d}";
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, query)
        {
            Content = new ByteArrayContent(bytes)
        };
        // The content type comes from the caller, unlike photo uploads, which are always
        // image/jpeg.
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        if (!string.IsNullOrWhiteSpace(_accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        }

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, "Send chat attachment", cancellationToken);

        return await response.Content.ReadFromJsonAsync<ChatMessageDto>(cancellationToken)
               ?? throw new CentralSyncException("Send chat attachment returned an empty response.");
    }

    /// <summary>
    /// Downloads raw attachment bytes through a hand-built request. A 404 returns null, a 410
    /// throws ChatAttachmentExpiredException, and any other failure goes through
    /// EnsureSuccessAsync.
    /// </summary>
    public async Task<byte[]?> GetChatAttachmentAsync(
        Guid attachmentId, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/api/chat/attachments/{attachmentId}");
        if (!string.IsNullOrWhiteSpace(_accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        }

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // These two checks must run before EnsureSuccessAsync. If they were moved after it, both
        // statuses would take the generic failure path instead of producing null and the expiry
        // exception.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        if (response.StatusCode == System.Net.HttpStatusCode.Gone)
        {
            throw new ChatAttachmentExpiredException();
        }

        await EnsureSuccessAsync(response, "Get chat attachment", cancellationToken);
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    /// <summary>
    /// The ERP-side supplier link calls live under /api/erp/supplier-links, while the supplier-side
    /// counterparts further down use /api/supplier/links. They use different DTO types, so each
    /// side reads its own shape.
    /// </summary>
    public async Task<SupplierLinkInviteResult> CreateSupplierInviteAsync(
        CreateSupplierLinkInviteRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, "/api/erp/supplier-links/invite", request, cancellationToken);
        await EnsureSuccessAsync(response, "Create supplier invite", cancellationToken);

        return await response.Content.ReadFromJsonAsync<SupplierLinkInviteResult>(cancellationToken)
               ?? throw new CentralSyncException("Create supplier invite returned an empty response.");
    }

    /// <summary>
    /// Lists the ERP side's supplier links; a null body becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ErpSupplierLinkDto>> ListSupplierLinksAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, "/api/erp/supplier-links", null, cancellationToken);
        await EnsureSuccessAsync(response, "List supplier links", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<ErpSupplierLinkDto>>(cancellationToken)
               ?? Array.Empty<ErpSupplierLinkDto>();
    }

    /// <summary>
    /// Revoking is a bodiless POST on the ERP route, and the updated link is returned, whereas the
    /// supplier-side RevokeSupplyLinkAsync returns nothing.
    /// </summary>
    public async Task<ErpSupplierLinkDto> RevokeSupplierLinkAsync(Guid linkId, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Post, $"/api/erp/supplier-links/{linkId}/revoke", null, cancellationToken);
        await EnsureSuccessAsync(response, "Revoke supplier link", cancellationToken);

        return await response.Content.ReadFromJsonAsync<ErpSupplierLinkDto>(cancellationToken)
               ?? throw new CentralSyncException("Revoke supplier link returned an empty response.");
    }

    /// <summary>
    /// Paging values pass through unchecked; for example, limit 20 with offset 40 gives
    /// ?limit=20&amp;offset=40.
    /// </summary>
    public async Task<IReadOnlyList<DistributionOrderDto>> ListDistributionOrdersAsync(
        int limit, int offset, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, $"/api/erp/distribution-orders?limit={limit}&offset={offset}",
            null, cancellationToken);
        await EnsureSuccessAsync(response, "List distribution orders", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<DistributionOrderDto>>(cancellationToken)
               ?? Array.Empty<DistributionOrderDto>();
    }

    /// <summary>
    /// Resolves one distribution order with a JSON request and returns the order's new state.
    /// </summary>
    public async Task<DistributionOrderDto> ResolveDistributionOrderAsync(
        Guid orderId, ResolveDistributionOrderRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, $"/api/erp/distribution-orders/{orderId}/resolve", request, cancellationToken);
        await EnsureSuccessAsync(response, "Resolve distribution order", cancellationToken);

        return await response.Content.ReadFromJsonAsync<DistributionOrderDto>(cancellationToken)
               ?? throw new CentralSyncException("Resolve distribution order returned an empty response.");
    }

    /// <summary>
    /// Supplier mode has three calls: read, enable with a JSON body, and disable with none. All
    /// three return the resulting SupplierModeStatusDto.
    /// </summary>
    public async Task<SupplierModeStatusDto> GetSupplierModeAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, "/api/erp/supplier-mode", null, cancellationToken);
        await EnsureSuccessAsync(response, "Get supplier mode", cancellationToken);

        return await response.Content.ReadFromJsonAsync<SupplierModeStatusDto>(cancellationToken)
               ?? throw new CentralSyncException("Get supplier mode returned an empty response.");
    }

    /// <summary>
    /// Enabling carries an EnableSupplierModeRequest body; the returned status is the server's view
    /// after the change.
    /// </summary>
    public async Task<SupplierModeStatusDto> EnableSupplierModeAsync(
        EnableSupplierModeRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, "/api/erp/supplier-mode/enable", request, cancellationToken);
        await EnsureSuccessAsync(response, "Enable supplier mode", cancellationToken);

        return await response.Content.ReadFromJsonAsync<SupplierModeStatusDto>(cancellationToken)
               ?? throw new CentralSyncException("Enable supplier mode returned an empty response.");
    }

    /// <summary>
    /// Disabling is a bodiless POST, so it sends no Content-Type header.
    /// </summary>
    public async Task<SupplierModeStatusDto> DisableSupplierModeAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Post, "/api/erp/supplier-mode/disable", null, cancellationToken);
        await EnsureSuccessAsync(response, "Disable supplier mode", cancellationToken);

        return await response.Content.ReadFromJsonAsync<SupplierModeStatusDto>(cancellationToken)
               ?? throw new CentralSyncException("Disable supplier mode returned an empty response.");
    }

    /// <summary>
    /// The supply catalog uses REST-style verbs on one collection path: GET lists it, POST creates
    /// an offer, PUT with an id updates one, and DELETE with an id removes one.
    /// </summary>
    public async Task<IReadOnlyList<SupplierCatalogOfferDto>> ListSupplyCatalogAsync(
        CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, "/api/supplier/catalog", null, cancellationToken);
        await EnsureSuccessAsync(response, "List supply catalog", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<SupplierCatalogOfferDto>>(cancellationToken)
               ?? Array.Empty<SupplierCatalogOfferDto>();
    }

    /// <summary>
    /// Creates an offer with POST; the same upsert request type is used for creating and for
    /// updating.
    /// </summary>
    public async Task<SupplierCatalogOfferDto> CreateSupplyOfferAsync(
        SupplierCatalogOfferUpsertRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, "/api/supplier/catalog", request, cancellationToken);
        await EnsureSuccessAsync(response, "Create supply offer", cancellationToken);

        return await response.Content.ReadFromJsonAsync<SupplierCatalogOfferDto>(cancellationToken)
               ?? throw new CentralSyncException("Create supply offer returned an empty response.");
    }

    /// <summary>
    /// Updates an offer with PUT, sending the same upsert request type as creation, with the offer
    /// id in the path.
    /// </summary>
    public async Task<SupplierCatalogOfferDto> UpdateSupplyOfferAsync(
        Guid offerId, SupplierCatalogOfferUpsertRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Put, $"/api/supplier/catalog/{offerId}", request, cancellationToken);
        await EnsureSuccessAsync(response, "Update supply offer", cancellationToken);

        return await response.Content.ReadFromJsonAsync<SupplierCatalogOfferDto>(cancellationToken)
               ?? throw new CentralSyncException("Update supply offer returned an empty response.");
    }

    /// <summary>
    /// DELETE with no body and no result; only the status is checked.
    /// </summary>
    public async Task DeleteSupplyOfferAsync(Guid offerId, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Delete, $"/api/supplier/catalog/{offerId}", null, cancellationToken);
        await EnsureSuccessAsync(response, "Delete supply offer", cancellationToken);
    }

    /// <summary>
    /// Redeeming posts the invite request to the supplier-side links collection and returns the new
    /// SupplierLinkDto.
    /// </summary>
    public async Task<SupplierLinkDto> RedeemSupplyInviteAsync(
        RedeemSupplierInviteRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, "/api/supplier/links", request, cancellationToken);
        await EnsureSuccessAsync(response, "Redeem supply invite", cancellationToken);

        return await response.Content.ReadFromJsonAsync<SupplierLinkDto>(cancellationToken)
               ?? throw new CentralSyncException("Redeem supply invite returned an empty response.");
    }

    /// <summary>
    /// Lists the supplier side's links; a null body becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SupplierLinkDto>> ListSupplyLinksAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, "/api/supplier/links", null, cancellationToken);
        await EnsureSuccessAsync(response, "List supply links", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<SupplierLinkDto>>(cancellationToken)
               ?? Array.Empty<SupplierLinkDto>();
    }

    /// <summary>
    /// Bodiless POST with no result, unlike the ERP-side revoke, which returns the updated link.
    /// </summary>
    public async Task RevokeSupplyLinkAsync(Guid linkId, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Post, $"/api/supplier/links/{linkId}/revoke", null, cancellationToken);
        await EnsureSuccessAsync(response, "Revoke supply link", cancellationToken);
    }

    /// <summary>
    /// Supply orders reuse DistributionOrderDto, so orders created here can be compared with the
    /// ERP-side distribution order list by shape.
    /// </summary>
    public async Task<DistributionOrderDto> CreateSupplyOrderAsync(
        CreateDistributionOrderRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, "/api/supplier/orders", request, cancellationToken);
        await EnsureSuccessAsync(response, "Create supply order", cancellationToken);

        return await response.Content.ReadFromJsonAsync<DistributionOrderDto>(cancellationToken)
               ?? throw new CentralSyncException("Create supply order returned an empty response.");
    }

    /// <summary>
    /// Uses the same unchecked limit and offset paging as the other order lists.
    /// </summary>
    public async Task<IReadOnlyList<DistributionOrderDto>> ListSupplyOrdersAsync(
        int limit, int offset, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, $"/api/supplier/orders?limit={limit}&offset={offset}", null, cancellationToken);
        await EnsureSuccessAsync(response, "List supply orders", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<DistributionOrderDto>>(cancellationToken)
               ?? Array.Empty<DistributionOrderDto>();
    }

    /// <summary>
    /// Cancels with a bodiless POST and checks only the status; it returns no order.
    /// </summary>
    public async Task CancelSupplyOrderAsync(Guid orderId, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Post, $"/api/supplier/orders/{orderId}/cancel", null, cancellationToken);
        await EnsureSuccessAsync(response, "Cancel supply order", cancellationToken);
    }

    /// <summary>
    /// External recipients pair a list with create (POST) and update (PUT by id), and both writes
    /// share one upsert request type.
    /// </summary>
    public async Task<IReadOnlyList<ExternalRecipientDto>> ListExternalRecipientsAsync(
        CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, "/api/supplier/external-recipients", null, cancellationToken);
        await EnsureSuccessAsync(response, "List external recipients", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<ExternalRecipientDto>>(cancellationToken)
               ?? Array.Empty<ExternalRecipientDto>();
    }

    /// <summary>
    /// Creates a recipient and returns it as stored by the server.
    /// </summary>
    public async Task<ExternalRecipientDto> CreateExternalRecipientAsync(
        ExternalRecipientUpsertRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, "/api/supplier/external-recipients", request, cancellationToken);
        await EnsureSuccessAsync(response, "Create external recipient", cancellationToken);

        return await response.Content.ReadFromJsonAsync<ExternalRecipientDto>(cancellationToken)
               ?? throw new CentralSyncException("Create external recipient returned an empty response.");
    }

    /// <summary>
    /// Updates a recipient with PUT, with the id in the path, and returns the updated DTO.
    /// </summary>
    public async Task<ExternalRecipientDto> UpdateExternalRecipientAsync(
        Guid recipientId, ExternalRecipientUpsertRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Put, $"/api/supplier/external-recipients/{recipientId}", request, cancellationToken);
        await EnsureSuccessAsync(response, "Update external recipient", cancellationToken);

        return await response.Content.ReadFromJsonAsync<ExternalRecipientDto>(cancellationToken)
               ?? throw new CentralSyncException("Update external recipient returned an empty response.");
    }

    /// <summary>
    /// Creates an external order and returns it; the deliver and cancel calls below then act on its
    /// id.
    /// </summary>
    public async Task<ExternalOrderDto> CreateExternalOrderAsync(
        CreateExternalOrderRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, "/api/supplier/external-orders", request, cancellationToken);
        await EnsureSuccessAsync(response, "Create external order", cancellationToken);

        return await response.Content.ReadFromJsonAsync<ExternalOrderDto>(cancellationToken)
               ?? throw new CentralSyncException("Create external order returned an empty response.");
    }

    /// <summary>
    /// Uses the same unchecked limit and offset paging as the other lists.
    /// </summary>
    public async Task<IReadOnlyList<ExternalOrderDto>> ListExternalOrdersAsync(
        int limit, int offset, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, $"/api/supplier/external-orders?limit={limit}&offset={offset}", null, cancellationToken);
        await EnsureSuccessAsync(response, "List external orders", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<ExternalOrderDto>>(cancellationToken)
               ?? Array.Empty<ExternalOrderDto>();
    }

    /// <summary>
    /// Deliver and cancel are bodiless POSTs on the order's subpath, and each returns the order's
    /// new state.
    /// </summary>
    public async Task<ExternalOrderDto> DeliverExternalOrderAsync(Guid orderId, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Post, $"/api/supplier/external-orders/{orderId}/deliver", null, cancellationToken);
        await EnsureSuccessAsync(response, "Deliver external order", cancellationToken);

        return await response.Content.ReadFromJsonAsync<ExternalOrderDto>(cancellationToken)
               ?? throw new CentralSyncException("Deliver external order returned an empty response.");
    }

    /// <summary>
    /// Cancels with a bodiless POST and, unlike CancelSupplyOrderAsync, returns the updated order.
    /// </summary>
    public async Task<ExternalOrderDto> CancelExternalOrderAsync(Guid orderId, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Post, $"/api/supplier/external-orders/{orderId}/cancel", null, cancellationToken);
        await EnsureSuccessAsync(response, "Cancel external order", cancellationToken);

        return await response.Content.ReadFromJsonAsync<ExternalOrderDto>(cancellationToken)
               ?? throw new CentralSyncException("Cancel external order returned an empty response.");
    }

    /// <summary>
    /// The buying side browses marketplace suppliers and their offers through ERP routes; the
    /// supplier side answers requests through the /api/supplier/marketplace routes further down.
    /// </summary>
    public async Task<IReadOnlyList<MarketplaceSupplierDto>> ListMarketplaceSuppliersAsync(
        CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, "/api/erp/marketplace/suppliers", null, cancellationToken);
        await EnsureSuccessAsync(response, "List marketplace suppliers", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<MarketplaceSupplierDto>>(cancellationToken)
               ?? Array.Empty<MarketplaceSupplierDto>();
    }

    /// <summary>
    /// Offers for one supplier reuse SupplierCatalogOfferDto, the same type the supplier's own
    /// catalog calls return.
    /// </summary>
    public async Task<IReadOnlyList<SupplierCatalogOfferDto>> ListMarketplaceSupplierOffersAsync(
        Guid supplierId, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, $"/api/erp/marketplace/suppliers/{supplierId}/offers", null, cancellationToken);
        await EnsureSuccessAsync(response, "List marketplace supplier offers", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<SupplierCatalogOfferDto>>(cancellationToken)
               ?? Array.Empty<SupplierCatalogOfferDto>();
    }

    /// <summary>
    /// Places a marketplace order and returns the stored MarketplaceOrderDto.
    /// </summary>
    public async Task<MarketplaceOrderDto> CreateMarketplaceOrderAsync(
        CreateMarketplaceOrderRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, "/api/erp/marketplace/orders", request, cancellationToken);
        await EnsureSuccessAsync(response, "Create marketplace order", cancellationToken);

        return await response.Content.ReadFromJsonAsync<MarketplaceOrderDto>(cancellationToken)
               ?? throw new CentralSyncException("Create marketplace order returned an empty response.");
    }

    /// <summary>
    /// Uses the same unchecked limit and offset paging; a null body becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<MarketplaceOrderDto>> ListMarketplaceOrdersAsync(
        int limit, int offset, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, $"/api/erp/marketplace/orders?limit={limit}&offset={offset}", null, cancellationToken);
        await EnsureSuccessAsync(response, "List marketplace orders", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<MarketplaceOrderDto>>(cancellationToken)
               ?? Array.Empty<MarketplaceOrderDto>();
    }

    /// <summary>
    /// Cancels with a bodiless POST on the ERP marketplace route and returns the order's new state.
    /// </summary>
    public async Task<MarketplaceOrderDto> CancelMarketplaceOrderAsync(Guid orderId, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Post, $"/api/erp/marketplace/orders/{orderId}/cancel", null, cancellationToken);
        await EnsureSuccessAsync(response, "Cancel marketplace order", cancellationToken);

        return await response.Content.ReadFromJsonAsync<MarketplaceOrderDto>(cancellationToken)
               ?? throw new CentralSyncException("Cancel marketplace order returned an empty response.");
    }

    /// <summary>
    /// The store id is wrapped in an AiPairingGenerateRequest here, so callers pass only the Guid.
    /// </summary>
    public async Task<AiPairingGenerateResult> GenerateAiPairingKeyAsync(Guid storeId, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, "/api/ai-pairing/generate", new AiPairingGenerateRequest(storeId), cancellationToken);
        await EnsureSuccessAsync(response, "Generate AI pairing key", cancellationToken);

        return await response.Content.ReadFromJsonAsync<AiPairingGenerateResult>(cancellationToken)
               ?? throw new CentralSyncException("Generate AI pairing key returned an empty response.");
    }

    /// <summary>
    /// The store id goes into the query for the read but into the path for the update below.
    /// </summary>
    public async Task<StoreContactDto> GetStoreContactAsync(Guid storeId, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, $"/api/erp/store-contact?storeId={storeId}", null, cancellationToken);
        await EnsureSuccessAsync(response, "Get store contact", cancellationToken);

        return await response.Content.ReadFromJsonAsync<StoreContactDto>(cancellationToken)
               ?? throw new CentralSyncException("Get store contact returned an empty response.");
    }

    /// <summary>
    /// Sends a PUT of the contact data to the store's path and returns the stored contact.
    /// </summary>
    public async Task<StoreContactDto> UpdateStoreContactAsync(
        Guid storeId, UpdateStoreContactRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Put, $"/api/erp/store-contact/{storeId}", request, cancellationToken);
        await EnsureSuccessAsync(response, "Update store contact", cancellationToken);

        return await response.Content.ReadFromJsonAsync<StoreContactDto>(cancellationToken)
               ?? throw new CentralSyncException("Update store contact returned an empty response.");
    }

    /// <summary>
    /// Lists incoming marketplace requests for the supplier side, reusing MarketplaceOrderDto, with
    /// the same paging pattern as the other lists.
    /// </summary>
    public async Task<IReadOnlyList<MarketplaceOrderDto>> ListMarketplaceRequestsAsync(
        int limit, int offset, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, $"/api/supplier/marketplace/requests?limit={limit}&offset={offset}", null, cancellationToken);
        await EnsureSuccessAsync(response, "List marketplace requests", cancellationToken);

        return await response.Content.ReadFromJsonAsync<IReadOnlyList<MarketplaceOrderDto>>(cancellationToken)
               ?? Array.Empty<MarketplaceOrderDto>();
    }

    /// <summary>
    /// Unlike GetTransferTaskBadgeAsync, a null body throws here instead of defaulting to zero
    /// counts.
    /// </summary>
    public async Task<MarketplaceBadgeDto> GetMarketplaceRequestsBadgeAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Get, "/api/supplier/marketplace/requests/badge", null, cancellationToken);
        await EnsureSuccessAsync(response, "Get marketplace requests badge", cancellationToken);

        return await response.Content.ReadFromJsonAsync<MarketplaceBadgeDto>(cancellationToken)
               ?? throw new CentralSyncException("Get marketplace requests badge returned an empty response.");
    }

    /// <summary>
    /// Confirms with a bodiless POST; declining, below, needs a JSON body.
    /// </summary>
    public async Task<MarketplaceOrderDto> ConfirmMarketplaceRequestAsync(
        Guid orderId, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync<object?>(
            HttpMethod.Post, $"/api/supplier/marketplace/requests/{orderId}/confirm", null, cancellationToken);
        await EnsureSuccessAsync(response, "Confirm marketplace request", cancellationToken);

        return await response.Content.ReadFromJsonAsync<MarketplaceOrderDto>(cancellationToken)
               ?? throw new CentralSyncException("Confirm marketplace request returned an empty response.");
    }

    /// <summary>
    /// Posts the decline request to the request's decline subpath and returns the updated order.
    /// </summary>
    public async Task<MarketplaceOrderDto> DeclineMarketplaceRequestAsync(
        Guid orderId, DeclineMarketplaceOrderRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, $"/api/supplier/marketplace/requests/{orderId}/decline", request, cancellationToken);
        await EnsureSuccessAsync(response, "Decline marketplace request", cancellationToken);

        return await response.Content.ReadFromJsonAsync<MarketplaceOrderDto>(cancellationToken)
               ?? throw new CentralSyncException("Decline marketplace request returned an empty response.");
    }

    /// <summary>
    /// Builds a fresh message for each call, so headers set on it affect only that request. When a
    /// token is present, it attaches the bearer token and, for any non-null request, a JSON body.
    /// </summary>
    private async Task<HttpResponseMessage> SendAuthorizedAsync<TRequest>(
        HttpMethod method,
        string path,
        TRequest? request,
        CancellationToken cancellationToken)
    {
        var httpRequest = new HttpRequestMessage(method, path);
        // A null request means no Content at all, which is how GETs and bodiless POSTs are sent;
        // any non-null value, even an empty object, becomes a JSON body with its own Content-Type.
        if (request is not null)
        {
            httpRequest.Content = JsonContent.Create(request);
        }

        // The same blank-token rule as the hand-built requests applies: a null or whitespace token
        // sends no Authorization header, and the server then sees an anonymous call.
        if (!string.IsNullOrWhiteSpace(_accessToken))
        {
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        }

        // Returns the response undisposed; ownership passes to the caller, and each caller in this
        // class holds it in a using declaration.
        return await _httpClient.SendAsync(httpRequest, cancellationToken);
    }

    /// <summary>
    /// Delegates the status check to IxrotoHttpErrors, passing an action label such as "Create
    /// region". Each caller reads the body only after this call returns.
    /// </summary>
    private static Task EnsureSuccessAsync(
        HttpResponseMessage response,
        string action,
        CancellationToken cancellationToken)
        => IxrotoHttpErrors.EnsureSuccessAsync(response, action, cancellationToken);
}
