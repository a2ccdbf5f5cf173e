/*
 * Immutable record of a named pharmacy node within a business, whose region and city may be null.
 */
namespace Ixroto.Domain.Network;

public sealed record PharmacyNode(
    Guid Id,
    Guid BusinessId,
    Guid? RegionId,
    Guid? CityId,
    string Name,
    PharmacyNodeKind Kind,
    bool IsEnabled,
    DateTimeOffset CreatedAtUtc);
