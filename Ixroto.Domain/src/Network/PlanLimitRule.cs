/*
 * Positional record giving a plan code's included and maximum pharmacy counts and
 * per-extra-pharmacy price.
 */
namespace Ixroto.Domain.Network;

public sealed record PlanLimitRule(
    string PlanCode,
    int IncludedPharmacyCount,
    int MaxPharmacyCount,
    Money ExtraPharmacyPrice);
