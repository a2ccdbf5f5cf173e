using System;
using System.Collections.Generic;

namespace Ixroto.Owner.Android;

/// <summary>
/// Linia zamówienia zaopatrzeniowego: produkt, partia, data ważności,
/// ilość oraz cena zakupu i sprzedaży.
/// </summary>
public sealed record SupplyOrderLineDto(
    Guid Id,
    Guid? GlobalCatalogId,
    string ProductName,
    string Barcode,
    string BatchNumber,
    DateOnly? ExpirationDate,
    decimal QuantityBase,
    decimal UnitCost,
    decimal? SalePrice);

/// <summary>
/// Zamówienie wysyłane Owner → Pharmacy.
/// </summary>
public sealed record SupplyOrderDto(
    Guid Id,
    Guid LinkId,
    Guid StoreId,
    string PharmacyName,
    string SupplierName,
    string Status,
    string Note,
    string Currency,
    decimal TotalCost,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ResolvedAtUtc,
    Guid? ReceivedPurchaseInvoiceId,
    List<SupplyOrderLineDto> Lines);
