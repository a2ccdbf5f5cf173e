using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;

namespace Ixroto.Owner.Android;

/// <summary>
/// Resolves the app's services from the container MauiProgram built; pages are created with
/// <c>new</c> and pull what they need from here. The platform host (MauiApplication on Android)
/// publishes that container as <see cref="IPlatformApplication.Current"/>.
/// </summary>
public static class AppServices
{
    /// <summary>
    /// Registered singletons come back as the one shared instance; a type that was never
    /// registered is built from the container's services on each call.
    /// </summary>
    public static T Get<T>() where T : notnull
    {
        var services = IPlatformApplication.Current?.Services
            ?? throw new InvalidOperationException("The app's services are not built yet.");
        return ActivatorUtilities.GetServiceOrCreateInstance<T>(services);
    }
}
