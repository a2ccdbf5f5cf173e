/*
 * Immutable records for moving a product quantity between two integer-coded store locations, where
 * the move identifier may be omitted and defaults to null.
 */
using System;
using System.Text.Json.Serialization;

namespace Ixroto.Owner.Android;

public sealed record StockMoveRequest(
    Guid StoreId,
    Guid ProductId,
    decimal Quantity,
    int FromLocation,
    int ToLocation,
    Guid? MoveId = null);

public sealed record StockMoveResult(
    decimal MovedQuantity,
    string Message);
