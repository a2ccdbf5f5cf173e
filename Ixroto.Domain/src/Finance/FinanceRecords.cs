namespace Ixroto.Domain.Finance;

/// <summary>
/// An income or expense line of the store's cash book.
/// </summary>
public sealed record FinanceEntry(
    Guid Id,
    Guid StoreId,
    FinanceEntryKind Kind,
    string Category,
    Money Amount,
    string? Note,
    DateTimeOffset OccurredAtUtc,
    Guid? UserId)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Category))
        {
            throw new IxrotoDomainException("Finance entry category is required.");
        }

        if (Amount.Amount <= 0m)
        {
            throw new IxrotoDomainException("Finance entry amount must be positive.");
        }
    }
}

/// <summary>
/// What a customer owes for a sale on credit. The three amounts share one currency.
/// </summary>
public sealed record CustomerDebtAccount(
    Guid Id,
    Guid StoreId,
    Guid SaleId,
    Guid? CustomerId,
    string DebtorName,
    string? DebtorPhone,
    Money OriginalAmount,
    Money PaidAmount,
    Money RemainingAmount,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ClosedAtUtc,
    Guid CreatedByUserId)
{
    public bool HasRemaining => RemainingAmount.Amount > 0m;

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(DebtorName))
        {
            throw new IxrotoDomainException("Debtor name is required.");
        }

        FinanceRules.RequireAmounts(OriginalAmount, PaidAmount, RemainingAmount);
    }
}

public sealed record CustomerDebtPayment(
    Guid Id,
    Guid StoreId,
    Guid DebtId,
    Money Amount,
    DateTimeOffset OccurredAtUtc,
    Guid? UserId,
    string? Note);

/// <summary>
/// What the store owes a supplier for one purchase invoice. The three amounts share one currency.
/// </summary>
public sealed record SupplierPayable(
    Guid Id,
    Guid StoreId,
    Guid SupplierId,
    Guid PurchaseInvoiceId,
    Money OriginalAmount,
    Money PaidAmount,
    Money RemainingAmount,
    InvoicePaymentStatus Status,
    DateTimeOffset CreatedAtUtc,
    string? Note)
{
    public void Validate() => FinanceRules.RequireAmounts(OriginalAmount, PaidAmount, RemainingAmount);
}

public sealed record SupplierPayment(
    Guid Id,
    Guid StoreId,
    Guid SupplierId,
    Guid PurchaseInvoiceId,
    Money Amount,
    DateTimeOffset OccurredAtUtc,
    Guid? UserId,
    string? Note);

internal static class FinanceRules
{
    /// <summary>No amount is negative, and all three are in the original amount's currency.</summary>
    public static void RequireAmounts(Money original, Money paid, Money remaining)
    {
        if (original.Amount < 0m || paid.Amount < 0m || remaining.Amount < 0m)
        {
            throw new IxrotoDomainException("Amounts cannot be negative.");
        }

        if (!string.Equals(original.Currency, paid.Currency, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(original.Currency, remaining.Currency, StringComparison.OrdinalIgnoreCase))
        {
            throw new IxrotoDomainException("Amounts must share one currency.");
        }
    }
}
