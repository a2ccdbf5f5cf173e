namespace Ixroto.App.WinUI;

/// <summary>
/// An IP camera of the pharmacy, kept on this computer (CameraStore). RtspPort is usually 554;
/// Brand is one of CameraBrands; ProtectedPassword is the password as CameraStore.ProtectPassword
/// gives it. At most one camera counts visitors (AnalyticsEnabled) and one recognises staff faces
/// (FaceTrackingEnabled); RemoteEnabled lets the owner watch it away from the pharmacy.
/// </summary>
public sealed record PharmacyCamera(
    Guid Id,
    string Name,
    string Host,
    int RtspPort,
    string Brand,
    int Channel,
    string UserName,
    string ProtectedPassword,
    bool RemoteEnabled,
    bool AnalyticsEnabled,
    bool FaceTrackingEnabled);

/// <summary>The brand names stored in PharmacyCamera.Brand.</summary>
public static class CameraBrands
{
    public const string Hikvision = "Hikvision";
    public const string Dahua = "Dahua";
    public const string Other = "Other";
}

/// <summary>The connection state a camera tile shows.</summary>
public enum CameraConnState
{
    Connecting,
    Online,
    Error
}

/// <summary>Whether a camera's frames are being read for recording and face tracking.</summary>
public enum CameraRecordingStatus
{
    Stopped,
    Running
}

/// <summary>How one snapshot request ended.</summary>
public enum FetchOutcome
{
    Success,
    Unauthorized,
    NotFound,
    HttpError,
    Timeout,
    Other,
    Ok = Success,
    Image = Success
}
