namespace Ixroto.Application.Billing;

/// <summary>
/// The licence file %LocalAppData%\IXROTO\ixroto-license.json, written by the launcher and the ERP
/// in web JSON (camelCase); the POS and the ERP read "businessId" and "storeId" from it.
/// </summary>
public sealed record CachedLicense(
    Guid BusinessId,
    Guid StoreId,
    string Token,
    DateTimeOffset ValidUntilUtc,
    DateTimeOffset OfflineValidUntilUtc,
    DateTimeOffset SavedAtUtc);
