/*
 * Positional records that carry user accounts and device registration; their properties are
 * init-only, and instances compare by value.
 */
namespace Ixroto.Owner.Android;

public sealed record MobileUserDto(
    Guid Id,
    Guid StoreId,
    string UserName,
    string DisplayName,
    Ixroto.Domain.UserRole Role,
    bool IsActive);

public sealed record CreateUserRequest(
    Guid StoreId,
    string UserName,
    string DisplayName,
    string Password,
    Ixroto.Domain.UserRole Role);

/// <summary>
/// NewPassword is nullable, so a request can carry only the active flag and leave the password out.
/// </summary>
public sealed record UpdateUserRequest(bool IsActive, string? NewPassword);

public sealed record RegisterDeviceRequest(
    string DeviceId,
    string? DeviceName,
    string Platform,
    string? FcmToken);
