using Ixroto.Application.Billing;
using Ixroto.Domain.Billing;

namespace Ixroto.Launcher.WinUI;

/// <summary>
/// A plan as the plan list and the plan pickers show it (DisplayMemberPath "Display").
/// </summary>
public sealed record PlanChoice(Guid Id, string Display)
{
    public static PlanChoice From(PlanDto plan) =>
        new(plan.Id, $"{plan.Name} — {plan.Amount:0.##} {plan.Currency} / {(plan.Interval == BillingInterval.Monthly ? "мес" : "год")}");
}
