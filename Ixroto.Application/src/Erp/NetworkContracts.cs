using Ixroto.Domain.Network;

namespace Ixroto.Application.Erp;

/// <summary>
/// One plan's pharmacy limits (GET /api/erp/plan-limits); the extra-pharmacy price is in Currency.
/// </summary>
public sealed record PlanLimitDto(
    string PlanCode,
    int IncludedPharmacies,
    int MaxPharmacies,
    decimal ExtraPharmacyPrice,
    string Currency);

/// <summary>
/// MonthlyPayroll is null when the signed-in user may not see salaries.
/// </summary>
public sealed record ErpDashboardSummaryDto(decimal? MonthlyPayroll);

public sealed record RegionDto(Guid Id, string Name);

public sealed record CreateRegionRequest(string Name);

public sealed record CityDto(Guid Id, Guid RegionId, string Name);

public sealed record CreateCityRequest(Guid RegionId, string Name);

/// <summary>
/// Type is the node's kind as text ("pharmacy" or "warehouse").
/// </summary>
public sealed record PharmacyDto(
    Guid Id,
    string Name,
    PharmacyNodeKind Kind,
    bool IsEnabled,
    string Type = "pharmacy");

/// <summary>
/// RegionId and CityId may be null; Type defaults to the one the server derives from Kind.
/// </summary>
public sealed record CreatePharmacyRequest(
    Guid? RegionId,
    Guid? CityId,
    string Name,
    PharmacyNodeKind Kind,
    string? Type = null);

public sealed record SetPharmacyStateRequest(bool IsEnabled);

public sealed record SyncHealthDto(
    Guid StoreId,
    string StoreName,
    SyncConnectionStatus Status,
    int PendingOperationCount,
    DateTimeOffset? LastOnlineAtUtc,
    DateTimeOffset? LastSyncAtUtc,
    string? Alert);

/// <summary>
/// A store reports its own sync state; the server stores it by StoreId.
/// </summary>
public sealed record UpdateSyncHealthRequest(
    Guid StoreId,
    SyncConnectionStatus Status,
    int PendingOperationCount,
    DateTimeOffset? LastOnlineAtUtc,
    DateTimeOffset? LastSyncAtUtc,
    string? Alert);
