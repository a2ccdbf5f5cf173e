/*
 * Summarises a supplier with a caller-supplied item count, phone and contact person, using
 * placeholder text when phone or contact is null.
 */
using Ixroto.Domain.Inventory;

namespace Ixroto.App.WinUI;

public sealed class SupplierRow
{
    private readonly int itemCount;

    public SupplierRow(Supplier supplier, int itemCount)
    {
        this.itemCount = itemCount;
        Supplier = supplier;
    }

    public Supplier Supplier { get; }
    public string Name => Supplier.Name;
    public string DetailText => $"товаров {itemCount} · {Supplier.Phone ?? "нет телефона"} · {Supplier.ContactPerson ?? "нет контакта"}";
    /// <summary>
    /// Repeats DetailText after the supplier name, so a change to one should be made in both.
    /// </summary>
    public string DisplayText => $"{Supplier.Name} · товаров {itemCount} · {Supplier.Phone ?? "нет телефона"} · {Supplier.ContactPerson ?? "нет контакта"}";
}
