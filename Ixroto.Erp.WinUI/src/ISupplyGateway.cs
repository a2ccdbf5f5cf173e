using Ixroto.Application.Suppliers;

namespace Ixroto.Erp.WinUI;

/// <summary>
/// What the supply panels (catalog, partner pharmacies, own deliveries, incoming requests) need
/// from a supplier back end: BusinessSupplyGateway for a business in supplier mode,
/// LegacySupplierGateway for a supplier of the supplier portal. The External members work only
/// where SupportsExternal is true.
/// </summary>
internal interface ISupplyGateway
{
    bool SupportsExternal { get; }

    Task<IReadOnlyList<SupplierCatalogOfferDto>> ListCatalogAsync(CancellationToken ct);

    Task<SupplierCatalogOfferDto> CreateOfferAsync(SupplierCatalogOfferUpsertRequest request, CancellationToken ct);

    Task<SupplierCatalogOfferDto> UpdateOfferAsync(Guid offerId, SupplierCatalogOfferUpsertRequest request, CancellationToken ct);

    Task DeleteOfferAsync(Guid offerId, CancellationToken ct);

    /// <summary>
    /// Returns the link made from the redeemed invite code.
    /// </summary>
    Task<SupplierLinkDto> RedeemInviteAsync(string inviteCode, CancellationToken ct);

    Task<IReadOnlyList<SupplierLinkDto>> ListLinksAsync(CancellationToken ct);

    Task RevokeLinkAsync(Guid linkId, CancellationToken ct);

    Task<DistributionOrderDto> CreateOrderAsync(CreateDistributionOrderRequest request, CancellationToken ct);

    /// <summary>
    /// limit caps how many orders are returned, and offset skips that many first.
    /// </summary>
    Task<IReadOnlyList<DistributionOrderDto>> ListOrdersAsync(int limit, int offset, CancellationToken ct);

    Task CancelOrderAsync(Guid orderId, CancellationToken ct);

    Task<IReadOnlyList<MarketplaceOrderDto>> ListMarketplaceRequestsAsync(int limit, int offset, CancellationToken ct);

    Task<MarketplaceBadgeDto> GetMarketplaceRequestsBadgeAsync(CancellationToken ct);

    /// <summary>
    /// Confirm and Decline return the request as it stands after the change.
    /// </summary>
    Task<MarketplaceOrderDto> ConfirmMarketplaceRequestAsync(Guid orderId, CancellationToken ct);

    Task<MarketplaceOrderDto> DeclineMarketplaceRequestAsync(Guid orderId, DeclineMarketplaceOrderRequest request, CancellationToken ct);

    Task<IReadOnlyList<ExternalRecipientDto>> ListExternalRecipientsAsync(CancellationToken ct);

    Task<ExternalRecipientDto> CreateExternalRecipientAsync(ExternalRecipientUpsertRequest request, CancellationToken ct);

    Task<ExternalRecipientDto> UpdateExternalRecipientAsync(Guid recipientId, ExternalRecipientUpsertRequest request, CancellationToken ct);

    Task<ExternalOrderDto> CreateExternalOrderAsync(CreateExternalOrderRequest request, CancellationToken ct);

    Task<IReadOnlyList<ExternalOrderDto>> ListExternalOrdersAsync(int limit, int offset, CancellationToken ct);

    /// <summary>
    /// Deliver and Cancel return the external order as it stands after the change.
    /// </summary>
    Task<ExternalOrderDto> DeliverExternalOrderAsync(Guid orderId, CancellationToken ct);

    Task<ExternalOrderDto> CancelExternalOrderAsync(Guid orderId, CancellationToken ct);
}
