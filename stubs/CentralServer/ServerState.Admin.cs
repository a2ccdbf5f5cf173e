// Stand-in for the Ixroto central server, which is not in this repo: the state the admin console's
// routes (AdminRoutes.cs) keep beside the rest — the admin key, promo codes, catalog review and
// each business's suspension and subscription.
using Ixroto.Application.Billing;

namespace Ixroto.Stubs.CentralServer;

public sealed partial class ServerState
{
    /// <summary>The key admin requests must carry (X-IXROTO-ADMIN-KEY); null turns the admin routes off.</summary>
    public string? AdminKey { get; set; }

    public Dictionary<Guid, PromoCodeDto> PromoCodes { get; } = [];

    /// <summary>Review state of each entry of <see cref="Catalog"/>.</summary>
    public Dictionary<Guid, CatalogReview> CatalogReviews { get; } = [];

    public void AddCatalogEntry(CatalogSearchItemDto entry, string status, string source, string? submittedByName)
    {
        Catalog[entry.Id] = entry;
        CatalogReviews[entry.Id] = new CatalogReview(status, source, submittedByName, Now);
    }

    /// <summary>An entry nobody has reviewed counts as pending, so search never finds it.</summary>
    public CatalogReview CatalogReviewOf(Guid entryId) =>
        CatalogReviews.GetValueOrDefault(entryId) ?? new CatalogReview(CatalogReview.Pending, "", null, default);

    public bool IsApprovedCatalogEntry(Guid entryId) => CatalogReviewOf(entryId).Status == CatalogReview.Approved;
}

public sealed partial class Business
{
    /// <summary>A suspended business signs in nowhere until an administrator reactivates it.</summary>
    public bool IsSuspended { get; set; }

    /// <summary>Null until an administrator sets one (or a promo code records trial days).</summary>
    public SubscriptionDto? Subscription { get; set; }

    /// <summary>Promo codes this business has redeemed; each applies once per business.</summary>
    public HashSet<Guid> RedeemedPromoCodes { get; } = [];
}

/// <summary>Status is "approved", "pending" or "rejected"; Source is "admin" or "store".</summary>
public sealed record CatalogReview(string Status, string Source, string? SubmittedByName, DateTimeOffset CreatedAt)
{
    public const string Approved = "approved", Pending = "pending", Rejected = "rejected";
}
