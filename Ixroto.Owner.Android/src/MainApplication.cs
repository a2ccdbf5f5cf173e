/*
 * Android application class that hands startup to MauiProgram.CreateMauiApp, which builds the app
 * and its service container.
 */
using Android.App;
using Android.Runtime;

namespace Ixroto.Owner.Android;

[global::Android.App.Application]
public class MainApplication : MauiApplication
{
    public MainApplication(IntPtr handle, JniHandleOwnership ownership)
        : base(handle, ownership)
    {
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
