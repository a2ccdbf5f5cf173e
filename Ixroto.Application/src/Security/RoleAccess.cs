using Ixroto.Domain;
using Ixroto.Domain.Security;

namespace Ixroto.Application.Security;

/// <summary>
/// Role checks of the till that go beyond one permission.
/// </summary>
public static class RoleAccess
{
    /// <summary>
    /// A customer return puts stock back through a receipt, so the roles that run the POS may do it
    /// (a direct stock edit needs ManageInventory instead).
    /// </summary>
    public static bool CanChangeInventoryThroughTransaction(UserRole role) => role.Can(Permission.RunPos);
}
