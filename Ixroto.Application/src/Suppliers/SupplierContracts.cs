namespace Ixroto.Application.Suppliers;

/// <summary>
/// A pharmacy's link to a supplier as the head office sees it. Status is text; the supplier fields
/// stay null until the invite is redeemed.
/// </summary>
public sealed record ErpSupplierLinkDto(
    Guid Id,
    Guid StoreId,
    string StoreName,
    string? SupplierName,
    string? SupplierEmail,
    string? SupplierPhone,
    string Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ActivatedAtUtc,
    DateTimeOffset? RevokedAtUtc);

/// <summary>
/// The same link as the supplier sees it.
/// </summary>
public sealed record SupplierLinkDto(
    Guid Id,
    string Status,
    string PharmacyName,
    string BusinessName,
    string? City,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ActivatedAtUtc,
    DateTimeOffset? RevokedAtUtc);

public sealed record CreateSupplierLinkInviteRequest(Guid StoreId);

/// <summary>
/// InviteCode is what the supplier enters to redeem the invite.
/// </summary>
public sealed record SupplierLinkInviteResult(Guid LinkId, string InviteCode);

public sealed record RedeemSupplierInviteRequest(string InviteCode);

/// <summary>
/// An order a linked supplier sends to a pharmacy. Status is text.
/// </summary>
public sealed record DistributionOrderDto(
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
    List<DistributionOrderLineDto> Lines);

public sealed record DistributionOrderLineDto(
    Guid Id,
    Guid? ProductId,
    string ProductName,
    string Barcode,
    string BatchNumber,
    DateOnly? ExpirationDate,
    decimal QuantityBase,
    decimal UnitCost,
    decimal? SalePrice);

public sealed record CreateDistributionOrderRequest(
    Guid StoreId,
    string? Note,
    IReadOnlyList<DistributionOrderLineRequest> Lines);

public sealed record DistributionOrderLineRequest(
    Guid? ProductId,
    string ProductName,
    string? Barcode,
    string? BatchNumber,
    DateOnly? ExpirationDate,
    decimal QuantityBase,
    decimal UnitCost,
    decimal? SalePrice);

/// <summary>
/// True accepts the order, false rejects it.
/// </summary>
public sealed record ResolveDistributionOrderRequest(bool Accept);

/// <summary>
/// Profile is null while supplier mode has never been enabled.
/// </summary>
public sealed record SupplierModeStatusDto(
    bool Enabled,
    bool Suspended,
    SupplierProfileDto? Profile);

/// <summary>
/// ContactEmail and CreatedAtUtc are set for a supplier of the supplier portal, who signs in by
/// email; a business in supplier mode has none.
/// </summary>
public sealed record SupplierProfileDto(
    Guid Id,
    string Name,
    string? Phone,
    string? Region,
    decimal? MinOrderTotal,
    string? ContactEmail = null,
    DateTimeOffset CreatedAtUtc = default);

public sealed record EnableSupplierModeRequest(
    string Name,
    string? Phone,
    string? Region,
    decimal? MinOrderTotal);

/// <summary>
/// Moq is the minimum order quantity; PackSize and Moq are null when not set.
/// </summary>
public sealed record SupplierCatalogOfferDto(
    Guid Id,
    string Name,
    string? Barcode,
    string? Manufacturer,
    decimal UnitPrice,
    int? PackSize,
    decimal? Moq,
    bool IsActive,
    string? Description = null,
    Guid? NomenclatureItemId = null);

/// <summary>
/// One request serves create and update. A null IsActive keeps the current state.
/// </summary>
public sealed record SupplierCatalogOfferUpsertRequest(
    string Name,
    string? Barcode,
    string? Manufacturer,
    decimal UnitPrice,
    int? PackSize,
    bool? IsActive,
    decimal? Moq);
