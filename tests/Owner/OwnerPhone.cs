using System.Net.Http.Json;
using System.Text.Json;
using Ixroto.Application;
using Ixroto.Infrastructure.Http;
using Ixroto.Owner.Android;
using Ixroto.Owner.Android.Pages;
using Ixroto.Owner.Android.Pages.Auth;
using Ixroto.Stubs.OwnerHost;
using Ixroto.Tests.CentralServer;
using Microsoft.Maui.Controls;
using RegisterBusinessRequest = Ixroto.Application.Billing.RegisterBusinessRequest;
using RegisterBusinessResult = Ixroto.Application.Billing.RegisterBusinessResult;

namespace Ixroto.Tests.Owner;

/// <summary>The owner app's tests share one stand-in server; each test registers a business of its own.</summary>
[CollectionDefinition(Name)]
public sealed class OwnerAppCollection : ICollectionFixture<CentralServerFixture>
{
    public const string Name = "owner app";
}

/// <summary>A business registered through the launcher's route, and its owner signed in for setup calls.</summary>
public sealed record TestBusiness(RegisterBusinessResult Registered, string OwnerPassword, HttpCentralSyncClient Owner)
{
    public Guid Id => Registered.BusinessId;
    public Guid StoreId => Registered.StoreId;
    public string OwnerEmail => Registered.OwnerEmail;

    public static TestBusiness Register(CentralServerFixture server) => OwnerPhone.Await(async () =>
    {
        var request = new RegisterBusinessRequest("Apteka " + Guid.NewGuid().ToString("N")[..6], "Owner", $"owner-{Guid.NewGuid():N}@mail.test",
            "owner-pass", "tests");
        using var http = new HttpClient { BaseAddress = server.BaseAddress };
        using var response = await http.PostAsJsonAsync("/api/launcher/register", request);
        var registered = JsonSerializer.Deserialize<RegisterBusinessResult>(await response.Content.ReadAsStringAsync(), ApiClient.JsonOptions)!;
        var owner = server.NewClient();
        await owner.LoginErpAsync(new ErpLoginRequest(registered.BusinessId, registered.OwnerEmail, request.Password, "tests"), default);
        return new TestBusiness(registered, request.Password, owner);
    });
}

/// <summary>
/// The owner app on a phone as the example host starts it (PhoneHost), pointed at the stand-in
/// server through its server address setting, with its own data folder. The test's thread is the
/// phone's main thread while the phone is in use; server setup calls go through <see cref="Await"/>.
/// </summary>
public sealed class OwnerPhone : IDisposable
{
    private readonly SynchronizationContext? previous;
    private bool ownsData;

    private OwnerPhone(PhoneHost host, string dataFolder, bool ownsData, SynchronizationContext? previous)
    {
        Host = host;
        DataFolder = dataFolder;
        this.ownsData = ownsData;
        this.previous = previous;
    }

    public PhoneHost Host { get; }
    public string DataFolder { get; }
    public Page? Root => Host.Window.Page;
    public Page Page => Host.CurrentPage ?? throw new InvalidOperationException("The phone shows no page.");
    public SessionState Session => AppServices.Get<SessionState>();

    /// <summary>
    /// Starts the app, on the data of an earlier phone when <paramref name="dataFolder"/> is given
    /// (the same phone started again), and waits for the root its start picks.
    /// </summary>
    public static OwnerPhone Start(CentralServerFixture server, string? dataFolder = null)
    {
        var previous = SynchronizationContext.Current;
        var folder = dataFolder ?? Directory.CreateTempSubdirectory("ixroto-owner-test-").FullName;
        // The period the owner pages share is process state: a newly started app begins on 7 days.
        OwnerState.Period = "7d";
        // The phone's own-address lookup and the desktop discovery stay on this machine.
        ScannerBridge.RouteProbeAddress = "127.0.0.1";
        ScannerBridge.DiscoveryAddress = System.Net.IPAddress.Loopback;
        var phone = new OwnerPhone(PhoneHost.Start(server.BaseAddress.ToString().TrimEnd('/'), folder), folder, dataFolder is null, previous);
        phone.Wait(() => phone.Root != phone.Host.StartPage, "the app's start to pick its root");
        return phone;
    }

    /// <summary>Runs server setup off the phone's main thread and waits for it.</summary>
    public static T Await<T>(Func<Task<T>> work) => Task.Run(work).GetAwaiter().GetResult();

    public void Wait(Func<bool> done, string what) => Assert.True(Host.RunUntil(done), "Timed out waiting for " + what);

    /// <summary>The texts the current page shows.</summary>
    public List<string> Texts => Screen.Texts(Page);

    /// <summary>Signs in on the login page through its own button; the new root or the refusal is then shown.</summary>
    public void SignIn(string login, string password)
    {
        Assert.IsType<LoginPage>(Page);
        Host.SignIn(login, password);
    }

    /// <summary>Waits until an owner section page has loaded from the server.</summary>
    public OwnerSectionPage Loaded<TPage>() where TPage : OwnerSectionPage
    {
        Wait(() => Host.CurrentPage is TPage page && Screen.Texts(page).Contains("Данные обновлены."), typeof(TPage).Name + " to load");
        return (TPage)Page;
    }

    /// <summary>Chooses a tab of the owner shell, as a tap on the tab bar does.</summary>
    public void ChooseTab(string title)
    {
        var tabs = Assert.IsType<OwnerShell>(Root).CurrentItem;
        tabs.CurrentItem = tabs.Items.Single(section => section.Title == title);
    }

    /// <summary>Closes the app and starts it again on the same phone's data.</summary>
    public OwnerPhone Restart(CentralServerFixture server)
    {
        var owns = ownsData;
        ownsData = false;
        Dispose();
        var again = Start(server, DataFolder);
        again.ownsData = owns;
        return again;
    }

    public void Dispose()
    {
        SynchronizationContext.SetSynchronizationContext(previous);
        if (!ownsData) return;
        try { Directory.Delete(DataFolder, recursive: true); }
        catch (IOException) { }
    }
}
