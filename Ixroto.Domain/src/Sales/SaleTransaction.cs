namespace Ixroto.Domain.Sales;

/// <summary>
/// A manual discount on a whole receipt, in the receipt's currency.
/// </summary>
public sealed record Discount(decimal Amount, string? Reason);

/// <summary>
/// One line of a receipt (a row of the local sale_lines table). Quantity is in Unit; QuantityBase
/// is the same quantity in the product's base unit.
/// </summary>
public sealed record SaleLine(
    Guid Id,
    Guid ProductId,
    string ProductNameRu,
    UnitKind Unit,
    decimal Quantity,
    decimal QuantityBase,
    Money UnitPrice,
    SaleLineKind Kind)
{
    /// <summary>
    /// On a return line, the sale line it takes goods back from (sale_lines.source_sale_line_id).
    /// </summary>
    public Guid? SourceSaleLineId { get; init; }

    /// <summary>
    /// On a sale line, how much of Quantity has been returned so far (sale_lines.refunded_quantity);
    /// the store raises it when it records a return against the line.
    /// </summary>
    public decimal RefundedQuantity { get; init; }

    /// <summary>
    /// What the line adds to the receipt: a sale adds price × quantity, a return takes it off, and an
    /// owner withdrawal adds nothing (the goods leave without payment).
    /// </summary>
    public Money LineTotal => Kind switch
    {
        SaleLineKind.Return => UnitPrice with { Amount = -UnitPrice.Amount * Quantity },
        SaleLineKind.OwnerWithdrawal => UnitPrice with { Amount = 0m },
        _ => UnitPrice with { Amount = UnitPrice.Amount * Quantity }
    };
}

/// <summary>
/// A completed receipt (a row of the local sales table with its lines).
/// </summary>
public sealed record SaleTransaction(
    Guid Id,
    Guid StoreId,
    Guid CashierId,
    Guid SessionId,
    DateTimeOffset CompletedAtUtc,
    IReadOnlyList<SaleLine> Lines,
    Discount? Discount,
    Money Paid)
{
    /// <summary>
    /// The line totals before the discount (the sales table's subtotal).
    /// </summary>
    public Money Subtotal => Lines.Aggregate(Money.Zero(Paid.Currency), (sum, line) => sum.Add(line.LineTotal));

    /// <summary>
    /// The line totals less the discount. Lines in different currencies throw
    /// IxrotoDomainException (Money.Add).
    /// </summary>
    public Money Total
    {
        get
        {
            var total = Lines.Aggregate(Money.Zero(Paid.Currency), (sum, line) => sum.Add(line.LineTotal));
            return total with { Amount = total.Amount - (Discount?.Amount ?? 0m) };
        }
    }
}
