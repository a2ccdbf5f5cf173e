/*
 * Data contracts for the owner mobile app: the result of registering a business, license details,
 * and the login response with its business, user and reference-data snapshot. They hold no logic;
 * initializers keep most strings and nested objects non-null when left unassigned.
 */
using System;
using System.Collections.Generic;
using Ixroto.Domain;
using Ixroto.Domain.Network;

namespace Ixroto.Owner.Android;

/// <summary>
/// Credentials come as two user-name and temporary-password pairs, one for an admin and one for a
/// cashier.
/// </summary>
public sealed record RegisterBusinessResult(
    Guid BusinessId,
    Guid StoreId,
    string OwnerEmail,
    string AdminUserName,
    string AdminTemporaryPassword,
    string CashierUserName,
    string CashierTemporaryPassword,
    LicenseInfo License);

/// <summary>
/// Carries two separate expiry instants, each with its offset.
/// </summary>
public sealed record LicenseInfo(string Token, DateTimeOffset ValidUntilUtc, DateTimeOffset OfflineValidUntilUtc);

public sealed class MobileLoginResponse
{
    public string AccessToken { get; set; } = string.Empty;
    public BusinessInfo Business { get; set; } = new();
    public Guid StoreId { get; set; }
    public string StoreName { get; set; } = string.Empty;
    public UserInfo User { get; set; } = new();
    public UserRole Role { get; set; }
    /// <summary>
    /// Has no initializer, so it stays null until assigned, unlike the other collections here.
    /// </summary>
    public List<string> DisabledFeatures { get; set; }
    public string Mode { get; set; } = "Owner";
    public ReferenceSnapshot Snapshot { get; set; } = new();
}

public sealed class BusinessInfo
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

public sealed class UserInfo
{
    public Guid Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public Guid StoreId { get; set; }
    public UserRole Role { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>
/// Every list starts empty, so a default snapshot enumerates as empty rather than null.
/// </summary>
public sealed class ReferenceSnapshot
{
    public List<ProductDto> Products { get; set; } = new();
    public List<SupplierDto> Suppliers { get; set; } = new();
    public List<SupplierItemDto> SupplierItems { get; set; } = new();
    public List<LotDto> Lots { get; set; } = new();
    public List<Ixroto.Domain.Network.StockTransfer> StockTransfers { get; set; } = new();
}

public sealed record MoneyDto(decimal Amount, string Currency);
public sealed record SupplierDto(Guid Id, Guid StoreId, string Name, string? Phone, string? ContactPerson);
public sealed record SupplierItemDto(Guid Id, Guid StoreId, Guid SupplierId, Guid ProductId, string ProductNameRu, MoneyDto PurchasePrice, bool IsActive);
