namespace Ixroto.Domain.Customers;

/// <summary>
/// A store's customer, for loyalty points and sales on credit.
/// </summary>
public sealed record Customer(
    Guid Id,
    Guid StoreId,
    string Name,
    string? Phone,
    string? Note,
    int LoyaltyPoints,
    DateTimeOffset CreatedAtUtc)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            throw new IxrotoDomainException("Customer name is required.");
        }

        if (LoyaltyPoints < 0)
        {
            throw new IxrotoDomainException("Loyalty points cannot be negative.");
        }
    }
}
