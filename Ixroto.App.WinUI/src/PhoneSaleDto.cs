/*
 * Holds one completed phone sale as an immutable record, with each property bound to a camelCase
 * JSON key through System.Text.Json so it can travel nested inside the sale envelope.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ixroto.App.WinUI;

/// <summary>
/// Record equality compares every property, but Lines is compared by list reference, so two sales
/// with equal line contents in different lists are not equal.
/// </summary>
internal sealed record PhoneSaleDto(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("storeId")] Guid StoreId,
    [property: JsonPropertyName("completedAtUtc")] DateTimeOffset CompletedAtUtc,
    [property: JsonPropertyName("lines")] IReadOnlyList<PhoneSaleLineDto> Lines,
    [property: JsonPropertyName("total")] decimal Total,
    [property: JsonPropertyName("paid")] decimal Paid,
    [property: JsonPropertyName("paymentMethod")] string PaymentMethod,
    [property: JsonPropertyName("discount")] decimal Discount);
