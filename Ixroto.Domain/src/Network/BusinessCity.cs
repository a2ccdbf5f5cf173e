/*
 * Immutable record placing a named city under one business and region, with an active flag.
 */
namespace Ixroto.Domain.Network;

public sealed record BusinessCity(
    Guid Id,
    Guid BusinessId,
    Guid RegionId,
    string Name,
    bool IsActive);
