/*
 * Maps a user management data object into a display record that keeps the raw id, role and active
 * flag beside role and state labels.
 */
namespace Ixroto.Admin.WinUI;

public sealed record UserManagementView(
    Guid Id,
    string UserName,
    string DisplayName,
    Ixroto.Domain.UserRole Role,
    bool IsActive,
    string RoleLabel,
    string StateLabel)
{
    public static UserManagementView From(Ixroto.Application.Sessions.UserManagementDto user) => new(
        user.Id,
        user.UserName,
        user.DisplayName,
        user.Role,
        user.IsActive,
        ViewFormat.UserRole(user.Role),
        user.IsActive ? "Активен" : "Отключен");
}
