/*
 * Installs exception logging for the XAML dispatcher, the app domain and unobserved tasks, then
 * creates and activates the main window at launch.
 */
using Microsoft.UI.Xaml;

namespace Ixroto.Erp.WinUI;

public partial class App : Microsoft.UI.Xaml.Application
{
    private Window? window;

    public App()
    {
        InitializeComponent();

        UnhandledException += (_, e) =>
        {
            ErpStartupLog.Write($"Unhandled WinUI exception: {e.Exception}");
            // Marking it handled keeps the app running; before OnLaunched sets window, the cast
            // yields null and no report is shown.
            e.Handled = true;
            try
            {
                (window as MainWindow)?.ReportNonFatalError(e.Message);
            }
            catch
            {
                // Best-effort UI recovery after an already caught exception.
            }
        };

        // Domain exceptions are only logged; unlike the XAML hook, nothing here marks them
        // handled.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            ErpStartupLog.Write($"Unhandled domain exception: {e.ExceptionObject}");
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            ErpStartupLog.Write($"Unobserved task exception: {e.Exception}");
            e.SetObserved();
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        window = new MainWindow();
        window.Activate();
    }
}
