/*
 * Builds the main tabbed shell that App.SetRoot shows for the owner root when the role is not
 * ERP-only. A static constructor registers named push routes for the secondary and ERP screens
 * once per process. Each instance styles the app bar and tab bar, adds five bottom tabs whose
 * pages are created on demand from factories, and starts the unread-chat poller.
 */
using Ixroto.Owner.Android.Pages.Chat;
using Ixroto.Owner.Android.Pages.Erp;
using Ixroto.Owner.Android.Pages.Finance;
using Ixroto.Owner.Android.Pages.Home;
using Ixroto.Owner.Android.Pages.Inventory;
using Ixroto.Owner.Android.Pages.More;
using Ixroto.Owner.Android.Pages.Sales;

namespace Ixroto.Owner.Android;

/// <summary>Main Владелец/Cashier shell — five bottom tabs (Главная/Продажи/Склад/Финансы/Ещё).</summary>
public sealed class OwnerShell : Shell
{
    // Default (unselected) tab color — slate-400
    private static readonly Color TabUnselected = Color.FromArgb("#94A3B8");

    /// <summary>
    /// Runs once before the first OwnerShell is built, so rebuilding the shell on each root switch
    /// does not register these routes again; each name is what Shell navigation must be given to
    /// push that page.
    /// </summary>
    static OwnerShell()
    {
        // Push routes for the extra screens (no tab bar shown on pushed pages)
        Routing.RegisterRoute("staff", typeof(StaffPage));
        Routing.RegisterRoute("manage", typeof(ManagePage));
        Routing.RegisterRoute("products", typeof(ProductsPage));
        Routing.RegisterRoute("stores", typeof(StoresPage));
        Routing.RegisterRoute("settings", typeof(SettingsPage));
        Routing.RegisterRoute("tariff", typeof(TariffPage));
        Routing.RegisterRoute("specialops", typeof(SpecialOpsPage));
        Routing.RegisterRoute("suppliers", typeof(SuppliersPage));
        Routing.RegisterRoute("goodsreceipt", typeof(GoodsReceiptPage));
        Routing.RegisterRoute("import", typeof(ImportPage));
        Routing.RegisterRoute("correction", typeof(CorrectionPage));
        Routing.RegisterRoute("receipts", typeof(ReceiptsPage));
        Routing.RegisterRoute("transfers", typeof(TransfersPage));
        Routing.RegisterRoute("stock", typeof(StockPage));
        Routing.RegisterRoute("enterstock", typeof(StockIntakePage));
        Routing.RegisterRoute("movements", typeof(MovementsPage));
        Routing.RegisterRoute("cameras", typeof(CamerasPage));
        Routing.RegisterRoute("advisor", typeof(AdvisorPage));
        // ERP phone screens
        Routing.RegisterRoute("erpdashboard", typeof(ErpDashboardPage));
        Routing.RegisterRoute("erpreplenishment", typeof(ReplenishmentPage));
        Routing.RegisterRoute("erpstocksearch", typeof(StockSearchPage));
        Routing.RegisterRoute("erppricepush", typeof(PricePushPage));
        // Live chat: thread list and messages of a thread
        Routing.RegisterRoute("chatthreads", typeof(ChatThreadsPage));
        Routing.RegisterRoute("chatmessages", typeof(ChatMessagesPage));
    }

    /// <summary>
    /// App.SetRoot builds a new shell on every switch to the owner root, so this constructor,
    /// including the poller start below, runs each time.
    /// </summary>
    public OwnerShell()
    {
        // No flyout toggle — navigation is via the bottom tabs
        FlyoutBehavior = FlyoutBehavior.Disabled;

        // White app bar/tab bar with slate text and primary-color accents
        SetTabBarBackgroundColor(this, Colors.White);
        SetTabBarTitleColor(this, Theme.Primary);
        SetTabBarForegroundColor(this, Theme.Primary);
        // Selected tabs take Theme.Primary through the title and foreground colors; this sets only
        // the tint of the unselected ones.
        SetTabBarUnselectedColor(this, TabUnselected);
        SetBackgroundColor(this, Colors.White);
        SetTitleColor(this, Theme.TextPrimary);
        SetForegroundColor(this, Theme.Primary);

        // Tab order here is the left-to-right order in the bottom bar; each route string names its
        // tab for Shell navigation.
        var bar = new TabBar();
        bar.Items.Add(TabFor("Главная", "home", "\uE88A", () => new HomePage()));                  // dashboard
        bar.Items.Add(TabFor("Продажи", "sales", "\uF092", () => new SalesPage()));                // point_of_sale
        bar.Items.Add(TabFor("Склад", "inventory", "\uE1A1", () => new InventoryPage()));          // inventory_2
        bar.Items.Add(TabFor("Финансы", "finance", "\uE850", () => new FinancePage()));            // payments
        bar.Items.Add(TabFor("Ещё", "more", "\uE5D3", () => new MorePage()));                      // menu
        Items.Add(bar);

        // Start polling for unread chat threads
        AppServices.Get<ChatUnreadPoller>().EnsureStarted();
    }

    /// <summary>
    /// The DataTemplate defers calling the factory until Shell first shows the tab, so pages of
    /// unvisited tabs are not built; the icon's FontFamily must match the MaterialIcons alias
    /// registered in MauiProgram.
    /// </summary>
    private static ShellContent TabFor(string title, string route, string glyph, Func<Page> factory) =>
        new()
        {
            Title = title,
            Route = route,
            Icon = new FontImageSource { FontFamily = "MaterialIcons", Glyph = glyph, Size = 24 },
            ContentTemplate = new DataTemplate(factory),
        };
}
