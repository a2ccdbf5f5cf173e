/*
 * Drives the admin endpoints of the shared central test server and checks each effect somewhere
 * else: in the admin business overview, at the launcher endpoints, or through the till's sync
 * client. Most tests register a fresh business through LauncherApi or get owner and staff clients
 * from the fixture. Names, codes, logins and channels carry random suffixes, so tests that share
 * one server in the collection don't see each other's records. Each test makes all its writes and
 * reads first and groups its assertions at the end.
 */
using System.Net;
using Ixroto.Admin.WinUI;
using Ixroto.Application;
using Ixroto.Application.Admin;
using Ixroto.Application.Billing;
using Ixroto.Application.Catalog;
using Ixroto.Application.Erp;
using Ixroto.Application.Sessions;
using Ixroto.Domain;
using Ixroto.Domain.Billing;
using Ixroto.Domain.Network;
using Ixroto.Tests.CentralServer;
using Ixroto.Tests.Launcher;

namespace Ixroto.Tests.Admin;

/// <summary>The admin console's jobs, through its HTTP calls, against the stand-in started with an admin key.</summary>
[Collection(CentralServerCollection.Name)]
public class AdminTests(CentralServerFixture server)
{
    /// <summary>
    /// Sends the fixture's admin key by default. The launcher client next to it sends no admin key.
    /// </summary>
    private readonly AdminApi admin = new(server);
    private readonly LauncherApi launcher = new(server);

    /// <summary>
    /// Several tests read this overview to see the pharmacies, the dashboard counts, the
    /// subscription and the plan of one business.
    /// </summary>
    private Task<AdminBusinessOverviewDto> OverviewAsync(Guid businessId) =>
        admin.GetAsync<AdminBusinessOverviewDto>($"/api/admin/businesses/{businessId}/overview");

    [Fact]
    public async Task Request_without_the_admin_key_or_with_a_wrong_one_is_refused()
    {
        // A bare HttpClient sends no key header, so the raw status code can be checked here
        // without AdminApi's exception.
        var none = await new HttpClient().GetAsync(server.BaseAddress + "api/admin/businesses");
        // A wrong key goes through AdminApi, so the refusal shows up as an exception whose message
        // starts with the status code.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new AdminApi(server, "not-the-key").GetAsync<List<BusinessDto>>("/api/admin/businesses"));

        Assert.Equal(HttpStatusCode.Unauthorized, none.StatusCode);
        Assert.StartsWith("401:", wrong.Message);
    }

    [Fact]
    public async Task Registered_business_is_listed_and_its_overview_shows_its_pharmacy_staff_and_no_subscription()
    {
        // RegisterAsync returns both the request it sent and the server's answer, and the
        // assertions below compare against both.
        var (request, registered) = await launcher.RegisterAsync();

        var listed = (await admin.GetAsync<List<BusinessDto>>("/api/admin/businesses")).Single(b => b.Id == registered.BusinessId);
        var overview = await OverviewAsync(registered.BusinessId);

        Assert.Equal((request.BusinessName, request.OwnerEmail, false), (listed.Name, listed.OwnerEmail, listed.IsSuspended));
        Assert.Equal(registered.StoreId, Assert.Single(overview.Pharmacies).Id);
        // Right after registration, the dashboard counts one pharmacy and two employees.
        Assert.Equal((1, 2), (overview.Dashboard.TotalPharmacies, overview.Dashboard.TotalEmployees));
        // There is no subscription until the admin sets one.
        Assert.Null(overview.Subscription);
    }

    [Fact]
    public async Task Suspended_business_is_signed_out_and_cannot_sign_in_until_reactivated()
    {
        var (request, registered) = await launcher.RegisterAsync();
        // The same login request is used while the business is suspended and again after it is
        // reactivated.
        var login = new LauncherLoginRequest(registered.OwnerEmail, request.Password, "PC-1", "device-1", "fp-1");

        await admin.PostAsync<object, object>($"/api/admin/businesses/{registered.BusinessId}/suspend", new { });
        Assert.True((await admin.GetAsync<List<BusinessDto>>("/api/admin/businesses")).Single(b => b.Id == registered.BusinessId).IsSuspended);
        // While suspended, the business gets two different refusals: the status check answers 401
        // and a login answers 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await launcher.GetAsync($"/api/launcher/status?businessId={registered.BusinessId}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await launcher.PostAsync("/api/launcher/login", login)).StatusCode);

        await admin.PostAsync<object, object>($"/api/admin/businesses/{registered.BusinessId}/reactivate", new { });
        // Only the login is checked again after reactivation.
        Assert.True((await launcher.PostAsync("/api/launcher/login", login)).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Subscription_is_set_and_extended_while_the_licence_stays_refused()
    {
        var (_, registered) = await launcher.RegisterAsync();
        var plan = await admin.CreatePlanAsync();
        var path = $"/api/admin/businesses/{registered.BusinessId}/subscription";
        // The end is today at 00:00 UTC, one month on, at 23:59.
        var end = new DateTimeOffset(DateTime.UtcNow.Date.AddMonths(1).AddHours(23).AddMinutes(59), TimeSpan.Zero);

        var set = await admin.PutAsync<AdminUpdateBusinessSubscriptionRequest, SubscriptionDto>(path,
            new AdminUpdateBusinessSubscriptionRequest(plan.Id, SubscriptionStatus.Active, end));
        // A year more, as ExtendSubscriptionAsync sends it: the plan kept, counted from the current end.
        var extended = await admin.PutAsync<AdminUpdateBusinessSubscriptionRequest, SubscriptionDto>(path,
            new AdminUpdateBusinessSubscriptionRequest(set.PlanId, SubscriptionStatus.Active, set.CurrentPeriodEndsAtUtc.AddMonths(12)));
        var overview = await OverviewAsync(registered.BusinessId);

        Assert.Equal((plan.Code, SubscriptionStatus.Active), (set.PlanCode, set.Status));
        // Records compare by value, so the overview must show exactly what the second PUT replied.
        Assert.Equal(extended, overview.Subscription);
        Assert.Equal((end.AddMonths(12), plan), (overview.Subscription!.CurrentPeriodEndsAtUtc, overview.Plan));
        // Even with an Active subscription, the launcher status for this business answers 402.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await launcher.GetAsync($"/api/launcher/status?businessId={registered.BusinessId}")).StatusCode);
    }

    [Fact]
    public async Task Pharmacy_is_added_to_a_business_and_disabled()
    {
        var (_, registered) = await launcher.RegisterAsync();
        var path = $"/api/admin/businesses/{registered.BusinessId}/pharmacies";

        var created = await admin.PostAsync<CreatePharmacyRequest, PharmacyDto>(path, new CreatePharmacyRequest(null, null, "Apteka 2", PharmacyNodeKind.Pharmacy));
        await admin.PutAsync<SetPharmacyStateRequest, PharmacyDto>($"{path}/{created.Id}/state", new SetPharmacyStateRequest(false));

        var overview = await OverviewAsync(registered.BusinessId);
        // The with-expression keeps every other field from the creation reply, so the state change
        // may alter only IsEnabled.
        Assert.Equal(created with { IsEnabled = false }, overview.Pharmacies.Single(p => p.Id == created.Id));
        // This is the pharmacy from registration plus the added one, so a disabled pharmacy is
        // still counted.
        Assert.Equal(2, overview.Dashboard.TotalPharmacies);
    }

    [Fact]
    public async Task Cashier_is_created_deactivated_and_signs_in_at_the_till_with_a_reset_password()
    {
        var (_, registered) = await launcher.RegisterAsync();
        var store = registered.StoreId;
        // The random suffix keeps this login unique on a server shared across tests and runs.
        var login = "cashier-" + Guid.NewGuid().ToString("N")[..8];

        var created = await admin.PostAsync<CreateStoreUserRequest, UserManagementDto>($"/api/admin/stores/{store}/cashiers",
            new CreateStoreUserRequest(store, login, "Kassir", "first-pass", UserRole.Cashier));
        var userPath = $"/api/admin/stores/{store}/users/{created.Id}";
        // First the flag is set false with a null password. The later call sends true with
        // "new-pass". The till login between the two is expected to fail.
        await admin.PutAsync<UpdateStoreUserRequest, UserManagementDto>(userPath, new UpdateStoreUserRequest(false, null));
        // The refused till login surfaces as a CentralSyncException from the sync client.
        await Assert.ThrowsAsync<CentralSyncException>(() => server.NewClient().LoginAsync(new LoginRequest(login, "first-pass", store, "till"), default));
        await admin.PutAsync<UpdateStoreUserRequest, UserManagementDto>(userPath, new UpdateStoreUserRequest(true, "new-pass"));

        var till = server.NewClient();
        await till.LoginAsync(new LoginRequest(login, "new-pass", store, "till"), default);
        Assert.True(till.IsAuthenticated);
        // Record equality compares every field, so the listed user must be back to exactly what
        // creation returned.
        Assert.Contains(created, await admin.GetAsync<List<UserManagementDto>>($"/api/admin/stores/{store}/users"));
    }

    [Fact]
    public async Task Store_shifts_analytics_and_special_operations_are_read_from_the_stored_shifts()
    {
        var owner = await server.OwnerAsync();
        var store = await server.NewStoreAsync(owner);
        var (cashier, user) = await server.StaffAsync(owner, store.Id, UserRole.Cashier);
        // One started session should give one Active session, one cashier row with one session of
        // which one is active, and no special operations.
        await cashier.StartSessionAsync(new StartCashierSessionRequest(store.Id, Guid.NewGuid(), "dev-1", "Till 1"), default);

        var sessions = await admin.GetAsync<List<CashierSessionDto>>($"/api/admin/stores/{store.Id}/cashier-sessions?days=30");
        var analytics = await admin.GetAsync<List<CashierAnalyticsDto>>($"/api/admin/stores/{store.Id}/cashier-analytics?days=30");
        var operations = await admin.GetAsync<List<SpecialOperationDto>>($"/api/admin/stores/{store.Id}/special-operations?days=30");

        Assert.Equal((user.Id, CashierSessionStatus.Active), (Assert.Single(sessions).UserId, sessions[0].Status));
        Assert.Equal((user.Id, 1, 1), (Assert.Single(analytics).CashierId, analytics[0].SessionCount, analytics[0].ActiveSessionCount));
        Assert.Empty(operations);
    }

    [Fact]
    public async Task Plan_is_created_repriced_and_hidden_and_its_limits_follow()
    {
        var plan = await admin.CreatePlanAsync(180m);

        // The currency is sent in lower case, yet the reply must equal the created plan except for
        // Amount, so "TJS" must come back.
        var updated = await admin.PutAsync<UpdatePlanRequest, PlanDto>("/api/admin/plans", new UpdatePlanRequest(plan.Id, 200m, "tjs", null, true));
        // Limits are read before the delete, when the repriced plan is still active.
        var limits = await admin.GetAsync<List<PlanLimitDto>>("/api/erp/plan-limits");
        // The plan stays listed after the delete, with IsActive false, and drops out of the limits
        // the till client reads.
        await admin.DeleteAsync($"/api/admin/plans/{plan.Id}");

        Assert.Equal(plan with { Amount = 200m }, updated);
        Assert.Contains(new PlanLimitDto(plan.Code, 1, 0, 200m, "TJS"), limits);
        Assert.False((await admin.GetAsync<List<PlanDto>>("/api/admin/plans")).Single(p => p.Id == plan.Id).IsActive);
        Assert.DoesNotContain(await server.NewClient().GetPlanLimitsAsync(default), l => l.PlanCode == plan.Code);
    }

    [Fact]
    public async Task Extra_trial_promo_is_recorded_by_the_launcher_checkout_until_deactivated()
    {
        var (_, registered) = await launcher.RegisterAsync();
        var plan = await admin.CreatePlanAsync();
        // The code is stored in upper case but checkout sends it in lower case, so the first
        // checkout succeeds only if codes match regardless of case.
        var code = "TRIAL" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        var promo = await admin.PostAsync<CreatePromoCodeRequest, PromoCodeDto>("/api/admin/promo-codes",
            new CreatePromoCodeRequest(code, "Welcome", PromoCodeKind.ExtraTrialDays, false, null, null, 0m, 0m, 7, 0, null, 0, null));
        async Task<CheckoutResult> CheckoutAsync() => await LauncherApi.ReadAsync<CheckoutResult>(await launcher.PostAsync("/api/launcher/checkout",
            new CheckoutRequest(registered.BusinessId, plan.Id, code.ToLowerInvariant(), "https://launcher.example/ok", "https://launcher.example/cancel", "device-1", "PC-1", "fp-1")));

        // The first checkout applies the extra trial days: no licence and no payment link come
        // back, and the subscription becomes Trialing.
        var applied = await CheckoutAsync();
        var used = (await admin.GetAsync<List<PromoCodeDto>>("/api/admin/promo-codes")).Single(p => p.Id == promo.Id);
        // Deactivated as DeactivatePromo_Click does: every field resent from the stored code, IsActive false.
        var off = await admin.PutAsync<UpdatePromoCodeRequest, PromoCodeDto>($"/api/admin/promo-codes/{promo.Id}", new UpdatePromoCodeRequest(
            used.Code, used.Name, used.Kind, used.IsLifetimeAccess, used.GrantedPlanId, used.GrantedPlanTier, used.PercentOff, used.AmountOff,
            used.ExtraTrialDays, used.FreeAccessDays, used.GrantedAccessEndsAtUtc, used.MaxRedemptions, used.ExpiresAtUtc, false));
        var subscription = (await OverviewAsync(registered.BusinessId)).Subscription!;

        Assert.Equal((null, null), (applied.License, applied.CheckoutUrl));
        Assert.Equal(SubscriptionStatus.Trialing, subscription.Status);
        // The trial end is counted from checkout time, so a little of the 7 days has passed by
        // this assert; 6.9 days leaves room for that.
        Assert.InRange(subscription.TrialEndsAtUtc - DateTimeOffset.UtcNow, TimeSpan.FromDays(6.9), TimeSpan.FromDays(7));
        // The label is built from the deactivated code with an empty plan list. It records one
        // use, which is the first checkout.
        Assert.Equal("использован 1 раз (без лимита) · срок кода не ограничен · выключен", PromoView.From(off, []).UsageLabel);
        // After deactivation, the same checkout reports the code as no longer valid.
        Assert.Contains("no longer valid", (await CheckoutAsync()).Message);
    }

    [Fact]
    public async Task Approved_manual_payment_extends_the_subscription_by_the_plan_period()
    {
        var (_, registered) = await launcher.RegisterAsync();
        var plan = await admin.CreatePlanAsync();
        var submitted = await LauncherApi.ReadAsync<ManualPaymentSubmitResult>(await launcher.PostAsync("/api/launcher/manual-payment",
            new CreateManualPaymentRequest(registered.BusinessId, plan.Id, "Payer", "+992 900", "transfer 7")));
        // The request is listed before review, and its status is checked below as Pending.
        var listed = (await admin.GetAsync<List<ManualPaymentRequestDto>>("/api/admin/manual-payments")).Single(p => p.Id == submitted.Request.Id);
        // This is taken just before the review, so an end counted from approval falls between
        // before plus one month and now plus one month.
        var before = DateTimeOffset.UtcNow;

        var reviewed = await admin.PostAsync<ReviewManualPaymentRequest, ManualPaymentRequestDto>(
            $"/api/admin/manual-payments/{listed.Id}/review", new ReviewManualPaymentRequest(true, "received"));
        var subscription = (await OverviewAsync(registered.BusinessId)).Subscription!;

        Assert.Equal(ManualPaymentRequestStatus.Pending, listed.Status);
        Assert.Equal((ManualPaymentRequestStatus.Approved, "received"), (reviewed.Status, reviewed.AdminNote));
        Assert.Equal((plan.Id, SubscriptionStatus.Active), (subscription.PlanId, subscription.Status));
        Assert.InRange(subscription.CurrentPeriodEndsAtUtc, before.AddMonths(1), DateTimeOffset.UtcNow.AddMonths(1));
    }

    [Fact]
    public async Task Published_release_is_listed_and_is_the_launcher_latest_on_its_channel()
    {
        // The random channel makes this release the only one, and so the latest, on its channel.
        var channel = "admin-" + Guid.NewGuid().ToString("N")[..6];

        var release = await admin.PostAsync<UpsertReleaseRequest, AppReleaseDto>("/api/admin/releases",
            new UpsertReleaseRequest("2.1.0", channel, "http://127.0.0.1/admin-2.1.0.zip", new string('a', 64), "fixes", true));

        Assert.Contains(release, await admin.GetAsync<List<AppReleaseDto>>("/api/admin/releases"));
        // The launcher's latest release must equal the admin's creation reply field for field.
        Assert.Equal(release, await LauncherApi.ReadAsync<AppReleaseDto>(await launcher.GetAsync($"/api/launcher/releases/latest?channel={channel}")));
    }

    [Fact]
    public async Task Web_stats_count_nothing_on_each_day_of_the_period_as_no_website_records_visits()
    {
        var stats = await admin.GetAsync<WebStatsDto>("/api/admin/web-stats?days=14");

        // days=14 gives 14 daily entries, the last of them dated today in UTC.
        Assert.Equal(14, stats.Daily.Count);
        Assert.Equal(DateOnly.FromDateTime(DateTime.UtcNow), stats.Daily[^1].Date);
        Assert.Equal((0L, 0L, null), (stats.TotalPageViews, stats.TotalDownloads, stats.LatestVisitAtUtc));
        // Every day must be zero, not just the totals.
        Assert.All(stats.Daily, d => Assert.Equal((0L, 0L), (d.PageViews, d.Downloads)));
    }

    [Fact]
    public async Task Admin_catalog_entry_is_added_edited_and_deleted_and_the_till_search_follows()
    {
        // Catalog search goes through this owner client, as a till would use it.
        var client = await server.OwnerAsync();
        var name = "Paracetamol " + Guid.NewGuid().ToString("N")[..6];

        var added = await admin.PostAsync<AdminCatalogUpsertRequest, AdminCatalogItemDto>("/api/admin/catalog",
            new AdminCatalogUpsertRequest(name, 10m, 20, "Farmak", "tab", "500 mg"));
        await admin.PutAsync<AdminCatalogUpsertRequest, AdminCatalogItemDto>($"/api/admin/catalog/{added.Id}",
            new AdminCatalogUpsertRequest(name + " forte", 12m, 20, "Farmak", "tab", "1000 mg"));
        // The search uses the old name. It finds the renamed entry because "name forte" begins
        // with it, and returns the edited price, unit and strength.
        var found = await client.SearchCatalogAsync(name, 10, default);
        await admin.DeleteAsync($"/api/admin/catalog/{added.Id}");

        Assert.Equal(("approved", "admin"), (added.Status, added.Source));
        Assert.Equal(new CatalogSearchItemDto(added.Id, name + " forte", 12m, 20, "Farmak", "tab", "1000 mg"), Assert.Single(found));
        Assert.Empty(await client.SearchCatalogAsync(name, 10, default));
        // The name contains a space, so it is escaped for the query string.
        Assert.Equal(0, (await admin.GetAsync<AdminCatalogListDto>($"/api/admin/catalog?q={Uri.EscapeDataString(name)}&page=1&pageSize=50")).Total);
    }

    [Fact]
    public async Task Store_submissions_wait_as_pending_until_approved_or_rejected()
    {
        var client = await server.OwnerAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        // Both entries are submitted through the owner's client, so the admin sees them as store
        // submissions.
        var approved = (await client.SubmitCatalogAsync($"Citramon {tag}", 5m, 10, "Darnitsa", default))!.Entry;
        var rejected = (await client.SubmitCatalogAsync($"Citramon {tag} retard", 6m, 10, "Darnitsa", default))!.Entry;

        // The tag filter limits the pending list to this test's two submissions.
        var pending = await admin.GetAsync<AdminCatalogListDto>($"/api/admin/catalog?status=pending&q={tag}&page=1&pageSize=50");
        await admin.PostAsync<object, AdminCatalogItemDto>($"/api/admin/catalog/{approved.Id}/approve", new { });
        var refused = await admin.PostAsync<object, AdminCatalogItemDto>($"/api/admin/catalog/{rejected.Id}/reject", new { });

        Assert.Equal(2, pending.Total);
        Assert.All(pending.Items, i => Assert.Equal(("store", "owner, Test chain"), (i.Source, i.SubmittedByName)));
        Assert.Equal("rejected", refused.Status);
        // The rejected entry's name begins with the same text as the search, so only the approved
        // one being found shows that rejection keeps it out of search.
        Assert.Equal(approved, Assert.Single(await client.SearchCatalogAsync($"Citramon {tag}", 10, default)));
    }
}
