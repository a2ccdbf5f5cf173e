using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ixroto.App.WinUI;

/// <summary>
/// The pharmacy's IP cameras, kept as JSON on this computer (a device setting, not sent to the
/// server), with their passwords protected for the Windows user (DPAPI). Every change returns the
/// saved list. The snapshot, live and playback addresses follow each brand's URL scheme.
/// </summary>
public static class CameraStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly object Gate = new();

    /// <summary>The brands in the order the camera dialogs list them.</summary>
    public static IReadOnlyList<string> Brands { get; } = [CameraBrands.Hikvision, CameraBrands.Dahua, CameraBrands.Other];

    /// <summary>Where the list is kept: %LOCALAPPDATA%\IXROTO\cameras.json.</summary>
    internal static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO", "cameras.json");

    /// <summary>A missing or unreadable file loads as no cameras: the till works without them.</summary>
    public static List<PharmacyCamera> Load()
    {
        lock (Gate)
        {
            try
            {
                return File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<List<PharmacyCamera>>(File.ReadAllText(FilePath), JsonOptions) ?? []
                    : [];
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                return [];
            }
        }
    }

    public static List<PharmacyCamera> Add(PharmacyCamera camera) => Change(cameras => cameras.Add(camera));

    /// <summary>Replaces the camera with the same Id; an unknown Id is added.</summary>
    public static List<PharmacyCamera> Update(PharmacyCamera camera) => Change(cameras =>
    {
        var index = cameras.FindIndex(c => c.Id == camera.Id);
        if (index < 0)
        {
            cameras.Add(camera);
        }
        else
        {
            cameras[index] = camera;
        }
    });

    public static List<PharmacyCamera> Remove(Guid id) => Change(cameras => cameras.RemoveAll(c => c.Id == id));

    /// <summary>Makes this camera the only one counting visitors.</summary>
    public static List<PharmacyCamera> SetAnalyticsCamera(Guid id) => Change(cameras =>
    {
        for (var i = 0; i < cameras.Count; i++)
        {
            cameras[i] = cameras[i] with { AnalyticsEnabled = cameras[i].Id == id };
        }
    });

    /// <summary>Makes this camera the only one recognising staff faces.</summary>
    public static List<PharmacyCamera> SetFaceTrackingCamera(Guid id) => Change(cameras =>
    {
        for (var i = 0; i < cameras.Count; i++)
        {
            cameras[i] = cameras[i] with { FaceTrackingEnabled = cameras[i].Id == id };
        }
    });

    /// <summary>The password encrypted for the current Windows user, as Base64; "" stays "".</summary>
    public static string ProtectPassword(string password) =>
        string.IsNullOrEmpty(password)
            ? string.Empty
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

    /// <summary>
    /// The plain password; "" when there is none or it can't be read (saved by another Windows
    /// user or damaged), so the camera asks for it again instead of failing.
    /// </summary>
    public static string UnprotectPassword(string? protectedPassword)
    {
        if (string.IsNullOrEmpty(protectedPassword))
        {
            return string.Empty;
        }

        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return string.Empty;
        }
    }

    /// <summary>The saved password of the camera at this host and channel, if there is one.</summary>
    public static bool TryGetStoredPassword(string host, int channel, out string password)
    {
        var camera = Load().FirstOrDefault(c =>
            string.Equals(c.Host.Trim(), host.Trim(), StringComparison.OrdinalIgnoreCase) && Math.Max(1, c.Channel) == Math.Max(1, channel));
        password = camera is null ? string.Empty : UnprotectPassword(camera.ProtectedPassword);
        return password.Length > 0;
    }

    /// <summary>An IP address or a host name, without scheme, path or spaces.</summary>
    public static bool IsValidHost(string host) =>
        !string.IsNullOrWhiteSpace(host) && Uri.CheckHostName(host.Trim()) != UriHostNameType.Unknown;

    public static string BrandLabel(string? brand) => brand switch
    {
        CameraBrands.Hikvision => "Hikvision",
        CameraBrands.Dahua => "Dahua",
        _ => "Другая"
    };

    /// <summary>The brand whose URL scheme a working snapshot address follows.</summary>
    public static string BrandFromSnapshotUrl(string url)
    {
        if (url.Contains("/cgi-bin/snapshot.cgi", StringComparison.OrdinalIgnoreCase))
        {
            return CameraBrands.Dahua;
        }

        return url.Contains("/ISAPI/", StringComparison.OrdinalIgnoreCase)
            || url.Contains("/Streaming/Channels/", StringComparison.OrdinalIgnoreCase)
            || url.Contains("/onvif-http/snapshot", StringComparison.OrdinalIgnoreCase)
            ? CameraBrands.Hikvision
            : CameraBrands.Other;
    }

    public static IEnumerable<string> SnapshotCandidates(PharmacyCamera camera) =>
        SnapshotCandidates(camera.Host, camera.Brand, camera.Channel);

    /// <summary>
    /// Still-image addresses of the brand, most likely first; for another brand, those of both.
    /// A channel below 1 is taken as 1.
    /// </summary>
    public static IEnumerable<string> SnapshotCandidates(string host, string brand, int channel)
    {
        channel = Math.Max(1, channel);
        string[] hikvision =
        [
            $"http://{host}/ISAPI/Streaming/channels/{channel}01/picture",
            $"http://{host}/Streaming/Channels/{channel}01/picture",
            // This ONVIF address has no channel: it always gives the first profile.
            $"http://{host}/onvif-http/snapshot?Profile_1"
        ];
        string[] dahua =
        [
            $"http://{host}/cgi-bin/snapshot.cgi?channel={channel}",
            $"http://{host}/cgi-bin/snapshot.cgi?channel={channel}&subtype=1"
        ];
        return brand switch
        {
            CameraBrands.Hikvision => hikvision,
            CameraBrands.Dahua => dahua,
            _ => [.. hikvision, .. dahua]
        };
    }

    /// <summary>The live RTSP stream (main or sub stream), with the login in the address.</summary>
    public static string BuildRtspUri(PharmacyCamera camera, bool substream)
    {
        var auth = Auth(camera.UserName, UnprotectPassword(camera.ProtectedPassword));
        var channel = Math.Max(1, camera.Channel);
        return camera.Brand switch
        {
            CameraBrands.Hikvision => $"rtsp://{auth}{camera.Host}:{camera.RtspPort}/Streaming/Channels/{channel}0{(substream ? 2 : 1)}",
            CameraBrands.Dahua => $"rtsp://{auth}{camera.Host}:{camera.RtspPort}/cam/realmonitor?channel={channel}&subtype={(substream ? 1 : 0)}",
            // Other brands number their streams differently: the root of the RTSP server.
            _ => $"rtsp://{auth}{camera.Host}:{camera.RtspPort}/"
        };
    }

    /// <summary>
    /// The recorded video between two local times, or null for a brand without RTSP playback.
    /// </summary>
    public static string? BuildPlaybackUri(PharmacyCamera camera, DateTime start, DateTime end)
    {
        var password = UnprotectPassword(camera.ProtectedPassword);
        return camera.Brand switch
        {
            CameraBrands.Hikvision => BuildHikvisionPlaybackUri(camera.Host, camera.RtspPort, camera.Channel, camera.UserName, password, start.ToUniversalTime(), end.ToUniversalTime()),
            CameraBrands.Dahua => BuildDahuaPlaybackUri(camera.Host, camera.RtspPort, camera.Channel, camera.UserName, password, start, end),
            _ => null
        };
    }

    /// <summary>Hikvision takes the range in UTC (the times must already be UTC).</summary>
    public static string BuildHikvisionPlaybackUri(string host, int port, int channel, string user, string password, DateTime startUtc, DateTime endUtc) =>
        $"rtsp://{Auth(user, password)}{host}:{port}/Streaming/tracks/{Math.Max(1, channel)}01?starttime={startUtc:yyyyMMdd'T'HHmmss'Z'}&endtime={endUtc:yyyyMMdd'T'HHmmss'Z'}";

    /// <summary>Dahua takes the range in the camera's local time.</summary>
    public static string BuildDahuaPlaybackUri(string host, int port, int channel, string user, string password, DateTime startLocal, DateTime endLocal) =>
        $"rtsp://{Auth(user, password)}{host}:{port}/cam/playback?channel={Math.Max(1, channel)}&subtype=0&starttime={startLocal:yyyy_MM_dd_HH_mm_ss}&endtime={endLocal:yyyy_MM_dd_HH_mm_ss}";

    /// <summary>"user:password@", escaped: logins and passwords may hold ':' or '@'.</summary>
    private static string Auth(string? user, string? password) =>
        Uri.EscapeDataString(user ?? string.Empty) + ":" + Uri.EscapeDataString(password ?? string.Empty) + "@";

    private static List<PharmacyCamera> Change(Action<List<PharmacyCamera>> change)
    {
        lock (Gate)
        {
            var cameras = Load();
            change(cameras);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(cameras, JsonOptions));
            return cameras;
        }
    }
}
