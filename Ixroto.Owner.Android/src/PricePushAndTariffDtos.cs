/*
 * Immutable records describe a request to set product sale prices for a list of stores and its
 * per-store results, plus tariff plans, businesses and subscriptions, using billing enums from the
 * imported domain namespace.
 */
using Ixroto.Domain.Billing;

namespace Ixroto.Owner.Android;

public sealed record PricePushReq(List<Guid> StoreIds, List<PricePushItemReq> Items);

public sealed record PricePushStoreRes(Guid StoreId, int AppliedCount);

public sealed record PricePushRes(int TotalApplied, List<PricePushStoreRes> Stores);

public sealed record TariffPlanDto(
    Guid Id,
    string Code,
    string Name,
    BillingInterval Interval,
    decimal Amount,
    string Currency,
    bool IsActive);

public sealed record TariffBusinessDto(
    Guid Id,
    string Name,
    string OwnerName,
    string OwnerEmail,
    bool IsSuspended,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// When omitted, PharmacySlots defaults to 1 and ComplimentarySlots to 0.
/// </summary>
public sealed record TariffSubscriptionDto(
    Guid Id,
    Guid BusinessId,
    Guid PlanId,
    string PlanCode,
    SubscriptionStatus Status,
    DateTimeOffset TrialEndsAtUtc,
    DateTimeOffset CurrentPeriodEndsAtUtc,
    int PharmacySlots = 1,
    int ComplimentarySlots = 0);

/// <summary>
/// Pairs one product with the sale price requested for it.
/// </summary>
public sealed record PricePushItemReq(Guid ProductId, decimal SalePrice);
