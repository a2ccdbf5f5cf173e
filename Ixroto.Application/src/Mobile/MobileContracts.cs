using Ixroto.Application.Sessions;

namespace Ixroto.Application.Mobile;

/// <summary>
/// Answer of POST /api/mobile/users: the created employee.
/// </summary>
public sealed record MobileCreateUserResult(UserManagementDto User);

/// <summary>
/// One camera of a store as the server lists it for remote viewing.
/// </summary>
public sealed record CameraRegistryEntry(
    Guid CameraId,
    string Name,
    string Brand,
    int Channel);

public sealed record CameraRegistryRequest(
    Guid StoreId,
    IReadOnlyList<CameraRegistryEntry> Cameras);
