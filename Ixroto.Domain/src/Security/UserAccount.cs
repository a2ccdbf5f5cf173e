namespace Ixroto.Domain.Security;

/// <summary>
/// A till user of one store (a row of the local users table). PasswordHash is PasswordHasher's
/// format.
/// </summary>
public sealed record UserAccount(
    Guid Id,
    Guid StoreId,
    string UserName,
    string DisplayName,
    UserRole Role,
    bool IsActive,
    string PasswordHash);

/// <summary>
/// The sections of the till a role may open.
/// </summary>
public enum AppModule
{
    Products,
    Sales,
    Pos,
    Purchases,
    Inventory,
    Suppliers,
    Staff,
    Analytics,
    Erp,
    Settings
}
