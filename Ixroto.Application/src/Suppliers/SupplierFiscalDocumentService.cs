/*
 * Two outcome enums for resolving and cancelling distributions; NotFound is zero, each enum's
 * default.
 */
namespace Ixroto.Application.Suppliers;

public enum DistributionResolveOutcome
{
    NotFound,
    AlreadyResolved,
    LinkInactive,
    Accepted,
    Rejected
}

public enum DistributionCancelOutcome
{
    NotFound,
    NotCancellable,
    Cancelled
}
