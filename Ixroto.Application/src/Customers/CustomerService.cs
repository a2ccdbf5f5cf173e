using Ixroto.Domain.Customers;

namespace Ixroto.Application.Customers;

/// <summary>
/// Builds the store's customer records.
/// </summary>
public static class CustomerService
{
    /// <summary>
    /// A new customer with no loyalty points: the name is required and trimmed, a blank phone or
    /// note is left empty.
    /// </summary>
    public static Customer CreateNew(Guid storeId, string name, string? phone, string? note, DateTimeOffset createdAtUtc)
    {
        var customer = new Customer(
            Guid.NewGuid(),
            storeId,
            (name ?? string.Empty).Trim(),
            string.IsNullOrWhiteSpace(phone) ? null : phone.Trim(),
            string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
            0,
            createdAtUtc);
        customer.Validate();
        return customer;
    }
}
