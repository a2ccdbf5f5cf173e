using Ixroto.Domain;
using Ixroto.Owner.Android.Pages.Auth;
using Ixroto.Owner.Android.Pages.Pos;

namespace Ixroto.Owner.Android;

public partial class App : Microsoft.Maui.Controls.Application
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>Swap the window root by kind: login / Владелец-Cashier shell / POS.</summary>
    public static void SetRoot(RootKind kind)
    {
        // Any kind other than Login or Pos, including Owner, falls through to the role check, so
        // an ERP-only user never reaches the shell.
        Page page = kind switch
        {
            RootKind.Login => new NavigationPage(new LoginPage()),
            RootKind.Pos => new NavigationPage(new PosPage()),
            // An ERP-only role gets the use-ERP gate instead of the shell
            _ => AppServices.Get<SessionState>().Role == UserRole.ErpOnly
                ? new NavigationPage(new UseErpAppPage())
                : new OwnerShell(),
        };
        SetRootPage(page);
    }

    /// <summary>Set the app's single window root.</summary>
    public static void SetRootPage(Page page)
    {
        // With no application or no window yet, the call does nothing; only the first window is
        // ever replaced.
        if (Current?.Windows.Count > 0) Current.Windows[0].Page = page;
    }

    /// <summary>
    /// The window starts on a blank themed page; OnStart swaps in the real root once the session
    /// token has been read.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState) =>
        new(new ContentPage { BackgroundColor = Theme.Background });

    protected override async void OnStart()
    {
        base.OnStart();
        var session = AppServices.Get<SessionState>();
        // The token must be loaded before the login-or-shell decision below, or a signed-in user
        // would land on login.
        await session.ReadTokenAsync();
        AppServices.Get<ConnectivityService>().EnsureHooked();

        // The scanner bridge hooks its scan flush into the queue when it is created.
        AppServices.Get<ScannerBridge>();
        // Drain anything recorded offline as soon as we're online with a token
        if (!string.IsNullOrWhiteSpace(session.AccessToken))
            AppServices.Get<OfflineQueue>().FlushQueuesAsync(silent: true);

        if (string.IsNullOrWhiteSpace(session.AccessToken))
        {
            SetRoot(RootKind.Login);
        }
        else
        {
            // Warm last-known snapshot instantly (offline-first), refresh in background
            if (session.StoreId != Guid.Empty) AppServices.Get<SnapshotStore>().RefreshAsync();
            SetRoot(session.LastMode == "pos" ? RootKind.Pos : RootKind.Owner);
        }

        // Runs on every start, whichever root was chosen, without being awaited.
        AppServices.Get<AppUpdater>().CheckAsync();
    }
}
