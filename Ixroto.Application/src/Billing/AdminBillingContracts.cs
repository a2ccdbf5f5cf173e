using Ixroto.Domain.Billing;

namespace Ixroto.Application.Billing;

/// <summary>
/// A promo code as /api/admin/promo-codes returns it. A zero MaxRedemptions means no limit; a
/// granted tier takes precedence over GrantedPlanId.
/// </summary>
public sealed record PromoCodeDto(
    Guid Id,
    string Code,
    string Name,
    PromoCodeKind Kind,
    bool IsLifetimeAccess,
    Guid? GrantedPlanId,
    SubscriptionPlanTier? GrantedPlanTier,
    decimal PercentOff,
    decimal AmountOff,
    string Currency,
    int ExtraTrialDays,
    int FreeAccessDays,
    DateTimeOffset? GrantedAccessEndsAtUtc,
    int MaxRedemptions,
    int RedeemedCount,
    DateTimeOffset? ExpiresAtUtc,
    bool IsActive);

public sealed record CreatePromoCodeRequest(
    string Code,
    string Name,
    PromoCodeKind Kind,
    bool IsLifetimeAccess,
    Guid? GrantedPlanId,
    SubscriptionPlanTier? GrantedPlanTier,
    decimal PercentOff,
    decimal AmountOff,
    int ExtraTrialDays,
    int FreeAccessDays,
    DateTimeOffset? GrantedAccessEndsAtUtc,
    int MaxRedemptions,
    DateTimeOffset? ExpiresAtUtc);

/// <summary>
/// Every field is sent again; IsActive false switches the code off.
/// </summary>
public sealed record UpdatePromoCodeRequest(
    string Code,
    string Name,
    PromoCodeKind Kind,
    bool IsLifetimeAccess,
    Guid? GrantedPlanId,
    SubscriptionPlanTier? GrantedPlanTier,
    decimal PercentOff,
    decimal AmountOff,
    int ExtraTrialDays,
    int FreeAccessDays,
    DateTimeOffset? GrantedAccessEndsAtUtc,
    int MaxRedemptions,
    DateTimeOffset? ExpiresAtUtc,
    bool IsActive);

public sealed record CreatePlanRequest(
    string Code,
    string Name,
    BillingInterval Interval,
    decimal Amount,
    string Currency,
    string? StripePriceId,
    bool IsActive);

/// <summary>
/// Code, name and interval stay as created; only price, currency, payment price id and the active
/// flag change.
/// </summary>
public sealed record UpdatePlanRequest(
    Guid Id,
    decimal Amount,
    string Currency,
    string? StripePriceId,
    bool IsActive);

/// <summary>
/// Sha256 is the package's hex digest; the signature is published beside DownloadUrl with ".sig".
/// </summary>
public sealed record UpsertReleaseRequest(
    string Version,
    string Channel,
    string DownloadUrl,
    string Sha256,
    string? ReleaseNotes,
    bool IsRequired);

/// <summary>
/// Approve true confirms the bank transfer, false rejects it; AdminNote may be null.
/// </summary>
public sealed record ReviewManualPaymentRequest(bool Approve, string? AdminNote);

/// <summary>
/// Sets the business's plan, status and the end of its paid period (UTC).
/// </summary>
public sealed record AdminUpdateBusinessSubscriptionRequest(
    Guid PlanId,
    SubscriptionStatus Status,
    DateTimeOffset CurrentPeriodEndsAtUtc);
