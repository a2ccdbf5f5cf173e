using Ixroto.Domain;

namespace Ixroto.Application.Sessions;

public sealed record UserManagementDto(
    Guid Id,
    Guid StoreId,
    string UserName,
    string DisplayName,
    UserRole Role,
    bool IsActive);

/// <summary>
/// The employee profile fields after Role are optional; a plain store user sends only the first
/// five.
/// </summary>
public sealed record CreateStoreUserRequest(
    Guid StoreId,
    string UserName,
    string DisplayName,
    string Password,
    UserRole Role,
    string? Phone = null,
    string? Position = null,
    decimal? Salary = null,
    string? SalaryCurrency = null,
    string? WorkSchedule = null,
    DateOnly? HireDate = null,
    string? Comment = null);

/// <summary>
/// A null NewPassword keeps the current password.
/// </summary>
public sealed record UpdateStoreUserRequest(
    bool IsActive,
    string? NewPassword,
    string? Phone = null,
    string? Position = null,
    decimal? Salary = null,
    string? SalaryCurrency = null,
    string? WorkSchedule = null,
    DateOnly? HireDate = null,
    string? Comment = null);
