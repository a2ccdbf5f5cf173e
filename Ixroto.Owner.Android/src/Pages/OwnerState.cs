/*
 * Process-wide static fields: a boolean flag and a period string defaulting to "7d".
 */
namespace Ixroto.Owner.Android.Pages;

public static class OwnerState
{
    public static bool ForceNetworkOnce;
    public static string Period = "7d";
}
