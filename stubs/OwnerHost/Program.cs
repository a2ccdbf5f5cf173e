// The owner phone app started on this machine as an Android phone starts it (PhoneHost), then the
// root page the app chose is printed.
//   dotnet run --project stubs/OwnerHost -- --server http://127.0.0.1:5133 [--data DIR] [--login USER --password PASSWORD]
// --server (or IXROTO_API_URL) is saved as the app's server address setting; --data is where the
// phone's preferences, secure storage and files are kept (default: ixroto-owner-host in the temp
// folder). With --login and --password, when the app shows its login page, they are typed in and
// its sign-in button pressed. When the app shows the owner's home dashboard, its figures are
// printed once it has loaded them from the server.
using Ixroto.Owner.Android;
using Ixroto.Owner.Android.Pages;
using Ixroto.Owner.Android.Pages.Auth;
using Ixroto.Stubs.OwnerHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var server = Option("--server") ?? Environment.GetEnvironmentVariable("IXROTO_API_URL");
var dataFolder = Option("--data") ?? Path.Combine(Path.GetTempPath(), "ixroto-owner-host");
var (login, password) = (Option("--login"), Option("--password"));

var phone = PhoneHost.Start(server, dataFolder);
var reached = phone.RunUntil(() => phone.Window.Page != phone.StartPage);
Console.WriteLine($"Server: {phone.Services.GetRequiredService<SessionState>().ApiUrl}");
Console.WriteLine(reached ? $"Root page: {Describe(phone.Window.Page)}" : "Root page: none reached (the app is still on its start page)");
if (!reached) return 1;

if (login is not null && password is not null && phone.CurrentPage is LoginPage page)
{
    if (!phone.SignIn(login, password))
    {
        Console.WriteLine($"Not signed in: {Screen.Texts(page).LastOrDefault()}");
        return 1;
    }

    Console.WriteLine($"Signed in as {login}: {Describe(phone.Window.Page)}");
}

// The owner shell opens on the home dashboard, which loads from the server.
if (phone.CurrentPage is OwnerSectionPage home)
{
    var loaded = phone.RunUntil(() => Screen.Texts(home).Any(t => t.StartsWith("Данные", StringComparison.Ordinal)
        || t.StartsWith("Нет связи", StringComparison.Ordinal) || t.StartsWith("Требуется", StringComparison.Ordinal)));
    Console.WriteLine($"Showing {home.GetType().Name}: " + string.Join(", ", Screen.Tiles(home).Select(t => $"{t.Key}: {t.Value}")));
    Console.WriteLine("  " + string.Join(" | ", Screen.Texts(home).SkipWhile(t => t != "Срочные сигналы")));
    if (!loaded) return 1;
}

return 0;

static string Describe(Page? page) => page switch
{
    null => "none",
    NavigationPage navigation => $"{Describe(navigation.RootPage)} (in a NavigationPage)",
    _ => page.GetType().Name,
};
