/*
 * Labels one sellable unit of a product with its price and its contents, looking the unit up
 * through GetSellableUnit on each read.
 */
using Ixroto.Domain;
using Ixroto.Domain.Inventory;

namespace Ixroto.App.WinUI;

public sealed class UnitChoice
{
    private readonly Product product;

    public UnitChoice(Product product, UnitKind unit)
    {
        this.product = product;
        Unit = unit;
    }

    public UnitKind Unit { get; }
    private ProductUnit ProductUnit => product.GetSellableUnit(Unit);
    /// <summary>
    /// A factor above one shows how many base pieces a unit holds; for example, factor 10 gives "1
    /// = 10 шт. внутри", and otherwise the label reads "поштучно".
    /// </summary>
    public string DisplayName => $"{ProductUnit.DisplayNameRu} · {ProductUnit.Price.Amount:0.00} {ProductUnit.Price.Currency}{(ProductUnit.FactorToBase > 1 ? $" · 1 = {ProductUnit.FactorToBase:0.###} шт. внутри" : " · поштучно")}";
}
