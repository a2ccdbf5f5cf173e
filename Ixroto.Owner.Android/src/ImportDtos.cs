/*
 * Immutable positional records that carry counts and messages from import and product-upsert
 * operations, plus day-progress values.
 */
using System;

namespace Ixroto.Owner.Android;

public sealed record ImportApplyResult(
    int ProductsCreated,
    int ProductsUpdated,
    int LotsTouched,
    int SupplierItemsTouched,
    string Message);

public sealed record ProductUpsertResult(Guid ProductId, string Message);

public sealed record CollectionProgressDto(int DayN, int RequiredDays);
