using Ixroto.Application.Erp;

namespace Ixroto.Application.Billing;

/// <summary>
/// The signed licence for one business, store and device. OfflineValidUntilUtc bounds how long it
/// may be used without reaching the server.
/// </summary>
public sealed record LicenseResponse(string Token, DateTimeOffset ValidUntilUtc, DateTimeOffset OfflineValidUntilUtc);

public sealed record RegisterBusinessRequest(
    string BusinessName,
    string OwnerName,
    string OwnerEmail,
    string Password,
    string DeviceName,
    string DeviceId = "",
    string? MachineFingerprint = null);

/// <summary>
/// The temporary admin and cashier passwords are shown once; AccessToken signs the owner in.
/// </summary>
public sealed record RegisterBusinessResult(
    Guid BusinessId,
    Guid StoreId,
    string OwnerEmail,
    string AdminUserName,
    string AdminTemporaryPassword,
    string CashierUserName,
    string CashierTemporaryPassword,
    LicenseResponse License,
    string? AccessToken = null);

public sealed record LauncherLoginRequest(
    string Email,
    string Password,
    string DeviceName,
    string DeviceId,
    string MachineFingerprint);

/// <summary>
/// License is null while the subscription does not grant access; Subscription is null when the
/// business has none.
/// </summary>
public sealed record LauncherLoginResult(
    string AccessToken,
    Guid BusinessId,
    Guid StoreId,
    string OwnerName,
    SubscriptionDto? Subscription,
    LicenseResponse? License,
    string Message);

/// <summary>
/// PromoCode may be empty. A promo that makes access free returns the licence; a paid checkout
/// returns the payment page's address.
/// </summary>
public sealed record CheckoutRequest(
    Guid BusinessId,
    Guid PlanId,
    string? PromoCode,
    string SuccessUrl,
    string CancelUrl,
    string DeviceId,
    string DeviceName,
    string MachineFingerprint,
    int AddPharmacySlots = 0);

public sealed record CheckoutResult(string Message, string? CheckoutUrl = null, LicenseResponse? License = null);

/// <summary>
/// StoreId is the store the server settled on for this device (the one asked for, when allowed).
/// </summary>
public sealed record AccountStatusResult(
    BusinessDto Business,
    Guid StoreId,
    SubscriptionDto Subscription,
    LicenseResponse License);

/// <summary>
/// Route "erp" opens the head-office program; any other value opens the POS for StoreId.
/// </summary>
public sealed record LauncherStartContextResult(
    BusinessDto Business,
    Guid StoreId,
    IReadOnlyList<PharmacyDto> Pharmacies,
    LicenseResponse License,
    string Route);
