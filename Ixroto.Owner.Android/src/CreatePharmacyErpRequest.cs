/*
 * Immutable request to create a pharmacy node; Type defaults to null.
 */
using Ixroto.Domain.Network;

namespace Ixroto.Owner.Android;

public sealed record CreatePharmacyErpRequest(
    Guid? RegionId,
    Guid? CityId,
    string Name,
    PharmacyNodeKind Kind,
    string? Type = null);
