/*
 * Turns a business DTO into a display record with a combined status-and-creation Detail line.
 */
using Ixroto.Application.Billing;

namespace Ixroto.Admin.WinUI;

public sealed record BusinessView(Guid Id, string Name, string OwnerEmail, bool IsSuspended, string Detail)
{
    /// <summary>
    /// Creation time is shown in local time, using the short "g" pattern.
    /// </summary>
    public static BusinessView From(BusinessDto business) => new(
        business.Id,
        business.Name,
        business.OwnerEmail,
        business.IsSuspended,
        $"{(business.IsSuspended ? "заблокирован" : "активен")} · создан {business.CreatedAtUtc.LocalDateTime:g}");
}
