// The owner phone app started on this machine as an Android phone starts it: the host installs
// the main thread and device services, builds the app through MauiProgram.CreateMauiApp(), gives
// the app and its window their (view-less) handlers, then creates App's window and starts it.
// Program.cs runs it once; the tests start one per job.
using Ixroto.Owner.Android;
using Ixroto.Owner.Android.Pages.Auth;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;

namespace Ixroto.Stubs.OwnerHost;

public sealed class PhoneHost
{
    public static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(20);

    private PhoneHost(MainLoop loop, MauiApp mauiApp, Window window, Page? startPage)
    {
        Loop = loop;
        MauiApp = mauiApp;
        Window = window;
        StartPage = startPage;
    }

    public MainLoop Loop { get; }
    public MauiApp MauiApp { get; }
    public Window Window { get; }
    public IServiceProvider Services => MauiApp.Services;

    /// <summary>The page App's window is created with, before the app's start picks the root.</summary>
    public Page? StartPage { get; }

    /// <summary>
    /// Starts the app on the calling thread, which becomes the phone's main thread: its work runs
    /// while <see cref="RunUntil"/> pumps. <paramref name="server"/>, when given, is saved as the
    /// app's server address setting before the start; <paramref name="dataFolder"/> keeps the
    /// phone's preferences, secure storage and files.
    /// </summary>
    public static PhoneHost Start(string? server, string dataFolder)
    {
        var loop = new MainLoop();
        SynchronizationContext.SetSynchronizationContext(loop);
        DispatcherProvider.SetCurrent(loop);
        EssentialsStandIns.Install(dataFolder, loop);

        var mauiApp = MauiProgram.CreateMauiApp();
        var app = mauiApp.Services.GetRequiredService<IApplication>();
        IPlatformApplication.Current = new PhoneApplication(mauiApp.Services, app);
        if (!string.IsNullOrWhiteSpace(server))
            mauiApp.Services.GetRequiredService<SessionState>().ApiUrl = server;

        var context = new MauiContext(mauiApp.Services);
        ((Microsoft.Maui.Controls.Application)app).Handler = new HostHandler<IApplication>(context);
        var window = (Window)app.CreateWindow(new ActivationState(context));
        window.Handler = new HostHandler<IWindow>(context);
        window.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Window.Page) && window.Page is Shell shell) ShowShell(shell);
        };
        var startPage = window.Page;
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        return new PhoneHost(loop, mauiApp, window, startPage);
    }

    /// <summary>
    /// What the platform's shell renderer does when a shell becomes the root or another tab is
    /// chosen: it builds the chosen tab's page from its template and shows it (which makes the
    /// page appear).
    /// </summary>
    private static void ShowShell(Shell shell)
    {
        void Show()
        {
            if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content) content.GetOrCreateContent();
        }

        void OnChosen(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Shell.CurrentItem)) Show();
        }

        shell.PropertyChanged += OnChosen;
        foreach (var item in shell.Items) item.PropertyChanged += OnChosen;
        Show();
    }

    /// <summary>Runs the main thread until <paramref name="done"/> holds; false when the time ran out.</summary>
    public bool RunUntil(Func<bool> done, TimeSpan? timeout = null) => Loop.Run(done, timeout ?? DefaultWait);

    /// <summary>Runs <paramref name="work"/> on the main thread, as a tap's handler runs, until it ends.</summary>
    public void Run(Func<Task> work, TimeSpan? timeout = null)
    {
        Task? task = null;
        Loop.Dispatch(() => task = work());
        if (!RunUntil(() => task is { IsCompleted: true }, timeout)) throw new TimeoutException("The app's work did not end in time.");
        task!.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Types the login and password into the login page the app shows and presses its sign-in
    /// button, then waits for the root the app opens or its refusal. True when the app left the
    /// login page.
    /// </summary>
    public bool SignIn(string login, string password)
    {
        if (CurrentPage is not LoginPage page) throw new InvalidOperationException("The app does not show its login page.");
        Screen.Entry(page, "Email владельца").Text = login;
        Screen.Entry(page, "Пароль").Text = password;
        var root = Window.Page;
        Screen.Click(Screen.Button(page, "Войти в IXROTO"));
        RunUntil(() => Window.Page != root || !Screen.Texts(page).Contains("Входим..."));
        return Window.Page != root;
    }

    /// <summary>
    /// The page the window shows: the top modal page, else the root — the top of its navigation
    /// stack, or the shell's current page.
    /// </summary>
    public Page? CurrentPage =>
        Window.Page?.Navigation.ModalStack is { Count: > 0 } modal ? Visible(modal[^1]) : Visible(Window.Page);

    private static Page? Visible(Page? page) => page switch
    {
        NavigationPage navigation => Visible(navigation.CurrentPage),
        Shell shell => Visible(shell.CurrentPage),
        _ => page,
    };

    /// <summary>What MauiApplication is on Android: the app's services and its Application.</summary>
    private sealed class PhoneApplication(IServiceProvider services, IApplication application) : IPlatformApplication
    {
        public IServiceProvider Services { get; } = services;
        public IApplication Application { get; } = application;
    }
}
