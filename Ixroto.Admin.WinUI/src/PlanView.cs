/*
 * Converts a plan DTO into a display record that keeps raw values beside formatted name and price
 * labels.
 */
using Ixroto.Application.Billing;
using Ixroto.Domain.Billing;

namespace Ixroto.Admin.WinUI;

public sealed record PlanView(
    Guid Id,
    string Code,
    string Name,
    BillingInterval Interval,
    string Display,
    string PriceLabel,
    decimal Amount,
    string Currency,
    bool IsActive)
{
    public static PlanView From(PlanDto plan)
    {
        // Any interval other than Year gets the month label.
        var intervalLabel = plan.Interval == BillingInterval.Year ? "год" : "месяц";
        var state = plan.IsActive ? "активен" : "скрыт";
        // The price label uses N2, which shows two decimals with group separators.
        return new PlanView(
            plan.Id,
            plan.Code,
            plan.Name,
            plan.Interval,
            $"{plan.Name} ({plan.Code})",
            $"{plan.Amount:N2} {plan.Currency} / {intervalLabel} · {state}",
            plan.Amount,
            plan.Currency,
            plan.IsActive);
    }
}
