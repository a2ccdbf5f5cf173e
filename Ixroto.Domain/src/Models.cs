/*
 * Core enumerations for roles, permissions, sale line types, units, product forms, storage, sync
 * events, stock movement reasons and audit actions. Many members are aliases, so several names map
 * to one stored number.
 */
namespace Ixroto.Domain;

public enum UserRole
{
    Administrator,
    Owner,
    Cashier,
    Manager,
    Warehouse,
    Distributor,
    Admin = Administrator,
    Pharmacist = Cashier,
    /// <summary>
    /// The explicit value 6 restarts numbering after the aliases. Left implicit, it would follow
    /// Pharmacist as 3 and collide with Manager. Courier then takes 7, which Deliverer and Driver
    /// reuse.
    /// </summary>
    ErpOnly = Distributor + 1,
    Courier,
    StoreOwner = Owner,
    StoreAdmin = Administrator,
    CompanyAdministrator = Administrator,
    Operations = Manager,
    IntegrationManager = Manager,
    WarehouseUser = Warehouse,
    Deliverer = Courier,
    WarehouseKeeper = Warehouse,
    Driver = Courier
}

public enum Permission
{
    RunPos,
    ViewInventory,
    ApplyDiscount,
    OwnerWithdrawal,
    ManageInventory,
    ManageSuppliers,
    ManageUsers,
    ViewReports,
    ViewAnalytics,
    ManageTransfers,
    ManageWarehouse,
    ManageBilling,
    Sync,
    RepairDatabase
}

public enum SaleLineKind
{
    Sale,
    OwnerWithdrawal,
    Return,
    /// <summary>
    /// Only three distinct values exist, because every alias below maps to Sale or OwnerWithdrawal.
    /// Code reading the number cannot tell, say, Service from Writeoff.
    /// </summary>
    Owner = OwnerWithdrawal,
    Service = OwnerWithdrawal,
    Sold = Sale,
    Product = Sale,
    Item = Sale,
    Goods = Sale,
    ChargedToIssuedBox = Sale,
    ConsumeForward = OwnerWithdrawal,
    FreeGoods = OwnerWithdrawal,
    Writeoff = OwnerWithdrawal,
    WriteOff = OwnerWithdrawal
}

public enum UnitKind
{
    Box,
    Blister,
    Tablet,
    Bottle,
    Milliliter,
    Piece,
    Ml = Milliliter
}

public enum ProductForm
{
    Tablet,
    Capsule,
    Syrup,
    Injection,
    Ointment,
    Drops,
    Other
}

public enum StorageCondition
{
    RoomTemperature,
    Refrigerated,
    Frozen,
    Controlled,
    Other,
    Room = RoomTemperature
}

public enum SyncEventType
{
    SaleCompleted,
    InventoryMovement,
    AuditEvent,
    InventoryCorrection,
    ReferenceDataChanged,
    VisitorSample,
    VisitorHourlyAdded
}

public enum SyncEventStatus
{
    Pending,
    Synced,
    Failed
}

public enum InventoryMovementReason
{
    Purchase,
    Sale,
    OwnerWithdrawal,
    Return,
    Correction,
    ExpirationLoss,
    SyncReconciliation
}

public enum AuditAction
{
    Login,
    LogoutSync,
    SaleCompleted,
    DiscountApplied,
    OwnerWithdrawal,
    InventoryCorrection,
    ProductMeasurementChanged,
    SupplierChanged,
    PurchaseInvoiceCreated,
    CsvImport,
    DatabaseRepair,
    UserChanged,
    SyncConflict,
    TransferTaskChanged,
    UserUpdated = UserChanged,
    /// <summary>
    /// Set to 14 so numbering continues past TransferTaskChanged (13). After UserUpdated (11), an
    /// implicit value would be 12 and duplicate SyncConflict.
    /// </summary>
    Updated = TransferTaskChanged + 1,
    Created,
    SupplierPaymentAdded,
    SupplierCatalogImported,
    ReturnCreated,
    PurchaseReceived,
    CustomerDebtPaymentAdded
}
