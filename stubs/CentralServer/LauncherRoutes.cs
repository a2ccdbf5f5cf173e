// Stand-in for the Ixroto central server, which is not in this repo: the launcher's account and
// billing routes (/api/launcher/...), also called by the ERP (licence) and the owner app (plans,
// status, manual payment, register). Businesses register and their owner signs in; billing answers
// unpaid and a licence is always refused, so nothing here makes a key, token or licence a program
// would accept.
using Ixroto.Application.Billing;
using Ixroto.Domain.Billing;

namespace Ixroto.Stubs.CentralServer;

public static class LauncherRoutes
{
    private const string LicenceRefused =
        "The licence is refused: this business has no paid subscription, and the stand-in server issues no licence.";

    /// <summary>
    /// The licence register hands back: the result record needs one, so it is expired since 1970
    /// and carries no token. The launcher's usable check and its offline grace both count from
    /// these dates, so it is never usable.
    /// </summary>
    private static readonly LicenseResponse NoLicence = new("", DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch);

    public static void MapLauncherRoutes(this WebApplication app)
    {
        app.MapGet("/api/launcher/plans", (ServerState state) => state.Run(() =>
            Results.Ok(state.Plans.Values.Where(p => p.IsActive).OrderBy(p => p.Interval).ThenBy(p => p.Amount).ToList())));

        // The business with its first pharmacy, the owner (signing in by e-mail), and the
        // pharmacy's administrator and cashier with temporary passwords for the till.
        app.MapPost("/api/launcher/register", (RegisterBusinessRequest request, ServerState state) => state.Run(() =>
        {
            var businessName = NetworkRoutes.Required(request.BusinessName, "Business name");
            var email = NetworkRoutes.Required(request.OwnerEmail, "Owner e-mail");
            if (!email.Contains('@')) throw new ApiError(400, "Owner e-mail must be an e-mail address.");
            if (string.IsNullOrEmpty(request.Password)) throw new ApiError(400, "Password is required.");
            if (state.FindAccount(email) is not null) throw new ApiError(409, $"An account with e-mail '{email}' exists.");

            var businessId = Guid.NewGuid();
            var owner = state.AddBusiness(businessId, businessName, email, request.Password, request.OwnerName ?? "");
            var store = new Pharmacy { Id = Guid.NewGuid(), Name = businessName, Kind = PharmacyNodeKind.Pharmacy, CreatedAtUtc = state.Now };
            state.Businesses[businessId].Pharmacies[store.Id] = store;
            var suffix = ServerState.RandomCode(6).ToLowerInvariant();
            var (adminPassword, cashierPassword) = (ServerState.RandomCode(10), ServerState.RandomCode(10));
            var admin = state.AddAccount(businessId, store.Id, $"admin-{suffix}", "Administrator", adminPassword, UserRole.Administrator);
            var cashier = state.AddAccount(businessId, store.Id, $"cashier-{suffix}", "Cashier", cashierPassword, UserRole.Cashier);
            return Results.Ok(new RegisterBusinessResult(businessId, store.Id, owner.UserName, admin.UserName, adminPassword,
                cashier.UserName, cashierPassword, NoLicence, AuthRoutes.IssueToken(state, owner, Guid.Empty)));
        }));

        // The owner signs in and sees the subscription an administrator set, if any; never a licence.
        app.MapPost("/api/launcher/login", (LauncherLoginRequest request, ServerState state) => state.Run(() =>
        {
            var owner = AuthRoutes.CheckPassword(state.FindAccount(request.Email ?? ""), request.Password);
            if (owner.Role != UserRole.Owner) throw new ApiError(403, "The launcher signs in the business owner's e-mail.");
            var store = state.Businesses[owner.BusinessId].Pharmacies.Values.OrderBy(p => p.CreatedAtUtc).FirstOrDefault();
            return Results.Ok(new LauncherLoginResult(AuthRoutes.IssueToken(state, owner, Guid.Empty), owner.BusinessId, store?.Id ?? Guid.Empty,
                owner.DisplayName, state.Businesses[owner.BusinessId].Subscription, null,
                "Signed in. Access is not active: the stand-in issues no licence. Without a paid subscription, choose a plan and send a payment request."));
        }));

        // Promo codes are the admin console's (AdminRoutes.CheckoutPromo); none yields a licence or a
        // payment, and there is no online payment either.
        app.MapPost("/api/launcher/checkout", (CheckoutRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            OwnBusiness(me, request.BusinessId);
            var plan = Plan(state, request.PlanId);
            return Results.Ok(new CheckoutResult(string.IsNullOrWhiteSpace(request.PromoCode)
                ? "Online payment is not available: send a manual payment request. Nothing was paid."
                : AdminRoutes.CheckoutPromo(state, me.Business, plan, request.PromoCode)));
        }));

        // Kept as pending: it stays unpaid until an administrator reviews it.
        app.MapPost("/api/launcher/manual-payment", (CreateManualPaymentRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            OwnBusiness(me, request.BusinessId);
            me.Demand(me.Account.Role == UserRole.Owner, "request a payment");
            var plan = Plan(state, request.PlanId);
            if (request.AddPharmacySlots < 0) throw new ApiError(400, "AddPharmacySlots cannot be negative.");
            var payment = new ManualPaymentRequestDto(Guid.NewGuid(), me.Business.Id, me.Business.Name, me.Account.UserName, plan.Id, plan.Code,
                plan.Amount * Math.Max(1, request.AddPharmacySlots), plan.Currency,
                NetworkRoutes.Required(request.PayerName, "Payer name"), NetworkRoutes.Required(request.PayerPhone, "Payer phone"),
                string.IsNullOrWhiteSpace(request.ReferenceNote) ? null : request.ReferenceNote.Trim(),
                ManualPaymentRequestStatus.Pending, "", state.Now, null, request.AddPharmacySlots);
            state.ManualPayments[payment.Id] = payment;
            return Results.Ok(new ManualPaymentSubmitResult(payment,
                "Payment request recorded. It stays pending, and access inactive, until an administrator confirms the transfer."));
        }));

        // A 4xx, not a 5xx: the launcher takes a 5xx as the server being away and would try its
        // offline grace.
        app.MapGet("/api/launcher/status", (Guid businessId, Caller me, ServerState state) => state.Run(() =>
        {
            OwnBusiness(me, businessId);
            throw new ApiError(402, LicenceRefused);
        }));
        app.MapGet("/api/launcher/start-context", (Guid businessId, Caller me, ServerState state) => state.Run(() =>
        {
            OwnBusiness(me, businessId);
            throw new ApiError(402, LicenceRefused);
        }));
        app.MapPost("/api/launcher/license", (Caller me) => Results.Json(new { message = LicenceRefused }, statusCode: 402));

        // Releases are published from the admin console; with none on the channel there is no update.
        app.MapGet("/api/launcher/releases/latest", (string? channel, ServerState state) => state.Run(() =>
        {
            channel = string.IsNullOrWhiteSpace(channel) ? "stable" : channel.Trim();
            var release = state.Releases.Where(r => string.Equals(r.Channel, channel, StringComparison.OrdinalIgnoreCase))
                .MaxBy(r => r.PublishedAtUtc);
            return release is not null ? Results.Ok(release) : throw new ApiError(404, $"No update: no release is published on the '{channel}' channel.");
        }));
    }

    private static void OwnBusiness(Caller me, Guid businessId)
    {
        if (businessId != me.Business.Id) throw new ApiError(403, "This account belongs to another business.");
    }

    private static PlanDto Plan(ServerState state, Guid planId) =>
        state.Plans.TryGetValue(planId, out var plan) && plan.IsActive ? plan : throw new ApiError(404, $"Plan {planId} is not offered.");
}
