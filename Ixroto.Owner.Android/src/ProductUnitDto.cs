/*
 * Immutable record of one product unit, with its factor to the base unit, a sellable flag and a
 * price.
 */
namespace Ixroto.Owner.Android;

public sealed record ProductUnitDto(
    Guid Id,
    Guid ProductId,
    int Unit,
    string DisplayNameRu,
    decimal FactorToBase,
    bool IsSellable,
    MoneyDto Price);
