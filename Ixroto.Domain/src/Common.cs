/*
 * Defines an exception hierarchy based on InvalidOperationException for domain rule failures. It
 * also provides a hash helper that serializes any object to compact camelCase JSON and returns the
 * uppercase hex SHA-256 of that JSON, chained to a previous hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ixroto.Domain;

public class IxrotoDomainException : InvalidOperationException
{
    public IxrotoDomainException(string message) : base(message)
    {
    }
}

public sealed class InsufficientInventoryException : IxrotoDomainException
{
    public InsufficientInventoryException(string message) : base(message)
    {
    }
}

public sealed class ExpiredInventoryException : IxrotoDomainException
{
    public ExpiredInventoryException(string message) : base(message)
    {
    }
}

public static class StableHash
{
    public static string Sha256(object value, string? previousHash = null)
    {
        var json = JsonSerializer.Serialize(value, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        });

        // The previous hash and a "|" separator go in front of the JSON, so each digest depends on
        // the one before it. With no previous hash, the hashed text still starts with "|".
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes((previousHash ?? string.Empty) + "|" + json));
        return Convert.ToHexString(bytes);
    }
}
