// Stand-in for the Ixroto central server, which is not in this repo: sign-in, bearer tokens and
// error answers. Every /api route needs "Authorization: Bearer <token>" except the logins (till,
// head office, supplier portal, phone), GET /api/erp/plan-limits, the health check, the ERP phone
// app download, and the launcher's plans, register, login and latest release, which their clients
// call anonymously, and /api/admin routes, which need the admin key instead.
using System.Security.Cryptography;

namespace Ixroto.Stubs.CentralServer;

/// <summary>The signed-in account of a request, bound from the bearer token.</summary>
public sealed record Caller(Account Account, Business Business, Guid SignedInStoreId)
{
    public Guid UserId => Account.Id;
    public string Name => Account.DisplayName;

    public static ValueTask<Caller?> BindAsync(HttpContext context) =>
        ValueTask.FromResult(context.Items[typeof(Caller)] as Caller);

    public void Demand(bool allowed, string what)
    {
        if (!allowed) throw new ApiError(403, $"{Account.Role} may not {what}.");
    }
}

public static class AuthRoutes
{
    private static readonly HashSet<string> AnonymousRoutes =
    [
        "POST /api/auth/login", "POST /api/erp/auth/login", "GET /api/erp/plan-limits",
        "GET /api/launcher/plans", "POST /api/launcher/register", "POST /api/launcher/login", "GET /api/launcher/releases/latest",
        "POST /api/supplier/auth/login", "POST /api/mobile/auth/login", "GET /api/health", "GET /api/downloads/client/IXROTO-ERP-Android.apk",
    ];

    /// <summary>
    /// Turns ApiError into {"message": ...} with its status, and answers 401 to an /api request
    /// without a valid bearer token.
    /// </summary>
    public static void UseApiErrorsAndBearerAuth(this WebApplication app) => app.Use(async (context, next) =>
    {
        try
        {
            var request = context.Request;
            if (request.Path.StartsWithSegments("/api/admin")) AdminRoutes.CheckAdminKey(context);
            else if (request.Path.StartsWithSegments("/api") && !AnonymousRoutes.Contains($"{request.Method} {request.Path.Value?.TrimEnd('/')}"))
            {
                var state = context.RequestServices.GetRequiredService<ServerState>();
                var caller = Authenticate(state, request.Headers.Authorization.ToString());
                if (caller is null) throw new ApiError(401, "Sign in first: a valid bearer token is required.");
                context.Items[typeof(Caller)] = caller;
            }

            await next(context);
        }
        catch (ApiError error) when (!context.Response.HasStarted)
        {
            context.Response.StatusCode = error.Status;
            await context.Response.WriteAsJsonAsync(new { message = error.Message });
        }
    });

    private static Caller? Authenticate(ServerState state, string header)
    {
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        lock (state)
        {
            return state.Tokens.TryGetValue(header["Bearer ".Length..].Trim(), out var signIn)
                   && state.Accounts.TryGetValue(signIn.AccountId, out var account) && account.IsActive
                ? new Caller(account, state.Businesses[account.BusinessId], signIn.StoreId)
                : null;
        }
    }

    public static void MapAuthRoutes(this WebApplication app)
    {
        // Till sign-in: any active account of the business whose store this is. A store-bound
        // account (cashier, manager of one pharmacy...) signs in only at its own store.
        app.MapPost("/api/auth/login", (LoginRequest request, ServerState state) => state.Run(() =>
        {
            var account = CheckPassword(state.FindAccount(request.UserName ?? "", request.StoreId), request.Password);
            var business = state.Businesses[account.BusinessId];
            if (!business.Pharmacies.TryGetValue(request.StoreId, out var store))
                throw new ApiError(403, $"Store {request.StoreId} is not a pharmacy of this account's business.");
            if (account.StoreId != Guid.Empty && account.StoreId != request.StoreId)
                throw new ApiError(403, "This account works at another store.");
            if (!store.IsEnabled) throw new ApiError(403, $"Store '{store.Name}' is disabled.");
            return Results.Ok(new LoginResult(IssueToken(state, account, request.StoreId), account.ToDto()));
        }));

        // Head-office sign-in: the account must belong to the business; a cashier is refused, as
        // the ERP also refuses it (ERP is for owner, administrator, manager, warehouse).
        app.MapPost("/api/erp/auth/login", (ErpLoginRequest request, ServerState state) => state.Run(() =>
        {
            var account = CheckPassword(state.FindAccounts(request.Login ?? "").FirstOrDefault(a => a.BusinessId == request.BusinessId), request.Password);
            if (account.Role == UserRole.Cashier) throw new ApiError(403, "ERP is not available to a cashier.");
            return Results.Ok(new LoginResult(IssueToken(state, account, Guid.Empty), account.ToDto()));
        }));
    }

    internal static Account CheckPassword(Account? account, string? password)
    {
        if (account is null || !account.CheckPassword(password ?? "")) throw new ApiError(401, "Wrong login or password.");
        if (!account.IsActive) throw new ApiError(403, "This account is disabled.");
        return account;
    }

    internal static string IssueToken(ServerState state, Account account, Guid storeId)
    {
        if (state.Businesses[account.BusinessId].IsSuspended) throw new ApiError(403, "This business is suspended by the platform administrator.");
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        state.Tokens[token] = new SignIn(account.Id, storeId);
        return token;
    }
}
