/*
 * Wraps a customer for list display and merges phone and note into one detail line.
 */
using Ixroto.Domain.Customers;

namespace Ixroto.App.WinUI;

public sealed class CustomerRow
{
    public CustomerRow(Customer customer)
    {
        Customer = customer;
    }

    public Customer Customer { get; }
    public string Name => Customer.Name;
    /// <summary>
    /// With no phone, the note is shown alone, or a dash when the note is null; with a phone, the
    /// note is appended only when it is not blank.
    /// </summary>
    public string DetailText => string.IsNullOrWhiteSpace(Customer.Phone)
        ? Customer.Note ?? "—"
        : Customer.Phone + (string.IsNullOrWhiteSpace(Customer.Note) ? string.Empty : " · " + Customer.Note);
    public string LoyaltyText => $"{Customer.LoyaltyPoints} баллов";
}
