using System;

namespace Ixroto.Application.Suppliers;

/// <summary>
/// DTO zewnętrznego odbiorcy (hurtownia, szpital, gabinet).
/// </summary>
public sealed record ExternalRecipientDto(
    Guid Id,
    string Name,
    string Address,
    string Phone,
    string Note,
    bool IsArchived,
    DateTimeOffset CreatedAtUtc);
