/*
 * Maps each user role to a fixed permission set and answers permission checks as extension methods
 * on UserRole. Can looks the role up in one static table, and Demand turns a false answer from Can
 * into a domain exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixroto.Domain.Security;

public static class RolePolicy
{
    /// <summary>
    /// Administrator receives every Permission value through Enum.GetValues, so enum members added
    /// later reach it automatically; each other role lists its permissions explicitly.
    /// </summary>
    private static readonly IReadOnlyDictionary<UserRole, Permission[]> Permissions = new Dictionary<UserRole,Permission[]>{[UserRole.Administrator]=Enum.GetValues<Permission>(),[UserRole.Owner]=new[]{Permission.RunPos,Permission.ViewInventory,Permission.ApplyDiscount,Permission.OwnerWithdrawal,Permission.ManageInventory,Permission.ManageSuppliers,Permission.ViewReports,Permission.ViewAnalytics,Permission.ManageTransfers,Permission.ManageWarehouse,Permission.ManageBilling,Permission.Sync},[UserRole.Manager]=new[]{Permission.RunPos,Permission.ViewInventory,Permission.ManageSuppliers,Permission.ViewReports,Permission.ViewAnalytics,Permission.Sync},[UserRole.Warehouse]=new[]{Permission.ViewInventory,Permission.ManageInventory,Permission.ManageSuppliers,Permission.ManageTransfers,Permission.ManageWarehouse,Permission.Sync},[UserRole.Cashier]=new[]{Permission.RunPos,Permission.ViewInventory,Permission.ApplyDiscount,Permission.OwnerWithdrawal,Permission.Sync},[UserRole.Distributor]=new[]{Permission.ViewInventory,Permission.ManageTransfers,Permission.Sync}};
    /// <summary>
    /// A role absent from the table makes the indexer throw KeyNotFoundException instead of
    /// returning false.
    /// </summary>
    public static bool Can(this UserRole role, Permission permission) => Permissions[role].Contains(permission);
    /// <summary>
    /// Throws IxrotoDomainException naming both role and permission when Can is false.
    /// </summary>
    public static void Demand(this UserRole role, Permission permission) { if (!role.Can(permission)) throw new IxrotoDomainException($"{role} cannot perform {permission}."); }
}
