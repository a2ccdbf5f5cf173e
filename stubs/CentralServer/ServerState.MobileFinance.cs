// Stand-in for the Ixroto central server, which is not in this repo: the money records the owner
// phone app's finance pages keep per store (MobileFinanceRoutes.cs) — income and expense entries,
// customers' debts and what the store owes its suppliers — with the payments made on them.
namespace Ixroto.Stubs.CentralServer;

public sealed partial class Business
{
    /// <summary>Each store's finance records, by store id.</summary>
    public Dictionary<Guid, MobileFinance> MobileFinances { get; } = [];

    /// <summary>The finance records of a store of this business, created on first use; 404 for another store.</summary>
    public MobileFinance Finance(Guid storeId)
    {
        Store(storeId);
        if (!MobileFinances.TryGetValue(storeId, out var finance)) MobileFinances[storeId] = finance = new MobileFinance();
        return finance;
    }
}

/// <summary>One store's finance records.</summary>
public sealed class MobileFinance
{
    public Dictionary<Guid, MobileFinanceEntry> Entries { get; } = [];
    public Dictionary<Guid, MobileDebt> Debts { get; } = [];
    public Dictionary<Guid, MobilePayable> Payables { get; } = [];
}

/// <summary>Money put into or taken out of a store by hand; Kind is Income or Expense.</summary>
public sealed record MobileFinanceEntry(
    Guid Id, Guid StoreId, string Kind, string Category, decimal Amount, string? Note, DateTimeOffset OccurredAtUtc, Guid CreatedBy);

/// <summary>A payment made on a debt or a payable.</summary>
public sealed record MobileFinancePayment(decimal Amount, string? Note, DateTimeOffset PaidAtUtc);

/// <summary>
/// What a customer owes a store: written down by hand, or the unpaid part of a receipt sold on
/// debt (SaleId). It closes with the payment that clears it.
/// </summary>
public sealed class MobileDebt(Guid id, Guid storeId, string debtorName, string? debtorPhone, decimal amount, DateTimeOffset createdAtUtc, Guid? saleId, string? note)
{
    public Guid Id { get; } = id;
    public Guid StoreId { get; } = storeId;
    public string DebtorName { get; } = debtorName;
    public string? DebtorPhone { get; } = debtorPhone;
    public decimal OriginalAmount { get; } = amount;
    public DateTimeOffset CreatedAtUtc { get; } = createdAtUtc;
    public Guid? SaleId { get; } = saleId;
    public string? Note { get; } = note;
    public List<MobileFinancePayment> Payments { get; } = [];
    public decimal PaidAmount => Payments.Sum(p => p.Amount);
    public decimal RemainingAmount => OriginalAmount - PaidAmount;
    public DateTimeOffset? ClosedAtUtc => RemainingAmount <= 0 && Payments.Count > 0 ? Payments[^1].PaidAtUtc : null;
}

/// <summary>What a store owes a supplier for a delivery taken on credit (SourceId: its goods receipt).</summary>
public sealed class MobilePayable(Guid id, Guid storeId, string supplierName, decimal amount, DateTimeOffset createdAtUtc, Guid? sourceId)
{
    public Guid Id { get; } = id;
    public Guid StoreId { get; } = storeId;
    public string SupplierName { get; } = supplierName;
    public decimal OriginalAmount { get; } = amount;
    public DateTimeOffset CreatedAtUtc { get; } = createdAtUtc;
    public Guid? SourceId { get; } = sourceId;
    public List<MobileFinancePayment> Payments { get; } = [];
    public decimal PaidAmount => Payments.Sum(p => p.Amount);
    public decimal RemainingAmount => OriginalAmount - PaidAmount;

    /// <summary>Open until something is paid, PartiallyPaid, then Paid once nothing is left.</summary>
    public string Status => RemainingAmount <= 0 ? "Paid" : Payments.Count > 0 ? "PartiallyPaid" : "Open";
}
