namespace Ixroto.Domain.Sales;

/// <summary>
/// Closes a receipt at the till: the cart's lines become a completed sale.
/// </summary>
public sealed class SaleService
{
    /// <summary>
    /// Builds the completed sale of the lines. The discount may not exceed the line totals, and paying
    /// less than the total is refused unless allowDebt (a sale on credit, where the rest becomes the
    /// customer's debt). A receipt of returns only totals zero.
    /// </summary>
    public SaleTransaction Checkout(
        Guid storeId,
        Guid cashierId,
        Guid sessionId,
        IReadOnlyList<SaleLine> lines,
        Discount? discount,
        Money paid,
        DateTimeOffset completedAtUtc,
        bool allowDebt)
    {
        if (lines.Count == 0)
        {
            throw new IxrotoDomainException("Чек пустой.");
        }

        if (lines.Any(line => line.Quantity <= 0m || line.QuantityBase <= 0m))
        {
            throw new IxrotoDomainException("Количество в строке чека должно быть больше нуля.");
        }

        var sale = new SaleTransaction(Guid.NewGuid(), storeId, cashierId, sessionId, completedAtUtc, lines, discount, paid);
        var subtotal = sale.Subtotal.Amount;
        if (discount is not null && (discount.Amount < 0m || discount.Amount > Math.Max(0m, subtotal)))
        {
            throw new IxrotoDomainException("Скидка не может быть больше суммы чека.");
        }

        var total = Math.Max(0m, sale.Total.Amount);
        if (paid.Amount < total && !allowDebt)
        {
            throw new IxrotoDomainException($"Оплачено {paid.Amount:0.00} из {total:0.00} {paid.Currency}: продажа в долг не разрешена.");
        }

        return sale;
    }
}
