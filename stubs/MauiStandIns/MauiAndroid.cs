// Stands in for the Android-only part of .NET MAUI the app's host code names:
// MauiAppCompatActivity, MauiApplication and Platform.CurrentActivity.
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    public class MauiAppCompatActivity : Android.App.Activity
    {
    }

    public abstract class MauiApplication : Android.App.Application
    {
        protected MauiApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership)
            : base(handle, ownership)
        {
        }

        protected abstract MauiApp CreateMauiApp();
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class PlatformExtensions
    {
        extension(Platform)
        {
            /// <summary>No activity is in the foreground here.</summary>
            public static Android.App.Activity? CurrentActivity => null;
        }
    }
}
