using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using System.Reflection;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Network;
using Ixroto.Domain.Security;

namespace Ixroto.Tests.Libraries;

public class DomainTests
{
    private static readonly Guid Store = Guid.NewGuid();
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 10, 0, 0, TimeSpan.Zero);
    private static readonly DateOnly Today = DateOnly.FromDateTime(Now.UtcDateTime);

    private static Product Paracetamol() => new(
        Guid.NewGuid(), Store, "PARA-500", "Парацетамол", "4600000000001", UnitKind.Tablet, Money.Somoni(1m),
        false, "500 мг", "Фарм", ProductForm.Tablet, StorageCondition.RoomTemperature,
        [new ProductUnit(Guid.NewGuid(), Guid.Empty, UnitKind.Blister, "Блистер", 10m, true, Money.Somoni(9m))]);

    private static InventoryLot Lot(Product p, int expiresInDays, decimal qty) => new(
        Guid.NewGuid(), Store, p.Id, "B" + expiresInDays, Today.AddDays(expiresInDays), qty, Money.Somoni(0.5m), Now.AddDays(-30));

    [Fact]
    public void Sale_is_taken_from_the_earliest_expiring_lots_first()
    {
        var product = Paracetamol();
        var late = Lot(product, 300, 10m);
        var early = Lot(product, 30, 5m);
        var service = new InventoryService(new UnitConversionService());

        var deduction = service.DeductFifo(product, [late, early], UnitKind.Tablet, 7m, InventoryMovementReason.Sale, Guid.NewGuid(), null, Now, blockExpiredLots: true);

        Assert.Equal(0m, deduction.UpdatedLots.Single(l => l.Id == early.Id).QuantityBase);
        Assert.Equal(8m, deduction.UpdatedLots.Single(l => l.Id == late.Id).QuantityBase);
        Assert.Equal(new[] { -5m, -2m }, deduction.Movements.Select(m => m.QuantityBase));
    }

    [Fact]
    public void Sale_covered_only_by_expired_stock_is_blocked_and_a_shortage_is_refused()
    {
        var product = Paracetamol();
        var expired = Lot(product, -1, 20m);
        var fresh = Lot(product, 100, 2m);
        var service = new InventoryService(new UnitConversionService());

        Assert.Throws<ExpiredInventoryException>(() => service.DeductFifo(product, [expired, fresh], UnitKind.Blister, 1m, InventoryMovementReason.Sale, null, null, Now, blockExpiredLots: true));
        Assert.Throws<InsufficientInventoryException>(() => service.DeductFifo(product, [fresh], UnitKind.Tablet, 3m, InventoryMovementReason.Sale, null, null, Now));
    }

    [Fact]
    public void Reconcile_records_a_difference_and_refuses_equal_counts()
    {
        var service = new InventoryService(new UnitConversionService());
        var reconciliation = service.Reconcile(Store, Guid.NewGuid(), 5m, 7m, Now);
        Assert.Equal((5m, 7m), (reconciliation.LocalQuantityBase, reconciliation.ServerQuantityBase));
        Assert.Throws<IxrotoDomainException>(() => service.Reconcile(Store, Guid.NewGuid(), 5m, 5m, Now));
    }

    [Fact]
    public void Units_convert_to_the_base_unit_and_an_unknown_unit_is_refused()
    {
        var product = Paracetamol();
        var units = new UnitConversionService();
        Assert.Equal(3m, units.ToBase(product, UnitKind.Tablet, 3m));
        Assert.Equal(30m, units.ToBase(product, UnitKind.Blister, 3m));
        Assert.Throws<IxrotoDomainException>(() => units.ToBase(product, UnitKind.Bottle, 1m));
    }

    [Fact]
    public void Money_adds_within_one_currency_only()
    {
        Assert.Equal(Money.Somoni(3.5m), Money.Somoni(1m) + Money.Somoni(2.5m));
        Assert.Throws<IxrotoDomainException>(() => Money.Somoni(1m).Add(new Money(1m, "USD")));
    }

    [Theory]
    [InlineData("(01)04600000000012(17)271100(10)AB12(30)5", "4600000000012", "AB12", "2027-11-30", 5)]
    [InlineData("]d201046000000000121727110010AB12\u001D305", "4600000000012", "AB12", "2027-11-30", 5)]
    [InlineData("{\"barcode\":\"123\",\"name\":\"Аспирин\",\"qty\":\"2\"}", "123", null, null, 2)]
    [InlineData("barcode=555;партия=L7;expiry=2027-01-15", "555", "L7", "2027-01-15", null)]
    [InlineData("4600000000012", "4600000000012", null, null, null)]
    public void Scanned_codes_are_read_in_each_format(string raw, string barcode, string? batch, string? expiry, int? quantity)
    {
        var scanned = ScannedCode.Parse(raw);
        Assert.Equal(barcode, scanned.Barcode);
        Assert.Equal(batch, scanned.Batch);
        Assert.Equal(expiry == null ? null : DateOnly.Parse(expiry), scanned.Expiration);
        Assert.Equal(quantity, (int?)scanned.Quantity);
    }

    [Fact]
    public void Roles_grant_their_permissions_only()
    {
        Assert.True(UserRole.Administrator.Can(Permission.RepairDatabase));
        Assert.False(UserRole.Owner.Can(Permission.ManageUsers));
        Assert.True(UserRole.Cashier.Can(Permission.RunPos));
        Assert.Throws<IxrotoDomainException>(() => UserRole.Cashier.Demand(Permission.ManageBilling));
    }

    [Fact]
    public void Audit_hashes_chain_on_the_previous_hash()
    {
        var first = StableHash.Sha256(new { Action = "Login" });
        var second = StableHash.Sha256(new { Action = "Sale" }, first);
        Assert.Matches("^[0-9A-F]{64}$", first);
        Assert.Equal(second, StableHash.Sha256(new { Action = "Sale" }, first));
        Assert.NotEqual(second, StableHash.Sha256(new { Action = "Sale" }, StableHash.Sha256(new { Action = "Logout" })));
    }

    [Fact]
    public void Values_stored_by_name_keep_their_first_declared_name_beside_aliases()
    {
        // The stores write these enums as text; an alias added for another version's callers must
        // not change the name a value is written under.
        foreach (var type in new[] { typeof(UserRole), typeof(SaleLineKind), typeof(AuditAction), typeof(StockLocation), typeof(TransferStatus), typeof(FinanceEntryKind), typeof(InvoicePaymentStatus), typeof(UnitKind) })
        {
            foreach (var names in type.GetFields(BindingFlags.Public | BindingFlags.Static).GroupBy(f => f.GetValue(null)))
            {
                Assert.Equal(names.First().Name, names.Key!.ToString());
            }
        }
    }
}
