/*
 * Immutable positional records that carry the inputs for creating a stock transfer, accepting or
 * rejecting one, and changing a password.
 */
namespace Ixroto.Owner.Android;

public sealed record TransferCreateRequest(
    Guid SourceStoreId,
    Guid DestinationStoreId,
    List<TransferLineCreateRequest> Lines);

/// <summary>
/// LotId is nullable, so a line can name a product without any lot.
/// </summary>
public sealed record TransferLineCreateRequest(
    Guid ProductId,
    Guid? LotId,
    decimal QuantityBase);

public sealed record TransferResolveRequest(bool Accept);

public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);
