/*
 * Runs the desktop till's bridge in process on a loopback port and points the phone's till page at
 * it, so pairing, discovery, scan forwarding and the checkout hand-off go over a real socket.
 * DesktopTill owns one bridge, picks its port and pairing code, and puts the scans and sales the
 * bridge hands over into concurrent queues that the tests poll. A till can be restarted on the
 * same port and code, which lets a test take the desktop away and bring it back while the phone
 * keeps its saved link.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Ixroto.App.WinUI;
using Ixroto.Owner.Android;
using Ixroto.Owner.Android.Pages.Pos;
using Ixroto.Stubs.OwnerHost;
using Ixroto.Tests.CentralServer;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;

namespace Ixroto.Tests.Owner;

/// <summary>
/// The desktop till's end of the phone's Wi-Fi link: the till's own DesktopScannerBridge
/// listening on a free port of this machine, keeping the scans and sales the phone sends it.
/// </summary>
internal sealed class DesktopTill : IDisposable
{
    /// <summary>
    /// Starts the bridge at once. Construction fails the test if the bridge did not begin
    /// listening.
    /// </summary>
    private DesktopTill(int port, string token)
    {
        Port = port;
        Token = token;
        // The bridge's callbacks may run on its own threads, hence the concurrent queues.
        Bridge = DesktopScannerBridge.Start(port, token, Scans.Enqueue, sale =>
        {
            Sales.Enqueue(sale);
            // Each sale is acknowledged as persisted immediately, so the phone treats the hand-off
            // as done.
            return Task.FromResult(PhoneSaleAck.Persisted);
        });
        // StartError is the assertion message, so a failed bind shows the bridge's own reason.
        Assert.True(Bridge.IsListening, Bridge.StartError);
    }

    public int Port { get; }
    public string Token { get; }
    public DesktopScannerBridge Bridge { get; }
    public ConcurrentQueue<string> Scans { get; } = new();
    public ConcurrentQueue<PhoneSaleDto> Sales { get; } = new();

    /// <summary>The phone reaches the till on this machine's loopback at the bridge's port.</summary>
    public string LoopbackHost => $"127.0.0.1:{Port}";

    /// <summary>Starts the till's bridge, on the port and code of a till started before when given.</summary>
    public static DesktopTill Start(DesktopTill? before = null)
    {
        // Reusing the earlier port and code means the phone's saved host and token still match the
        // restarted till.
        if (before is not null) return new DesktopTill(before.Port, before.Token);
        // Binding to port 0 lets the system pick a free loopback port. The probe is read for its
        // port and stopped, so the bridge can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The code is pair- followed by the first 8 hex characters of a new GUID, so each fresh
        // till has its own code.
        return new DesktopTill(port, "pair-" + Guid.NewGuid().ToString("N")[..8]);
    }

    /// <summary>
    /// Blocks until the bridge's async disposal finishes, so a restart on the same port follows a
    /// fully closed listener.
    /// </summary>
    public void Dispose() => Bridge.DisposeAsync().AsTask().GetAwaiter().GetResult();
}

/// <summary>
/// Pairing the phone's till with the desktop till over the local network and what goes over the
/// link: the phone's own pages and ScannerBridge against the desktop's real bridge.
/// </summary>
[Collection(OwnerAppCollection.Name)]
public sealed class DesktopLinkTests(CentralServerFixture server)
{
    /// <summary>Types the till's address and code into the till page's link panel.</summary>
    private static void EnterLink(OwnerPhone phone, string host, string code)
    {
        // Both fields are found by their placeholder text on the current till page.
        Screen.Entry(phone.Page, "IP ПК").Text = host;
        Screen.Entry(phone.Page, "Код связи с ПК").Text = code;
    }

    [Fact]
    public void Host_and_code_pairing_is_checked_against_the_desktop_till()
    {
        var business = TestBusiness.Register(server);
        using var desktop = DesktopTill.Start();
        using var phone = PosTests.Cashier(server, business);

        // The host is right and the code is wrong. The phone must report that it reached the PC
        // but the code was refused, which tells the two failures apart.
        EnterLink(phone, desktop.LoopbackHost, "not-the-code");
        phone.Press("Проверить связь с ПК");
        phone.Wait(() => phone.Texts.Any(t => t.StartsWith("ПК найден, но код связи неверный.", StringComparison.Ordinal)), "the refused code");

        // Only the code is corrected. The host typed above stays in its field.
        Screen.Entry(phone.Page, "Код связи с ПК").Text = desktop.Token;
        phone.Press("Проверить связь с ПК");
        phone.WaitForText("Связь с ПК работает.");
        // The bridge records when it last authorized the phone, which proves that the check
        // reached it.
        Assert.NotNull(desktop.Bridge.LastAuthorizedAtUtc);
        var bridge = AppServices.Get<ScannerBridge>();
        // A successful check leaves the phone's bridge connected, with the host and code saved.
        Assert.Equal((BridgeLinkStatus.Connected, desktop.LoopbackHost, desktop.Token), (bridge.LinkStatus, bridge.SavedHost, bridge.SavedToken));
    }

    [Fact]
    public void QR_code_of_the_desktop_till_read_by_the_camera_pairs_through_the_self_test_page()
    {
        var business = TestBusiness.Register(server);
        using var desktop = DesktopTill.Start();
        using var phone = PosTests.Cashier(server, business);

        phone.Press("Сканировать QR с ПК");
        var scanner = phone.WaitFor<ScannerPage>();
        // The camera view is handed the bridge's own pairing payload as a detected QR code, so no
        // real camera is involved.
        Screen.Find<CameraBarcodeReaderView>(scanner).Detect(new BarcodeResult(desktop.Bridge.PairingPayload, BarcodeFormat.QrCode));

        // After the QR is read, the self-test page opens and runs the link check by itself.
        var selfTest = phone.WaitFor<BridgeSelfTestPage>(page => Screen.Texts(page).Any(t => t.StartsWith("Связь с ПК работает: ", StringComparison.Ordinal)));
        Assert.Contains("ПК принял код связи.", Screen.Texts(selfTest));
        phone.Press("Закрыть");
        var pos = phone.WaitFor<PosPage>();
        // Closing the self-test returns to the till page, with the code and port from the QR
        // filled into its link fields.
        Assert.Equal(desktop.Token, Screen.Entry(pos, "Код связи с ПК").Text);
        Assert.EndsWith($":{desktop.Port}", Screen.Entry(pos, "IP ПК").Text);
        Assert.Equal(BridgeLinkStatus.Connected, AppServices.Get<ScannerBridge>().LinkStatus);
    }

    [Fact]
    public void Discovery_on_the_local_network_finds_the_desktop_till_and_checks_the_link()
    {
        var business = TestBusiness.Register(server);
        using var desktop = DesktopTill.Start();
        // Without discovery enabled on the bridge, the search below could not find the till.
        Assert.True(desktop.Bridge.DiscoveryEnabled, "the desktop till answers discovery");
        using var phone = PosTests.Cashier(server, business);
        // Only the code is entered. The host has to come from discovery.
        Screen.Entry(phone.Page, "Код связи с ПК").Text = desktop.Token;

        phone.Press("Найти ПК в сети");

        // One status line must report both the found PC and a working link. So discovery runs the
        // link check as well.
        phone.Wait(() => phone.Texts.Any(t => t.StartsWith("ПК найден: ", StringComparison.Ordinal) && t.EndsWith("Связь с ПК работает.", StringComparison.Ordinal)),
            "the till found and its link checked");
        Assert.EndsWith($":{desktop.Port}", Screen.Entry(phone.Page, "IP ПК").Text);
        Assert.NotNull(desktop.Bridge.LastDiscoveryAtUtc);
    }

    [Fact]
    public void Camera_scans_go_to_the_desktop_till_and_wait_in_the_queue_while_it_is_away()
    {
        var business = TestBusiness.Register(server);
        // Not a using declaration, because the variable is replaced by a restarted till. The
        // finally block disposes whichever instance is current.
        var desktop = DesktopTill.Start();
        try
        {
            using var phone = PosTests.Cashier(server, business);
            EnterLink(phone, desktop.LoopbackHost, desktop.Token);

            // The first scan is sent while the till is up and must land in its Scans queue.
            PosTests.ScanWithCamera(phone, PosTests.Barcode);
            phone.Wait(() => desktop.Scans.Contains(PosTests.Barcode), "the scan at the desktop till");

            // With the till stopped, the next scan cannot be delivered and is expected to stay in
            // the phone's offline queue.
            desktop.Dispose();
            PosTests.ScanWithCamera(phone, "5901234123457");
            var queue = AppServices.Get<OfflineQueue>();
            phone.Wait(() => queue.PendingScans.Any(s => s.Barcode == "5901234123457"), "the scan to wait in the queue");

            // Back again, the till gets it with the phone's next flush of its queues.
            desktop = DesktopTill.Start(desktop);
            // The flush is called directly instead of waiting for the app to retry. The till is a
            // new instance, so its queue only holds what this flush delivered.
            phone.Host.Run(() => AppServices.Get<ScannerBridge>().FlushPendingScansAsync());
            Assert.Contains("5901234123457", desktop.Scans);
            Assert.Empty(queue.PendingScans);
        }
        finally
        {
            desktop.Dispose();
        }
    }

    [Fact]
    public void Checkout_with_a_paired_desktop_till_hands_the_sale_to_it()
    {
        var business = TestBusiness.Register(server);
        var paracetamol = PosTests.Product(server, business, "Paracetamol 500", 12m);
        using var desktop = DesktopTill.Start();
        using var phone = PosTests.Cashier(server, business);
        EnterLink(phone, desktop.LoopbackHost, desktop.Token);
        // One product at 12 is added with a quantity of 2, so the total is 2 × 12 = 24.
        PosTests.AddToCart(phone, "Paracetamol", "2");

        PosTests.Pay(phone, "Наличные");

        phone.WaitForText("Чек передан на кассу ПК.");
        var sale = Assert.Single(desktop.Sales);
        // Paying in cash (Наличные) in full gives a sale with a total of 24, paid 24, and the
        // method Cash.
        Assert.Equal((business.StoreId, 24m, 24m, "Cash"), (sale.StoreId, sale.Total, sale.Paid, sale.PaymentMethod));
        var line = Assert.Single(sale.Lines);
        Assert.Equal((paracetamol, "Paracetamol 500", 2m, 12m, "Sale"), (line.ProductId, line.ProductName, line.Quantity, line.UnitPrice, line.Kind));
        // The sale went to the desktop instead of being queued on the phone, and the central
        // server holds no sale for the business.
        Assert.Empty(AppServices.Get<OfflineQueue>().PendingSales);
        Assert.Empty(PosTests.Sales(server, business));
    }
}
