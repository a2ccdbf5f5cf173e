namespace Ixroto.Application.Catalog;

/// <summary>
/// A medicine catalog entry as the admin sees it. Status is "approved", "pending" or "rejected";
/// Source is "admin" or "store"; SubmittedByName is set for entries a store proposed.
/// </summary>
public sealed record AdminCatalogItemDto(
    Guid Id,
    string Name,
    decimal ReferencePrice,
    int PackSize,
    string Manufacturer,
    string Form,
    string Dosage,
    string? Status,
    string? Source,
    string? SubmittedByName,
    DateTimeOffset CreatedAt);

public sealed record AdminCatalogUpsertRequest(
    string Name,
    decimal ReferencePrice,
    int PackSize,
    string Manufacturer,
    string Form,
    string Dosage);

/// <summary>
/// One page of GET /api/admin/catalog; Total counts every match, Page is the page served (from 1).
/// </summary>
public sealed record AdminCatalogListDto(
    List<AdminCatalogItemDto> Items,
    int Total,
    int Page,
    int PageSize);
