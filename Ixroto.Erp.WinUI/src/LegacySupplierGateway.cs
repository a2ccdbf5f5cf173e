/*
 * Implements ISupplyGateway over SupplierPortalClient. Catalog, link, distribution order and
 * marketplace members forward one to one. Every external recipient and order member throws
 * InvalidOperationException as soon as it is called, instead of returning a task. SupportsExternal
 * is false, so callers can check the flag and avoid those members. The cancellation token is
 * ignored by the throwing members.
 */
using Ixroto.Application.Suppliers;
using Ixroto.Infrastructure.Http;

namespace Ixroto.Erp.WinUI;

/// <summary>
/// Связка со старыми серверами поставщика:
/// связи, заказы и каталог ходят через <see cref="SupplierPortalClient"/>,
/// а внешние заказы на этих серверах не поддерживаются — поэтому
/// такие методы кидают понятную ошибку.
/// </summary>
internal sealed class LegacySupplierGateway : ISupplyGateway
{
    /// <summary>
    /// Only state of the gateway, used by every forwarding member and never reassigned after the
    /// constructor.
    /// </summary>
    private readonly SupplierPortalClient _client;

    public LegacySupplierGateway(SupplierPortalClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Callers should check this before calling any external member, since all of them throw here.
    /// </summary>
    public bool SupportsExternal => false;

    public Task<IReadOnlyList<SupplierCatalogOfferDto>> ListCatalogAsync(CancellationToken ct) =>
        _client.ListCatalogAsync(ct);

    public Task<SupplierCatalogOfferDto> CreateOfferAsync(
        SupplierCatalogOfferUpsertRequest request,
        CancellationToken ct) => _client.CreateOfferAsync(request, ct);

    public Task<SupplierCatalogOfferDto> UpdateOfferAsync(
        Guid offerId,
        SupplierCatalogOfferUpsertRequest request,
        CancellationToken ct) => _client.UpdateOfferAsync(offerId, request, ct);

    public Task DeleteOfferAsync(Guid offerId, CancellationToken ct) =>
        _client.DeleteOfferAsync(offerId, ct);

    /// <summary>
    /// This client takes the raw invite code, whereas BusinessSupplyGateway wraps it in
    /// RedeemSupplierInviteRequest first.
    /// </summary>
    public Task<SupplierLinkDto> RedeemInviteAsync(string inviteCode, CancellationToken ct) =>
        _client.RedeemInviteAsync(inviteCode, ct);

    public Task<IReadOnlyList<SupplierLinkDto>> ListLinksAsync(CancellationToken ct) =>
        _client.ListLinksAsync(ct);

    /// <summary>
    /// Being async, any exception the client throws synchronously ends up in the returned task
    /// instead of escaping at the call site.
    /// </summary>
    public async Task RevokeLinkAsync(Guid linkId, CancellationToken ct) =>
        await _client.RevokeLinkAsync(linkId, ct);

    public Task<DistributionOrderDto> CreateOrderAsync(
        CreateDistributionOrderRequest request,
        CancellationToken ct) => _client.CreateOrderAsync(request, ct);

    public Task<IReadOnlyList<DistributionOrderDto>> ListOrdersAsync(int limit, int offset, CancellationToken ct) =>
        _client.ListOrdersAsync(limit, offset, ct);

    /// <summary>
    /// Same async wrapping as RevokeLinkAsync: synchronous client exceptions surface only when the
    /// task is awaited.
    /// </summary>
    public async Task CancelOrderAsync(Guid orderId, CancellationToken ct) =>
        await _client.CancelOrderAsync(orderId, ct);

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

    /// <summary>
    /// A throw expression in a non-async member throws at the call itself, before any task exists.
    /// A caller that stores the task without awaiting it sees the exception immediately.
    /// </summary>
    public Task<IReadOnlyList<ExternalRecipientDto>> ListExternalRecipientsAsync(CancellationToken ct) =>
        throw ExternalUnsupported();

    public Task<ExternalRecipientDto> CreateExternalRecipientAsync(
        ExternalRecipientUpsertRequest request,
        CancellationToken ct) => throw ExternalUnsupported();

    public Task<ExternalRecipientDto> UpdateExternalRecipientAsync(
        Guid recipientId,
        ExternalRecipientUpsertRequest request,
        CancellationToken ct) => throw ExternalUnsupported();

    public Task<ExternalOrderDto> CreateExternalOrderAsync(
        CreateExternalOrderRequest request,
        CancellationToken ct) => throw ExternalUnsupported();

    public Task<IReadOnlyList<ExternalOrderDto>> ListExternalOrdersAsync(int limit, int offset, CancellationToken ct) =>
        throw ExternalUnsupported();

    public Task<ExternalOrderDto> DeliverExternalOrderAsync(Guid orderId, CancellationToken ct) =>
        throw ExternalUnsupported();

    public Task<ExternalOrderDto> CancelExternalOrderAsync(Guid orderId, CancellationToken ct) =>
        throw ExternalUnsupported();

    /// <summary>
    /// A new exception is built for each call; its message tells the user which kind of account can
    /// use external supplies.
    /// </summary>
    private static InvalidOperationException ExternalUnsupported() =>
        new("Внешние поставки доступны только бизнес-аккаунту с включённым режимом поставщика.");
}
