using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using System.Threading;
using System.Net;
using System.Net.Http;
using Microsoft.UI.Dispatching;
using Ixroto.Application.FaceRecognition;
using Ixroto.Application.Security;
using Ixroto.Application.Suppliers;
using Ixroto.Domain.Security;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    // Another copy stands in MainWindow.Cameras.cs, the one built.
#if IXROTO_OTHER_VERSION
    private static readonly TimeSpan VisitorFlushInterval = TimeSpan.FromSeconds(60);
#endif
    private static double chatVoicePreferredRate = 1.0;
    // Another copy stands in MainWindow.Cameras.cs, the one built.
#if IXROTO_OTHER_VERSION
    private static readonly TimeSpan FaceSightingThrottle = TimeSpan.FromMinutes(1);
#endif
    // Another copy stands in MainWindow.Cameras.cs, the one built.
#if IXROTO_OTHER_VERSION
    private static readonly TimeSpan FacePresenceWindow = TimeSpan.FromMinutes(10);
#endif
    // Another copy stands in MainWindow.Cameras.cs, the one built.
#if IXROTO_OTHER_VERSION
    private static readonly FaceMatcher FaceIdentifier = new(null);
#endif
    private static readonly SolidColorBrush MarketplaceMutedBrush = new(Color.FromArgb(255, 0x4B, 0x55, 0x63));
    private static readonly SolidColorBrush MarketplaceErrorBrush = new(Color.FromArgb(255, 0xB9, 0x1C, 0x1C));
    private static readonly SolidColorBrush MarketplaceOkBrush = new(Color.FromArgb(255, 0x04, 0x78, 0x57));
    // Another copy stands in MainWindow.CatalogHome.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Equals DateOnly.MaxValue.
    /// </summary>
    private static readonly DateOnly LongTermExpirationDate = new(9999, 12, 31);
#endif

    // Another copy stands in MainWindow.CatalogHome.cs, the one built.
#if IXROTO_OTHER_VERSION
    private static readonly TimeSpan MinAutoFlushBackoff = TimeSpan.FromSeconds(30);
#endif
    // Another copy stands in MainWindow.CatalogHome.cs, the one built.
#if IXROTO_OTHER_VERSION
    private static readonly TimeSpan MaxAutoFlushBackoff = TimeSpan.FromMinutes(10);
#endif
    // Another copy stands in MainWindow.CatalogHome.cs, the one built.
#if IXROTO_OTHER_VERSION
    private static readonly TimeSpan ReferencePullInterval = TimeSpan.FromMinutes(5);
#endif
    // Another copy stands in MainWindow.CatalogHome.cs, the one built.
#if IXROTO_OTHER_VERSION
    private static readonly TimeSpan PoisonOutboxAge = TimeSpan.FromHours(24);
#endif

    // Another copy stands in MainWindow.Cameras.cs, the one built.
#if IXROTO_OTHER_VERSION
    private sealed record CameraProbeResult(bool Ok, string Brand, string Message);
#endif

    // Another copy stands in MainWindow.CatalogHome.cs, the one built.
#if IXROTO_OTHER_VERSION
    private static readonly (string Key, string Glyph, string Title, AppModule? Module)[] NavCatalog =
    {
        ("dashboard", "\uE80F", "Главная", null),
        ("products", "\uE719", "Товары", AppModule.Products),
        ("sales", "\uE7BF", "Продажи", AppModule.Sales),
        ("pos", "\uE7BD", "Касса", AppModule.Register),
        ("purchases", "\uE7B8", "Поставки", AppModule.Reports),
        ("inventory", "\uE8F1", "Склад", AppModule.Inventory),
        ("suppliers", "\uE8D6", "Поставщики", AppModule.Suppliers),
        ("staff", "\uE902", "Сотрудники", AppModule.Staff),
        ("chat", "\uE8BD", "Чат", null),
        ("analytics", "\uE9D9", "Аналитика и финансы", AppModule.Analytics),
        ("recommendations", "\xE734", "Рекомендации", AppModule.Analytics),
        ("erp", "\uE825", "Аптеки и склады", AppModule.Erp),
        ("cameras", "\uE714", "Камеры", AppModule.Administration),
        ("settings", "\uE713", "Настройки", AppModule.Administration),
        ("backups", "\uE74E", "Резервные копии", AppModule.Administration)
    };
#endif

    private static CameraProbeResult Probe(string url)
    {
        var brand = CameraStore.BrandFromSnapshotUrl(url); // определяется по пути тестового URL
        // The brand is derived from the URL alone, and the result is always Ok.
        return new CameraProbeResult(true, brand, "Камера подключена (" + CameraStore.BrandLabel(brand) + ")");
    }

    // Another copy stands in MainWindow.CatalogHome.cs, the one built.
#if IXROTO_OTHER_VERSION
    private sealed record RecoOrderGroup(Guid? SupplierId, string SupplierName,
        IReadOnlyList<Ixroto.Application.Recommendations.ReorderSuggestion> Items, double TotalCost);
#endif

    // Another copy stands in MainWindow.CatalogHome.cs, the one built.
#if IXROTO_OTHER_VERSION
    private sealed record RecoSummary(int Positions, double TotalCost, int Stockout,
        int Dead, int NearExpiry, int TrendingUp);
#endif

    // Another copy stands in MainWindow.NestedRecords.cs, the one built.
#if IXROTO_OTHER_VERSION
    private sealed partial record RecoResult(IReadOnlyList<RecoOrderGroup> Groups, RecoSummary Summary,
        IReadOnlyList<Ixroto.Application.Recommendations.InsightRecommendation> Insights,
        Ixroto.Application.Recommendations.RecommendationSummaryResult Portfolio);
#endif

    internal static decimal TransactionGross(SaleTransaction t)
    {
        // If reading Total throws, the gross falls back to Subtotal.
        try { return t.Total.Amount; }
        catch { return t.Subtotal.Amount; }
    }

    private ProductSalesMetric ProductMetric(IGrouping<Guid, SaleLine> group)
    {
        var product = products.FirstOrDefault(x => x.Id == group.Key);
        decimal qty = group.Sum(x => x.Quantity);
        decimal revenue = group.Sum(x => x.LineTotal.Amount);
        // Margin is taken against the reference purchase price per unit. For example, price 120,
        // reference 80 and quantity 3 give 120.
        decimal marginSum = group.Sum(x => (x.UnitPrice.Amount - ReferencePurchasePrice(x.ProductId)) * x.Quantity);
        // When the product is not in the loaded list, the name stored on the first line of the
        // group is used.
        return new ProductSalesMetric(product?.NameRu ?? group.First().ProductNameRu, group.Key, qty, revenue, marginSum);
    }

    private decimal LinePayoutDelta(SaleLine x) =>
        (x.UnitPrice.Amount - ReferencePurchasePrice(x.ProductId)) * x.Quantity;

    private bool HasInPharmacyRegistryLine(SaleLine line) => currentLineMovements.ContainsKey(line.Id);

    /// <summary>
    /// The indexer throws KeyNotFoundException for a line with no entry, so check
    /// HasInPharmacyRegistryLine first.
    /// </summary>
    private IEnumerable<InventoryMovement> RegistryMovementsForLine(SaleLine line) =>
        currentLineMovements[line.Id];

    internal static bool ProductMatches(Product product, string filter) =>
        string.IsNullOrWhiteSpace(filter) || new[] { product.NameRu, product.Sku, product.Barcode,
            product.Manufacturer, product.Dosage, product.Category }.Any(value => SearchMatches(value, filter));

    private bool CurrentPharmacyFilter(UserAccount x) => x.StoreId == storeId;

    /// <summary>
    /// Matches the current user by Id, or any account in this store whose user name equals the
    /// current one ignoring case.
    /// </summary>
    private bool FilterPharmacySelfSeat(UserAccount x) =>
        x.Id == currentUser.Id || (x.StoreId == storeId && x.UserName.Equals(currentUser.UserName, StringComparison.OrdinalIgnoreCase));

    // Another copy stands in MainWindow.Cameras.cs, the one built.
#if IXROTO_OTHER_VERSION
    private sealed class CameraRelaySession : IDisposable
    {
        private HttpClient? http;
        private string? workingUrl;
        private bool useExplicitBasic;
        public int ConsecutiveFailures;
        public int SkipTicks;

        public async Task<byte[]?> GrabAsync(PharmacyCamera camera, CancellationToken token)
        {
            var pw = CameraStore.UnprotectPassword(camera.ProtectedPassword);
            // The client and its credentials come from the first camera passed in. They are reused
            // for every later call until Dispose.
            http ??= new HttpClient(new HttpClientHandler
            {
                Credentials = new NetworkCredential(camera.UserName, pw),
                PreAuthenticate = true
            }) { Timeout = TimeSpan.FromSeconds(4) };
            try
            {
                if (workingUrl != null)
                {
                    var bytes = await CameraPoller.FetchAsync(http, workingUrl, camera.UserName, pw, useExplicitBasic, token);
                    if (bytes.Outcome == FetchOutcome.Ok && bytes.Bytes?.Length > 0)
                        return bytes.Bytes;
                    // A cached URL that stops yielding an image is dropped and this call returns
                    // null. The next call probes every candidate again.
                    workingUrl = null;
                    return null;
                }
                foreach (var url in CameraStore.SnapshotCandidates(camera))
                {
                    token.ThrowIfCancellationRequested();
                    var bytes = await CameraPoller.FetchAsync(http, url, camera.UserName, pw, false, token);
                    if (bytes.Outcome == FetchOutcome.Ok && bytes.Bytes?.Length > 0)
                    {
                        workingUrl = url;
                        useExplicitBasic = false;
                        return bytes.Bytes;
                    }
                    // A 401 on a candidate gets one retry on the same URL with explicit Basic
                    // auth, and that mode is remembered along with the URL.
                    if (bytes.Outcome == FetchOutcome.Unauthorized)
                    {
                        var explicitAuth = await CameraPoller.FetchAsync(http, url, camera.UserName, pw, true, token);
                        if (explicitAuth.Outcome == FetchOutcome.Ok && explicitAuth.Bytes?.Length > 0)
                        {
                            workingUrl = url;
                            useExplicitBasic = true;
                            return explicitAuth.Bytes;
                        }
                    }
                }
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates so the caller can stop polling. Any other failure counts
                // as no image.
                throw;
            }
            catch
            {
                return null;
            }
        }

        public void Dispose()
        {
            try { http?.Dispose(); } catch { }
            // Clearing the field lets a later GrabAsync build a fresh client.
            http = null;
        }
    }
#endif

    // Another copy stands in MainWindow.Cameras.cs, the one built.
#if IXROTO_OTHER_VERSION
    private sealed class FaceEnrollmentCapture
    {
        private readonly DispatcherQueue dispatcher;
        public const int TargetSamples = 10;
        public static readonly TimeSpan SampleSpacing = TimeSpan.FromMilliseconds(700);

        public FaceEnrollmentCapture(Guid userId, string displayName, DispatcherQueue dispatcher)
        {
            this.dispatcher = dispatcher;
            UserId = userId;
            DisplayName = displayName;
            Samples = new List<float[]>();
        }

        public Guid UserId { get; }
        public string DisplayName { get; }
        public List<float[]> Samples { get; }
        public DateTimeOffset LastSampleUtc { get; set; }
        public volatile bool Cancelled;
        public Action<int, string>? OnProgress;
        public Action? OnCompleted;
        public Action<string>? OnFailed;

        public void ReportProgress(string guidance)
        {
            // The count is read now, so the UI shows the number at report time rather than when
            // the queued callback runs.
            var captured = Samples.Count;
            // Callbacks run through the dispatcher queue, so handlers can touch UI elements.
            dispatcher.TryEnqueue(() => OnProgress?.Invoke(captured, guidance));
        }

        public void ReportCompleted() => dispatcher.TryEnqueue(() => OnCompleted?.Invoke());
        public void ReportFailed(string message) => dispatcher.TryEnqueue(() => OnFailed?.Invoke(message));
    }
#endif

    private sealed class MarketplaceOfferEntry
    {
        public required SupplierCatalogOfferDto Offer { get; init; }
        public required NumberBox QuantityBox { get; init; }
        public required TextBlock MoqHint { get; init; }
        public decimal UnitPrice => Offer.UnitPrice;

        public decimal Quantity
        {
            get
            {
                var value = QuantityBox.Value;
                // An empty NumberBox reports NaN. NaN, zero and negative values all become 0.
                return double.IsNaN(value) || value <= 0 ? 0m : (decimal)value;
            }
        }
    }
}
