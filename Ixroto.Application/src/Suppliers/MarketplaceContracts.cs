namespace Ixroto.Application.Suppliers;

/// <summary>
/// A pharmacy's order to a marketplace supplier. Status is text; DeclineReason is set when the
/// supplier declined it.
/// </summary>
public sealed record MarketplaceOrderDto(
    Guid Id,
    Guid SupplierId,
    string SupplierName,
    Guid StoreId,
    string StoreName,
    string PharmacyName,
    string? PharmacyAddress,
    string? PharmacyPhone,
    string Status,
    string? Note,
    string? DeclineReason,
    decimal Total,
    string Currency,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ResolvedAtUtc,
    List<MarketplaceOrderLineDto> Lines);

/// <summary>
/// Requested is the number of orders waiting for the supplier's answer.
/// </summary>
public sealed record MarketplaceBadgeDto(int Requested);

public sealed record DeclineMarketplaceOrderRequest(string? Reason);

/// <summary>
/// The delivery address and phone of a store.
/// </summary>
public sealed record StoreContactDto(string Address, string Phone);

public sealed record UpdateStoreContactRequest(string Address, string Phone);
