/*
 * Immutable records describing marketplace suppliers, a request to order offer quantities from one
 * supplier for one store, and the resulting order lines.
 */
using System;
using System.Collections.Generic;

namespace Ixroto.Application.Suppliers;

/// <summary>
/// MinOrderTotal is null when the caller omits it.
/// </summary>
public sealed record MarketplaceSupplierDto(
    Guid Id,
    string Name,
    string Region,
    int OfferCount,
    decimal? MinOrderTotal = null);

public sealed record MarketplaceOrderLineRequest(
    Guid OfferId,
    decimal QuantityBase);

public sealed record CreateMarketplaceOrderRequest(
    Guid SupplierId,
    Guid StoreId,
    string Note,
    List<MarketplaceOrderLineRequest> Lines);

/// <summary>
/// OfferId is nullable here, unlike in MarketplaceOrderLineRequest.
/// </summary>
public sealed record MarketplaceOrderLineDto(
    Guid Id,
    Guid? OfferId,
    string ProductName,
    string Barcode,
    decimal QuantityBase,
    decimal UnitPrice);
