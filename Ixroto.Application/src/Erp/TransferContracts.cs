using Ixroto.Domain.Network;

namespace Ixroto.Application.Erp;

/// <summary>
/// A stock transfer between two stores of the network. Status travels as a number.
/// </summary>
public sealed record TransferDto(
    Guid Id,
    Guid BusinessId,
    Guid SourceStoreId,
    string SourceStoreName,
    Guid DestinationStoreId,
    string DestinationStoreName,
    TransferStatus Status,
    DateTimeOffset RequestedAtUtc,
    Guid RequestedByUserId,
    DateTimeOffset? AcceptedAtUtc,
    Guid? AcceptedByUserId,
    List<TransferLineDto> Lines);

public sealed record TransferLineDto(
    Guid Id,
    Guid ProductId,
    Guid? LotId,
    decimal QuantityBase);

public sealed record CreateTransferRequest(
    Guid SourceStoreId,
    Guid DestinationStoreId,
    List<CreateTransferLineRequest> Lines);

public sealed record CreateTransferLineRequest(
    Guid ProductId,
    Guid? LotId,
    decimal QuantityBase);

/// <summary>
/// True accepts the transfer, false rejects it.
/// </summary>
public sealed record AcceptTransferRequest(bool Accept);

/// <summary>
/// A warehouse transfer task. Status and Origin are text; every step time except creation is null
/// until that step happens.
/// </summary>
public sealed record TransferTaskDto(
    Guid Id,
    Guid? TransferRequestId,
    Guid SourceStoreId, string SourceStoreName,
    Guid DestinationStoreId, string DestinationStoreName,
    string Status, string Origin, string? Note,
    string? CreatedByName, string? ApprovedByName,
    string? DeclineReason, string? PickerName, string? DistributorName,
    Guid? PreparePhotoId, Guid? DeliveryPhotoId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ApprovedAtUtc,
    DateTimeOffset? ReadyAtUtc,
    DateTimeOffset? PickedUpAtUtc,
    DateTimeOffset? DeliveredAtUtc,
    DateTimeOffset? CompletedAtUtc,
    Guid? CreatedByUserId,
    List<TransferTaskLineDto> Lines);

/// <summary>
/// PickedQuantityBase is null until the line is picked.
/// </summary>
public sealed record TransferTaskLineDto(
    Guid Id,
    Guid ProductId, string ProductName,
    decimal QuantityBase,
    decimal? PickedQuantityBase);

/// <summary>
/// Counts of tasks waiting at each stage.
/// </summary>
public sealed record TransferTaskBadgeDto(
    int PendingApproval,
    int ToPick,
    int ToMove,
    int InTransit,
    int AwaitingAccept);

public sealed record CreateTransferTaskRequest(
    Guid SourceStoreId,
    Guid DestinationStoreId,
    string? Note,
    List<CreateTransferTaskLineRequest> Lines);

public sealed record CreateTransferTaskLineRequest(Guid ProductId, decimal QuantityBase);

public sealed record DeclineTransferTaskRequest(string Reason);

public sealed record SetPickedLineRequest(decimal PickedQuantityBase);
