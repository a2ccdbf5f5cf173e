// Stand-in for the Ixroto central server, which is not in this repo: the admin console's routes
// (/api/admin/...). Every request carries X-IXROTO-ADMIN-KEY, checked against the key the
// stand-in was started with (--admin-key or IXROTO_STUB_ADMIN_KEY); without one the routes are
// off. The admin sets subscriptions and reviews payments, but nothing here issues a licence: the
// launcher's licence routes still refuse every request.
using System.Security.Cryptography;
using System.Text;
using Ixroto.Application.Admin;
using Ixroto.Application.Billing;
using Ixroto.Domain.Billing;

namespace Ixroto.Stubs.CentralServer;

public static class AdminRoutes
{
    public const string KeyHeader = "X-IXROTO-ADMIN-KEY";

    /// <summary>Run by the API middleware for /api/admin requests, in place of the bearer check.</summary>
    public static void CheckAdminKey(HttpContext context)
    {
        var expected = context.RequestServices.GetRequiredService<ServerState>().AdminKey;
        if (expected is null)
            throw new ApiError(403, "Admin routes are off: the stand-in was started without --admin-key (IXROTO_STUB_ADMIN_KEY).");
        var given = context.Request.Headers[KeyHeader].ToString();
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(given), Encoding.UTF8.GetBytes(expected)))
            throw new ApiError(401, $"A valid {KeyHeader} header is required.");
    }

    public static void MapAdminRoutes(this WebApplication app)
    {
        MapBusinesses(app);
        MapStores(app);
        MapBilling(app);
        MapReleasesAndStats(app);
        MapCatalog(app);
    }

    private static void MapBusinesses(WebApplication app)
    {
        app.MapGet("/api/admin/businesses", (ServerState state) => state.Run(() =>
            Results.Ok(state.Businesses.Values.OrderBy(b => b.Name).Select(b => ToDto(state, b)).ToList())));

        // Revenue is the total of every sale the business's stores posted or pushed.
        app.MapGet("/api/admin/businesses/{businessId:guid}/overview", (Guid businessId, ServerState state) => state.Run(() =>
        {
            var business = Business(state, businessId);
            var health = business.SyncHealth.Values.Select(h => h with { StoreName = business.StoreName(h.StoreId) }).OrderBy(h => h.StoreName).ToList();
            var dashboard = new AdminDashboardDto(business.Pharmacies.Count,
                state.Accounts.Values.Count(a => a.BusinessId == business.Id && a.IsActive && a.Role != UserRole.Owner),
                health.Count(h => h.PendingOperationCount > 0), Revenue: business.SalesOf(business.Pharmacies.Keys, DateTimeOffset.MinValue).Sum(sale => sale.Total),
                health.Where(h => !string.IsNullOrWhiteSpace(h.Alert)).Select(h => $"{h.StoreName}: {h.Alert}").ToList());
            return Results.Ok(new AdminBusinessOverviewDto(ToDto(state, business), dashboard,
                business.Pharmacies.Values.OrderBy(p => p.CreatedAtUtc).Select(p => p.ToDto()).ToList(), health,
                business.Transfers.Values.OrderByDescending(t => t.RequestedAtUtc).ToList(),
                business.Subscription, business.Subscription is { } s ? state.Plans.GetValueOrDefault(s.PlanId) : null));
        }));

        // Suspending ends the business's sign-ins; AuthRoutes.IssueToken refuses new ones until it
        // is reactivated.
        app.MapPost("/api/admin/businesses/{businessId:guid}/suspend", (Guid businessId, ServerState state) => state.Run(() =>
        {
            var business = Business(state, businessId);
            business.IsSuspended = true;
            foreach (var token in state.Tokens.Where(t => state.Accounts[t.Value.AccountId].BusinessId == business.Id).Select(t => t.Key).ToList())
                state.Tokens.Remove(token);
            return Results.Ok(ToDto(state, business));
        }));
        app.MapPost("/api/admin/businesses/{businessId:guid}/reactivate", (Guid businessId, ServerState state) => state.Run(() =>
        {
            var business = Business(state, businessId);
            business.IsSuspended = false;
            return Results.Ok(ToDto(state, business));
        }));

        app.MapPut("/api/admin/businesses/{businessId:guid}/subscription",
            (Guid businessId, AdminUpdateBusinessSubscriptionRequest request, ServerState state) => state.Run(() =>
            {
                var business = Business(state, businessId);
                return Results.Ok(business.Subscription = SubscriptionFor(state, business, Plan(state, request.PlanId)) with
                {
                    Status = request.Status, CurrentPeriodEndsAtUtc = request.CurrentPeriodEndsAtUtc,
                });
            }));

        app.MapPost("/api/admin/businesses/{businessId:guid}/pharmacies", (Guid businessId, CreatePharmacyRequest request, ServerState state) =>
            state.Run(() => Results.Ok(NetworkRoutes.AddPharmacy(Admin(Business(state, businessId)), request, state))));
        app.MapPut("/api/admin/businesses/{businessId:guid}/pharmacies/{storeId:guid}/state",
            (Guid businessId, Guid storeId, SetPharmacyStateRequest request, ServerState state) => state.Run(() =>
            {
                var store = Business(state, businessId).Store(storeId);
                store.IsEnabled = request.IsEnabled;
                return Results.Ok(store.ToDto());
            }));
    }

    // A store's staff and shift reports, through the same code as the business's own routes.
    private static void MapStores(WebApplication app)
    {
        app.MapGet("/api/admin/stores/{storeId:guid}/users", (Guid storeId, ServerState state) => state.Run(() =>
            Results.Ok(SessionRoutes.StoreUsers(state, StoreAdmin(state, storeId), storeId))));
        app.MapGet("/api/admin/stores/{storeId:guid}/cashier-sessions", (Guid storeId, int days, ServerState state) => state.Run(() =>
            Results.Ok(SessionRoutes.CashierSessions(state, StoreAdmin(state, storeId), storeId, days))));
        app.MapGet("/api/admin/stores/{storeId:guid}/cashier-analytics", (Guid storeId, int days, ServerState state) => state.Run(() =>
            Results.Ok(SessionRoutes.CashierAnalytics(state, StoreAdmin(state, storeId), storeId, days))));
        app.MapGet("/api/admin/stores/{storeId:guid}/special-operations", (Guid storeId, int days, ServerState state) => state.Run(() =>
            Results.Ok(SessionRoutes.SpecialOperations(state, StoreAdmin(state, storeId), storeId, days))));

        app.MapPost("/api/admin/stores/{storeId:guid}/cashiers", (Guid storeId, CreateStoreUserRequest request, ServerState state) => state.Run(() =>
        {
            if (request.StoreId != storeId) throw new ApiError(400, "StoreId must be the store of the route.");
            return Results.Ok(SessionRoutes.CreateUser(state, StoreAdmin(state, storeId), request).ToDto());
        }));
        app.MapPut("/api/admin/stores/{storeId:guid}/users/{userId:guid}",
            (Guid storeId, Guid userId, UpdateStoreUserRequest request, ServerState state) => state.Run(() =>
            {
                var me = StoreAdmin(state, storeId);
                if (state.Accounts.GetValueOrDefault(userId)?.StoreId != storeId) throw new ApiError(404, $"User {userId} does not work at store {storeId}.");
                return Results.Ok(SessionRoutes.UpdateUser(state, me, userId, request).ToDto());
            }));
    }

    private static void MapBilling(WebApplication app)
    {
        app.MapGet("/api/admin/plans", (ServerState state) => state.Run(() =>
            Results.Ok(state.Plans.Values.OrderBy(p => p.Interval).ThenBy(p => p.Amount).ToList())));
        // StripePriceId is not kept: the stand-in takes no online payment.
        app.MapPost("/api/admin/plans", (CreatePlanRequest request, ServerState state) => state.Run(() =>
        {
            var code = NetworkRoutes.Required(request.Code, "Plan code");
            if (state.Plans.Values.Any(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase)))
                throw new ApiError(409, $"Plan '{code}' exists.");
            var plan = new PlanDto(Guid.NewGuid(), code, NetworkRoutes.Required(request.Name, "Plan name"), request.Interval,
                Price(request.Amount), Currency(request.Currency), request.IsActive);
            return Results.Ok(state.Plans[plan.Id] = plan);
        }));
        app.MapPut("/api/admin/plans", (UpdatePlanRequest request, ServerState state) => state.Run(() =>
            Results.Ok(state.Plans[request.Id] = Plan(state, request.Id) with
            {
                Amount = Price(request.Amount), Currency = Currency(request.Currency), IsActive = request.IsActive,
            })));
        // Hidden, not removed: subscriptions and payment requests still name the plan.
        app.MapDelete("/api/admin/plans/{planId:guid}", (Guid planId, ServerState state) => state.Run(() =>
        {
            state.Plans[planId] = Plan(state, planId) with { IsActive = false };
            return Results.NoContent();
        }));

        app.MapGet("/api/admin/promo-codes", (ServerState state) => state.Run(() =>
            Results.Ok(state.PromoCodes.Values.OrderBy(p => p.Code).ToList())));
        app.MapPost("/api/admin/promo-codes", (CreatePromoCodeRequest r, ServerState state) => state.Run(() =>
        {
            var promo = Promo(state, Guid.NewGuid(), 0, new UpdatePromoCodeRequest(r.Code, r.Name, r.Kind, r.IsLifetimeAccess, r.GrantedPlanId,
                r.GrantedPlanTier, r.PercentOff, r.AmountOff, r.ExtraTrialDays, r.FreeAccessDays, r.GrantedAccessEndsAtUtc, r.MaxRedemptions,
                r.ExpiresAtUtc, IsActive: true));
            return Results.Ok(state.PromoCodes[promo.Id] = promo);
        }));
        app.MapPut("/api/admin/promo-codes/{promoId:guid}", (Guid promoId, UpdatePromoCodeRequest request, ServerState state) => state.Run(() =>
        {
            var old = state.PromoCodes.GetValueOrDefault(promoId) ?? throw new ApiError(404, $"Promo code {promoId} does not exist.");
            return Results.Ok(state.PromoCodes[promoId] = Promo(state, promoId, old.RedeemedCount, request));
        }));

        app.MapGet("/api/admin/manual-payments", (ServerState state) => state.Run(() =>
            Results.Ok(state.ManualPayments.Values.OrderByDescending(p => p.CreatedAtUtc).ToList())));
        app.MapPost("/api/admin/manual-payments/{paymentId:guid}/review",
            (Guid paymentId, ReviewManualPaymentRequest request, ServerState state) => state.Run(() =>
            {
                var payment = state.ManualPayments.GetValueOrDefault(paymentId) ?? throw new ApiError(404, $"Payment request {paymentId} does not exist.");
                if (payment.Status != ManualPaymentRequestStatus.Pending) throw new ApiError(409, $"The payment request is already {payment.Status}.");
                if (request.Approve) ApplyPayment(state, Business(state, payment.BusinessId), Plan(state, payment.PlanId), payment.AddPharmacySlots);
                return Results.Ok(state.ManualPayments[paymentId] = payment with
                {
                    Status = request.Approve ? ManualPaymentRequestStatus.Approved : ManualPaymentRequestStatus.Rejected,
                    AdminNote = request.AdminNote?.Trim() ?? "", ReviewedAtUtc = state.Now,
                });
            }));
    }

    private static void MapReleasesAndStats(WebApplication app)
    {
        app.MapGet("/api/admin/releases", (ServerState state) => state.Run(() =>
            Results.Ok(state.Releases.OrderByDescending(r => r.PublishedAtUtc).ToList())));
        // A version published again on its channel replaces the earlier one (and becomes the latest).
        app.MapPost("/api/admin/releases", (UpsertReleaseRequest request, ServerState state) => state.Run(() =>
        {
            var version = NetworkRoutes.Required(request.Version, "Version");
            var channel = string.IsNullOrWhiteSpace(request.Channel) ? "stable" : request.Channel.Trim();
            var url = NetworkRoutes.Required(request.DownloadUrl, "Download URL");
            if (!Uri.TryCreate(url, UriKind.Absolute, out _)) throw new ApiError(400, "The download URL must be an absolute URL.");
            var sha = request.Sha256?.Trim() ?? "";
            if (sha.Length != 64 || !sha.All(char.IsAsciiHexDigit)) throw new ApiError(400, "Sha256 must be the package's SHA-256 in 64 hex digits.");
            var index = state.Releases.FindIndex(r => r.Version == version && string.Equals(r.Channel, channel, StringComparison.OrdinalIgnoreCase));
            var release = new AppReleaseDto(index >= 0 ? state.Releases[index].Id : Guid.NewGuid(), version, channel, url, sha,
                string.IsNullOrWhiteSpace(request.ReleaseNotes) ? null : request.ReleaseNotes.Trim(), request.IsRequired, state.Now);
            if (index >= 0) state.Releases[index] = release;
            else state.Releases.Add(release);
            return Results.Ok(release);
        }));

        // The stand-in serves no website, so nothing records page views or downloads: each day of
        // the period (1 to 90 days, ending today) counts zero.
        app.MapGet("/api/admin/web-stats", (int? days, ServerState state) => state.Run(() =>
        {
            var period = Math.Clamp(days ?? 14, 1, 90);
            var today = DateOnly.FromDateTime(state.Now.UtcDateTime);
            return Results.Ok(new WebStatsDto(0, 0, 0, 0, null, null,
                Enumerable.Range(1 - period, period).Select(d => new WebStatsDayDto(today.AddDays(d), 0, 0)).ToList()));
        }));
    }

    // The one medicine catalog: entries added here are approved; those the tills submit
    // (/api/mobile/catalog/submit) wait as pending, and /api/mobile/catalog/search finds approved
    // entries only.
    private static void MapCatalog(WebApplication app)
    {
        app.MapGet("/api/admin/catalog", (string? status, string? q, int? page, int? pageSize, ServerState state) => state.Run(() =>
        {
            var words = MobileRoutes.Normalize(q ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var matches = state.Catalog.Values.Select(e => CatalogItem(state, e))
                .Where(i => string.IsNullOrWhiteSpace(status) || string.Equals(i.Status, status.Trim(), StringComparison.OrdinalIgnoreCase))
                .Where(i => words.All(w => i.Name.Contains(w, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(i => i.CreatedAt).ThenBy(i => i.Name).ToList();
            // A page past the end serves the last page, and says so.
            var size = Math.Clamp(pageSize ?? 50, 1, 200);
            var served = Math.Clamp(page ?? 1, 1, Math.Max(1, (matches.Count + size - 1) / size));
            return Results.Ok(new AdminCatalogListDto(matches.Skip((served - 1) * size).Take(size).ToList(), matches.Count, served, size));
        }));
        app.MapPost("/api/admin/catalog", (AdminCatalogUpsertRequest request, ServerState state) => state.Run(() =>
        {
            var entry = CatalogEntry(state, Guid.NewGuid(), request);
            state.AddCatalogEntry(entry, CatalogReview.Approved, "admin", null);
            return Results.Ok(CatalogItem(state, entry));
        }));
        app.MapPut("/api/admin/catalog/{entryId:guid}", (Guid entryId, AdminCatalogUpsertRequest request, ServerState state) => state.Run(() =>
        {
            CatalogEntryOf(state, entryId);
            return Results.Ok(CatalogItem(state, state.Catalog[entryId] = CatalogEntry(state, entryId, request)));
        }));
        app.MapDelete("/api/admin/catalog/{entryId:guid}", (Guid entryId, ServerState state) => state.Run(() =>
        {
            CatalogEntryOf(state, entryId);
            state.Catalog.Remove(entryId);
            state.CatalogReviews.Remove(entryId);
            return Results.NoContent();
        }));
        app.MapPost("/api/admin/catalog/{entryId:guid}/approve", (Guid entryId, ServerState state) =>
            state.Run(() => Review(state, entryId, CatalogReview.Approved)));
        app.MapPost("/api/admin/catalog/{entryId:guid}/reject", (Guid entryId, ServerState state) =>
            state.Run(() => Review(state, entryId, CatalogReview.Rejected)));
    }

    /// <summary>
    /// GET /api/erp/plan-limits: one line per offered plan. A subscription includes one pharmacy
    /// (SubscriptionDto's default slots) and each further one costs the plan's price, as the
    /// launcher's manual payment charges it; no route sets a maximum, so MaxPharmacies is 0 (none).
    /// </summary>
    public static List<PlanLimitDto> PlanLimits(ServerState state) =>
        state.Plans.Values.Where(p => p.IsActive).OrderBy(p => p.Code)
            .Select(p => new PlanLimitDto(p.Code, IncludedPharmacies: 1, MaxPharmacies: 0, p.Amount, p.Currency)).ToList();

    /// <summary>
    /// The launcher's checkout with a promo code. A valid extra-trial code records its days on the
    /// business's subscription (a trial subscription of the chosen plan when it has none); every
    /// other kind would discount a payment or grant access, neither of which the stand-in does.
    /// Plans carry no tier, so a tier-bound code is not checked against the plan. No code yields a
    /// licence.
    /// </summary>
    public static string CheckoutPromo(ServerState state, Business business, PlanDto plan, string code)
    {
        code = code.Trim();
        const string nothing = "nothing was applied or paid, and access stays inactive.";
        var promo = state.PromoCodes.Values.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase));
        if (promo is null) return $"Promo code '{code}' is not known: {nothing}";
        if (!promo.IsActive || promo.ExpiresAtUtc <= state.Now || promo.MaxRedemptions > 0 && promo.RedeemedCount >= promo.MaxRedemptions)
            return $"Promo code '{code}' is no longer valid: {nothing}";
        if (promo.GrantedPlanId is { } planId && planId != plan.Id) return $"Promo code '{code}' is for another plan: {nothing}";
        if (business.RedeemedPromoCodes.Contains(promo.Id)) return $"Promo code '{code}' was already used by this business: {nothing}";
        if (promo.IsLifetimeAccess || promo.Kind != PromoCodeKind.ExtraTrialDays)
            return $"Promo code '{code}' ({promo.Kind}) needs a payment or grants access, which the stand-in does not do: {nothing} Send a manual payment request.";

        var current = business.Subscription;
        var trialEnds = (current is not null && current.TrialEndsAtUtc > state.Now ? current.TrialEndsAtUtc : state.Now).AddDays(promo.ExtraTrialDays);
        business.Subscription = current is not null
            ? current with { TrialEndsAtUtc = trialEnds }
            : SubscriptionFor(state, business, plan) with { Status = SubscriptionStatus.Trialing, TrialEndsAtUtc = trialEnds, CurrentPeriodEndsAtUtc = trialEnds };
        business.RedeemedPromoCodes.Add(promo.Id);
        state.PromoCodes[promo.Id] = promo with { RedeemedCount = promo.RedeemedCount + 1 };
        return $"Promo code '{code}' recorded {promo.ExtraTrialDays} extra trial day(s) on the subscription, until {trialEnds:yyyy-MM-dd}. " +
               "Nothing was paid, and the stand-in issues no licence.";
    }

    /// <summary>
    /// An approved bank transfer: extra pharmacy slots are added to the subscription; otherwise the
    /// plan's period (a month or a year) is added from the later of the current end and now.
    /// </summary>
    private static void ApplyPayment(ServerState state, Business business, PlanDto plan, int addPharmacySlots)
    {
        var current = business.Subscription;
        if (addPharmacySlots > 0 && current is not null)
        {
            business.Subscription = current with { PharmacySlots = current.PharmacySlots + addPharmacySlots };
            return;
        }

        var from = current is not null && current.CurrentPeriodEndsAtUtc > state.Now ? current.CurrentPeriodEndsAtUtc : state.Now;
        business.Subscription = SubscriptionFor(state, business, plan) with
        {
            Status = SubscriptionStatus.Active,
            CurrentPeriodEndsAtUtc = from.AddMonths(plan.Interval == BillingInterval.Annual ? 12 : 1),
            PharmacySlots = current?.PharmacySlots ?? Math.Max(1, addPharmacySlots),
        };
    }

    /// <summary>
    /// The business's subscription moved to this plan, or a new one that has given nothing yet: no
    /// trial (it ended when the business was created) and a period that ends now.
    /// </summary>
    private static SubscriptionDto SubscriptionFor(ServerState state, Business business, PlanDto plan) =>
        business.Subscription is { } current
            ? current with { PlanId = plan.Id, PlanCode = plan.Code }
            : new SubscriptionDto(Guid.NewGuid(), business.Id, plan.Id, plan.Code, SubscriptionStatus.PastDue, business.CreatedAtUtc, state.Now);

    private static PromoCodeDto Promo(ServerState state, Guid id, int redeemedCount, UpdatePromoCodeRequest r)
    {
        var code = NetworkRoutes.Required(r.Code, "Promo code");
        if (state.PromoCodes.Values.Any(p => p.Id != id && string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase)))
            throw new ApiError(409, $"Promo code '{code}' exists.");
        if (r.PercentOff is < 0 or > 100) throw new ApiError(400, "PercentOff must be from 0 to 100.");
        if (r.AmountOff < 0 || r.ExtraTrialDays < 0 || r.FreeAccessDays < 0 || r.MaxRedemptions < 0)
            throw new ApiError(400, "Amount, days and the redemption limit cannot be negative.");
        // The discount's currency is the granted plan's, else the one all plans share.
        var granted = r.GrantedPlanId is { } planId ? Plan(state, planId) : null;
        var currencies = state.Plans.Values.Select(p => p.Currency).Distinct().ToList();
        return new PromoCodeDto(id, code, r.Name?.Trim() ?? "", r.Kind, r.IsLifetimeAccess, r.GrantedPlanId, r.GrantedPlanTier,
            r.PercentOff, r.AmountOff, granted?.Currency ?? (currencies.Count == 1 ? currencies[0] : ""), r.ExtraTrialDays, r.FreeAccessDays,
            r.GrantedAccessEndsAtUtc, r.MaxRedemptions, redeemedCount, r.ExpiresAtUtc, r.IsActive);
    }

    /// <summary>Same name and manufacturer (ignoring case and spacing) is one entry, as for the tills' submissions.</summary>
    private static CatalogSearchItemDto CatalogEntry(ServerState state, Guid id, AdminCatalogUpsertRequest request)
    {
        var name = MobileRoutes.Normalize(NetworkRoutes.Required(request.Name, "Name"));
        var manufacturer = MobileRoutes.Normalize(request.Manufacturer ?? "");
        if (request.ReferencePrice < 0 || request.PackSize < 0) throw new ApiError(400, "Price and pack size cannot be negative.");
        if (state.Catalog.Values.Any(e => e.Id != id && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)
                                          && string.Equals(e.Manufacturer, manufacturer, StringComparison.OrdinalIgnoreCase)))
            throw new ApiError(409, $"'{name}' from '{manufacturer}' is already in the catalog.");
        return new CatalogSearchItemDto(id, name, request.ReferencePrice, request.PackSize, manufacturer,
            request.Form?.Trim() ?? "", request.Dosage?.Trim() ?? "");
    }

    private static CatalogSearchItemDto CatalogEntryOf(ServerState state, Guid entryId) =>
        state.Catalog.GetValueOrDefault(entryId) ?? throw new ApiError(404, $"Catalog entry {entryId} does not exist.");

    private static IResult Review(ServerState state, Guid entryId, string status)
    {
        var entry = CatalogEntryOf(state, entryId);
        state.CatalogReviews[entryId] = state.CatalogReviewOf(entryId) with { Status = status };
        return Results.Ok(CatalogItem(state, entry));
    }

    private static AdminCatalogItemDto CatalogItem(ServerState state, CatalogSearchItemDto entry)
    {
        var review = state.CatalogReviewOf(entry.Id);
        return new AdminCatalogItemDto(entry.Id, entry.Name, entry.ReferencePrice, entry.PackSize, entry.Manufacturer, entry.Form, entry.Dosage,
            review.Status, review.Source, review.SubmittedByName, review.CreatedAt);
    }

    private static BusinessDto ToDto(ServerState state, Business business)
    {
        var owner = state.Accounts.Values.FirstOrDefault(a => a.BusinessId == business.Id && a.Role == UserRole.Owner);
        return new BusinessDto(business.Id, business.Name, owner?.DisplayName ?? "", owner?.UserName ?? "", business.IsSuspended, business.CreatedAtUtc);
    }

    private static Business Business(ServerState state, Guid businessId) =>
        state.Businesses.GetValueOrDefault(businessId) ?? throw new ApiError(404, $"Business {businessId} does not exist.");

    private static PlanDto Plan(ServerState state, Guid planId) =>
        state.Plans.GetValueOrDefault(planId) ?? throw new ApiError(404, $"Plan {planId} does not exist.");

    /// <summary>
    /// The platform administrator acting inside a business: the Administrator role, bound to no
    /// store, with no account of its own (nothing can sign in as it).
    /// </summary>
    private static Caller Admin(Business business) => new(new Account
    {
        Id = Guid.NewGuid(), BusinessId = business.Id, UserName = "platform-admin", DisplayName = "Platform administrator", Role = UserRole.Administrator,
    }, business, Guid.Empty);

    private static Caller StoreAdmin(ServerState state, Guid storeId) =>
        Admin(state.BusinessOfStore(storeId) ?? throw new ApiError(404, $"Store {storeId} does not exist."));

    private static decimal Price(decimal amount) => amount >= 0 ? amount : throw new ApiError(400, "The price cannot be negative.");

    private static string Currency(string? currency) => NetworkRoutes.Required(currency, "Currency").ToUpperInvariant();
}
