/*
 * Holds one unit of a product, and its Validate method rejects a non-positive conversion factor or
 * a negative price.
 */
namespace Ixroto.Domain.Inventory;

/// <summary>
/// Розничная цена и коэффициент для одной единицы товара.
/// </summary>
public sealed record ProductUnit(
    Guid Id,
    Guid ProductId,
    UnitKind Unit,
    string DisplayNameRu,
    decimal FactorToBase,
    bool IsSellable,
    Money Price)
{
    public void Validate()
    {
        if (FactorToBase <= 0m)
        {
            throw new IxrotoDomainException("Unit conversion factor must be positive.");
        }

        // This check runs after the factor check. A price of exactly zero passes, and only amounts
        // below zero throw.
        if (Price.Amount < 0m)
        {
            throw new IxrotoDomainException("Unit price cannot be negative.");
        }
    }
}
