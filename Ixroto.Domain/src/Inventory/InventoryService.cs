/*
 * Deducts stock from a product's lots, earliest expiry first, and records reconciliations when
 * local and server counts differ. DeductFifo converts the sale quantity to base units through the
 * injected conversion service and checks availability. It then takes from each lot in turn until
 * the need is met, returning updated lots plus one negative movement per touched lot.
 */
namespace Ixroto.Domain.Inventory;

public sealed class InventoryService
{
    private UnitConversionService units;

    public InventoryService(UnitConversionService units)
    {
        this.units = units;
    }

    /// <summary>
    /// Returns every passed lot, other products' lots included, with touched lots replaced by
    /// reduced copies made with record `with`.
    /// </summary>
    public InventoryDeduction DeductFifo(Product product, IReadOnlyCollection<InventoryLot> lots, UnitKind saleUnit, decimal saleQuantity, InventoryMovementReason reason, Guid? saleId, Guid? userId, DateTimeOffset nowUtc, bool blockExpiredLots = false)
    {
        decimal requiredBase = units.ToBase(product, saleUnit, saleQuantity);
        DateOnly today = DateOnly.FromDateTime(nowUtc.UtcDateTime);
        List<InventoryLot> productLots = lots.Where((InventoryLot x) => x.ProductId == product.Id).ToList();
        decimal availableBase = productLots.Where((InventoryLot x) => !blockExpiredLots || !x.IsExpired(today)).Sum((InventoryLot x) => x.QuantityBase);
        if (availableBase < requiredBase)
        {
            if (blockExpiredLots)
            {
                // When expired lots are blocked and counting them would cover the sale, the
                // shortfall comes from expiry, so the expiry exception is thrown instead.
                if (productLots.Sum((InventoryLot x) => x.QuantityBase) >= requiredBase)
                {
                    throw new ExpiredInventoryException("Товар просрочен — продажа заблокирована: " + product.NameRu + ".");
                }
            }
            throw new InsufficientInventoryException($"Insufficient inventory for {product.NameRu}. Required {requiredBase}, available {availableBase}.");
        }
        decimal remainingBase = requiredBase;
        // ToDictionary throws if two lots share an Id.
        Dictionary<Guid, InventoryLot> lotsById = lots.ToDictionary((InventoryLot x) => x.Id);
        List<InventoryMovement> movements = new List<InventoryMovement>();
        // Orders by ExpirationDate, then by receipt time. For example, needing 5 from lots holding
        // 3 and 4 takes 3, then 2, leaving 2.
        foreach (InventoryLot lot in from x in productLots
            where x.QuantityBase > 0m && (!blockExpiredLots || !x.IsExpired(today))
            orderby x.ExpirationDate, x.ReceivedAtUtc
            select x)
        {
            if (remainingBase <= 0m)
            {
                break;
            }
            decimal taken = Math.Min(lot.QuantityBase, remainingBase);
            remainingBase -= taken;
            lotsById[lot.Id] = lot with
            {
                QuantityBase = lot.QuantityBase - taken
            };
            movements.Add(new InventoryMovement(Guid.NewGuid(), product.StoreId, product.Id, lot.Id, -taken, reason, saleId, userId, nowUtc, (reason == InventoryMovementReason.OwnerWithdrawal) ? "Taken by owner" : "FIFO deduction"));
        }
        return new InventoryDeduction(lotsById.Values.ToList(), movements);
    }

    public InventoryReconciliation Reconcile(Guid storeId, Guid productId, decimal localQuantityBase, decimal serverQuantityBase, DateTimeOffset nowUtc)
    {
        // Equal quantities are rejected, so a reconciliation always records a real difference.
        if (localQuantityBase == serverQuantityBase)
        {
            throw new IxrotoDomainException("Reconciliation requires a quantity difference.");
        }
        return new InventoryReconciliation(Guid.NewGuid(), storeId, productId, localQuantityBase, serverQuantityBase, "Server and local inventory differ after sync.", nowUtc);
    }
}
