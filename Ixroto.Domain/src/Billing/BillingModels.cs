/*
 * Enumerations for subscription plan tiers, billing periods, subscription states, promo code types
 * and manual payment request outcomes.
 */
namespace Ixroto.Domain.Billing;

public enum SubscriptionPlanTier
{
    Starter,
    Business,
    Enterprise
}

public enum BillingInterval
{
    Monthly,
    Annual,
    Month = Monthly,
    Year = Annual
}

public enum SubscriptionStatus
{
    Trialing,
    Active,
    PastDue,
    Canceled,
    Suspended,
    Expired,
    /// <summary>
    /// Each alias shares its target's value, so Trial equals Trialing and Cancelled equals
    /// Canceled.
    /// </summary>
    Trial = Trialing,
    Cancelled = Canceled
}

public enum PromoCodeKind
{
    PercentDiscount,
    AmountDiscount,
    ExtraTrialDays,
    FreeAccess
}

public enum ManualPaymentRequestStatus
{
    Pending,
    Approved,
    Rejected
}
