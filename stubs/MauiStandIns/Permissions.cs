// Stands in for the phone's permission prompt. MAUI's Permissions has no implementation on plain
// net10.0 (its RequestAsync throws), and it has no seam to install one. This type is in the app's
// namespace, so the app's files, which write Permissions.RequestAsync<Permissions.Camera>(), find
// it before Microsoft.Maui.ApplicationModel.Permissions on this build only (the stand-ins are not
// referenced by the Android build). The user allows what is asked.
using Microsoft.Maui.ApplicationModel;

namespace Ixroto.Owner.Android;

public static class Permissions
{
    public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() =>
        Task.FromResult(PermissionStatus.Granted);

    public abstract class BasePermission
    {
    }

    public sealed class Camera : BasePermission
    {
    }
}
