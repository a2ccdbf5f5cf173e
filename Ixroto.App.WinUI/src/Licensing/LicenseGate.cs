using System.Text.Json;
using Ixroto.Application.Billing;

namespace Ixroto.Licensing;

/// <summary>
/// The till's licence check, made before the main window opens. It reads the licence file the
/// launcher writes (%LocalAppData%\IXROTO\ixroto-license.json, a CachedLicense in web JSON) and
/// applies the launcher's rules to it:
/// - a licence is usable while both ValidUntilUtc and OfflineValidUntilUtc are in the future;
/// - when the launcher starts the till in its offline fallback (it passes IXROTO_REQUIRE_LICENSE=true
///   to the programs it starts), a licence one of whose dates has passed is accepted for
///   OfflineLicenseGrace after the earlier date, never past the later one; that end is the grace
///   date the main window shows;
/// - a licence both of whose dates have passed is refused, and so is a missing, unreadable or
///   incomplete file, one saved in the future (the clock was turned back), and one of another
///   business than IXROTO_BUSINESS_ID names.
/// A licence that passes these rules must still carry a token that verifies: the token is the
/// licence server's signed grant, and the key that checks it is not part of this repository, so no
/// token verifies here and the till stays behind this gate.
/// </summary>
public static class LicenseGate
{
    private static readonly TimeSpan OfflineLicenseGrace = TimeSpan.FromDays(5);
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string LicensePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO", "ixroto-license.json");

    /// <summary>
    /// Always true: the till needs a licence however it was started. IXROTO_REQUIRE_LICENSE, which
    /// the launcher sets, does not switch the check off; it only tells that the launcher started
    /// the till (see TryValidate).
    /// </summary>
    public static bool IsRequired => true;

    private static bool StartedByLauncher =>
        string.Equals(Environment.GetEnvironmentVariable("IXROTO_REQUIRE_LICENSE"), "true", StringComparison.OrdinalIgnoreCase);

    public static bool TryValidate(out string message, out CachedLicense? license, out DateTimeOffset? graceUntilUtc) =>
        TryValidate(LicensePath, DateTimeOffset.UtcNow, StartedByLauncher, Environment.GetEnvironmentVariable("IXROTO_BUSINESS_ID"),
            out message, out license, out graceUntilUtc);

    /// <summary>
    /// The rules above for a given file, time and start. graceUntilUtc is set only when the licence
    /// passes in the offline grace.
    /// </summary>
    public static bool TryValidate(
        string licensePath,
        DateTimeOffset nowUtc,
        bool startedByLauncher,
        string? expectedBusinessId,
        out string message,
        out CachedLicense? license,
        out DateTimeOffset? graceUntilUtc)
    {
        graceUntilUtc = null;
        license = Read(licensePath);
        if (license is null)
        {
            message = "Лицензия IXROTO не найдена на этом компьютере. Войдите в IXROTO Launcher и активируйте доступ.";
            return false;
        }

        if (license.BusinessId == Guid.Empty || license.StoreId == Guid.Empty || string.IsNullOrWhiteSpace(license.Token))
        {
            message = "Файл лицензии IXROTO неполный. Войдите в IXROTO Launcher заново.";
            return false;
        }

        if (Guid.TryParse(expectedBusinessId, out var businessId) && businessId != license.BusinessId)
        {
            message = "Лицензия на этом компьютере выдана другому бизнесу. Войдите в IXROTO Launcher под своим аккаунтом.";
            return false;
        }

        if (license.SavedAtUtc > nowUtc + ClockSkew)
        {
            message = "Лицензия сохранена позже текущего времени компьютера. Проверьте дату и время Windows.";
            return false;
        }

        var earlier = license.ValidUntilUtc <= license.OfflineValidUntilUtc ? license.ValidUntilUtc : license.OfflineValidUntilUtc;
        var later = license.ValidUntilUtc <= license.OfflineValidUntilUtc ? license.OfflineValidUntilUtc : license.ValidUntilUtc;
        if (nowUtc <= earlier)
        {
            message = $"Лицензия действует до {earlier.LocalDateTime:g}.";
            return VerifyToken(license, ref message);
        }

        var graceEnd = earlier + OfflineLicenseGrace < later ? earlier + OfflineLicenseGrace : later;
        if (startedByLauncher && nowUtc <= graceEnd)
        {
            graceUntilUtc = graceEnd;
            message = $"Нет связи с сервером лицензий: IXROTO работает автономно до {graceEnd.LocalDateTime:g}.";
            return VerifyToken(license, ref message);
        }

        message = $"Срок лицензии IXROTO истёк {earlier.LocalDateTime:g}. Откройте IXROTO Launcher, чтобы продлить доступ.";
        return false;
    }

    /// <summary>
    /// Checks the token's signature with the licence server's key. That key is not in this
    /// repository, so the check refuses every token: a licence file alone never opens the till.
    /// </summary>
    private static bool VerifyToken(CachedLicense license, ref string message)
    {
        message = $"Лицензию IXROTO для бизнеса {license.BusinessId} не удалось проверить: нет ключа сервера лицензий. Откройте IXROTO Launcher.";
        return false;
    }

    private static CachedLicense? Read(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<CachedLicense>(File.ReadAllText(path), JsonOptions) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }
}
