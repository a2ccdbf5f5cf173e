/*
 * Immutable records holding five transfer task counts and the inputs to create a task, set a
 * picked quantity, or decline a task.
 */
namespace Ixroto.Owner.Android;

public sealed record TransferTaskBadge(
    int PendingApproval,
    int ToPick,
    int ToMove,
    int InTransit,
    int AwaitingAccept);

/// <summary>
/// Note may be null, and unlike TransferCreateRequest these lines carry no lot.
/// </summary>
public sealed record TransferTaskCreateRequest(
    Guid SourceStoreId,
    Guid DestinationStoreId,
    string? Note,
    List<TransferTaskCreateLine> Lines);

/// <summary>One catalog row in a task create request.</summary>
public sealed record TransferTaskCreateLine(Guid ProductId, decimal QuantityBase);

public sealed record TransferTaskSetPickedRequest(decimal PickedQuantityBase);

public sealed record TransferTaskDeclineRequest(string Reason);
