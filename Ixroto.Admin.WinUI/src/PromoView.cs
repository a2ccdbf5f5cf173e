/*
 * Turns a promo code data object into a display record with one reward summary line and one usage
 * summary line; the plan list only resolves a granted plan id to a name.
 */
namespace Ixroto.Admin.WinUI;

public sealed record PromoView(
    Ixroto.Application.Billing.PromoCodeDto Promo,
    string Code,
    string Detail,
    string UsageLabel)
{
    public static PromoView From(Ixroto.Application.Billing.PromoCodeDto promo, IReadOnlyList<PlanView> plans)
    {
        // A granted tier takes precedence over a plan id, and an id not found in plans is shown as
        // the raw id.
        var grant = promo.GrantedPlanTier.HasValue
            ? ViewFormat.PlanTier(promo.GrantedPlanTier.Value)
            : promo.GrantedPlanId.HasValue
                ? plans.FirstOrDefault(x => x.Id == promo.GrantedPlanId)?.Name ?? $"тариф {promo.GrantedPlanId}"
                : "без фиксированного тарифа";
        // Lifetime access replaces the kind-based reward text, and an unlisted kind falls back to
        // its enum name.
        var reward = promo.IsLifetimeAccess ? "пожизненный доступ" : promo.Kind switch
        {
            Ixroto.Domain.Billing.PromoCodeKind.PercentDiscount => $"{promo.PercentOff:0.##}% скидка",
            Ixroto.Domain.Billing.PromoCodeKind.AmountDiscount => $"{promo.AmountOff:0.##} {promo.Currency} скидка",
            Ixroto.Domain.Billing.PromoCodeKind.ExtraTrialDays => $"+{promo.ExtraTrialDays} дней trial",
            Ixroto.Domain.Billing.PromoCodeKind.FreeAccess => $"{promo.FreeAccessDays} дней бесплатно",
            _ => promo.Kind.ToString()
        };
        // An end date appears only for non-lifetime promos that carry one.
        var period = !promo.IsLifetimeAccess && promo.GrantedAccessEndsAtUtc is { } endsAt
            ? $"доступ до {endsAt.LocalDateTime:g}"
            : !promo.IsLifetimeAccess
                ? "доступ по длительности"
                : "доступ пожизненно";
        // A limit of zero or less counts as unlimited, so 3 redemptions with a limit of 0 take the
        // first form.
        var usage = promo.MaxRedemptions <= 0
            ? $"использован {promo.RedeemedCount} раз (без лимита)"
            : $"использован {promo.RedeemedCount} из {promo.MaxRedemptions}";
        var expires = promo.ExpiresAtUtc is null
            ? "срок кода не ограничен"
            : $"код истекает {promo.ExpiresAtUtc.Value.LocalDateTime:dd.MM.yyyy HH:mm}";
        var state = promo.IsActive ? "активен" : "выключен";
        return new PromoView(promo, promo.Code, $"{promo.Name} · {reward} · {grant} · {period}", $"{usage} · {expires} · {state}");
    }
}
