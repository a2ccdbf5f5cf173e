// Stand-in for the Ixroto central server, which is not in this repo: supplier mode of a business,
// supplier links (invite -> redeem by code -> revoke), distribution orders from a linked supplier
// to a pharmacy (offered -> accepted/rejected/cancelled; accepting receives the goods into the
// store's stock), the supplier portal (offers, external recipients and orders) and the marketplace
// (requested -> confirmed/declined/cancelled; confirming offers the pharmacy a delivery).
namespace Ixroto.Stubs.CentralServer;

public static class SupplierRoutes
{
    public static void MapSupplierRoutes(this WebApplication app)
    {
        MapLinksAndDistribution(app);
        MapSupplierPortal(app);
        MapMarketplace(app);
    }

    private static void MapLinksAndDistribution(WebApplication app)
    {
        app.MapPost("/api/erp/supplier-links/invite", (CreateSupplierLinkInviteRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            me.Demand(me.Account.ManagesStaff, "invite suppliers");
            NetworkRoutes.OwnStore(me, request.StoreId);
            var link = new SupplierLink
            {
                Id = Guid.NewGuid(), BusinessId = me.Business.Id, StoreId = request.StoreId,
                InviteCode = ServerState.RandomCode(8), CreatedAtUtc = state.Now,
            };
            state.Links[link.Id] = link;
            return Results.Ok(new SupplierLinkInviteResult(link.Id, link.InviteCode));
        }));
        app.MapGet("/api/erp/supplier-links", (Caller me, ServerState state) => state.Run(() =>
            Results.Ok(state.Links.Values.Where(l => l.BusinessId == me.Business.Id).OrderByDescending(l => l.CreatedAtUtc)
                .Select(l => ErpLinkDto(state, l)).ToList())));
        app.MapPost("/api/erp/supplier-links/{linkId:guid}/revoke", (Guid linkId, Caller me, ServerState state) => state.Run(() =>
        {
            me.Demand(me.Account.ManagesStaff, "revoke supplier links");
            var link = state.Links.GetValueOrDefault(linkId) is { } l && l.BusinessId == me.Business.Id ? l : throw new ApiError(404, $"Link {linkId} does not exist.");
            Revoke(state, link);
            return Results.Ok(ErpLinkDto(state, link));
        }));

        app.MapGet("/api/erp/distribution-orders", (int? limit, int? offset, Caller me, ServerState state) => state.Run(() =>
            Results.Ok(Page(state.DistributionOrders.Values.Where(o => state.Links[o.LinkId].BusinessId == me.Business.Id), o => o.CreatedAtUtc, limit, offset))));
        app.MapPost("/api/erp/distribution-orders/{orderId:guid}/resolve", (Guid orderId, ResolveDistributionOrderRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            if (!state.DistributionOrders.TryGetValue(orderId, out var order) || state.Links[order.LinkId].BusinessId != me.Business.Id)
                throw new ApiError(404, $"Order {orderId} does not exist.");
            NetworkRoutes.OwnStore(me, order.StoreId);
            if (order.Status != "offered") throw new ApiError(409, $"The order is already {order.Status}.");
            if (state.Links[order.LinkId].Status != "active") throw new ApiError(409, "The supplier link is no longer active.");
            if (request.Accept)
            {
                foreach (var line in order.Lines) Receive(state, me.Business, order.StoreId, line);
            }

            return Results.Ok(state.DistributionOrders[orderId] = order with
            {
                Status = request.Accept ? "accepted" : "rejected", ResolvedAtUtc = state.Now,
                ReceivedPurchaseInvoiceId = request.Accept ? Guid.NewGuid() : null,
            });
        }));

        app.MapGet("/api/erp/supplier-mode", (Caller me, ServerState state) => state.Run(() => Results.Ok(Mode(me.Business))));
        app.MapPost("/api/erp/supplier-mode/enable", (EnableSupplierModeRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            NetworkRoutes.DemandOwner(me);
            if (request.MinOrderTotal < 0) throw new ApiError(400, "The minimum order total cannot be negative.");
            me.Business.SupplierProfile = new SupplierProfileDto(me.Business.SupplierProfile?.Id ?? Guid.NewGuid(),
                NetworkRoutes.Required(request.Name, "Supplier name"), request.Phone, request.Region, request.MinOrderTotal);
            me.Business.SupplierEnabled = true;
            return Results.Ok(Mode(me.Business));
        }));
        app.MapPost("/api/erp/supplier-mode/disable", (Caller me, ServerState state) => state.Run(() =>
        {
            NetworkRoutes.DemandOwner(me);
            me.Business.SupplierEnabled = false;
            return Results.Ok(Mode(me.Business));
        }));
    }

    private static void MapSupplierPortal(WebApplication app)
    {
        app.MapGet("/api/supplier/catalog", (Caller me, ServerState state) => state.Run(() =>
            Results.Ok(Supplier(me).Offers.Values.OrderBy(o => o.Name).ToList())));
        app.MapPost("/api/supplier/catalog", (SupplierCatalogOfferUpsertRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var offer = Offer(Guid.NewGuid(), request, isActive: request.IsActive ?? true);
            return Results.Ok(Supplier(me).Offers[offer.Id] = offer);
        }));
        app.MapPut("/api/supplier/catalog/{offerId:guid}", (Guid offerId, SupplierCatalogOfferUpsertRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var offers = Supplier(me).Offers;
            var current = offers.GetValueOrDefault(offerId) ?? throw new ApiError(404, $"Offer {offerId} does not exist.");
            return Results.Ok(offers[offerId] = Offer(offerId, request, request.IsActive ?? current.IsActive) with
            {
                Description = current.Description, NomenclatureItemId = current.NomenclatureItemId,
            });
        }));
        // Deleting hides the offer: it leaves the marketplace and can be switched on again by editing it.
        app.MapDelete("/api/supplier/catalog/{offerId:guid}", (Guid offerId, Caller me, ServerState state) => state.Run(() =>
        {
            var offers = Supplier(me).Offers;
            offers[offerId] = (offers.GetValueOrDefault(offerId) ?? throw new ApiError(404, $"Offer {offerId} does not exist.")) with { IsActive = false };
            return Results.NoContent();
        }));

        // Redeeming an invite code activates the link between the pharmacy and this supplier.
        app.MapPost("/api/supplier/links", (RedeemSupplierInviteRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var supplier = Supplier(me);
            var code = NetworkRoutes.Required(request.InviteCode, "Invite code").ToUpperInvariant();
            var link = state.Links.Values.FirstOrDefault(l => l.InviteCode == code && l.Status == "pending_supplier")
                       ?? throw new ApiError(404, "The invite code is unknown or already used.");
            if (link.BusinessId == supplier.Id) throw new ApiError(400, "A business cannot supply its own pharmacy.");
            if (state.Links.Values.Any(l => l.StoreId == link.StoreId && l.SupplierBusinessId == supplier.Id && l.Status == "active"))
                throw new ApiError(409, "This pharmacy is already linked to you.");
            link.Status = "active";
            link.SupplierBusinessId = supplier.Id;
            link.ActivatedAtUtc = state.Now;
            return Results.Ok(SupplierLinkDto(state, link));
        }));
        app.MapGet("/api/supplier/links", (Caller me, ServerState state) => state.Run(() =>
        {
            var supplier = Supplier(me);
            return Results.Ok(state.Links.Values.Where(l => l.SupplierBusinessId == supplier.Id).OrderByDescending(l => l.CreatedAtUtc)
                .Select(l => SupplierLinkDto(state, l)).ToList());
        }));
        app.MapPost("/api/supplier/links/{linkId:guid}/revoke", (Guid linkId, Caller me, ServerState state) => state.Run(() =>
        {
            var supplier = Supplier(me);
            Revoke(state, state.Links.GetValueOrDefault(linkId) is { } l && l.SupplierBusinessId == supplier.Id ? l : throw new ApiError(404, $"Link {linkId} does not exist."));
            return Results.NoContent();
        }));

        app.MapPost("/api/supplier/orders", (CreateDistributionOrderRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var supplier = Supplier(me);
            // StoreId names the pharmacy, or the link itself: the ERP's partner-delivery draft sends
            // the link id (a supplier's SupplierLinkDto carries no store id).
            var link = state.Links.Values.FirstOrDefault(l => (l.StoreId == request.StoreId || l.Id == request.StoreId) && l.SupplierBusinessId == supplier.Id && l.Status == "active")
                       ?? throw new ApiError(403, "No active link to this pharmacy.");
            return Results.Ok(Deliver(state, supplier, link, request.Note, request.Lines ?? []));
        }));
        app.MapGet("/api/supplier/orders", (int? limit, int? offset, Caller me, ServerState state) => state.Run(() =>
        {
            var supplier = Supplier(me);
            return Results.Ok(Page(state.DistributionOrders.Values.Where(o => state.Links[o.LinkId].SupplierBusinessId == supplier.Id), o => o.CreatedAtUtc, limit, offset));
        }));
        app.MapPost("/api/supplier/orders/{orderId:guid}/cancel", (Guid orderId, Caller me, ServerState state) => state.Run(() =>
        {
            var supplier = Supplier(me);
            if (!state.DistributionOrders.TryGetValue(orderId, out var order) || state.Links[order.LinkId].SupplierBusinessId != supplier.Id)
                throw new ApiError(404, $"Order {orderId} does not exist.");
            if (order.Status != "offered") throw new ApiError(409, $"The order is already {order.Status}.");
            state.DistributionOrders[orderId] = order with { Status = "cancelled", ResolvedAtUtc = state.Now };
            return Results.NoContent();
        }));

        app.MapGet("/api/supplier/external-recipients", (Caller me, ServerState state) => state.Run(() =>
            Results.Ok(Supplier(me).Recipients.Values.OrderBy(r => r.IsArchived).ThenBy(r => r.Name).ToList())));
        app.MapPost("/api/supplier/external-recipients", (ExternalRecipientUpsertRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var recipient = new ExternalRecipientDto(Guid.NewGuid(), NetworkRoutes.Required(request.Name, "Name"), request.Address ?? "",
                request.Phone ?? "", request.Note ?? "", request.IsArchived ?? false, state.Now);
            return Results.Ok(Supplier(me).Recipients[recipient.Id] = recipient);
        }));
        app.MapPut("/api/supplier/external-recipients/{recipientId:guid}", (Guid recipientId, ExternalRecipientUpsertRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var recipients = Supplier(me).Recipients;
            var current = recipients.GetValueOrDefault(recipientId) ?? throw new ApiError(404, $"Recipient {recipientId} does not exist.");
            return Results.Ok(recipients[recipientId] = current with
            {
                Name = NetworkRoutes.Required(request.Name, "Name"), Address = request.Address ?? current.Address,
                Phone = request.Phone ?? current.Phone, Note = request.Note ?? current.Note, IsArchived = request.IsArchived ?? current.IsArchived,
            });
        }));

        app.MapPost("/api/supplier/external-orders", (CreateExternalOrderRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var supplier = Supplier(me);
            var recipient = supplier.Recipients.GetValueOrDefault(request.RecipientId) ?? throw new ApiError(404, $"Recipient {request.RecipientId} does not exist.");
            if (recipient.IsArchived) throw new ApiError(409, "The recipient is archived.");
            var lines = request.Lines ?? [];
            if (lines.Count == 0 || lines.Any(l => l.QuantityBase <= 0 || l.UnitPrice < 0 || string.IsNullOrWhiteSpace(l.ProductName) && string.IsNullOrWhiteSpace(l.Barcode)))
                throw new ApiError(400, "Each line needs a product name or barcode, a positive quantity and a non-negative price.");
            var order = new ExternalOrderDto(Guid.NewGuid(), recipient.Id, recipient.Name, "created", request.Note, Money.SomoniCode,
                lines.Sum(l => l.QuantityBase * l.UnitPrice), state.Now, null,
                lines.Select(l => new ExternalOrderLineDto(Guid.NewGuid(), l.ProductName?.Trim() ?? "", l.Barcode?.Trim() ?? "", l.QuantityBase, l.UnitPrice)).ToList());
            return Results.Ok(supplier.ExternalOrders[order.Id] = order);
        }));
        app.MapGet("/api/supplier/external-orders", (int? limit, int? offset, Caller me, ServerState state) => state.Run(() =>
            Results.Ok(Page(Supplier(me).ExternalOrders.Values, o => o.CreatedAtUtc, limit, offset))));
        app.MapPost("/api/supplier/external-orders/{orderId:guid}/deliver", (Guid orderId, Caller me, ServerState state) => state.Run(() =>
            Results.Ok(SetExternalStatus(state, me, orderId, o => o with { Status = "delivered", DeliveredAtUtc = state.Now }))));
        app.MapPost("/api/supplier/external-orders/{orderId:guid}/cancel", (Guid orderId, Caller me, ServerState state) => state.Run(() =>
            Results.Ok(SetExternalStatus(state, me, orderId, o => o with { Status = "cancelled" }))));
    }

    private static void MapMarketplace(WebApplication app)
    {
        app.MapGet("/api/erp/marketplace/suppliers", (Caller me, ServerState state) => state.Run(() =>
            Results.Ok(Listed(state, me).OrderBy(b => b.SupplierProfile!.Name).Select(b => new MarketplaceSupplierDto(b.SupplierProfile!.Id,
                b.SupplierProfile.Name, b.SupplierProfile.Region ?? "", b.Offers.Values.Count(o => o.IsActive), b.SupplierProfile.MinOrderTotal)).ToList())));
        app.MapGet("/api/erp/marketplace/suppliers/{supplierId:guid}/offers", (Guid supplierId, Caller me, ServerState state) => state.Run(() =>
            Results.Ok(ListedSupplier(state, me, supplierId).Offers.Values.Where(o => o.IsActive).OrderBy(o => o.Name).ToList())));

        app.MapPost("/api/erp/marketplace/orders", (CreateMarketplaceOrderRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var supplier = ListedSupplier(state, me, request.SupplierId);
            var store = NetworkRoutes.OwnStore(me, request.StoreId);
            if ((request.Lines ?? []).Count == 0) throw new ApiError(400, "At least one line is required.");
            var lines = request.Lines!.Select(l =>
            {
                var offer = supplier.Offers.GetValueOrDefault(l.OfferId) is { IsActive: true } o ? o : throw new ApiError(404, $"Offer {l.OfferId} is not on sale.");
                if (l.QuantityBase <= 0 || l.QuantityBase < (offer.Moq ?? 0)) throw new ApiError(400, $"'{offer.Name}': the quantity must be positive and at least {offer.Moq ?? 0}.");
                return new MarketplaceOrderLineDto(Guid.NewGuid(), offer.Id, offer.Name, offer.Barcode ?? "", l.QuantityBase, offer.UnitPrice);
            }).ToList();
            var total = lines.Sum(l => l.QuantityBase * l.UnitPrice);
            if (total < (supplier.SupplierProfile!.MinOrderTotal ?? 0)) throw new ApiError(400, $"The supplier's minimum order is {supplier.SupplierProfile.MinOrderTotal}.");
            var order = new MarketplaceOrderDto(Guid.NewGuid(), supplier.SupplierProfile.Id, supplier.SupplierProfile.Name, store.Id, store.Name,
                me.Business.Name, store.Address, store.Phone, "requested", request.Note, null, total, Money.SomoniCode, state.Now, null, lines);
            return Results.Ok(state.MarketplaceOrders[order.Id] = order);
        }));
        app.MapGet("/api/erp/marketplace/orders", (int? limit, int? offset, Caller me, ServerState state) => state.Run(() =>
            Results.Ok(Page(state.MarketplaceOrders.Values.Where(o => me.Business.Pharmacies.ContainsKey(o.StoreId)), o => o.CreatedAtUtc, limit, offset))));
        app.MapPost("/api/erp/marketplace/orders/{orderId:guid}/cancel", (Guid orderId, Caller me, ServerState state) => state.Run(() =>
        {
            var order = state.MarketplaceOrders.GetValueOrDefault(orderId) is { } o && me.Business.Pharmacies.ContainsKey(o.StoreId)
                ? o : throw new ApiError(404, $"Order {orderId} does not exist.");
            return Results.Ok(Resolve(state, order, "cancelled", null));
        }));

        app.MapGet("/api/supplier/marketplace/requests", (int? limit, int? offset, Caller me, ServerState state) => state.Run(() =>
            Results.Ok(Page(Requests(state, me), o => o.CreatedAtUtc, limit, offset))));
        app.MapGet("/api/supplier/marketplace/requests/badge", (Caller me, ServerState state) => state.Run(() =>
            Results.Ok(new MarketplaceBadgeDto(Requests(state, me).Count(o => o.Status == "requested")))));
        // Confirming creates the supplier's delivery to the ordering pharmacy, on their active link
        // (one is activated if they have none), which the pharmacy accepts like any other.
        app.MapPost("/api/supplier/marketplace/requests/{orderId:guid}/confirm", (Guid orderId, Caller me, ServerState state) => state.Run(() =>
        {
            var (supplier, order) = (Supplier(me), Resolve(state, Request(state, me, orderId), "confirmed", null));
            var link = state.Links.Values.FirstOrDefault(l => l.StoreId == order.StoreId && l.SupplierBusinessId == supplier.Id && l.Status == "active")
                       ?? new SupplierLink
                       {
                           Id = Guid.NewGuid(), BusinessId = state.BusinessOfStore(order.StoreId)!.Id, StoreId = order.StoreId,
                           Status = "active", SupplierBusinessId = supplier.Id, CreatedAtUtc = state.Now, ActivatedAtUtc = state.Now,
                       };
            Deliver(state, supplier, state.Links[link.Id] = link, order.Note, order.Lines.Select(l =>
                new DistributionOrderLineRequest(null, l.ProductName, l.Barcode, null, null, l.QuantityBase, l.UnitPrice, null)).ToList());
            return Results.Ok(order);
        }));
        app.MapPost("/api/supplier/marketplace/requests/{orderId:guid}/decline", (Guid orderId, DeclineMarketplaceOrderRequest request, Caller me, ServerState state) => state.Run(() =>
            Results.Ok(Resolve(state, Request(state, me, orderId), "declined", string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason.Trim()))));
    }

    /// <summary>The caller's business, when supplier mode is on.</summary>
    private static Business Supplier(Caller me) =>
        me.Business is { SupplierEnabled: true, SupplierProfile: not null } business ? business : throw new ApiError(403, "Supplier mode is off for this business.");

    private static SupplierModeStatusDto Mode(Business business) => new(business.SupplierEnabled, Suspended: false, business.SupplierProfile);

    /// <summary>Other businesses selling on the marketplace.</summary>
    private static IEnumerable<Business> Listed(ServerState state, Caller me) =>
        state.Businesses.Values.Where(b => b.Id != me.Business.Id && b is { SupplierEnabled: true, SupplierProfile: not null });

    private static Business ListedSupplier(ServerState state, Caller me, Guid supplierId) =>
        Listed(state, me).FirstOrDefault(b => b.SupplierProfile!.Id == supplierId) ?? throw new ApiError(404, $"Supplier {supplierId} is not on the marketplace.");

    private static IEnumerable<MarketplaceOrderDto> Requests(ServerState state, Caller me)
    {
        var profileId = Supplier(me).SupplierProfile!.Id;
        return state.MarketplaceOrders.Values.Where(o => o.SupplierId == profileId);
    }

    private static MarketplaceOrderDto Request(ServerState state, Caller me, Guid orderId) =>
        Requests(state, me).FirstOrDefault(o => o.Id == orderId) ?? throw new ApiError(404, $"Request {orderId} does not exist.");

    /// <summary>Only a requested order can be confirmed, declined or cancelled.</summary>
    private static MarketplaceOrderDto Resolve(ServerState state, MarketplaceOrderDto order, string status, string? reason)
    {
        if (order.Status != "requested") throw new ApiError(409, $"The order is already {order.Status}.");
        return state.MarketplaceOrders[order.Id] = order with { Status = status, DeclineReason = reason, ResolvedAtUtc = state.Now };
    }

    private static ExternalOrderDto SetExternalStatus(ServerState state, Caller me, Guid orderId, Func<ExternalOrderDto, ExternalOrderDto> change)
    {
        var orders = Supplier(me).ExternalOrders;
        var order = orders.GetValueOrDefault(orderId) ?? throw new ApiError(404, $"Order {orderId} does not exist.");
        if (order.Status != "created") throw new ApiError(409, $"The order is already {order.Status}.");
        return orders[orderId] = change(order);
    }

    private static SupplierCatalogOfferDto Offer(Guid id, SupplierCatalogOfferUpsertRequest request, bool isActive)
    {
        if (request.UnitPrice < 0 || request.PackSize < 1 || request.Moq <= 0) throw new ApiError(400, "Price, pack size and minimum order must be positive.");
        return new SupplierCatalogOfferDto(id, NetworkRoutes.Required(request.Name, "Name"), request.Barcode?.Trim(), request.Manufacturer?.Trim(),
            request.UnitPrice, request.PackSize, request.Moq, isActive);
    }

    private static void Revoke(ServerState state, SupplierLink link)
    {
        if (link.Status == "revoked") throw new ApiError(409, "The link is already revoked.");
        link.Status = "revoked";
        link.RevokedAtUtc = state.Now;
    }

    private static ErpSupplierLinkDto ErpLinkDto(ServerState state, SupplierLink link)
    {
        var profile = link.SupplierBusinessId is { } id ? state.Businesses[id].SupplierProfile : null;
        return new ErpSupplierLinkDto(link.Id, link.StoreId, state.Businesses[link.BusinessId].StoreName(link.StoreId),
            profile?.Name, profile?.ContactEmail, profile?.Phone, link.Status, link.CreatedAtUtc, link.ActivatedAtUtc, link.RevokedAtUtc);
    }

    private static SupplierLinkDto SupplierLinkDto(ServerState state, SupplierLink link)
    {
        var business = state.Businesses[link.BusinessId];
        var store = business.Store(link.StoreId);
        var city = store.CityId is { } cityId && business.Cities.TryGetValue(cityId, out var c) ? c.Name : null;
        return new SupplierLinkDto(link.Id, link.Status, store.Name, business.Name, city, link.CreatedAtUtc, link.ActivatedAtUtc, link.RevokedAtUtc);
    }

    /// <summary>The supplier's delivery to the pharmacy of an active link, offered until the pharmacy resolves it.</summary>
    private static DistributionOrderDto Deliver(ServerState state, Business supplier, SupplierLink link, string? note, IReadOnlyList<DistributionOrderLineRequest> lines)
    {
        if (lines.Count == 0 || lines.Any(l => string.IsNullOrWhiteSpace(l.ProductName) || l.QuantityBase <= 0 || l.UnitCost < 0 || l.SalePrice < 0))
            throw new ApiError(400, "Each line needs a product name, a positive quantity and non-negative prices.");
        var order = new DistributionOrderDto(Guid.NewGuid(), link.Id, link.StoreId, state.Businesses[link.BusinessId].StoreName(link.StoreId),
            supplier.SupplierProfile!.Name, "offered", note ?? "", Money.SomoniCode, lines.Sum(l => l.QuantityBase * l.UnitCost),
            state.Now, null, null,
            lines.Select(l => new DistributionOrderLineDto(Guid.NewGuid(), l.ProductId, l.ProductName.Trim(), l.Barcode ?? "", l.BatchNumber ?? "",
                l.ExpirationDate, l.QuantityBase, l.UnitCost, l.SalePrice)).ToList());
        return state.DistributionOrders[order.Id] = order;
    }

    /// <summary>
    /// Adds a received line to the store's stock as a lot of its catalogue product, matched by
    /// product id, barcode or name (a new product when none matches); its sale price becomes the product's.
    /// </summary>
    private static void Receive(ServerState state, Business business, Guid storeId, DistributionOrderLineDto line)
    {
        var mobile = business.Mobile(storeId);
        var barcode = line.Barcode.Length > 0 ? line.Barcode : null;
        var product = mobile.Products.Values.FirstOrDefault(p => line.ProductId is { } id ? p.Id == id
                : barcode is not null ? p.Barcode == barcode : string.Equals(p.NameRu, line.ProductName, StringComparison.OrdinalIgnoreCase))
            ?? MobileInventoryRoutes.NewProduct(mobile, line.ProductId ?? business.ProductIdFor(storeId, barcode, line.ProductName) ?? Guid.NewGuid(), storeId,
                line.ProductName, barcode, line.SalePrice ?? 0m, "Штука", [new(null, "Штука", 1m, line.SalePrice ?? 0m, true)]);
        mobile.Products[product.Id] = line.SalePrice is { } price ? MobileInventoryRoutes.WithPrice(product, price) : product;
        MobileInventoryRoutes.AddLot(mobile, product.Id, line.BatchNumber.Length > 0 ? line.BatchNumber : "-", line.ExpirationDate ?? DateOnly.MaxValue,
            line.QuantityBase, line.UnitCost, "Поставка поставщика", state.Now);
    }

    private static List<T> Page<T>(IEnumerable<T> items, Func<T, DateTimeOffset> createdAt, int? limit, int? offset) =>
        items.OrderByDescending(createdAt).Skip(Math.Max(0, offset ?? 0)).Take(Math.Clamp(limit ?? 50, 1, 500)).ToList();
}
