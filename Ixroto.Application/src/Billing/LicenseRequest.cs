namespace Ixroto.Application.Billing;

/// <summary>
/// Asks the server for the licence of one store on one device (POST /api/launcher/license); the
/// answer is a LicenseResponse.
/// </summary>
public sealed record LicenseRequest(
    Guid BusinessId,
    Guid StoreId,
    string DeviceId,
    string? MachineFingerprint);
