namespace Ixroto.Infrastructure.Http;

/// <summary>
/// Limits the clients keep to on what one request carries.
/// </summary>
public static class HttpFetchConstants
{
    /// <summary>The most lines one order to a supplier may have.</summary>
    public const int MaxTotalCommercialOfferLines = 200;
}
