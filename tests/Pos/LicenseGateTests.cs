/*
 * Writes a licence file into a fresh temporary folder and runs LicenseGate.TryValidate on it
 * against a fixed clock. Four kinds of bad licence must each fail with their own message. Each
 * test instance owns its folder, and Dispose removes it with its contents.
 */
using System.Text.Json;
using Ixroto.Application.Billing;
using Ixroto.Licensing;

namespace Ixroto.Tests.Pos;

public sealed class LicenseGateTests : IDisposable
{
    /// <summary>
    /// A fixed clock, so the expiry and saved-at comparisons do not depend on when the test runs.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 10, 0, 0, TimeSpan.Zero);
    private readonly string folder = Directory.CreateTempSubdirectory("ixroto-license-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>Writes the licence file as the launcher does (web JSON) and runs the gate on it.</summary>
    private (bool Passed, string Message) Gate(CachedLicense? license)
    {
        // A new file name per call keeps cases apart; when license is null nothing is written, so
        // the gate sees a missing file.
        var path = Path.Combine(folder, $"{Guid.NewGuid():N}.json");
        if (license is not null)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(license, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        }

        var passed = LicenseGate.TryValidate(path, Now, startedByLauncher: false, expectedBusinessId: null, out var message, out _, out _);
        return (passed, message);
    }

    [Fact]
    public void The_till_stays_closed_for_a_missing_expired_back_dated_or_unverifiable_licence()
    {
        // Valid for 30 days, usable offline for 7 and saved an hour before Now; each case below
        // changes one field with `with`.
        var current = new CachedLicense(Guid.NewGuid(), Guid.NewGuid(), "signed-grant", Now.AddDays(30), Now.AddDays(7), Now.AddHours(-1));

        var missing = Gate(null);
        var expired = Gate(current with { ValidUntilUtc = Now.AddDays(-2), OfflineValidUntilUtc = Now.AddDays(-1) });
        // Saved an hour after the clock the gate is given.
        var backDated = Gate(current with { SavedAtUtc = Now.AddHours(1) });
        // Even unchanged, the licence fails because it cannot be verified without the licence
        // server's key.
        var unverifiable = Gate(current);

        Assert.Equal((false, false, false, false), (missing.Passed, expired.Passed, backDated.Passed, unverifiable.Passed));
        Assert.Contains("не найдена", missing.Message);
        Assert.StartsWith("Срок лицензии IXROTO истёк", expired.Message);
        Assert.Contains("сохранена позже текущего времени", backDated.Message);
        Assert.Contains($"{current.BusinessId} не удалось проверить: нет ключа сервера лицензий", unverifiable.Message);
    }
}
