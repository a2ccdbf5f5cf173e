/*
 * Enumerations for network node kinds, stock locations, transfer states and sync connection state,
 * with aliases sharing existing values.
 */
namespace Ixroto.Domain.Network;

public enum PharmacyNodeKind
{
    Pharmacy,
    CentralWarehouse,
    LocalWarehouse,
    Branch,
    Warehouse = CentralWarehouse,
    Filial = Branch
}

public enum StockLocation
{
    Warehouse,
    SalesFloor,
    Floor = SalesFloor,
    Vitrine = SalesFloor,
    Sales = SalesFloor,
    Store = Warehouse,
    MainStore = Warehouse,
    ReserveStock = Warehouse
}

public enum TransferStatus
{
    Draft,
    Requested,
    Accepted,
    Rejected,
    Cancelled,
    /// <summary>
    /// Completed and Received share Accepted's value, so stored data cannot distinguish these three
    /// states.
    /// </summary>
    Completed = Accepted,
    Received = Accepted,
    Pending = Requested
}

public enum SyncConnectionStatus
{
    Online,
    Offline,
    Warning,
    Blocked
}
