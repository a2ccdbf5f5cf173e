/*
 * Exercises the launcher's server calls through LauncherApi, which posts web JSON and keeps the
 * owner's token after RegisterAsync. It also uses the local helpers for licence caching, password
 * hashing and release signatures. Registration credentials, owner login, plan choices, manual
 * payments, promo checkout, licence refusal, update checks per channel and update signatures are
 * all covered. Plans and releases are put straight into the shared server state under its lock.
 * Each test registers its own business or picks a random channel, so state left by other tests
 * does not change the results.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Ixroto.Admin.WinUI;
using Ixroto.Application;
using Ixroto.Application.Billing;
using Ixroto.Application.Security;
using Ixroto.Domain.Billing;
using Ixroto.Launcher.WinUI;
using Ixroto.Tests.CentralServer;

namespace Ixroto.Tests.Launcher;

[Collection(CentralServerCollection.Name)]
public class LauncherTests(CentralServerFixture server)
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own LauncherApi and
    /// its own stored token.
    /// </summary>
    private readonly LauncherApi launcher = new(server);

    [Fact]
    public async Task Registered_business_shows_credentials_that_sign_in_while_a_wrong_password_is_refused()
    {
        var (request, registered) = await launcher.RegisterAsync();

        // Both the admin and the cashier temporary passwords from the registration result must
        // open a till session on the new store.
        foreach (var (login, password) in new[]
                 {
                     (registered.AdminUserName, registered.AdminTemporaryPassword),
                     (registered.CashierUserName, registered.CashierTemporaryPassword),
                 })
        {
            var till = server.NewClient();
            await till.LoginAsync(new LoginRequest(login, password, registered.StoreId, "till"), default);
            Assert.True(till.IsAuthenticated);
        }

        // The owner signs in with the registration email and password. The same business and store
        // come back, with a token but no licence.
        var owner = await LauncherApi.ReadAsync<LauncherLoginResult>(await launcher.PostAsync("/api/launcher/login",
            new LauncherLoginRequest(registered.OwnerEmail, request.Password, "PC-1", "device-1", "fp-1")));
        Assert.Equal((registered.BusinessId, registered.StoreId), (owner.BusinessId, owner.StoreId));
        Assert.False(string.IsNullOrEmpty(owner.AccessToken));
        Assert.Null(owner.License);

        // A wrong password gets 401 Unauthorized instead of a login result.
        var wrong = await launcher.PostAsync("/api/launcher/login",
            new LauncherLoginRequest(registered.OwnerEmail, "not-it", "PC-1", "device-1", "fp-1"));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
    }

    [Fact]
    public async Task Plans_load_into_the_launcher_choices()
    {
        var plan = launcher.AddPlan();
        var retired = launcher.AddPlan(isActive: false);

        // The plan list is mapped with PlanChoice.From, the same mapping that fills the launcher's
        // choices.
        var choices = (await LauncherApi.ReadAsync<List<PlanDto>>(await launcher.GetAsync("/api/launcher/plans"))).Select(PlanChoice.From).ToList();

        // The label carries the plan name and its 180 TJS price.
        Assert.Contains(new PlanChoice(plan.Id, $"{plan.Name} — 180 TJS / мес"), choices);
        // An inactive plan is not offered.
        Assert.DoesNotContain(choices, c => c.Id == retired.Id);
    }

    [Fact]
    public async Task Manual_payment_request_is_recorded_as_pending()
    {
        var (_, registered) = await launcher.RegisterAsync();
        var plan = launcher.AddPlan();

        // The request sends no amount; the 180 asserted below comes from the plan.
        var submitted = await LauncherApi.ReadAsync<ManualPaymentSubmitResult>(await launcher.PostAsync("/api/launcher/manual-payment",
            new CreateManualPaymentRequest(registered.BusinessId, plan.Id, "Payer", "+992 900", "transfer 42", AddPharmacySlots: 1)));

        Assert.Equal((ManualPaymentRequestStatus.Pending, 180m, 1), (submitted.Request.Status, submitted.Request.Amount, submitted.Request.AddPharmacySlots));
        // The request stored on the server, read under the state lock, is pending as well.
        lock (server.State) Assert.Equal(ManualPaymentRequestStatus.Pending, server.State.ManualPayments[submitted.Request.Id].Status);
    }

    [Fact]
    public async Task Promo_code_grants_nothing_and_opens_no_payment()
    {
        var (_, registered) = await launcher.RegisterAsync();
        var plan = launcher.AddPlan();

        // A promo code at checkout returns neither a licence nor a payment URL, only a message
        // that names the code.
        var result = await LauncherApi.ReadAsync<CheckoutResult>(await launcher.PostAsync("/api/launcher/checkout", new CheckoutRequest(
            registered.BusinessId, plan.Id, "WELCOME10", "https://launcher.example/payment/success", "https://launcher.example/payment/cancel",
            "device-1", "PC-1", "fp-1")));

        Assert.Null(result.License);
        Assert.Null(result.CheckoutUrl);
        Assert.Contains("WELCOME10", result.Message);
    }

    [Fact]
    public async Task Licence_is_refused_by_status_start_context_and_the_store_licence_request()
    {
        var (_, registered) = await launcher.RegisterAsync();
        // The business, device and fingerprint query shared by the status and start-context
        // routes.
        var query = $"businessId={registered.BusinessId}&deviceId=device-1&fingerprint=fp-1";

        var answers = new[]
        {
            await launcher.GetAsync($"/api/launcher/status?{query}&storeId={registered.StoreId}"),
            await launcher.GetAsync($"/api/launcher/start-context?{query}"),
            await launcher.PostAsync("/api/launcher/license", new LicenseRequest(registered.BusinessId, registered.StoreId, "device-1", null)),
        };

        // A 4xx, so the launcher shows the message and does not take its offline grace (5xx).
        Assert.All(answers, a => Assert.Equal(HttpStatusCode.PaymentRequired, a.StatusCode));
        // The start-context body carries the refusal text that the launcher shows.
        Assert.Contains("licence is refused", await answers[1].Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Licence_file_keeps_what_register_returned_which_is_not_usable()
    {
        var (_, registered) = await launcher.RegisterAsync();
        // A unique temporary file per run keeps this cache apart from any other, and the finally
        // block deletes it.
        var cache = new LicenseCache(Path.Combine(Path.GetTempPath(), $"ixroto-license-{Guid.NewGuid():N}.json"));
        var license = registered.License;
        var saved = new CachedLicense(registered.BusinessId, registered.StoreId, license.Token, license.ValidUntilUtc, license.OfflineValidUntilUtc, DateTimeOffset.UtcNow);

        try
        {
            cache.Save(saved);
            // Loading returns a record equal to the saved one, and the file stores web-style
            // camelCase names such as storeId.
            Assert.Equal(saved, cache.Load());
            using var file = JsonDocument.Parse(File.ReadAllText(cache.FilePath));
            Assert.Equal(registered.StoreId, file.RootElement.GetProperty("storeId").GetGuid());
        }
        finally
        {
            File.Delete(cache.FilePath);
        }

        // Nothing to open with: no token, and past both the launcher's expiry and its 5-day offline grace.
        Assert.Empty(license.Token);
        Assert.True(license.ValidUntilUtc.AddDays(5) < DateTimeOffset.UtcNow && license.OfflineValidUntilUtc.AddDays(5) < DateTimeOffset.UtcNow);
    }

    [Fact]
    public void Launcher_settings_password_hash_verifies_only_its_own_password()
    {
        // Verify accepts only the password that made the hash; a different password, and the plain
        // password used in place of the hash, are both rejected.
        var hash = PasswordHasher.Hash("new-launcher-pass");

        Assert.True(PasswordHasher.Verify("new-launcher-pass", hash));
        Assert.False(PasswordHasher.Verify("admin123", hash));
        Assert.False(PasswordHasher.Verify("new-launcher-pass", "new-launcher-pass"));
    }

    [Fact]
    public async Task Update_check_finds_none_until_a_release_is_published_on_its_channel()
    {
        // A random channel has no release on the shared server, so the first check gets 404.
        var channel = "test-" + Guid.NewGuid().ToString("N")[..6];

        var none = await launcher.GetAsync($"/api/launcher/releases/latest?channel={channel}");
        Assert.Equal(HttpStatusCode.NotFound, none.StatusCode);

        var release = new AppReleaseDto(Guid.NewGuid(), "2.0.0", channel, "http://127.0.0.1/pkg.zip", "00", null, false, DateTimeOffset.UtcNow);
        // The release is added straight to the server state under its lock, and the latest release
        // for the channel then comes back equal to it.
        lock (server.State) server.State.Releases.Add(release);
        Assert.Equal(release, await LauncherApi.ReadAsync<AppReleaseDto>(await launcher.GetAsync($"/api/launcher/releases/latest?channel={channel}")));
    }

    [Fact]
    public void Unsigned_or_foreign_signed_update_package_is_refused()
    {
        // A SHA-256 digest is signed with a freshly made P-256 key, encoded as a DER sequence in
        // Base64, so it stands for a signature by a key other than the release key.
        var digest = SHA256.HashData("update package"u8);
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var foreign = Convert.ToBase64String(otherKey.SignHash(digest, DSASignatureFormat.Rfc3279DerSequence));

        // An empty signature and a valid signature from the wrong key are both refused.
        Assert.False(ReleaseSignatureVerifier.Verify(digest, ""));
        Assert.False(ReleaseSignatureVerifier.Verify(digest, foreign));
    }
}
