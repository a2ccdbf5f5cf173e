namespace Ixroto.Admin.WinUI;

/// <summary>
/// Catalog status filter values, as the server's "status" query takes them.
/// </summary>
internal static class CatalogCategory
{
    public const string Approved = "approved";
    public const string Pending = "pending";
    public const string Rejected = "rejected";
    public const string ServiceItem = "service";
}
