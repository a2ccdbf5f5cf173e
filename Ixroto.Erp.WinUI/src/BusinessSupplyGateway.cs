/*
 * Implements ISupplyGateway by forwarding each call, one to one, to the single
 * HttpCentralSyncClient given at construction. This covers catalog offers, supplier links,
 * distribution orders, marketplace requests, and external recipients and orders. No member adds
 * logic beyond wrapping the invite code in a request object. Results, exceptions and cancellation
 * come straight from the client's tasks. SupportsExternal reports true, so callers that check the
 * flag may use the external members here, whereas LegacySupplierGateway throws for them.
 */
using Ixroto.Application.Suppliers;
using Ixroto.Infrastructure.Http;

namespace Ixroto.Erp.WinUI;

/// <summary>
/// Шлюз «Поставщика» для бизнес-аккаунта, на котором включён режим поставщика:
/// сеть — бэкенд business, данные — у владельца. Внешние заказы — только здесь.
/// </summary>
internal sealed class BusinessSupplyGateway : ISupplyGateway
{
    /// <summary>
    /// Only state of the gateway, shared by every member and never reassigned after the
    /// constructor.
    /// </summary>
    private readonly HttpCentralSyncClient _client;

    public BusinessSupplyGateway(HttpCentralSyncClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Callers can read this before touching the external recipient and order members;
    /// LegacySupplierGateway answers false and throws from those members.
    /// </summary>
    public bool SupportsExternal => true;

    public Task<IReadOnlyList<SupplierCatalogOfferDto>> ListCatalogAsync(CancellationToken ct) =>
        _client.ListSupplyCatalogAsync(ct);

    public Task<SupplierCatalogOfferDto> CreateOfferAsync(
        SupplierCatalogOfferUpsertRequest request,
        CancellationToken ct) => _client.CreateSupplyOfferAsync(request, ct);

    public Task<SupplierCatalogOfferDto> UpdateOfferAsync(
        Guid offerId,
        SupplierCatalogOfferUpsertRequest request,
        CancellationToken ct) => _client.UpdateSupplyOfferAsync(offerId, request, ct);

    public Task DeleteOfferAsync(Guid offerId, CancellationToken ct) =>
        _client.DeleteSupplyOfferAsync(offerId, ct);

    /// <summary>
    /// The code is passed unchanged, with no trimming or empty check here, only wrapped in
    /// RedeemSupplierInviteRequest because this client takes a request object.
    /// </summary>
    public Task<SupplierLinkDto> RedeemInviteAsync(string inviteCode, CancellationToken ct) =>
        _client.RedeemSupplyInviteAsync(new RedeemSupplierInviteRequest(inviteCode), ct);

    public Task<IReadOnlyList<SupplierLinkDto>> ListLinksAsync(CancellationToken ct) =>
        _client.ListSupplyLinksAsync(ct);

    public Task RevokeLinkAsync(Guid linkId, CancellationToken ct) =>
        _client.RevokeSupplyLinkAsync(linkId, ct);

    public Task<DistributionOrderDto> CreateOrderAsync(
        CreateDistributionOrderRequest request,
        CancellationToken ct) => _client.CreateSupplyOrderAsync(request, ct);

    /// <summary>
    /// Paging arguments are not checked here; whatever limit and offset the caller gives reach the
    /// client as is.
    /// </summary>
    public Task<IReadOnlyList<DistributionOrderDto>> ListOrdersAsync(int limit, int offset, CancellationToken ct) =>
        _client.ListSupplyOrdersAsync(limit, offset, ct);

    /// <summary>
    /// Returns a plain Task, whereas CancelExternalOrderAsync below hands back the order DTO the
    /// client produces.
    /// </summary>
    public Task CancelOrderAsync(Guid orderId, CancellationToken ct) =>
        _client.CancelSupplyOrderAsync(orderId, ct);

    public Task<IReadOnlyList<MarketplaceOrderDto>> ListMarketplaceRequestsAsync(
        int limit, int offset, CancellationToken ct) =>
        _client.ListMarketplaceRequestsAsync(limit, offset, ct);

    public Task<MarketplaceBadgeDto> GetMarketplaceRequestsBadgeAsync(CancellationToken ct) =>
        _client.GetMarketplaceRequestsBadgeAsync(ct);

    public Task<MarketplaceOrderDto> ConfirmMarketplaceRequestAsync(Guid orderId, CancellationToken ct) =>
        _client.ConfirmMarketplaceRequestAsync(orderId, ct);

    public Task<MarketplaceOrderDto> DeclineMarketplaceRequestAsync(
        Guid orderId,
        DeclineMarketplaceOrderRequest request,
        CancellationToken ct) => _client.DeclineMarketplaceRequestAsync(orderId, request, ct);

    public Task<IReadOnlyList<ExternalRecipientDto>> ListExternalRecipientsAsync(CancellationToken ct) =>
        _client.ListExternalRecipientsAsync(ct);

    public Task<ExternalRecipientDto> CreateExternalRecipientAsync(
        ExternalRecipientUpsertRequest request,
        CancellationToken ct) => _client.CreateExternalRecipientAsync(request, ct);

    public Task<ExternalRecipientDto> UpdateExternalRecipientAsync(
        Guid recipientId,
        ExternalRecipientUpsertRequest request,
        CancellationToken ct) => _client.UpdateExternalRecipientAsync(recipientId, request, ct);

    /// <summary>
    /// The external members from here on are reachable only on this gateway, which is the one that
    /// reports SupportsExternal as true.
    /// </summary>
    public Task<ExternalOrderDto> CreateExternalOrderAsync(
        CreateExternalOrderRequest request,
        CancellationToken ct) => _client.CreateExternalOrderAsync(request, ct);

    public Task<IReadOnlyList<ExternalOrderDto>> ListExternalOrdersAsync(int limit, int offset, CancellationToken ct) =>
        _client.ListExternalOrdersAsync(limit, offset, ct);

    /// <summary>
    /// Delivering and cancelling both yield the ExternalOrderDto returned by the client, so callers
    /// can refresh a row without listing again.
    /// </summary>
    public Task<ExternalOrderDto> DeliverExternalOrderAsync(Guid orderId, CancellationToken ct) =>
        _client.DeliverExternalOrderAsync(orderId, ct);

    public Task<ExternalOrderDto> CancelExternalOrderAsync(Guid orderId, CancellationToken ct) =>
        _client.CancelExternalOrderAsync(orderId, ct);
}
