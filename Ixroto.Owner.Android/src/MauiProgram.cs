/*
 * Builds the MAUI app. It first wires the static hooks that shared client code calls to switch the
 * window root and to wipe per-session state. It then enables camera barcode scanning, inline media
 * playback and the app fonts, and fills the service container with singleton services and
 * transient pages. MainApplication calls this once at startup, and the returned app then runs App.
 */
using CommunityToolkit.Maui;
using Ixroto.Owner.Android.Pages.Auth;
using Ixroto.Owner.Android.Pages.Chat;
using Ixroto.Owner.Android.Pages.Finance;
using Ixroto.Owner.Android.Pages.Home;
using Ixroto.Owner.Android.Pages.Inventory;
using Ixroto.Owner.Android.Pages.More;
using Ixroto.Owner.Android.Pages.Pos;
using Ixroto.Owner.Android.Pages.Sales;
using ZXing.Net.Maui.Controls;

namespace Ixroto.Owner.Android;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        // Shared client code switches the host app's root through these seams (no Application cast).
        AppRoot.SetRootHandler = App.SetRoot;
        // Assigned before the builder runs, so both delegates are in place before App.OnStart or
        // any page can ask for a root change.
        AppRoot.SetRootPageHandler = App.SetRootPage;
        // The lambda resolves its services only when invoked, by which time Build has produced the
        // container; it clears the POS page's static state, then the snapshot store, then the
        // owner analytics cache.
        SessionState.SharedStateReset = () =>
        {
            PosPage.ResetSharedState();
            AppServices.Get<SnapshotStore>().Clear();
            // Drop the previous session's cached analytics
            AppServices.Get<IMobileLocalStore>().ClearOwnerAnalyticsCache();
        };
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseBarcodeReader()            // ZXing.Net.MAUI camera barcode scanning
            .UseMauiCommunityToolkitMediaElement() // inline video playback
            .ConfigureFonts(fonts =>
            {
                // The second argument is the alias code passes as FontFamily; OwnerShell's tab
                // icons use the MaterialIcons alias, so renaming it here breaks those glyphs.
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("MaterialIcons-Regular.ttf", "MaterialIcons");
            });

        // Singletons: one instance each for the container's lifetime, so state held by the
        // session, queue and pollers is shared by every consumer that resolves them.
        builder.Services.AddSingleton<SessionState>();
        // The factory runs once, on first resolution, and the resulting store is reused for the
        // life of the container.
        builder.Services.AddSingleton<IMobileLocalStore>(_ => MobileLocalStore.Create());
        builder.Services.AddSingleton<ApiClient>();
        builder.Services.AddSingleton<SnapshotStore>();
        builder.Services.AddSingleton<OfflineQueue>();
        builder.Services.AddSingleton<ScannerBridge>();
        builder.Services.AddSingleton<ConnectivityService>();
        builder.Services.AddSingleton<AppUpdater>();
        builder.Services.AddSingleton<CameraStore>();
        builder.Services.AddSingleton<CatalogAssist>();
        // Code that asks for IProductImageEnhancer receives the on-device implementation where the
        // app carries its model, and the one without image processing where it does not.
        builder.Services.AddSingleton<IProductImageEnhancer>(_ =>
            OnDeviceImageEnhancer.ModelPresent ? new OnDeviceImageEnhancer() : new NoopImageEnhancer());
        builder.Services.AddSingleton<ChatUnreadPoller>();
        builder.Services.AddSingleton<TransferTaskService>();
        builder.Services.AddSingleton<TransferTasksPoller>();
        builder.Services.AddSingleton<SupplyService>();
        builder.Services.AddSingleton<SupplyRequestsPoller>();

        // Pages (transient so DI builds them with services)
        builder.Services.AddTransient<LoginPage>();
        // Transient: every resolution builds a fresh page with its constructor dependencies
        // injected.
        builder.Services.AddTransient<RegisterPage>();
        builder.Services.AddTransient<HomePage>();
        builder.Services.AddTransient<SalesPage>();
        builder.Services.AddTransient<InventoryPage>();
        builder.Services.AddTransient<FinancePage>();
        builder.Services.AddTransient<MorePage>();
        builder.Services.AddTransient<StaffPage>();
        builder.Services.AddTransient<ManagePage>();
        builder.Services.AddTransient<StoresPage>();
        builder.Services.AddTransient<SettingsPage>();
        builder.Services.AddTransient<SpecialOpsPage>();
        builder.Services.AddTransient<CamerasPage>();
        builder.Services.AddTransient<ProductsPage>();
        builder.Services.AddTransient<SuppliersPage>();
        builder.Services.AddTransient<GoodsReceiptPage>();
        builder.Services.AddTransient<ImportPage>();
        builder.Services.AddTransient<CorrectionPage>();
        builder.Services.AddTransient<ReceiptsPage>();
        builder.Services.AddTransient<TransfersPage>();
        // Live chat
        builder.Services.AddTransient<ChatThreadsPage>();
        builder.Services.AddTransient<StockPage>();
        builder.Services.AddTransient<MovementsPage>();
        builder.Services.AddTransient<DebtsQuickPage>();
        builder.Services.AddTransient<PosPage>();

        return builder.Build();
    }
}
