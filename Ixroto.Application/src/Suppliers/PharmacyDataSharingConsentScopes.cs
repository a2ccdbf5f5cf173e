namespace Ixroto.Application.Suppliers;

/// <summary>
/// What a pharmacy agrees to share with a supplier when it sends something: the till asks before a
/// marketplace order leaves with its text (positions and quantities).
/// </summary>
public static class PharmacyDataSharingConsentScopes
{
    public const string MarketplaceOrder = "marketplace-order";
}
