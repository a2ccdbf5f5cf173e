using System;
using System.Text.Json.Serialization;

namespace Ixroto.App.WinUI;

/// <summary>
/// One line of a sale sent from the phone to /sale, with the wire names the owner app's scanner
/// bridge posts (productId, productName, unitName, quantity, unitPrice, quantityBase, kind).
/// </summary>
internal sealed record PhoneSaleLineDto(
    [property: JsonPropertyName("productId")] Guid ProductId,
    [property: JsonPropertyName("productName")] string? ProductName,
    [property: JsonPropertyName("unitName")] string? UnitName,
    [property: JsonPropertyName("quantity")] decimal Quantity,
    [property: JsonPropertyName("unitPrice")] decimal UnitPrice,
    [property: JsonPropertyName("quantityBase")] decimal QuantityBase,
    [property: JsonPropertyName("kind")] string? Kind);

/// <summary>
/// What applying a phone sale came to: stored, already stored under the same id, or not stored.
/// </summary>
internal enum PhoneSaleAck
{
    Persisted,
    Duplicate,
    Failed
}
