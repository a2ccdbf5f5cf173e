/*
 * Immutable request records for registering a business, logging in, uploading pending sales and
 * creating or updating products together with their units.
 */
namespace Ixroto.Owner.Android;

public sealed record RegisterBusinessRequest(
    string BusinessName,
    string OwnerName,
    string OwnerEmail,
    string Password,
    string DeviceName,
    string DeviceId = "");

public sealed record MobileLoginRequest(
    string UserName,
    string Password,
    Guid? StoreId,
    string DeviceName,
    string DeviceId,
    string PreferredMode);

/// <summary>
/// Groups all pending sales for a single store into one request.
/// </summary>
public sealed record MobileSaleBatchRequest(Guid StoreId, IReadOnlyList<PendingMobileSale> Sales);

public sealed record ProductUpsertRequest(
    Guid StoreId,
    Guid? ProductId,
    string NameRu,
    string Barcode,
    string Category,
    decimal Price,
    string UnitName,
    bool? PrescriptionRequired = null,
    bool? IsFavorite = null,
    List<ProductUnitUpsertDto>? Units = null);

public sealed record ProductUnitUpsertDto(
    Guid? Id,
    string Name,
    decimal FactorToBase,
    decimal Price,
    bool IsSellable = true);
