using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Ixroto.Infrastructure.Sqlite;

/// <summary>
/// Decimals are written as TEXT, but SQL arithmetic on them (paid + amount, max(0, ...)) leaves
/// REAL or INTEGER values, so a read accepts all three storage classes.
/// </summary>
public static class SqliteDecimal
{
    public static decimal ReadMoney(SqliteDataReader reader, int ordinal) => Read(reader, ordinal);

    public static decimal ReadQuantity(SqliteDataReader reader, int ordinal) => Read(reader, ordinal);

    private static decimal Read(SqliteDataReader reader, int ordinal) => reader.GetValue(ordinal) switch
    {
        string text => decimal.Parse(text, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture),
        double real => (decimal)real,
        long integer => integer,
        var other => Convert.ToDecimal(other, CultureInfo.InvariantCulture)
    };
}
