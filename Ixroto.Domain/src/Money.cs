using System.Globalization;

namespace Ixroto.Domain;

/// <summary>
/// An amount in one currency. Sums of two amounts must share the currency; the till works in
/// somoni (TJS).
/// </summary>
public readonly record struct Money(decimal Amount, string Currency)
{
    public const string SomoniCode = "TJS";

    public static Money Somoni(decimal amount) => new(amount, SomoniCode);

    public static Money Zero(string currency) => new(0m, currency);

    public Money Add(Money other)
    {
        if (!string.Equals(Currency, other.Currency, StringComparison.OrdinalIgnoreCase))
        {
            throw new IxrotoDomainException($"Cannot add {other.Currency} to {Currency}.");
        }

        return this with { Amount = Amount + other.Amount };
    }

    public static Money operator +(Money left, Money right) => left.Add(right);

    public string Format() => Amount.ToString("0.00", CultureInfo.InvariantCulture) + " " + Currency;
}
