namespace Ixroto.Owner.Android;

/// <summary>
/// The advisor's answers (GET /api/mobile/ai/insights, /reorder, /summary). Collection is set
/// while the server is still gathering its first days of sales; money is in TJS.
/// </summary>
public sealed record AiInsightsResponseDto(
    int WindowDays,
    decimal TotalEstimatedImpactTjs,
    List<AiInsightDto> Insights,
    CollectionProgressDto? Collection = null);

/// <summary>Severity is Critical, Warning or Suggestion; Category names the kind of advice.</summary>
public sealed record AiInsightDto(
    string Category,
    string Severity,
    string Title,
    string Detail,
    decimal EstimatedImpactTjs);

public sealed record AiReorderResponseDto(
    AiReorderSummaryDto Summary,
    List<AiReorderSupplierGroupDto> Groups,
    CollectionProgressDto? Collection = null);

public sealed record AiReorderSummaryDto(
    int TotalItemsToOrder,
    decimal TotalCost,
    int StockoutImminentCount,
    int DeadCount,
    int NearExpiryCount,
    int TrendingUpCount);

/// <summary>The suggestions of one supplier, ordered as one draft order.</summary>
public sealed record AiReorderSupplierGroupDto(
    Guid SupplierId,
    string SupplierName,
    decimal TotalCost,
    List<AiReorderSuggestionDto> Items);

/// <summary>
/// DaysOfStockLeft is 999 or more when the product does not sell; Flags hold markers such as
/// "Dead" (no movement).
/// </summary>
public sealed record AiReorderSuggestionDto(
    Guid ProductId,
    string Name,
    string Priority,
    decimal DaysOfStockLeft,
    decimal SuggestedQtyBase,
    int SuggestedQtyPacks,
    decimal UnitPrice,
    decimal EstimatedCost,
    List<string> Flags);

public sealed record AiSummaryResponseDto(
    int TotalItemsToReorder,
    decimal TotalOrderCost,
    decimal TotalOpportunityTjs,
    List<AiSummaryActionDto> TopActions,
    CollectionProgressDto? Collection = null);

/// <summary>Kind is "reorder" for an ordering action, otherwise an insight category.</summary>
public sealed record AiSummaryActionDto(
    string Kind,
    string Title,
    string Detail,
    string Priority,
    decimal ImpactTjs);

public sealed record AiReorderApplyRequest(Guid StoreId, Guid SupplierId, List<AiReorderApplyLine> Lines);

public sealed record AiReorderApplyLine(Guid ProductId, decimal QuantityBase, decimal UnitPrice);

public sealed record AiReorderApplyResult(Guid OrderId, string? Message);
