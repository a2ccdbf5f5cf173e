/*
 * Row types for pharmacy listings, per-cashier analytics and special-operation entries. The record
 * compares by value, while the two classes are mutable and give their string properties empty
 * defaults.
 */
namespace Ixroto.Owner.Android;

/// <summary>
/// Type defaults to "pharmacy" when the constructor is called without it, and Kind is a plain int.
/// </summary>
public sealed record PharmacyRow(Guid Id, string Name, int Kind, bool IsEnabled, string Type = "pharmacy");

public sealed class CashierAnalyticsRow
{
    public Guid CashierId { get; set; }
    public string CashierName { get; set; } = string.Empty;
    public int SessionCount { get; set; }
    /// <summary>
    /// WorkedTime is a nullable string rather than a TimeSpan.
    /// </summary>
    public string? WorkedTime { get; set; }
    public int SaleCount { get; set; }
    public decimal Revenue { get; set; }
    public decimal Discounts { get; set; }
    public decimal Returns { get; set; }
    public decimal AverageReceipt { get; set; }
    public DateTimeOffset? LastActivityUtc { get; set; }
}

public sealed class SpecialOperationRow
{
    public DateTimeOffset OccurredAtUtc { get; set; }
    public string CashierName { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
    public string Item { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal Amount { get; set; }
    public string Reason { get; set; } = string.Empty;
}
