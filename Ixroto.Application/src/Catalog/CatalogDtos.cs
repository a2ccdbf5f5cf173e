/*
 * Records for catalogue search hits, a catalogue submission, and the result returned for that
 * submission.
 */
namespace Ixroto.Application.Catalog;

public sealed record CatalogSearchItemDto(
    Guid Id,
    string Name,
    decimal ReferencePrice,
    int PackSize,
    string Manufacturer,
    string Form,
    string Dosage);

/// <summary>
/// A submission carries no form or dosage, unlike a search item.
/// </summary>
public sealed record CatalogSubmitRequest(
    string Name,
    decimal ReferencePrice,
    int PackSize,
    string Manufacturer);

public sealed record CatalogSubmitResult(
    CatalogSearchItemDto Entry,
    bool WasCreated);
