using Ixroto.Domain.Billing;

namespace Ixroto.Application.Billing;

/// <summary>
/// A tariff plan as GET /api/launcher/plans and /api/admin/plans return it; Amount is per Interval.
/// </summary>
public sealed record PlanDto(
    Guid Id,
    string Code,
    string Name,
    BillingInterval Interval,
    decimal Amount,
    string Currency,
    bool IsActive);

/// <summary>
/// Without the slot counts a subscription has one paid pharmacy and no complimentary ones.
/// </summary>
public sealed record SubscriptionDto(
    Guid Id,
    Guid BusinessId,
    Guid PlanId,
    string PlanCode,
    SubscriptionStatus Status,
    DateTimeOffset TrialEndsAtUtc,
    DateTimeOffset CurrentPeriodEndsAtUtc,
    int PharmacySlots = 1,
    int ComplimentarySlots = 0);

public sealed record BusinessDto(
    Guid Id,
    string Name,
    string OwnerName,
    string OwnerEmail,
    bool IsSuspended,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// A published build. Sha256 is the package's hex digest; the signature lies beside DownloadUrl
/// with ".sig" added before any query string.
/// </summary>
public sealed record AppReleaseDto(
    Guid Id,
    string Version,
    string Channel,
    string DownloadUrl,
    string Sha256,
    string? ReleaseNotes,
    bool IsRequired,
    DateTimeOffset PublishedAtUtc);

/// <summary>
/// A bank-transfer request waiting for the operator; AddPharmacySlots above 0 buys extra
/// pharmacies instead of the plan itself.
/// </summary>
public sealed record CreateManualPaymentRequest(
    Guid BusinessId,
    Guid PlanId,
    string PayerName,
    string PayerPhone,
    string? ReferenceNote,
    int AddPharmacySlots = 0);

public sealed record ManualPaymentRequestDto(
    Guid Id,
    Guid BusinessId,
    string BusinessName,
    string OwnerEmail,
    Guid PlanId,
    string PlanCode,
    decimal Amount,
    string Currency,
    string PayerName,
    string PayerPhone,
    string? ReferenceNote,
    ManualPaymentRequestStatus Status,
    string AdminNote,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ReviewedAtUtc,
    int AddPharmacySlots = 0);

public sealed record ManualPaymentSubmitResult(ManualPaymentRequestDto Request, string Message);
