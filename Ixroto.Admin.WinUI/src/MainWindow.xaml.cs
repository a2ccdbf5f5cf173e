/*
 * Partial class for the admin main window that declares its catalog page size, update channel
 * name, fixed lists pairing enum values with Serbian display labels, and the selection and flag
 * fields the window keeps. The lists are read-only and fixed at construction, while the fields
 * below them start as false or null.
 */
using Ixroto.Application.Admin;
using Ixroto.Application.Billing;
using Ixroto.Domain;
using Ixroto.Domain.Billing;
using Ixroto.Domain.Network;
using Microsoft.UI.Xaml;

namespace Ixroto.Admin.WinUI;

public sealed partial class MainWindow : Window
{
    // ---- Catalog paging (50/str) ----
    private const int CatalogPageSize = 50;

    // ---- Updates ----
    private const string AdminUpdateChannel = "admin";
    /// <summary>
    /// Each option pairs an enum value with its Serbian display label; only these two billing
    /// intervals are offered.
    /// </summary>
    private readonly List<EnumOption<BillingInterval>> intervalOptions = new()
    {
        new EnumOption<BillingInterval>(BillingInterval.Month, "Mesečno"),
        new EnumOption<BillingInterval>(BillingInterval.Year, "Godišnje"),
        // new EnumOption<BillingInterval>(BillingInterval.Lifetime, "Doživotna licenca") — BillingInterval has no lifetime member in this version
    };
    /// <summary>
    /// Four promo kinds, each label numbered 1) to 4) in list order. Reordering the entries would
    /// leave the numbers out of step with their positions.
    /// </summary>
    private readonly List<EnumOption<PromoCodeKind>> promoKindOptions = new()
    {
        new EnumOption<PromoCodeKind>(PromoCodeKind.ExtraTrialDays, "1) Trial radnja — probni period"),
        new EnumOption<PromoCodeKind>(PromoCodeKind.FreeAccess, "2) Besplatni dani"),
        new EnumOption<PromoCodeKind>(PromoCodeKind.PercentDiscount, "3) Procenat popusta"),
        new EnumOption<PromoCodeKind>(PromoCodeKind.AmountDiscount, "4) Fiksni iznos popusta (RSD)"),
    };
    /// <summary>
    /// The labels do not match the enum names. Starter shows as "Start" and Enterprise shows as
    /// "Multi", so any label text mapped back to a tier must use this list.
    /// </summary>
    private readonly List<EnumOption<SubscriptionPlanTier>> promoTierOptions = new()
    {
        new EnumOption<SubscriptionPlanTier>(SubscriptionPlanTier.Starter, "Start"),
        new EnumOption<SubscriptionPlanTier>(SubscriptionPlanTier.Business, "Business"),
        new EnumOption<SubscriptionPlanTier>(SubscriptionPlanTier.Enterprise, "Multi"),
    };
    /// <summary>
    /// Five statuses, listed in order from Trial through Canceled.
    /// </summary>
    private readonly List<EnumOption<SubscriptionStatus>> subscriptionStatusOptions = new()
    {
        new EnumOption<SubscriptionStatus>(SubscriptionStatus.Trial, "Probni period"),
        new EnumOption<SubscriptionStatus>(SubscriptionStatus.Active, "Aktivna"),
        new EnumOption<SubscriptionStatus>(SubscriptionStatus.PastDue, "Dugovanje"),
        new EnumOption<SubscriptionStatus>(SubscriptionStatus.Suspended, "Suspendovana"),
        new EnumOption<SubscriptionStatus>(SubscriptionStatus.Canceled, "Otkazana")
    };
    /// <summary>
    /// Only two node kinds are offered, Pharmacy and Branch.
    /// </summary>
    private readonly List<EnumOption<PharmacyNodeKind>> pharmacyKindOptions = new()
    {
        new EnumOption<PharmacyNodeKind>(PharmacyNodeKind.Pharmacy, "Apoteka"),
        new EnumOption<PharmacyNodeKind>(PharmacyNodeKind.Branch, "Prodavnica / corner")
    };
    /// <summary>
    /// Despite the field name, Manager is offered alongside Cashier.
    /// </summary>
    private readonly List<EnumOption<UserRole>> cashierRoleOptions = new()
    {
        new EnumOption<UserRole>(UserRole.Cashier, "Prodajno mesto"),
        new EnumOption<UserRole>(UserRole.Manager, "Menadžer / vlasnik")
    };
    /// <summary>
    /// Uses CatalogStatusOption rather than EnumOption, and puts ServiceItem next to the three
    /// approval states as a peer choice.
    /// </summary>
    private readonly List<CatalogStatusOption> catalogStatusOptions = new()
    {
        new CatalogStatusOption(CatalogCategory.Approved, "Odobreni lekovi"),
        new CatalogStatusOption(CatalogCategory.Pending, "Na odobravanju"),
        new CatalogStatusOption(CatalogCategory.Rejected, "Odbijeni lekovi"),
        new CatalogStatusOption(CatalogCategory.ServiceItem, "Usluge"),
    };
    /// <summary>
    /// Starts false, like the other bool fields here.
    /// </summary>
    private bool catalogInitialized;
    private bool suppressCatalogFilter;
    /// <summary>
    /// Nullable, and null until a business overview is assigned.
    /// </summary>
    private AdminBusinessOverviewDto? selectedOverview;
    private PromoCodeDto? selectedPromo;
    private bool suppressBusinessSelection;
    private bool suppressPharmacySelection;
    private bool suppressStoreSelection;
    /// <summary>
    /// Nullable, and null while no release is held.
    /// </summary>
    private AppReleaseDto? latestAdminRelease;
    private bool updateDownloadInProgress;
}
