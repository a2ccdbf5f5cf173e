using Ixroto.Domain.Inventory;

namespace Ixroto.Domain.Analytics;

/// <summary>
/// How much of a product to order, in its base unit. Suppliers deliver whole packs, so
/// quantities are rounded up to the product's largest unit (a box of 30 tablets, say).
/// </summary>
public static class ReorderPlanner
{
    /// <summary>
    /// The next period needs what the last one sold: soldBase (base units sold over a past
    /// period) rounded up to whole packs. Nothing sold gives 0.
    /// </summary>
    public static decimal SuggestedOrderBase(Product product, decimal soldBase)
    {
        if (soldBase <= 0m)
        {
            return 0m;
        }

        var pack = PurchasePackBase(product);
        return Math.Ceiling(soldBase / pack) * pack;
    }

    /// <summary>
    /// Base units in one purchase pack: the largest unit factor of the product, at least 1.
    /// </summary>
    public static decimal PurchasePackBase(Product product) =>
        product.Units.Select(u => u.FactorToBase).Where(f => f > 1m).DefaultIfEmpty(1m).Max();
}
