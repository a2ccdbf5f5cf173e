// The owner phone app started on this machine as an Android phone starts it: the host installs
// the main thread and device services, builds the app through MauiProgram.CreateMauiApp(), gives
// the app and its window their (view-less) handlers, creates App's window and starts it, then
// prints the root page the app chose.
//   dotnet run --project stubs/OwnerHost -- --server http://127.0.0.1:5133 [--data DIR]
// --server (or IXROTO_API_URL) is saved as the app's server address setting; --data is where the
// phone's preferences, secure storage and files are kept (default: ixroto-owner-host in the temp folder).
using Ixroto.Owner.Android;
using Ixroto.Stubs.OwnerHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var server = Option("--server") ?? Environment.GetEnvironmentVariable("IXROTO_API_URL");
var dataFolder = Option("--data") ?? Path.Combine(Path.GetTempPath(), "ixroto-owner-host");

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
var startPage = window.Page;
((IWindow)window).Created();
((IWindow)window).Activated();

var reached = loop.Run(() => window.Page != startPage, TimeSpan.FromSeconds(20));
Console.WriteLine($"Server: {mauiApp.Services.GetRequiredService<SessionState>().ApiUrl}");
Console.WriteLine(reached ? $"Root page: {Describe(window.Page)}" : "Root page: none reached (the app is still on its start page)");
return reached ? 0 : 1;

static string Describe(Page? page) => page switch
{
    null => "none",
    NavigationPage navigation => $"{Describe(navigation.RootPage)} (in a NavigationPage)",
    _ => page.GetType().Name,
};

/// <summary>What MauiApplication is on Android: the app's services and its Application.</summary>
sealed class PhoneApplication(IServiceProvider services, IApplication application) : IPlatformApplication
{
    public IServiceProvider Services { get; } = services;
    public IApplication Application { get; } = application;
}
