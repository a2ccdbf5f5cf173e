/*
 * Drives the supplier side of the central server end to end through HttpCentralSyncClient
 * instances from the shared CentralServerFixture. It covers linking a supplier to a store by
 * invite code, and supply orders that are offered, resolved, cancelled and then blocked by
 * revocation. It also covers the supplier-mode catalog, recipients and external orders, and
 * marketplace orders checked against a supplier's minimum total. Finally, received stock feeds the
 * chain summary, replenishment, search and price push. Each test makes its own store and picks its
 * own records out of shared lists by id, so leftovers from other tests do not change the results.
 */
using Ixroto.Application;
using Ixroto.Application.Erp;
using Ixroto.Application.Suppliers;
using Ixroto.Domain.Network;
using Ixroto.Infrastructure.Http;

namespace Ixroto.Tests.CentralServer;

/// <summary>
/// Joining the fixture's collection gives every test here the one running server, and xUnit runs
/// the tests of a collection one at a time.
/// </summary>
[Collection(CentralServerCollection.Name)]
public class SupplyTests(CentralServerFixture server)
{
    /// <summary>
    /// Runs the invite handshake in the order the server needs it. The owner creates the invite for
    /// the store, the supplier redeems its code, and then the owner's link list is searched for the
    /// link id the invite named.
    /// </summary>
    private static async Task<ErpSupplierLinkDto> LinkAsync(HttpCentralSyncClient owner, HttpCentralSyncClient supplier, Guid storeId)
    {
        var invite = await owner.CreateSupplierInviteAsync(new CreateSupplierLinkInviteRequest(storeId), default);
        await supplier.RedeemSupplyInviteAsync(new RedeemSupplierInviteRequest(invite.InviteCode), default);
        return (await owner.ListSupplierLinksAsync(default)).Single(l => l.Id == invite.LinkId);
    }

    /// <summary>
    /// Builds a supply line with a code made from the name length, so "Aspirin" gives "46007", and
    /// batch "B1". It has two unit figures, 2 and 5. The totals asserted below follow the first
    /// one: 10 of Aspirin cost 20.
    /// </summary>
    private static DistributionOrderLineRequest Line(Guid? productId, string name, decimal qty, DateOnly? expiry = null) =>
        new(productId, name, "4600" + name.Length, "B1", expiry, qty, 2m, 5m);

    [Fact]
    public async Task Supplier_is_invited_linked_offers_orders_and_is_revoked()
    {
        var owner = await server.OwnerAsync();
        var supplier = await server.SupplierAsync();
        var store = await server.NewStoreAsync(owner);

        var invite = await owner.CreateSupplierInviteAsync(new CreateSupplierLinkInviteRequest(store.Id), default);
        // A fresh invite shows in the owner's list as pending_supplier before anything is
        // redeemed.
        Assert.Equal("pending_supplier", (await owner.ListSupplierLinksAsync(default)).Single(l => l.Id == invite.LinkId).Status);
        var redeemed = await supplier.RedeemSupplyInviteAsync(new RedeemSupplierInviteRequest(invite.InviteCode), default);
        // Redeeming makes the link active and returns the store name and the fixture business name
        // "Test chain" to the supplier.
        Assert.Equal(("active", store.Name, "Test chain"), (redeemed.Status, redeemed.PharmacyName, redeemed.BusinessName));
        // A used invite code cannot be redeemed a second time.
        await Assert.ThrowsAsync<CentralSyncException>(() => supplier.RedeemSupplyInviteAsync(new RedeemSupplierInviteRequest(invite.InviteCode), default));

        // Two offers are sent while the link is active: the owner will reject one and the supplier
        // will withdraw the other.
        var offered = await supplier.CreateSupplyOrderAsync(new CreateDistributionOrderRequest(store.Id, "week 1", [Line(null, "Aspirin", 10m)]), default);
        var withdrawn = await supplier.CreateSupplyOrderAsync(new CreateDistributionOrderRequest(store.Id, null, [Line(null, "Citramon", 4m)]), default);
        // 10 units at the first unit figure of 2 give 20.
        Assert.Equal(20m, offered.TotalCost);
        Assert.Contains(await owner.ListDistributionOrdersAsync(50, 0, default), o => o.Id == offered.Id && o.Status == "offered");
        // Resolving with false rejects the offer.
        var rejected = await owner.ResolveDistributionOrderAsync(offered.Id, new ResolveDistributionOrderRequest(false), default);
        await supplier.CancelSupplyOrderAsync(withdrawn.Id, default);
        Assert.Equal("rejected", rejected.Status);
        Assert.Equal("cancelled", (await supplier.ListSupplyOrdersAsync(50, 0, default)).Single(o => o.Id == withdrawn.Id).Status);
        // A cancelled order can no longer be resolved, not even to accept it.
        await Assert.ThrowsAsync<CentralSyncException>(() => owner.ResolveDistributionOrderAsync(withdrawn.Id, new ResolveDistributionOrderRequest(true), default));

        // Both sides see the revoked status. After revocation the supplier can send no new order
        // to the store.
        var revoked = await owner.RevokeSupplierLinkAsync(invite.LinkId, default);
        Assert.Equal("revoked", revoked.Status);
        Assert.Equal("revoked", (await supplier.ListSupplyLinksAsync(default)).Single(l => l.Id == invite.LinkId).Status);
        await Assert.ThrowsAsync<CentralSyncException>(() =>
            supplier.CreateSupplyOrderAsync(new CreateDistributionOrderRequest(store.Id, null, [Line(null, "Aspirin", 1m)]), default));
    }

    [Fact]
    public async Task Supplier_portal_keeps_offers_recipients_and_external_orders_while_supplier_mode_is_on()
    {
        // The fixture's supplier client starts with supplier mode switched on.
        var supplier = await server.SupplierAsync();
        Assert.True((await supplier.GetSupplierModeAsync(default)).Enabled);

        var offer = await supplier.CreateSupplyOfferAsync(new SupplierCatalogOfferUpsertRequest("Nurofen", "123", "Reckitt", 30m, 10, null, null), default);
        // The update carries an explicit false for the active flag, so the offer is switched off
        // along with the name and price change.
        var changed = await supplier.UpdateSupplyOfferAsync(offer.Id, new SupplierCatalogOfferUpsertRequest("Nurofen 200", "123", "Reckitt", 28m, 10, false, 5m), default);
        var dropped = await supplier.CreateSupplyOfferAsync(new SupplierCatalogOfferUpsertRequest("Old", null, null, 1m, null, null, null), default);
        // Deleting does not remove the offer: the catalog below still lists "Old", only as
        // inactive.
        await supplier.DeleteSupplyOfferAsync(dropped.Id, default);
        Assert.Equal((28m, false), (changed.UnitPrice, changed.IsActive));
        Assert.Equal(new[] { ("Nurofen 200", false), ("Old", false) }, (await supplier.ListSupplyCatalogAsync(default)).Select(o => (o.Name, o.IsActive)));

        var clinic = await supplier.CreateExternalRecipientAsync(new ExternalRecipientUpsertRequest("Clinic 3", "Rudaki 1", null, null, null), default);
        // The update sends null for the address, yet the list still shows "Rudaki 1". So a null
        // field keeps the stored value, while the phone given here is set.
        await supplier.UpdateExternalRecipientAsync(clinic.Id, new ExternalRecipientUpsertRequest("Clinic No. 3", null, "+992 2", null, null), default);
        Assert.Equal(("Clinic No. 3", "Rudaki 1", "+992 2"), (await supplier.ListExternalRecipientsAsync(default)).Select(r => (r.Name, r.Address, r.Phone)).Single());

        var lines = new List<ExternalOrderLineRequest> { new("Nurofen 200", null, 3m, 28m) };
        // Each order is created and at once delivered or cancelled; the delivered one totals 3 ×
        // 28 = 84.
        var delivered = await supplier.DeliverExternalOrderAsync((await supplier.CreateExternalOrderAsync(new CreateExternalOrderRequest(clinic.Id, null, lines), default)).Id, default);
        var cancelled = await supplier.CancelExternalOrderAsync((await supplier.CreateExternalOrderAsync(new CreateExternalOrderRequest(clinic.Id, "x", lines), default)).Id, default);
        Assert.Equal(("delivered", 84m), (delivered.Status, delivered.Total));
        Assert.NotNull(delivered.DeliveredAtUtc);
        Assert.Equal(new[] { "cancelled", "delivered" }, (await supplier.ListExternalOrdersAsync(10, 0, default)).Select(o => o.Status).Order());
        // A cancelled external order cannot be delivered.
        await Assert.ThrowsAsync<CentralSyncException>(() => supplier.DeliverExternalOrderAsync(cancelled.Id, default));

        // Once supplier mode is off, the catalog route refuses the call, so this step has to come
        // last.
        Assert.False((await supplier.DisableSupplierModeAsync(default)).Enabled);
        await Assert.ThrowsAsync<CentralSyncException>(() => supplier.ListSupplyCatalogAsync(default));
    }

    [Fact]
    public async Task Marketplace_order_is_requested_confirmed_into_a_delivery_declined_or_cancelled()
    {
        var owner = await server.OwnerAsync();
        var store = await server.NewStoreAsync(owner);
        await owner.UpdateStoreContactAsync(store.Id, new UpdateStoreContactRequest("Somoni 5", "+992 3"), default);
        // This supplier requires an order total of at least 50. With the offer priced at 10, that
        // sets the quantities used below.
        var supplier = await server.SupplierAsync(minOrderTotal: 50m);
        var offer = await supplier.CreateSupplyOfferAsync(new SupplierCatalogOfferUpsertRequest("Analgin", "777", "Pharmstandard", 10m, 10, null, 2m), default);
        var profileId = (await supplier.GetSupplierModeAsync(default)).Profile!.Id;

        // The owner's marketplace listing reports this supplier's one offer and its minimum total
        // of 50.
        var listed = (await owner.ListMarketplaceSuppliersAsync(default)).Single(s => s.Id == profileId);
        Assert.Equal((1, 50m), (listed.OfferCount, listed.MinOrderTotal));
        Assert.Equal(offer.Id, Assert.Single(await owner.ListMarketplaceSupplierOffersAsync(profileId, default)).Id);
        Task<MarketplaceOrderDto> Order(decimal qty) =>
            owner.CreateMarketplaceOrderAsync(new CreateMarketplaceOrderRequest(profileId, store.Id, "asap", [new MarketplaceOrderLineRequest(offer.Id, qty)]), default);
        await Assert.ThrowsAsync<CentralSyncException>(() => Order(3m)); // below the supplier's minimum total

        var confirmed = await Order(6m);
        // 6 × 10 = 60 passes the minimum. 5 × 10 = 50 is also accepted, so a total equal to the
        // minimum is allowed, while 3 × 10 = 30 was refused above.
        var declined = await Order(5m);
        var cancelled = await Order(7m);
        // A new order is "requested" and carries the store address set by UpdateStoreContactAsync.
        Assert.Equal(("requested", 60m, "Somoni 5"), (confirmed.Status, confirmed.Total, confirmed.PharmacyAddress));
        // All three open orders count on the supplier's badge.
        Assert.Equal(3, (await supplier.GetMarketplaceRequestsBadgeAsync(default)).Requested);
        await supplier.ConfirmMarketplaceRequestAsync(confirmed.Id, default);
        await supplier.DeclineMarketplaceRequestAsync(declined.Id, new DeclineMarketplaceOrderRequest("out of stock"), default);
        await owner.CancelMarketplaceOrderAsync(cancelled.Id, default);
        // Only the confirmed order becomes a delivery for this store. It is offered at the same
        // 60, with the offer's name on its single line.
        var delivery = Assert.Single(await owner.ListDistributionOrdersAsync(100, 0, default), o => o.StoreId == store.Id);
        Assert.Equal(("offered", 60m, "Analgin"), (delivery.Status, delivery.TotalCost, Assert.Single(delivery.Lines).ProductName));
        Assert.Equal("accepted", (await owner.ResolveDistributionOrderAsync(delivery.Id, new ResolveDistributionOrderRequest(true), default)).Status);

        // Confirmed, declined and cancelled orders all leave the badge, which counts only
        // requested ones.
        Assert.Equal(0, (await supplier.GetMarketplaceRequestsBadgeAsync(default)).Requested);
        var mine = (await owner.ListMarketplaceOrdersAsync(100, 0, default)).Where(o => o.SupplierId == profileId).ToDictionary(o => o.Id);
        Assert.Equal(("confirmed", "declined", "out of stock", "cancelled"),
            (mine[confirmed.Id].Status, mine[declined.Id].Status, mine[declined.Id].DeclineReason, mine[cancelled.Id].Status));
        // The supplier's request list still returns all three orders after they are resolved.
        Assert.Equal(3, (await supplier.ListMarketplaceRequestsAsync(10, 0, default)).Count);
        // An order that is already confirmed can no longer be cancelled by the owner.
        await Assert.ThrowsAsync<CentralSyncException>(() => owner.CancelMarketplaceOrderAsync(confirmed.Id, default));
        // A blank phone is refused, and the stored contact stays as it was.
        await Assert.ThrowsAsync<CentralSyncException>(() => owner.UpdateStoreContactAsync(store.Id, new UpdateStoreContactRequest("Rudaki 1", " "), default));
        Assert.Equal(new StoreContactDto("Somoni 5", "+992 3"), await owner.GetStoreContactAsync(store.Id, default));
    }

    [Fact]
    public async Task Received_stock_drives_chain_summary_replenishment_search_and_price_push()
    {
        var owner = await server.OwnerAsync();
        var supplier = await server.SupplierAsync();
        // The delivery goes to a central-warehouse node, which is the source for the replenishment
        // plan read below.
        var warehouse = await server.NewStoreAsync(owner, PharmacyNodeKind.CentralWarehouse);
        var store = await server.NewStoreAsync(owner);
        var product = Guid.NewGuid();
        // A name unique to this test, so the chain search below finds only this product's stock.
        var name = "Paracetamol " + product.ToString("N")[..6];
        await LinkAsync(owner, supplier, warehouse.Id);
        // An expiry 10 days out falls inside the 30-day window the summary is asked for, so the
        // warehouse counts one batch expiring soon.
        var delivery = await supplier.CreateSupplyOrderAsync(new CreateDistributionOrderRequest(warehouse.Id, null,
            [Line(product, name, 100m, DateOnly.FromDateTime(DateTime.UtcNow).AddDays(10))]), default);
        // Accepting the delivery receives it as a purchase invoice, which puts 100 into the
        // warehouse.
        var received = await owner.ResolveDistributionOrderAsync(delivery.Id, new ResolveDistributionOrderRequest(true), default);
        Assert.NotNull(received.ReceivedPurchaseInvoiceId);
        // The store holds none of the product, so thresholds of 20 and 30 make it low on stock.
        // The plan then suggests 30 from a warehouse holding 100.
        await owner.UpsertThresholdAsync(new UpsertStockThresholdRequest(store.Id, product, 20m, 30m, true), default);

        var summary = await owner.GetChainSummaryAsync(30, default);
        Assert.Equal(1, summary.Stores.Single(s => s.StoreId == store.Id).LowStockCount);
        Assert.Equal(1, summary.Stores.Single(s => s.StoreId == warehouse.Id).ExpiringSoonCount);
        var plan = await owner.GetReplenishmentPlanAsync(warehouse.Id, 30, default);
        var line = Assert.Single(Assert.Single(plan.Pharmacies).Lines);
        Assert.Equal((name, 30m, 100m, "Critical"), (line.Name, line.SuggestQtyBase, line.WarehouseStock, line.Priority));

        // Applying the suggestion creates one transfer with one line. The stock moves only once
        // the transfer is accepted.
        var applied = await owner.ApplyReplenishmentAsync(new ApplyReplenishmentRequest(warehouse.Id,
            [new ApplyReplenishmentTransferLine(store.Id, product, line.SuggestQtyBase)]), default);
        Assert.Equal((1, 1), (applied.TransfersCreated, applied.LinesCreated));
        var transfer = (await owner.GetTransfersAsync(default)).Single(t => t.DestinationStoreId == store.Id);
        await owner.ResolveTransferAsync(transfer.Id, new AcceptTransferRequest(true), default);

        // After the transfer the warehouse holds 100 − 30 = 70 and the store holds 30. Both sides
        // are sorted by store id, so the search's order does not matter, and the lowercased term
        // still finds the name.
        var stock = await owner.SearchChainStockAsync(name.ToLowerInvariant(), 10, default);
        Assert.Equal(new[] { (warehouse.Id, 70m), (store.Id, 30m) }.OrderBy(x => x.Item1),
            stock.Select(s => (s.StoreId, s.QuantityBase)).OrderBy(x => x.Item1));
        // With the store topped up, no pharmacy needs replenishment any more.
        Assert.Empty((await owner.GetReplenishmentPlanAsync(warehouse.Id, 30, default)).Pharmacies);
        var prices = await owner.PushPricesAsync(new PricePushRequest([store.Id, warehouse.Id], [new PricePushItem(product, 7.5m)]), default);
        // One price for one product, applied to two stores, counts as 2.
        Assert.Equal(2, prices.TotalApplied);
        var business = server.State.Businesses[server.BusinessId];
        // The server's in-memory state is shared with its request handlers, so it is read under
        // the same lock to check that the base price reached both nodes.
        lock (server.State) Assert.All([store.Id, warehouse.Id], id => Assert.Equal(7.5m, business.Mobile(id).Products[product].BasePrice.Amount));
    }
}
