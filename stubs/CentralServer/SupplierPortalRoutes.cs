// Stand-in for the Ixroto central server, which is not in this repo: the supplier portal's sign-in
// by e-mail and profile. A portal supplier is named at start (--portal-supplier-email,
// --portal-supplier-password, --portal-supplier-name or IXROTO_STUB_SUPPLIER_EMAIL /
// IXROTO_STUB_SUPPLIER_PASSWORD / IXROTO_STUB_SUPPLIER_NAME); its token is taken as the supplier
// by the /api/supplier routes (SupplierRoutes) and refused everywhere else.
namespace Ixroto.Stubs.CentralServer;

public static class SupplierPortalRoutes
{
    /// <summary>Adds the portal supplier the start options name, if any.</summary>
    public static void AddStartSupplier(ServerState state, Func<string, string, string?> option)
    {
        if (option("portal-supplier-email", "IXROTO_STUB_SUPPLIER_EMAIL") is not { } email) return;
        var password = option("portal-supplier-password", "IXROTO_STUB_SUPPLIER_PASSWORD")
                       ?? throw new ArgumentException("--portal-supplier-email needs --portal-supplier-password (or IXROTO_STUB_SUPPLIER_PASSWORD).");
        state.AddPortalSupplier(email, password, option("portal-supplier-name", "IXROTO_STUB_SUPPLIER_NAME") ?? email);
    }

    public static void MapSupplierPortalRoutes(this WebApplication app)
    {
        // Runs after the bearer check: a portal supplier's token reaches the supplier routes only.
        app.Use(async (context, next) =>
        {
            if (context.Items[typeof(Caller)] is Caller { Account.IsPortalSupplier: true } && !context.Request.Path.StartsWithSegments("/api/supplier"))
                throw new ApiError(403, "A supplier portal account may use the supplier routes only.");
            await next(context);
        });

        app.MapPost("/api/supplier/auth/login", (SupplierLoginRequest request, ServerState state) => state.Run(() =>
        {
            var found = state.FindAccount(request.Email ?? "");
            var account = AuthRoutes.CheckPassword(found is { IsPortalSupplier: true } ? found : null, request.Password);
            return Results.Ok(new SupplierLoginResult(AuthRoutes.IssueToken(state, account, Guid.Empty), state.Businesses[account.BusinessId].SupplierProfile!));
        }));

        // The portal supplier gets its profile back. A business in supplier mode may edit its
        // profile here too (the owner app does) and gets its supplier-mode status, as from enable.
        app.MapPut("/api/supplier/profile", (SupplierProfileUpdateRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            if (me.Business is not { SupplierEnabled: true, SupplierProfile: { } current }) throw new ApiError(403, "Supplier mode is off for this business.");
            if (request.MinOrderTotal < 0) throw new ApiError(400, "The minimum order total cannot be negative.");
            var profile = me.Business.SupplierProfile = current with
            {
                Name = NetworkRoutes.Required(request.Name, "Supplier name"), Phone = request.Phone, Region = request.Region, MinOrderTotal = request.MinOrderTotal,
            };
            return me.Account.IsPortalSupplier ? Results.Ok(profile) : Results.Ok(new SupplierModeStatusDto(true, false, profile));
        }));
    }
}
