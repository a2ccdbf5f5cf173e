namespace Ixroto.Domain.Inventory;

/// <summary>
/// Converts a quantity in one of a product's units to its base unit.
/// </summary>
public sealed class UnitConversionService
{
    public decimal ToBase(Product product, UnitKind unit, decimal quantity)
    {
        if (unit == product.BaseUnit)
        {
            return quantity;
        }

        var productUnit = product.Units.FirstOrDefault(u => u.Unit == unit)
            ?? throw new IxrotoDomainException($"{product.NameRu} has no unit {unit}.");
        return quantity * productUnit.FactorToBase;
    }
}
