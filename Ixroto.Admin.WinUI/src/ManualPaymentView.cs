/*
 * Builds a display record from a manual payment request DTO. The IDs, status and admin note are
 * kept raw for later actions, while the title, amount, status and detail are formatted as text for
 * display.
 */
using Ixroto.Application.Billing;
using Ixroto.Domain.Billing;

namespace Ixroto.Admin.WinUI;

public sealed record ManualPaymentView(
    Guid Id,
    Guid BusinessId,
    Guid PlanId,
    ManualPaymentRequestStatus Status,
    string AdminNote,
    string Title,
    string AmountLabel,
    string StatusLabel,
    string Detail)
{
    /// <summary>
    /// The amount uses "0.##", so 1500.50 drops its trailing zero and 1500 shows no decimals.
    /// Unlisted statuses fall back to the enum name, and ReferenceNote goes on a second line.
    /// </summary>
    public static ManualPaymentView From(ManualPaymentRequestDto request) => new(
        request.Id,
        request.BusinessId,
        request.PlanId,
        request.Status,
        request.AdminNote,
        $"{request.BusinessName} · {request.PlanCode}",
        $"{request.Amount:0.##} {request.Currency}",
        request.Status switch
        {
            ManualPaymentRequestStatus.Pending => "ожидает",
            ManualPaymentRequestStatus.Approved => "подтверждена",
            ManualPaymentRequestStatus.Rejected => "отклонена",
            _ => request.Status.ToString()
        },
        $"{request.OwnerEmail} · плательщик {request.PayerName} · {request.PayerPhone} · создана {request.CreatedAtUtc.LocalDateTime:g} · {(request.ReviewedAtUtc.HasValue ? $"рассмотрена {request.ReviewedAtUtc.Value.LocalDateTime:g}" : "не рассмотрена")}\n{request.ReferenceNote}");
}
