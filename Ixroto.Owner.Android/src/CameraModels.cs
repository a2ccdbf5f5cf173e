namespace Ixroto.Owner.Android;

/// <summary>
/// An IP camera of the pharmacy, kept on this phone only (CameraStore). RtspPort is usually 554;
/// Brand is one of the CameraStore brand names.
/// </summary>
public sealed record PharmacyCamera(
    Guid Id,
    string Name,
    string Host,
    int RtspPort,
    string Brand,
    int Channel,
    string? UserName,
    string? Password,
    CameraStatus Status);

public enum CameraStatus
{
    Unknown,
    Unverified,
    Online,
    Offline
}

public enum SnapshotOutcome
{
    Success,
    Unauthorized,
    NotFound,
    HttpError,
    Timeout,
    NetworkError
}

/// <summary>
/// One try at a still frame: the JPEG bytes and the address that gave them, or why it failed
/// (StatusCode 0 when no HTTP answer came).
/// </summary>
public sealed record SnapshotAttempt(byte[]? Bytes, string? WorkingUrl, SnapshotOutcome Outcome, int StatusCode)
{
    public bool Ok => Outcome == SnapshotOutcome.Success && Bytes is { Length: > 0 };
}

public enum VerifyOutcome
{
    Connected,
    WrongPassword,
    NoResponse
}

/// <summary>Result of checking a new camera; Brand is the one that answered.</summary>
public sealed record VerifyResult(VerifyOutcome Outcome, string? Brand);

/// <summary>A camera the desktop till shares through the server for viewing away from the LAN.</summary>
public sealed record CameraRegistryItemDto(Guid CameraId, string Name, string Brand, int Channel);
