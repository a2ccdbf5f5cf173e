/*
 * Mutable response and row classes for staff, inventory, finance and metrics data. Each list
 * property starts as an empty list through a collection expression, and each string property
 * starts as empty, so a newly built object has no null members until a caller assigns one. All
 * money and quantity amounts use decimal.
 */
namespace Ixroto.Owner.Android;

public sealed class MobileStaffResponse { public List<StaffStatus> Staff { get; set; } = []; }
public sealed class MobileInventoryResponse { public List<StockAlert> LowStock { get; set; } = []; public List<StockAlert> OutOfStock { get; set; } = []; public List<ExpiryAlert> ExpiringSoon { get; set; } = []; public List<ExpiryAlert> Expired { get; set; } = []; }
/// <summary>
/// The two totals are stored next to the row lists and are not computed from them here.
/// </summary>
public sealed class MobileFinanceResponse { public decimal CustomerDebtTotal { get; set; } public decimal SupplierDebtTotal { get; set; } public List<DebtRow> CustomerDebts { get; set; } = []; public List<DebtRow> SupplierDebts { get; set; } = []; }
public sealed class MobileMetrics { public decimal Revenue { get; set; } public decimal EstimatedProfit { get; set; } public int ReceiptCount { get; set; } public decimal AverageReceipt { get; set; } public int OnlineStaffCount { get; set; } public int LowStockCount { get; set; } public int ExpiringSoonCount { get; set; } public int PendingSyncCount { get; set; } }
/// <summary>
/// Severity defaults to "info" when no value is set.
/// </summary>
public sealed class MobileAlert { public string Severity { get; set; } = "info"; public string Title { get; set; } = string.Empty; public string Message { get; set; } = string.Empty; }
public sealed class StaffStatus { public string StoreName { get; set; } = string.Empty; public string CashierName { get; set; } = string.Empty; public bool IsOnline { get; set; } public DateTimeOffset StartedAtUtc { get; set; } public int PendingEventCount { get; set; } }
public sealed class TopProduct { public string ProductName { get; set; } = string.Empty; public decimal Quantity { get; set; } public decimal Revenue { get; set; } }
public sealed class CashierSales { public string CashierName { get; set; } = string.Empty; public int ReceiptCount { get; set; } public decimal Revenue { get; set; } }
/// <summary>
/// QuantityBase is a decimal, so it can hold fractional quantities.
/// </summary>
public sealed class StockAlert { public string StoreName { get; set; } = string.Empty; public string ProductName { get; set; } = string.Empty; public decimal QuantityBase { get; set; } }
/// <summary>
/// DaysLeft is a separately settable value that nothing here derives from ExpirationDate, and
/// ExpirationDate is a DateTime with no offset, unlike StartedAtUtc in StaffStatus.
/// </summary>
public sealed class ExpiryAlert { public string ProductName { get; set; } = string.Empty; public DateTime ExpirationDate { get; set; } public int DaysLeft { get; set; } }
public sealed class DebtRow { public string StoreName { get; set; } = string.Empty; public string Name { get; set; } = string.Empty; public decimal RemainingAmount { get; set; } }
