using System;

namespace Ixroto.Owner.Android;

/// <summary>
/// System.Text.Json binds these positional parameters by name, so renaming one changes its JSON
/// field.
/// </summary>
public sealed record ImportApplyResult(
    int ProductsCreated,
    int ProductsUpdated,
    int LotsTouched,
    int SupplierItemsTouched,
    string Message);

public sealed record ProductUpsertResult(Guid ProductId, string Message);

public sealed record CatalogSearchItemDto(
    Guid Id,
    string Name,
    decimal ReferencePrice,
    int PackSize,
    string Manufacturer,
    string Form,
    string Dosage);

public sealed record CatalogSubmitRequest(
    string Name,
    decimal ReferencePrice,
    int PackSize,
    string Manufacturer);

/// <summary>
/// Equality also compares Entry by value, since it is a record.
/// </summary>
public sealed record CatalogSubmitResult(
    CatalogSearchItemDto Entry,
    bool WasCreated);

public sealed record CollectionProgressDto(int DayN, int RequiredDays);
