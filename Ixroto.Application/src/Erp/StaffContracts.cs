using Ixroto.Application.Sessions;
using Ixroto.Domain;

namespace Ixroto.Application.Erp;

/// <summary>
/// The users of one store (GET /api/erp/staff).
/// </summary>
public sealed record StoreStaffDto(
    Guid StoreId,
    string StoreName,
    List<UserManagementDto> Staff);

/// <summary>
/// Salary figures are null unless IncludesSalary is true.
/// </summary>
public sealed record StaffRosterDto(
    bool IncludesSalary,
    decimal? TotalMonthlyPayroll,
    List<StaffRosterStoreDto> Stores);

/// <summary>
/// StoreType is the store's kind as text ("pharmacy" or "warehouse").
/// </summary>
public sealed record StaffRosterStoreDto(
    Guid StoreId,
    string StoreName,
    string StoreType,
    decimal? MonthlyPayroll,
    List<EmployeeProfileDto> Staff);

public sealed record EmployeeProfileDto(
    Guid Id,
    Guid StoreId,
    string UserName,
    string DisplayName,
    UserRole Role,
    bool IsActive,
    string? Phone,
    string? Position,
    decimal? Salary,
    string? SalaryCurrency,
    string? WorkSchedule,
    DateOnly? HireDate,
    string? Comment);

/// <summary>
/// The features switched off for one manager.
/// </summary>
public sealed record ManagerFeaturesDto(
    Guid UserId,
    string DisplayName,
    List<string> DisabledFeatures);

public sealed record UpdateManagerFeaturesRequest(List<string> DisabledFeatures);
