/*
 * Android launcher activity hosting the MAUI app; rotation, density and the other listed
 * configuration changes are handled without recreating the activity.
 */
using Android.App;
using Android.Content.PM;

namespace Ixroto.Owner.Android;

[Activity(
    Theme = "@style/Maui.SplashTheme",
    MainLauncher = true,
    LaunchMode = LaunchMode.SingleTop,
    ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation |
                           ConfigChanges.UiMode | ConfigChanges.ScreenLayout |
                           ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
}
