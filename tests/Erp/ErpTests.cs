/*
 * Follows the head-office ERP through the same clients its handlers use. It covers an owner's
 * sign-in, a refused store licence and sign-out, and dashboard payroll that depends on the
 * caller's role. It also checks that supplier mode is edited by enabling it again and then
 * disabled. The supply panels run twice, once through BusinessSupplyGateway for a business in
 * supplier mode and once through LegacySupplierGateway for a portal supplier signed in by email.
 * SupplyPanelsAsync holds the steps both gateways share, so the two tests differ only in sign-in
 * and in whether external recipients and orders are supported.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Ixroto.Application;
using Ixroto.Application.Billing;
using Ixroto.Application.Sessions;
using Ixroto.Application.Suppliers;
using Ixroto.Domain;
using Ixroto.Erp.WinUI;
using Ixroto.Tests.CentralServer;

namespace Ixroto.Tests.Erp;

/// <summary>
/// The head-office ERP's jobs that tests/CentralServer does not already follow, through what
/// its handlers call: HttpCentralSyncClient, the supply gateways and the supplier portal client.
/// </summary>
[Collection(CentralServerCollection.Name)]
public class ErpTests(CentralServerFixture server)
{
    [Fact]
    public async Task Owner_signs_in_is_refused_a_store_POS_licence_and_signs_out()
    {
        var erp = server.NewClient();
        // The ERP sign-in names the business, the owner's login and password, and a device name.
        var login = await erp.LoginErpAsync(new ErpLoginRequest(server.BusinessId, CentralServerFixture.OwnerLogin, CentralServerFixture.OwnerPassword, "pc"), default);
        Assert.Equal(UserRole.Owner, login.User.Role); // BusinessLoginAsync refuses a cashier by this role
        var store = await server.NewStoreAsync(erp);

        // OpenStorePosAsync: launcherHttp carries the ERP token; a refused licence is shown, nothing launched.
        using var launcherHttp = new HttpClient { BaseAddress = server.BaseAddress };
        launcherHttp.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.AccessToken);
        // The request is sent on a separate HttpClient that carries the ERP access token as a
        // bearer header.
        using var licence = await launcherHttp.PostAsJsonAsync("/api/launcher/license", new LicenseRequest(server.BusinessId, store.Id, "erp-device", null));
        // The refusal comes back as 402 Payment Required.
        Assert.Equal(HttpStatusCode.PaymentRequired, licence.StatusCode);

        erp.ClearAuth(); // Logout_Click
        // After ClearAuth the client holds no token, so an authenticated call such as listing
        // pharmacies fails.
        Assert.False(erp.IsAuthenticated);
        await Assert.ThrowsAsync<CentralSyncException>(() => erp.GetPharmaciesAsync(default));
    }

    [Fact]
    public async Task Dashboard_payroll_follows_salaries_for_the_owner_and_is_hidden_from_a_manager()
    {
        var owner = await server.OwnerAsync();
        var store = await server.NewStoreAsync(owner);
        // A null payroll is taken as zero, so the later check is before + 4200 in either case.
        var before = (await owner.GetErpDashboardAsync(default)).MonthlyPayroll ?? 0m;
        var login = "manager-" + Guid.NewGuid().ToString("N")[..6];
        // The new manager's salary of 4200 is the amount the dashboard total is expected to grow
        // by.
        await owner.CreateEmployeeAsync(new CreateStoreUserRequest(store.Id, login, "Manager", "pw-1", UserRole.Manager, Salary: 4200m, SalaryCurrency: "TJS"), default);

        Assert.Equal(before + 4200m, (await owner.GetErpDashboardAsync(default)).MonthlyPayroll);
        var manager = server.NewClient();
        await manager.LoginErpAsync(new ErpLoginRequest(server.BusinessId, login, "pw-1", "pc"), default);
        // Signed in as that manager, the same dashboard comes back with payroll set to null.
        Assert.Null((await manager.GetErpDashboardAsync(default)).MonthlyPayroll);
    }

    [Fact]
    public async Task Supplier_mode_is_edited_by_enabling_it_again_and_disabled()
    {
        var owner = await server.OwnerAsync();
        var supplier = await server.SupplierAsync();
        // The profile id is read before editing so the test can check that the edit keeps it.
        var profileId = (await supplier.GetSupplierModeAsync(default)).Profile!.Id;

        // "Edit profile" in Settings re-sends the enable request with the new profile.
        var edited = (await supplier.EnableSupplierModeAsync(new EnableSupplierModeRequest("Renamed supply", "+992 5", "Khujand", 300m), default)).Profile!;
        Assert.Equal((profileId, "Renamed supply", "Khujand", 300m), (edited.Id, edited.Name, edited.Region, edited.MinOrderTotal));
        // The owner's marketplace list shows the new name straight away.
        Assert.Equal("Renamed supply", (await owner.ListMarketplaceSuppliersAsync(default)).Single(s => s.Id == profileId).Name);

        Assert.False((await supplier.DisableSupplierModeAsync(default)).Enabled);
        // Once disabled, the supplier drops out of the marketplace list.
        Assert.DoesNotContain(await owner.ListMarketplaceSuppliersAsync(default), s => s.Id == profileId);
    }

    [Fact]
    public async Task Business_in_supplier_mode_runs_the_supply_panels_and_delivers_outside_the_network()
    {
        var supplier = await server.SupplierAsync();
        // The gateway wraps the business's own sync client, so the shared panel steps run against
        // the supplier-mode routes.
        var gateway = new BusinessSupplyGateway(supplier);
        await SupplyPanelsAsync(gateway, (await supplier.GetSupplierModeAsync(default)).Profile!.Id);

        // This gateway supports external recipients. The 2 × 9 order below is delivered and is the
        // only external order this supplier lists.
        Assert.True(gateway.SupportsExternal);
        var clinic = await gateway.CreateExternalRecipientAsync(new ExternalRecipientUpsertRequest("Clinic 9", "Somoni 9", null, null, null), default);
        var order = await gateway.CreateExternalOrderAsync(new CreateExternalOrderRequest(clinic.Id, null, [new ExternalOrderLineRequest("Smecta 3g", null, 2m, 9m)]), default);
        Assert.Equal("delivered", (await gateway.DeliverExternalOrderAsync(order.Id, default)).Status);
        Assert.Equal(order.Id, Assert.Single(await gateway.ListExternalOrdersAsync(10, 0, default)).Id);
    }

    [Fact]
    public async Task Portal_supplier_signs_in_by_email_edits_its_profile_and_runs_the_supply_panels()
    {
        // The portal client starts with no session, and a wrong password is refused before any
        // token exists.
        var portal = new SupplierPortalClient(new HttpClient { BaseAddress = server.BaseAddress });
        await Assert.ThrowsAsync<CentralSyncException>(() => portal.LoginAsync(new SupplierLoginRequest(CentralServerFixture.PortalSupplierEmail, "wrong"), default));
        var signedIn = await portal.LoginAsync(new SupplierLoginRequest(CentralServerFixture.PortalSupplierEmail, CentralServerFixture.PortalSupplierPassword), default);

        // The profile update returns the supplier id from sign-in and keeps the sign-in email as
        // the contact email.
        var profile = await portal.UpdateProfileAsync(new SupplierProfileUpdateRequest("Portal Pharma", "+992 7", "Bokhtar", 10m), default);
        Assert.Equal((signedIn.Supplier.Id, "Portal Pharma", 10m, CentralServerFixture.PortalSupplierEmail),
            (profile.Id, profile.Name, profile.MinOrderTotal, profile.ContactEmail));

        // The legacy gateway wraps the portal client, and the same panel steps must pass through
        // it.
        var gateway = new LegacySupplierGateway(portal);
        await SupplyPanelsAsync(gateway, profile.Id);
        Assert.False(gateway.SupportsExternal);
        // External recipients are not offered on this gateway, and asking for them throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => gateway.ListExternalRecipientsAsync(default));
        var owner = await server.OwnerAsync();
        // The link made during the panel steps shows the owner the portal supplier's new name and
        // its email.
        Assert.Contains(await owner.ListSupplierLinksAsync(default), l => (l.SupplierName, l.SupplierEmail) == ("Portal Pharma", CentralServerFixture.PortalSupplierEmail));

        portal.Logout(); // LogoutToLogin
        // After logout the portal client's catalog call is refused.
        await Assert.ThrowsAsync<CentralSyncException>(() => portal.ListCatalogAsync(default));
    }

    /// <summary>
    /// The supply panels' jobs as the ERP runs them on either gateway: the catalog, an offer hidden and
    /// switched on again; a partner pharmacy
    /// redeemed by its invite code; deliveries drafted on the link (the draft's pharmacy is the link
    /// id), one cancelled; incoming marketplace requests with the badge, confirmed and declined; the
    /// link revoked.
    /// </summary>
    private async Task SupplyPanelsAsync(ISupplyGateway gateway, Guid profileId)
    {
        // Each run makes its own store, so the link and orders below belong to it alone.
        var owner = await server.OwnerAsync();
        var store = await server.NewStoreAsync(owner);

        var offer = await gateway.CreateOfferAsync(new SupplierCatalogOfferUpsertRequest("Smecta", "55", null, 8m, 10, null, null), default);
        var dropped = await gateway.CreateOfferAsync(new SupplierCatalogOfferUpsertRequest("Old", null, null, 1m, null, null, null), default);
        await gateway.UpdateOfferAsync(offer.Id, new SupplierCatalogOfferUpsertRequest("Smecta 3g", "55", null, 9m, 10, null, null), default);
        await gateway.DeleteOfferAsync(dropped.Id, default); // «Скрыть»
        // The hidden offer is still listed to the supplier but inactive, while the marketplace
        // shows the owner only the active one.
        Assert.Equal(new[] { ("Old", 1m, false), ("Smecta 3g", 9m, true) }, (await gateway.ListCatalogAsync(default)).Select(o => (o.Name, o.UnitPrice, o.IsActive)));
        Assert.Equal(offer.Id, Assert.Single(await owner.ListMarketplaceSupplierOffersAsync(profileId, default)).Id);
        // Passing true for the active flag in an update switches a hidden offer back on, and the
        // marketplace then lists two offers.
        await gateway.UpdateOfferAsync(dropped.Id, new SupplierCatalogOfferUpsertRequest("Old", null, null, 1m, null, true, null), default); // «Изменить», switched on
        Assert.Equal(2, (await owner.ListMarketplaceSupplierOffersAsync(profileId, default)).Count);

        var invite = await owner.CreateSupplierInviteAsync(new CreateSupplierLinkInviteRequest(store.Id), default);
        // The gateway redeems the owner's invite code and returns the link whose id the drafts
        // below use.
        var link = await gateway.RedeemInviteAsync(invite.InviteCode, default);
        Assert.Equal(("active", store.Name), (await gateway.ListLinksAsync(default)).Select(l => (l.Status, l.PharmacyName)).Single());
        List<DistributionOrderLineRequest> lines = [new(null, "Smecta 3g", "55", "B7", null, 12m, 9m, 14m)];
        // Drafts put the link id where a pharmacy id goes. The server answers with the linked
        // store's id, and the total is 12 × 9 = 108.
        var kept = await gateway.CreateOrderAsync(new CreateDistributionOrderRequest(link.Id, "weekly", lines), default);
        var withdrawn = await gateway.CreateOrderAsync(new CreateDistributionOrderRequest(link.Id, null, lines), default);
        await gateway.CancelOrderAsync(withdrawn.Id, default);
        Assert.Equal((store.Id, 108m), (kept.StoreId, kept.TotalCost));
        // Only the withdrawn draft is cancelled; the kept one stays offered and reaches the
        // owner's list.
        Assert.Equal(new[] { "cancelled", "offered" }, (await gateway.ListOrdersAsync(50, 0, default)).Select(o => o.Status).Order());
        Assert.Contains(await owner.ListDistributionOrdersAsync(100, 0, default), o => o.Id == kept.Id);

        // Two identical requests for 2 units each give the badge a count of 2 before either is
        // handled.
        Task<MarketplaceOrderDto> Order() =>
            owner.CreateMarketplaceOrderAsync(new CreateMarketplaceOrderRequest(profileId, store.Id, "", [new MarketplaceOrderLineRequest(offer.Id, 2m)]), default);
        var confirmed = await Order();
        var declined = await Order();
        Assert.Equal(2, (await gateway.GetMarketplaceRequestsBadgeAsync(default)).Requested);
        await gateway.ConfirmMarketplaceRequestAsync(confirmed.Id, default);
        await gateway.DeclineMarketplaceRequestAsync(declined.Id, new DeclineMarketplaceOrderRequest("no stock"), default);
        // Confirming and declining both clear the badge, while the request list keeps both with
        // their new statuses.
        Assert.Equal(0, (await gateway.GetMarketplaceRequestsBadgeAsync(default)).Requested);
        Assert.Equal(new[] { "confirmed", "declined" }, (await gateway.ListMarketplaceRequestsAsync(50, 0, default)).Select(o => o.Status).Order());

        // Revoking through the gateway shows up in the owner's link list as a revoked link.
        await gateway.RevokeLinkAsync(link.Id, default);
        Assert.Equal("revoked", (await owner.ListSupplierLinksAsync(default)).Single(l => l.Id == link.Id).Status);
    }
}
