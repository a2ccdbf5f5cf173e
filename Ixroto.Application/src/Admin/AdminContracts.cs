using Ixroto.Application.Billing;
using Ixroto.Application.Erp;

namespace Ixroto.Application.Admin;

/// <summary>
/// One business as the admin console shows it (GET /api/admin/businesses/{id}/overview).
/// Subscription and Plan are null while the business has no subscription.
/// </summary>
public sealed record AdminBusinessOverviewDto(
    BusinessDto Business,
    AdminDashboardDto Dashboard,
    List<PharmacyDto> Pharmacies,
    List<SyncHealthDto> SyncHealth,
    List<TransferDto> Transfers,
    SubscriptionDto? Subscription,
    PlanDto? Plan);

/// <summary>
/// UnsyncedPharmacies counts the stores with operations still waiting to sync.
/// </summary>
public sealed record AdminDashboardDto(
    int TotalPharmacies,
    int TotalEmployees,
    int UnsyncedPharmacies,
    decimal Revenue,
    List<string> Notifications);

/// <summary>
/// Website page views and downloads; Daily holds one entry per day of the asked period.
/// </summary>
public sealed record WebStatsDto(
    long TotalPageViews,
    long PageViewsToday,
    long TotalDownloads,
    long DownloadsToday,
    DateTimeOffset? LatestVisitAtUtc,
    DateTimeOffset? LatestDownloadAtUtc,
    List<WebStatsDayDto> Daily);

public sealed record WebStatsDayDto(DateOnly Date, long PageViews, long Downloads);
