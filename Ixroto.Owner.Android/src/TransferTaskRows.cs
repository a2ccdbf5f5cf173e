/*
 * Two immutable records describe a transfer task between a source and a destination store together
 * with its product lines, which the task row holds as a list; optional ids, names and timestamps
 * are nullable.
 */
namespace Ixroto.Owner.Android;

public sealed record TransferTaskRow(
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
    List<TransferTaskLineRow> Lines);

/// <summary>
/// A line can hold its base quantity while its picked quantity stays null.
/// </summary>
public sealed record TransferTaskLineRow(
    Guid Id,
    Guid ProductId, string ProductName,
    decimal QuantityBase,
    decimal? PickedQuantityBase);
