namespace Ixroto.Application.Erp;

/// <summary>
/// One product's stock in one store of the network.
/// </summary>
public sealed record StockSearchItemDto(
    Guid ProductId,
    string Name,
    Guid StoreId,
    string StoreName,
    string StoreType,
    decimal QuantityBase,
    DateOnly? NearestExpiry);

public sealed record ReplenishmentPlanDto(
    ReplenishmentSummaryDto Summary,
    List<ReplenishmentPharmacyDto> Pharmacies);

public sealed record ReplenishmentSummaryDto(
    Guid WarehouseId,
    int PharmacyCount,
    int LineCount,
    decimal TotalUnits);

public sealed record ReplenishmentPharmacyDto(
    Guid PharmacyId,
    string Name,
    List<ReplenishmentLineDto> Lines);

/// <summary>
/// Priority is text ("Critical", "High", "Medium", ...); Urgency is the score it comes from.
/// </summary>
public sealed record ReplenishmentLineDto(
    Guid ProductId,
    string Name,
    decimal SuggestQtyBase,
    decimal PharmacyStock,
    decimal WarehouseStock,
    double Urgency,
    string Priority);

/// <summary>
/// Each line becomes part of a transfer from the warehouse to PharmacyId.
/// </summary>
public sealed record ApplyReplenishmentRequest(
    Guid WarehouseId,
    List<ApplyReplenishmentTransferLine> Lines);

public sealed record ApplyReplenishmentTransferLine(
    Guid PharmacyId,
    Guid ProductId,
    decimal QuantityBase);

public sealed record ApplyReplenishmentResult(
    int TransfersCreated,
    int LinesCreated,
    string? Message);

public sealed record PricePushRequest(
    IReadOnlyList<Guid> StoreIds,
    List<PricePushItem> Items);

public sealed record PricePushItem(Guid ProductId, decimal SalePrice);

public sealed record PricePushResult(
    int TotalApplied,
    List<PricePushStoreResult> Stores);

public sealed record PricePushStoreResult(Guid StoreId, int AppliedCount);

public sealed record StockThresholdDto(
    Guid Id,
    Guid StoreId,
    Guid ProductId,
    decimal MinimumQuantityBase,
    decimal SuggestedReorderQuantityBase,
    bool IsActive);

/// <summary>
/// The server updates the threshold of the same store and product, or creates one.
/// </summary>
public sealed record UpsertStockThresholdRequest(
    Guid StoreId,
    Guid ProductId,
    decimal MinimumQuantityBase,
    decimal SuggestedReorderQuantityBase,
    bool IsActive);
