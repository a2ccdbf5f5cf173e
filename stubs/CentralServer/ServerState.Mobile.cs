// Stand-in for the Ixroto central server, which is not in this repo: the state the owner phone
// app's routes (MobileOwnerRoutes.cs and the mobile route files after it) keep beside the rest —
// each store's mobile catalogue (what the POS snapshot hands the phone) and the sales the phones
// post — and how a mobile request finds its store and period. JSON is shaped as the app's own
// DTOs (the owner app's ProductDto, LotDto, PendingMobileSale, RecentSaleDto...) shape it.
namespace Ixroto.Stubs.CentralServer;

public sealed partial class ServerState
{
    /// <summary>
    /// Every account with this login. A store user's login is unique within its store only, so the
    /// same login may stand at several stores; a business-level login (owner, e-mail) is unique.
    /// </summary>
    public IEnumerable<Account> FindAccounts(string userName) =>
        Accounts.Values.Where(a => string.Equals(a.UserName, userName.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The account with this login at this store, else the first with this login.</summary>
    public Account? FindAccount(string userName, Guid storeId)
    {
        var accounts = FindAccounts(userName).ToList();
        return accounts.FirstOrDefault(a => a.StoreId == storeId) ?? accounts.FirstOrDefault();
    }
}

public sealed partial class Business
{
    /// <summary>Each store's mobile data, by store id.</summary>
    public Dictionary<Guid, MobileStore> MobileStores { get; } = [];

    /// <summary>The mobile data of a store of this business, created on first use; 404 for another store.</summary>
    public MobileStore Mobile(Guid storeId)
    {
        Store(storeId);
        if (!MobileStores.TryGetValue(storeId, out var mobile)) MobileStores[storeId] = mobile = new MobileStore();
        return mobile;
    }

    /// <summary>
    /// Stores a sale of one of this business's stores, phone receipt or till sale, unless its id is
    /// stored already; a new one's lines take from the store's lots. False for a sale stored before.
    /// </summary>
    public bool RecordSale(MobileSale sale)
    {
        var mobile = Mobile(sale.StoreId);
        if (!mobile.Sales.TryAdd(sale.Id, sale)) return false;
        foreach (var line in sale.Lines) mobile.TakeFromLots(line.ProductId, line.NetQuantityBase);
        return true;
    }

    /// <summary>The stored sales of these stores completed at or after <paramref name="from"/>.</summary>
    public IEnumerable<MobileSale> SalesOf(IEnumerable<Guid> storeIds, DateTimeOffset from) =>
        storeIds.SelectMany(id => MobileStores.TryGetValue(id, out var mobile) ? mobile.Sales.Values : Enumerable.Empty<MobileSale>())
            .Where(s => s.CompletedAtUtc >= from);
}

/// <summary>One store's data as the phone app sees it.</summary>
public sealed partial class MobileStore
{
    public Dictionary<Guid, MobileProduct> Products { get; } = [];
    public Dictionary<Guid, MobileSupplier> Suppliers { get; } = [];
    public Dictionary<Guid, MobileSupplierItem> SupplierItems { get; } = [];
    public Dictionary<Guid, MobileLot> Lots { get; } = [];
    public Dictionary<Guid, StockTransfer> StockTransfers { get; } = [];

    /// <summary>Sales by receipt id; the phone may post a receipt again, and it is kept once.</summary>
    public Dictionary<Guid, MobileSale> Sales { get; } = [];

    public MobileSnapshot Snapshot() => new(
        [.. Products.Values.OrderBy(p => p.NameRu)], [.. Suppliers.Values.OrderBy(s => s.Name)], [.. SupplierItems.Values],
        [.. Lots.Values.OrderBy(l => l.ExpirationDate)], [.. StockTransfers.Values.OrderBy(t => t.CreatedAtUtc)]);

    /// <summary>
    /// A product's cost per base unit, weighted by what its lots hold (a plain average once they
    /// are empty); null when no lot of it is known.
    /// </summary>
    public decimal? UnitCost(Guid productId)
    {
        var lots = Lots.Values.Where(l => l.ProductId == productId).ToList();
        if (lots.Count == 0) return null;
        var held = lots.Sum(l => l.QuantityBase);
        return held > 0 ? lots.Sum(l => l.QuantityBase * l.UnitCost.Amount) / held : lots.Average(l => l.UnitCost.Amount);
    }

    /// <summary>
    /// Takes a sold quantity (base units) from the product's lots, earliest expiry first, none
    /// below zero; a negative quantity (a return) goes back into the earliest-expiring lot.
    /// Returns each lot touched, as it was, with what was taken from it (negative when put back).
    /// </summary>
    public List<(MobileLot Lot, decimal Taken)> TakeFromLots(Guid productId, decimal quantityBase)
    {
        var touched = new List<(MobileLot Lot, decimal Taken)>();
        foreach (var (id, lot) in Lots.Where(l => l.Value.ProductId == productId).OrderBy(l => l.Value.ExpirationDate).ToList())
        {
            var taken = quantityBase < 0 ? quantityBase : Math.Min(quantityBase, Math.Max(lot.QuantityBase, 0m));
            Lots[id] = lot with { QuantityBase = lot.QuantityBase - taken };
            if (taken != 0) touched.Add((lot, taken));
            if ((quantityBase -= taken) <= 0) break;
        }

        return touched;
    }
}

public sealed record MobileMoney(decimal Amount, string Currency);

public sealed record MobileProductUnit(Guid Id, Guid ProductId, int Unit, string DisplayNameRu, decimal FactorToBase, bool IsSellable, MobileMoney Price);

public sealed record MobileProduct(
    Guid Id, Guid StoreId, string Sku, string NameRu, string? Barcode, int BaseUnit, MobileMoney BasePrice, bool PrescriptionRequired,
    string? Dosage, string? Manufacturer, int Form, int Storage, List<MobileProductUnit> Units)
{
    public bool IsFavorite { get; init; }
    public string? ImagePath { get; init; }
}

public sealed record MobileSupplier(Guid Id, Guid StoreId, string Name, string? Phone, string? ContactPerson)
{
    /// <summary>The supplier as the till's own code (import, advisor) takes it.</summary>
    public Ixroto.Domain.Inventory.Supplier ToDomain() => new(Id, StoreId, Name, Phone, ContactPerson);
}

public sealed record MobileSupplierItem(Guid Id, Guid StoreId, Guid SupplierId, Guid ProductId, string ProductNameRu, MobileMoney PurchasePrice, bool IsActive);

public sealed record MobileLot(
    Guid Id, Guid StoreId, Guid ProductId, string BatchNumber, DateOnly ExpirationDate, decimal QuantityBase, MobileMoney UnitCost, DateTimeOffset ReceivedAtUtc);

/// <summary>The reference data of a store, as GET /api/mobile/pos/snapshot and the mobile sign-in hand it out.</summary>
public sealed record MobileSnapshot(
    List<MobileProduct> Products, List<MobileSupplier> Suppliers, List<MobileSupplierItem> SupplierItems, List<MobileLot> Lots, List<StockTransfer> StockTransfers)
{
    public static MobileSnapshot Empty => new([], [], [], [], []);
}

/// <summary>A receipt line as the phone's cart holds it (the owner app's CartLine); Kind is "Sale" or "Return".</summary>
public sealed record MobileSaleLine(Guid ProductId, string ProductName, string UnitName, decimal Quantity, decimal UnitPrice, decimal QuantityBase, string Kind)
{
    public bool IsReturn => string.Equals(Kind, "Return", StringComparison.OrdinalIgnoreCase);

    /// <summary>The line's amount, negative for a returned line.</summary>
    public decimal Amount => (IsReturn ? -1 : 1) * Quantity * UnitPrice;

    /// <summary>The line's quantity in base units, negative for a returned line.</summary>
    public decimal NetQuantityBase => IsReturn ? -QuantityBase : QuantityBase;
}

/// <summary>
/// A receipt as the phone posts it (the owner app's PendingMobileSale). PaymentMethod is Cash, Card, Refund or
/// "Debt:&lt;debtor&gt;"; Total is what the till charged, after the discount.
/// </summary>
public sealed record MobileSaleRequest(
    Guid Id, Guid StoreId, DateTimeOffset CompletedAtUtc, List<MobileSaleLine>? Lines, decimal Total, Guid? SessionId,
    decimal Paid, string? PaymentMethod, decimal Discount);

/// <summary>A stored receipt, with the account that posted it.</summary>
public sealed record MobileSale(
    Guid Id, Guid StoreId, DateTimeOffset CompletedAtUtc, IReadOnlyList<MobileSaleLine> Lines, decimal Total, Guid? SessionId,
    decimal Paid, string PaymentMethod, decimal Discount, Guid CashierId, string CashierName, DateTimeOffset ReceivedAtUtc);

/// <summary>How a mobile request finds its stores and its period.</summary>
public static class MobileScope
{
    /// <summary>
    /// The store a mobile request works on: the one it names, else the one its token was signed in
    /// at, else the account's own store. A store-bound account reaches its own store only.
    /// </summary>
    public static Pharmacy StoreOf(Caller me, Guid? storeId)
    {
        var id = storeId is { } named && named != Guid.Empty ? named
            : me.SignedInStoreId != Guid.Empty ? me.SignedInStoreId
            : me.Account.StoreId;
        if (id == Guid.Empty) throw new ApiError(400, "storeId is required: this account works at no single store.");
        return NetworkRoutes.OwnStore(me, id);
    }

    /// <summary>The stores an owner-side summary covers: the account's own store, or every store of the business.</summary>
    public static List<Pharmacy> VisibleStores(Caller me) =>
        NetworkRoutes.Stores(me.Business).Where(s => me.Account.StoreId == Guid.Empty || s.Id == me.Account.StoreId).ToList();

    /// <summary>
    /// today, 7d or 30d: that many calendar days (UTC) up to and including today. From is the
    /// start of the first day.
    /// </summary>
    public static (int Days, DateTimeOffset From) Period(string? period, DateTimeOffset now)
    {
        var days = period?.Trim().ToLowerInvariant() switch
        {
            null or "" or "7d" => 7,
            "today" => 1,
            "30d" => 30,
            _ => throw new ApiError(400, $"period must be today, 7d or 30d, not '{period}'."),
        };
        return (days, Days(days, now));
    }

    /// <summary>The start (UTC midnight) of the first of the last <paramref name="days"/> calendar days.</summary>
    public static DateTimeOffset Days(int days, DateTimeOffset now) =>
        new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero).AddDays(1 - Math.Max(1, days));
}
