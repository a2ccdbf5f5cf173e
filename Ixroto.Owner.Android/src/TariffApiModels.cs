/*
 * Positional sealed records carry tariff status and manual payment data: a request naming a
 * business, plan and optional payer details, the stored payment entry with amount, status and
 * timestamps, and a response pairing that entry with a message.
 */
using Ixroto.Domain.Billing;

namespace Ixroto.Owner.Android;

public sealed record TariffStatusResponse(
    TariffBusinessDto Business,
    Guid StoreId,
    TariffSubscriptionDto Subscription);

/// <summary>
/// AddPharmacySlots defaults to 0, so callers can leave it out.
/// </summary>
public sealed record TariffManualPaymentRequest(
    Guid BusinessId,
    Guid PlanId,
    string? PayerName,
    string? PayerPhone,
    string? ReferenceNote,
    int AddPharmacySlots = 0);

/// <summary>
/// AdminNote and ReviewedAtUtc are nullable, so readers must handle their absence.
/// </summary>
public sealed record TariffManualPaymentDto(
    Guid Id,
    Guid BusinessId,
    Guid PlanId,
    string PlanCode,
    decimal Amount,
    string Currency,
    string? PayerName,
    string? PayerPhone,
    string? ReferenceNote,
    ManualPaymentRequestStatus Status,
    string? AdminNote,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ReviewedAtUtc);

public sealed record TariffManualPaymentResponse(
    TariffManualPaymentDto Request,
    string Message);
