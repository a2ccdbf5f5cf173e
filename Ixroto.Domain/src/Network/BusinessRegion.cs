/*
 * Immutable record naming a region owned by one business, with an active flag.
 */
namespace Ixroto.Domain.Network;

public sealed record BusinessRegion(
    Guid Id,
    Guid BusinessId,
    string Name,
    bool IsActive);
