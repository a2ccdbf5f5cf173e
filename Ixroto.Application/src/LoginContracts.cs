using System.Text.Json;
using Ixroto.Application.Sessions;

namespace Ixroto.Application;

/// <summary>
/// Till sign-in (POST /api/auth/login).
/// </summary>
public sealed record LoginRequest(
    string UserName,
    string Password,
    Guid StoreId,
    string DeviceName);

/// <summary>
/// Head-office sign-in (POST /api/erp/auth/login). The business id comes from the launcher, not
/// from the form.
/// </summary>
public sealed record ErpLoginRequest(
    Guid BusinessId,
    string Login,
    string Password,
    string DeviceName);

/// <summary>
/// AccessToken is the bearer token for later calls. Snapshot is the server's reference data for
/// the store, passed on as raw JSON for the caller to apply; it is null when the server sends
/// none.
/// </summary>
public sealed record LoginResult(
    string AccessToken,
    UserManagementDto User,
    JsonElement? Snapshot = null);
