// Stand-in for the Ixroto central server, which is not in this repo: host setup, first account,
// bearer check and the route groups.
namespace Ixroto.Stubs.CentralServer;

public static class CentralServerApp
{
    /// <summary>
    /// Builds the stand-in with its first account from options (--owner-login, --owner-password,
    /// --business &lt;guid&gt;, --business-name, --owner-name) or environment (IXROTO_STUB_LOGIN,
    /// IXROTO_STUB_PASSWORD, IXROTO_STUB_BUSINESS, IXROTO_STUB_BUSINESS_NAME, IXROTO_STUB_OWNER_NAME).
    /// There is no built-in account: without a login and password it refuses to start. Optional:
    /// --shift-hours (default 8, for overtime and early closes) and --chat-attachment-days
    /// (default 30, after which an attachment answers 410 Gone). The admin console's routes need
    /// --admin-key (IXROTO_STUB_ADMIN_KEY); without it they answer 403.
    /// A supplier of the supplier portal, who signs in by e-mail, is named by --portal-supplier-email,
    /// --portal-supplier-password and --portal-supplier-name (IXROTO_STUB_SUPPLIER_EMAIL / _PASSWORD / _NAME).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var config = builder.Configuration;
        string? Option(string key, string env) =>
            config[key] is { Length: > 0 } value ? value : Environment.GetEnvironmentVariable(env) is { Length: > 0 } e ? e : null;

        var login = Option("owner-login", "IXROTO_STUB_LOGIN");
        var password = Option("owner-password", "IXROTO_STUB_PASSWORD");
        if (login is null || password is null)
        {
            throw new ArgumentException(
                "The stand-in server has no built-in account: pass --owner-login and --owner-password " +
                "(or IXROTO_STUB_LOGIN / IXROTO_STUB_PASSWORD).");
        }

        var businessText = Option("business", "IXROTO_STUB_BUSINESS");
        Guid businessId;
        if (businessText is null) businessId = Guid.NewGuid();
        else if (!Guid.TryParse(businessText, out businessId))
            throw new ArgumentException($"--business must be the business id (a Guid), not '{businessText}'.");
        var businessName = Option("business-name", "IXROTO_STUB_BUSINESS_NAME") ?? businessId.ToString("N")[..8];

        var state = new ServerState();
        if (Option("shift-hours", "IXROTO_STUB_SHIFT_HOURS") is { } hours) state.ShiftLength = TimeSpan.FromHours(Number(hours, "--shift-hours"));
        if (Option("chat-attachment-days", "IXROTO_STUB_CHAT_ATTACHMENT_DAYS") is { } days)
            state.ChatAttachmentRetention = TimeSpan.FromDays(Number(days, "--chat-attachment-days"));
        state.AdminKey = Option("admin-key", "IXROTO_STUB_ADMIN_KEY");
        var owner = state.AddBusiness(businessId, businessName, login, password, Option("owner-name", "IXROTO_STUB_OWNER_NAME") ?? login);
        SupplierPortalRoutes.AddStartSupplier(state, Option);
        builder.Services.AddSingleton(state);

        var app = builder.Build();
        app.Lifetime.ApplicationStarted.Register(() =>
            app.Logger.LogInformation("Stand-in central server: business {BusinessId} ({Name}), owner login '{Login}' ({UserId}).",
                businessId, businessName, owner.UserName, owner.Id));

        app.UseApiErrorsAndBearerAuth();
        app.MapSupplierPortalRoutes();
        app.MapAuthRoutes();
        app.MapSessionRoutes();
        app.MapNetworkRoutes();
        app.MapTransferRoutes();
        app.MapStockRoutes();
        app.MapMobileRoutes();
        app.MapMobileOwnerRoutes();
        app.MapMobileFinanceRoutes();
        app.MapMobileInventoryRoutes();
        app.MapMobileMoreRoutes();
        app.MapChatRoutes();
        app.MapSupplierRoutes();
        app.MapLauncherRoutes();
        app.MapAdminRoutes();
        return app;
    }

    private static double Number(string text, string option) =>
        double.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out var value) && value > 0
            ? value
            : throw new ArgumentException($"{option} must be a positive number, not '{text}'.");
}
