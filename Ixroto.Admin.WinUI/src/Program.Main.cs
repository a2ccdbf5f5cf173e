using Microsoft.UI.Dispatching;

namespace Ixroto.Admin.WinUI;

/// <summary>
/// The start the XAML compiler would generate from an App.xaml, which this program does not have.
/// </summary>
public static class Program
{
    [STAThread]
    private static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Microsoft.UI.Xaml.Application.Start(_ =>
        {
            // As the generated Main does: awaits in the window's handlers resume on the UI thread.
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
