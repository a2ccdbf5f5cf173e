/*
 * One product quantity in base units within a transfer request, optionally tied to a lot.
 */
namespace Ixroto.Domain.Network;

public sealed record TransferLine(
    Guid Id,
    Guid TransferRequestId,
    Guid ProductId,
    Guid? LotId,
    decimal QuantityBase);
