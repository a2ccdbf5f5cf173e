/*
 * Lists three launcher access outcomes; explicit values make Allowed the enum's default.
 */
namespace Ixroto.Application.Security;

public enum LauncherAccessDecision
{
    Allowed = 0,
    Unauthenticated = 1,
    Forbidden = 2
}
