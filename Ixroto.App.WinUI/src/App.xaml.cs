/*
 * Starts the WinUI app and sends unhandled WinUI, app-domain and unobserved task exceptions to a
 * size-capped log file under local app data. On launch, if a license check is required and fails,
 * a blocking window shows the message and is handed a callback that later opens the main window.
 * Otherwise the main window opens with any granted grace deadline. A launch error is logged and
 * shown in the same blocking window.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Ixroto.Licensing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace Ixroto.App.WinUI;

internal static class StartupLog
{
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IXROTO",
        "ixroto-app-crash.log");

    /// <summary>
    /// Once the file exceeds this 5 MiB limit, the next write first halves it.
    /// </summary>
    private const long MaxLogBytes = 5 * 1024 * 1024;

    public static void Write(string message)
    {
        // Any logging failure is swallowed, so writing from the exception handlers cannot throw
        // again.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            TruncateIfOversized();
            File.AppendAllText(LogPath, $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    private static void TruncateIfOversized()
    {
        try
        {
            var info = new FileInfo(LogPath);
            if (!info.Exists || info.Length <= MaxLogBytes)
            {
                return;
            }

            var existing = File.ReadAllText(LogPath);
            // Keeps the second half of the text. For example, a 6 MiB log keeps about 3 MiB.
            var keep = existing.Substring(existing.Length / 2);
            var nextLine = keep.IndexOf('\n');
            // Drops the partial line at the cut so the file starts on a whole line. If there is no
            // later newline, the half is kept as it is.
            if (nextLine >= 0 && nextLine + 1 < keep.Length)
            {
                keep = keep.Substring(nextLine + 1);
            }

            File.WriteAllText(LogPath, keep);
        }
        catch
        {
        }
    }
}

public partial class App : Microsoft.UI.Xaml.Application, IXamlMetadataProvider
{
    private Window? window;

    public App()
    {
        InitializeComponent();
        UnhandledException += (_, e) =>
        {
            StartupLog.Write($"Unhandled WinUI exception: {e.Exception}");
            // Marking the exception handled keeps the app running after the error is logged.
            e.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            StartupLog.Write($"Unhandled domain exception: {e.ExceptionObject}");
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            StartupLog.Write($"Unobserved task exception: {e.Exception}");
            e.SetObserved();
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            DateTimeOffset? graceUntil = null;
            if (LicenseGate.IsRequired)
            {
                // When validation fails, the blocking window's callback is the parameterless
                // overload, so the main window it opens gets no grace deadline.
                if (!LicenseGate.TryValidate(out var message, out _, out var grantedGraceUntil))
                {
                    window = LicenseBlockedWindow.Create(message, OpenMainWindow);
                    window.Activate();
                    return;
                }
                graceUntil = grantedGraceUntil;
            }
            OpenMainWindow(graceUntil);
        }
        catch (Exception ex)
        {
            StartupLog.Write($"Launch failed: {ex}");
            window = LicenseBlockedWindow.Create("IXROTO launch failed: " + ex.Message, OpenMainWindow);
            window.Activate();
        }
    }

    private void OpenMainWindow()
    {
        OpenMainWindow(null);
    }

    private void OpenMainWindow(DateTimeOffset? licenseGraceUntilUtc)
    {
        // The new window is activated before the old one closes, so there is always a window open
        // during the swap.
        var previous = window;
        window = new MainWindow(licenseGraceUntilUtc);
        window.Activate();
        previous?.Close();
    }
}
