/*
 * Connects the phone to a desktop bridge on the local network. Scanned barcodes, completed sales
 * and pings go out as JSON POSTs to the bridge's HTTP endpoints, and scans are put in the offline
 * queue whenever delivery fails. Host and token come from the optional providers or, failing
 * those, from Preferences, and several paths write a newly working host back there. When the saved
 * host stops answering, a throttled UDP discovery looks for the desktop's new address; connect and
 * pairing flows can also sweep the phone's /24 subnet. Link state is kept in LinkStatus and
 * reported through events, and a stepwise self-test names the stage where pairing fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace Ixroto.Owner.Android;

/// <summary>
/// One instance holds two single-flight gates, one for rediscovery and one for the subnet sweep, so
/// overlapping heartbeats, flushes and pairing attempts never run two discoveries or two sweeps at
/// once.
/// </summary>
public sealed class ScannerBridge
{
    /// <summary>
    /// Result of one HTTP /ping, as PingProbeAsync assigns it: any 2xx is Ok200, 401 or 403 is
    /// Unauthorized, and any other status is ReachedOther. An inner SocketException with
    /// ConnectionRefused is Refused, and every other exception, including the 2 s cancellation, is
    /// Timeout.
    /// </summary>
    private enum PingProbeOutcome
    {
        Ok200,
        Unauthorized,
        ReachedOther,
        Refused,
        Timeout
    }

    /// <summary>
    /// Result of a raw TCP connect with no HTTP sent, used by the self-test to tell a closed port
    /// apart from silence.
    /// </summary>
    private enum TcpProbeOutcome
    {
        Open,
        Refused,
        Timeout
    }

    /// <summary>
    /// UDP port that receives the discovery probe. It is separate from the HTTP port below.
    /// </summary>
    private const int DiscoveryPort = 51338;
    /// <summary>
    /// HTTP port used when a discovery reply names none, when SplitHostPort finds no port, and for
    /// every address in the subnet sweep.
    /// </summary>
    private const int DefaultBridgePort = 51337;
    /// <summary>
    /// Sent as ASCII bytes in a single datagram.
    /// </summary>
    private const string DiscoveryProbe = "IXROTO-DISCOVER-V1";
    /// <summary>
    /// A reply must start with this text, compared ordinally. Anything after it is read as optional
    /// JSON metadata.
    /// </summary>
    private const string DiscoveryReplyPrefix = "IXROTO-HERE";
    /// <summary>
    /// Minimum gap between rediscovery attempts, measured with Environment.TickCount64.
    /// </summary>
    private const int DiscoveryThrottleMs = 30_000;

    // Shared handler setup: proxy disabled (we talk to the LAN directly, no HTTP-proxy weirdness)
    // + connect timeout capped at 2 s so dead PC addresses fail fast instead of waiting minutes.
    internal static readonly HttpClient BridgeHttp = new(new BufferedBodyHandler(new SocketsHttpHandler
    {
        UseProxy = false,
        ConnectTimeout = TimeSpan.FromSeconds(2),
        PooledConnectionLifetime = TimeSpan.FromMinutes(2)
    }))
    {
        // Upper bound for the whole request. Every call below also passes its own 1.5 to 3 s
        // token, so the shorter limit is the one that applies.
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>
    /// The desktop bridge reads a body by its Content-Length and refuses one without it, so each
    /// JSON body is buffered to carry its length instead of going out chunked.
    /// </summary>
    private sealed class BufferedBodyHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        /// <summary>
        /// Buffering the content makes its length known before sending. Requests without content
        /// pass through unchanged.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Content is not null) await request.Content.LoadIntoBufferAsync(cancellationToken);
            return await base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// Shared with the caller. Scans that could not be delivered wait here until
    /// FlushPendingScansAsync removes them.
    /// </summary>
    private readonly OfflineQueue queue;
    /// <summary>
    /// Supplies the device id sent with every scan.
    /// </summary>
    private readonly SessionState session;
    /// <summary>
    /// Taken with a zero timeout, so a second rediscovery attempt returns null at once instead of
    /// waiting for the first one.
    /// </summary>
    private readonly SemaphoreSlim discoveryGate = new(1, 1);
    /// <summary>
    /// Same zero-wait pattern for ScanSubnetForDesktopAsync, so overlapping sweeps are refused
    /// rather than queued.
    /// </summary>
    private readonly SemaphoreSlim scanGate = new(1, 1);
    /// <summary>
    /// Starting at minus the throttle lets the first attempt pass: now - (-30000) is always at
    /// least 30000.
    /// </summary>
    private long lastDiscoveryAt = -DiscoveryThrottleMs;

    public ScannerBridge(OfflineQueue queue, SessionState session)
    {
        this.queue = queue;
        this.session = session;
        // Hands the queue this bridge's flush routine, so the queue can start delivery of pending
        // scans without holding a reference to the bridge.
        queue.FlushScansAsync = FlushPendingScansAsync;
    }

    /// <summary>
    /// When set and it returns non-null, its trimmed value takes precedence over the saved host. An
    /// empty string does not fall back to Preferences; only null does.
    /// </summary>
    public Func<string>? HostProvider { get; set; }

    public Func<string>? TokenProvider { get; set; }

    /// <summary>
    /// Reads Preferences directly and ignores the providers. TryRediscoverAsync relies on that to
    /// compare against what is actually stored.
    /// </summary>
    public string SavedHost => Preferences.Default.Get("pcScannerHost", string.Empty);

    public string SavedToken => Preferences.Default.Get("pcScannerToken", string.Empty);

    /// <summary>
    /// True only when both the provider-or-saved host and the provider-or-saved token are
    /// non-blank.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(CurrentHost()) &&
        !string.IsNullOrWhiteSpace(CurrentToken());

    /// <summary>Desktop-bridge link state observed so far.</summary>
    public BridgeLinkStatus LinkStatus { get; private set; }

    /// <summary>Fires when the link state changes. May invoke on a worker thread — marshal to MainThread in handlers.</summary>
    public event Action? LinkStatusChanged;

    /// <summary>Fires when automatic rediscovery finds a different desktop address and saves it. May invoke on a worker thread.</summary>
    public event Action<string>? DesktopRediscovered;

    /// <summary>
    /// Queues without any network attempt.
    /// </summary>
    public void QueueScan(string barcode)
    {
        queue.QueueScan(barcode);
    }

    public static PairingInfo? TryParsePairingQr(string payload)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return null;
            }

            // The desktop till's QR names kind, host and token p, h and t.
            if (!string.Equals(JsonStringProperty(root, "kind") ?? JsonStringProperty(root, "p"), "ixroto-scanner", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Appended only to host entries that carry no colon of their own.
            var port = JsonStringProperty(root, "port")?.Trim();
            var token = (JsonStringProperty(root, "token") ?? JsonStringProperty(root, "t"))?.Trim();
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            var hosts = new List<string>();
            var hostsProperty = JsonPropertyIgnoreCase(root, "hosts");
            // A hosts array takes priority. Entries that are not strings are skipped, and
            // duplicates collapse case-insensitively inside AddPairingHost.
            if (hostsProperty is { ValueKind: System.Text.Json.JsonValueKind.Array } hostsArray)
            {
                foreach (var entry in hostsArray.EnumerateArray())
                {
                    if (entry.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        AddPairingHost(hosts, entry.GetString(), port);
                    }
                }
            }

            // The single host or h key is consulted only when the array produced nothing.
            if (hosts.Count == 0)
            {
                AddPairingHost(hosts, JsonStringProperty(root, "host") ?? JsonStringProperty(root, "h"), port);
            }

            return hosts.Count == 0 ? null : new PairingInfo(hosts, token);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sends one live scan with a 2 s limit. Every failure path queues the barcode, and only an
    /// unconfigured bridge returns a null message.
    /// </summary>
    public async Task<(bool Sent, string? Message)> SendScanAsync(string barcode, bool showSuccess)
    {
        var host = CurrentHost();
        var token = CurrentToken();
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(token))
        {
            // ПК не настроен — это штатный режим, скан тихо в очередь, без тревоги.
            queue.QueueScan(barcode);
            return (false, null);
        }

        // Whatever the providers gave is persisted before the attempt, so typed settings survive
        // even when this send fails.
        Preferences.Default.Set("pcScannerHost", host);
        Preferences.Default.Set("pcScannerToken", token);

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            using var response = await BridgeHttp.PostAsJsonAsync(
                ScanUrl(host),
                new
                {
                    token,
                    barcode,
                    deviceId = session.DeviceId(),
                    scannedAtUtc = DateTimeOffset.UtcNow
                },
                ApiClient.JsonOptions,
                cts.Token);

            // A successful send reports a message only when showSuccess is set, which keeps
            // routine scans quiet.
            if (response.IsSuccessStatusCode)
            {
                return (true, showSuccess ? "Связь с ПК работает." : null);
            }

            // An HTTP rejection is queued the same way as an unreachable PC, and the status code
            // is reported to the user.
            queue.QueueScan(barcode);
            return (false, $"ПК не принял скан: HTTP {(int)response.StatusCode}. Скан сохранён в очереди.");
        }
        catch (Exception ex)
        {
            queue.QueueScan(barcode);
            return (false, "ПК недоступен, скан в очереди: " + ex.Message);
        }
    }

    /// <summary>
    /// Delivers queued scans one at a time. It returns early when nothing is pending or the bridge
    /// is unconfigured, and it never touches LinkStatus.
    /// </summary>
    public async Task FlushPendingScansAsync()
    {
        if (queue.PendingScans.Count == 0)
        {
            return;
        }

        var host = CurrentHost();
        var token = CurrentToken();
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        var url = ScanUrl(host);
        var delivered = new List<PendingScan>();
        // At most one rediscovery per flush. For example, with three scans where the first times
        // out and discovery finds a new host, the first scan is retried there and scans two and
        // three use the new URL. If discovery finds nothing, the remaining scans go to the old URL
        // without another discovery.
        var rediscoveryTried = false;

        // Iterates the result of SnapshotScans rather than PendingScans, and removal happens once
        // at the end.
        foreach (var scan in queue.SnapshotScans())
        {
            var sent = await TryPostScanAsync(url, token, scan);
            // Only a null result (an exception) triggers rediscovery. An HTTP rejection (false)
            // leaves the scan queued without searching.
            if (sent is null && !rediscoveryTried)
            {
                rediscoveryTried = true;
                var fresh = await TryRediscoverAsync();
                if (fresh is not null)
                {
                    url = ScanUrl(fresh);
                    sent = await TryPostScanAsync(url, token, scan);
                }
            }

            if (sent == true)
            {
                delivered.Add(scan);
            }
        }

        // Scans that were rejected or unreachable stay queued for the next flush.
        queue.RemoveDeliveredScans(delivered);
    }

    /// <summary>
    /// Three-state result: true for a 2xx response, false for any other status, null for an
    /// exception or the 2 s timeout.
    /// </summary>
    private async Task<bool?> TryPostScanAsync(string url, string token, PendingScan scan)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            using var response = await BridgeHttp.PostAsJsonAsync(
                url,
                new
                {
                    token,
                    barcode = scan.Barcode,
                    deviceId = session.DeviceId(),
                    scannedAtUtc = scan.CreatedAtUtc
                },
                ApiClient.JsonOptions,
                cts.Token);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return null; // unreachable / timed out
        }
    }

    /// <summary>
    /// Posts one completed sale. When the bridge is unconfigured it returns (false, null) and
    /// queues nothing; the caller keeps the sale. Only a connection failure leads to one
    /// rediscovery and one retry on the address found.
    /// </summary>
    public async Task<(bool Ok, string? Message)> SendSaleAsync(PendingMobileSale sale)
    {
        var host = CurrentHost();
        var token = CurrentToken();
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(token))
        {
            // ПК не настроен — чек остаётся в локальной очереди, это штатный режим.
            return (false, null);
        }

        var attempt = await SendSaleCoreAsync(host, token, sale);
        // An HTTP rejection is returned as is, because the PC was reached and a new address would
        // not help.
        if (attempt.Ok || !attempt.ConnectionFailed)
        {
            return (attempt.Ok, attempt.Message);
        }

        // DHCP дал ПК другой адрес — ищем его по новой сети и повторяем один раз.
        var fresh = await TryRediscoverAsync();
        if (fresh is null)
        {
            return (false, attempt.Message);
        }

        var retry = await SendSaleCoreAsync(fresh, token, sale);
        return retry.Ok
            ? (true, "ПК найден по новой сети: " + fresh)
            : (false, retry.Message);
    }

    /// <summary>
    /// ConnectionFailed is true only when an exception is caught. That includes the 3 s timeout and
    /// any error thrown while building the payload, since both happen inside the try.
    /// </summary>
    private async Task<(bool Ok, bool ConnectionFailed, string? Message)> SendSaleCoreAsync(
        string host,
        string token,
        PendingMobileSale sale)
    {
        try
        {
            // Each sale line is projected to a fixed field set, so only these fields reach the PC.
            var payload = new
            {
                token,
                sale = new
                {
                    id = sale.Id,
                    storeId = sale.StoreId,
                    completedAtUtc = sale.CompletedAtUtc,
                    lines = sale.Lines.Select(line => new
                    {
                        productId = line.ProductId,
                        productName = line.ProductName,
                        unitName = line.UnitName,
                        quantity = line.Quantity,
                        unitPrice = line.UnitPrice,
                        quantityBase = line.QuantityBase,
                        kind = line.Kind
                    }).ToArray(),
                    total = sale.Total,
                    paid = sale.Paid,
                    paymentMethod = sale.PaymentMethod,
                    discount = sale.Discount
                }
            };

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var response = await BridgeHttp.PostAsJsonAsync(BridgeUrl(host, "/sale"), payload, ApiClient.JsonOptions, cts.Token);
            return response.IsSuccessStatusCode
                ? (true, false, null)
                : (false, false, $"ПК не принял чек: HTTP {(int)response.StatusCode}.");
        }
        catch (Exception ex)
        {
            return (false, true, "ПК недоступен: " + ex.Message);
        }
    }

    /// <summary>
    /// Quick reachability check used on the page-show heartbeat. If the saved host stops answering but
    /// discovery finds a new one (DHCP moved the PC), the fresh address is saved before returning.
    /// </summary>
    public async Task<bool> PingAsync(string? hostOverride = null)
    {
        // Drops the connection-failed flag, so callers cannot tell an HTTP rejection from an
        // unreachable PC.
        var (ok, _) = await PingWithRecoveryAsync(hostOverride);
        return ok;
    }

    /// <summary>Heartbeat for pages: pings and keeps <see cref="LinkStatus"/> current ("Связь с ПК есть"
    /// must never stay stale after the PC is restarted).</summary>
    public async Task<bool> RefreshPresenceAsync()
    {
        // A non-2xx answer or an unconfigured bridge leaves LinkStatus unchanged. Only success or
        // a connection failure moves it.
        var (ok, connectionFailed) = await PingWithRecoveryAsync();
        if (ok)
        {
            SetLinkStatus(BridgeLinkStatus.Connected);
        }
        else if (connectionFailed)
        {
            SetLinkStatus(BridgeLinkStatus.Failed);
        }

        return ok;
    }

    /// <summary>
    /// Pings the given or current host. A connection failure on the current host triggers one
    /// rediscovery and a second ping, while an explicit hostOverride turns rediscovery off so a
    /// host being tested is never replaced.
    /// </summary>
    private async Task<(bool Ok, bool ConnectionFailed)> PingWithRecoveryAsync(string? hostOverride = null)
    {
        var host = hostOverride ?? CurrentHost();
        var token = CurrentToken();
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(token))
        {
            return (false, false);
        }

        var (ok, connectionFailed) = await PingCoreAsync(host, token);
        if (ok || !connectionFailed || hostOverride is not null)
        {
            return (ok, connectionFailed);
        }

        var fresh = await TryRediscoverAsync();
        // TryRediscoverAsync has already saved the fresh host, so this second ping only confirms
        // the result for the caller.
        return fresh is null ? (ok, connectionFailed) : await PingCoreAsync(fresh, token);
    }

    /// <summary>
    /// Returns (true, false) for 2xx, (false, false) for any other status, and (false, true) for
    /// any exception, including the 2 s cancellation.
    /// </summary>
    private static async Task<(bool Ok, bool ConnectionFailed)> PingCoreAsync(string host, string token)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            using var response = await BridgeHttp.PostAsJsonAsync(BridgeUrl(host, "/ping"), new { token }, ApiClient.JsonOptions, cts.Token);
            return (response.IsSuccessStatusCode, false);
        }
        catch
        {
            return (false, true);
        }
    }

    /// <summary>
    /// Where the discovery probe goes: the local network's broadcast address, unless a setting
    /// points it at one machine.
    /// </summary>
    public static System.Net.IPAddress DiscoveryAddress { get; set; } = System.Net.IPAddress.Broadcast;

    /// <summary>
    /// Broadcasts one UDP probe and waits up to 1.5 s for a IXROTO-HERE reply. Returns "host:port" or null.
    /// </summary>
    public async Task<string?> DiscoverDesktopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A new socket for each call, so replies from an earlier probe cannot arrive on it.
            using var udp = new System.Net.Sockets.UdpClient();
            udp.EnableBroadcast = true;
            var probe = System.Text.Encoding.ASCII.GetBytes(DiscoveryProbe);
            // Without EnableBroadcast above, sending to the broadcast address would fail with a
            // socket error.
            await udp.SendAsync(probe, probe.Length, new System.Net.IPEndPoint(DiscoveryAddress, DiscoveryPort));

            // The 1.5 s limit covers the whole receive loop, not each receive.
            using var listenCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            listenCts.CancelAfter(TimeSpan.FromMilliseconds(1500));

            System.Net.Sockets.UdpReceiveResult response;
            string text;
            // Datagrams that do not start with the reply prefix are ignored, and waiting continues
            // within the same budget.
            do
            {
                try
                {
                    response = await udp.ReceiveAsync(listenCts.Token);
                }
                catch (OperationCanceledException)
                {
                    return null;
                }

                // Decoded as UTF-8 so the JSON metadata after the prefix may contain non-ASCII
                // text.
                text = System.Text.Encoding.UTF8.GetString(response.Buffer);
            }
            while (!text.StartsWith(DiscoveryReplyPrefix, StringComparison.Ordinal));

            var port = DefaultBridgePort;
            var host = response.RemoteEndPoint.Address.ToString();
            var meta = text[DiscoveryReplyPrefix.Length..].Trim();
            if (meta.Length > 0)
            {
                try
                {
                    using var replyDoc = System.Text.Json.JsonDocument.Parse(meta);
                    if (replyDoc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        if (replyDoc.RootElement.TryGetProperty("port", out var portElement))
                        {
                            // Port may arrive as a string or a number; any other form keeps the
                            // default.
                            port = portElement.ValueKind switch
                            {
                                System.Text.Json.JsonValueKind.String when int.TryParse(portElement.GetString(), out var p) => p,
                                System.Text.Json.JsonValueKind.Number when portElement.TryGetInt32(out var p) => p,
                                _ => port
                            };
                        }

                        if (replyDoc.RootElement.TryGetProperty("host", out var hostElement) &&
                            hostElement.ValueKind == System.Text.Json.JsonValueKind.String)
                        {
                            var reportedHost = hostElement.GetString()?.Trim();
                            // A host reported in the metadata replaces the datagram's source
                            // address only when it parses as a private IPv4 address.
                            if (!string.IsNullOrEmpty(reportedHost) && IsPrivateIPv4(reportedHost))
                            {
                                host = reportedHost;
                            }
                        }
                    }
                }
                catch
                {
                    // unreadable meta — keep the reply source endpoint and what was parsed so far
                }
            }

            return $"{host}:{port}";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Throttled, stored-token-gated discovery retry (single-flight via <see cref="discoveryGate"/>).
    /// On success the new host is saved to Preferences and <see cref="DesktopRediscovered"/> fires.
    /// </summary>
    private async Task<string?> TryRediscoverAsync()
    {
        // Gated on the saved token rather than the provider token, so a bridge that was never
        // saved does not search.
        if (string.IsNullOrWhiteSpace(SavedToken))
        {
            return null;
        }

        // A zero wait means a concurrent caller gets null immediately instead of waiting for the
        // discovery in progress.
        if (!await discoveryGate.WaitAsync(0))
        {
            return null;
        }

        try
        {
            var now = Environment.TickCount64;
            // The check runs inside the gate, so reading and writing lastDiscoveryAt never race
            // between callers.
            if (now - lastDiscoveryAt < DiscoveryThrottleMs)
            {
                return null;
            }

            // The time is recorded before the search, so failed attempts also count against the 30
            // s throttle.
            lastDiscoveryAt = now;
            var found = await DiscoverDesktopAsync(CancellationToken.None);
            // Rediscovering the address that is already saved counts as no result, so callers do
            // not retry the same host.
            if (found is null || string.Equals(found, SavedHost, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The found host must accept the current token before it is saved. A reply alone is
            // not enough.
            if (await PingProbeAsync(found, CurrentToken()) != PingProbeOutcome.Ok200)
            {
                return null;
            }

            Preferences.Default.Set("pcScannerHost", found);
            DesktopRediscovered?.Invoke(found);
            return found;
        }
        catch
        {
            return null;
        }
        finally
        {
            discoveryGate.Release();
        }
    }

    /// <summary>
    /// One /ping probe with its outcome classified: 200 = accepted, 401/403 = our port is open and
    /// IXROTO answered but the pairing token doesn't match, other status/exception = port not ours.
    /// </summary>
    private static async Task<PingProbeOutcome> PingProbeAsync(string host, string token)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            using var response = await BridgeHttp.PostAsJsonAsync(
                BridgeUrl(host, "/ping"),
                new { token },
                ApiClient.JsonOptions,
                cts.Token);
            if (response.IsSuccessStatusCode)
            {
                return PingProbeOutcome.Ok200;
            }

            return response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                ? PingProbeOutcome.Unauthorized
                : PingProbeOutcome.ReachedOther;
        }
        catch (HttpRequestException ex) when (ex.InnerException is System.Net.Sockets.SocketException
        {
            SocketErrorCode: System.Net.Sockets.SocketError.ConnectionRefused
        })
        {
            return PingProbeOutcome.Refused;
        }
        catch
        {
            return PingProbeOutcome.Timeout;
        }
    }

    /// <summary>
    /// Candidate-first two-step connect: 1) HTTP /ping on every candidate (fast, ~2 s per dead
    /// address); 2) local Wi-Fi /24 subnet scan as a last fallback for when every candidate is stale.
    /// </summary>
    public async Task<BridgeConnectResult> ConnectByCandidatesAsync(IReadOnlyList<string> candidates, string token, bool allowSubnetScan)
    {
        // Blank entries are dropped and the rest trimmed and de-duplicated case-insensitively. An
        // empty result skips straight to the subnet sweep when it is allowed.
        var valid = candidates
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // All candidates are probed concurrently, and outcomes[i] belongs to valid[i].
        var outcomes = await Task.WhenAll(valid.Select(c => PingProbeAsync(c, token)));

        var unauthorizedSeen = false;
        var sawRefused = false;
        // The first Ok200 in candidate order wins, not the first probe to finish.
        for (var i = 0; i < valid.Count; i++)
        {
            switch (outcomes[i])
            {
                case PingProbeOutcome.Ok200:
                    Preferences.Default.Set("pcScannerHost", valid[i]);
                    SetLinkStatus(BridgeLinkStatus.Connected);
                    DesktopRediscovered?.Invoke(valid[i]);
                    return new BridgeConnectResult("Connected", valid[i], "Связь с ПК работает.");

                case PingProbeOutcome.Unauthorized:
                    unauthorizedSeen = true;
                    break;

                case PingProbeOutcome.Refused:
                    sawRefused = true; // host up, our port closed (firewall) — distinct from total silence
                    break;
            }
        }

        // A wrong token ends the attempt before any sweep, because sweeping with the same token
        // could not succeed.
        if (unauthorizedSeen)
        {
            SetLinkStatus(BridgeLinkStatus.Failed);
            return new BridgeConnectResult(
                "WrongCode",
                null,
                "ПК найден, но код связи неверный. Отсканируйте QR-код заново на ПК (кнопка «QR телефона»).");
        }

        if (allowSubnetScan)
        {
            // The sweep saves the found host itself, which is why this branch does not write
            // Preferences.
            var scanned = await ScanSubnetForDesktopAsync(token, CancellationToken.None); // has its own ~4 s budget
            if (scanned is not null)
            {
                SetLinkStatus(BridgeLinkStatus.Connected);
                DesktopRediscovered?.Invoke(scanned);
                return new BridgeConnectResult("FoundByScan", scanned, "ПК найден в сети: " + scanned + ". Связь работает.");
            }
        }

        SetLinkStatus(BridgeLinkStatus.Failed);
        // Refused means some candidate host answered with a closed port; otherwise nothing
        // answered at all.
        return sawRefused
            ? new BridgeConnectResult(
                "Refused",
                null,
                "ПК отвечает, но порт закрыт — на ПК откройте «QR телефона» → «Разрешить в брандмауэре».")
            : new BridgeConnectResult(
                "NotVisible",
                null,
                "ПК не отвечает. Проверьте: 1) IXROTO открыт на ПК; 2) телефон в той же (не гостевой) Wi-Fi; 3) на роутере выключена «изоляция клиентов».");
    }

    /// <summary>
    /// The outside address whose route tells the phone its own Wi-Fi address (a UDP connect sends
    /// nothing), unless a setting points it at this machine.
    /// </summary>
    public static string RouteProbeAddress { get; set; } = "8.8.8.8";

    /// <summary>
    /// Finds the phone's private IPv4 address. It first reads the local endpoint chosen by a UDP
    /// connect and, when that fails or is not private, uses the first IPv4 address of an interface
    /// that is up and whose name or description contains wlan or wifi. Null when neither gives a
    /// private address.
    /// </summary>
    private static string? GetLocalWifiIPv4()
    {
        string? localBridgeIp = null;
        try
        {
            using var socket = new System.Net.Sockets.Socket(
                System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Dgram,
                System.Net.Sockets.ProtocolType.Udp);
            socket.Connect(RouteProbeAddress, 65530);
            if (socket.LocalEndPoint is System.Net.IPEndPoint endpoint)
            {
                localBridgeIp = endpoint.Address.ToString();
            }
        }
        catch
        {
            // no default-route socket path in this environment — interface fallback below
        }

        if (localBridgeIp is null || !IsPrivateIPv4(localBridgeIp))
        {
            try
            {
                var fallback = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                        && (ni.Name.Contains("wlan", StringComparison.OrdinalIgnoreCase)
                            || ni.Name.Contains("wifi", StringComparison.OrdinalIgnoreCase)
                            || ni.Description.Contains("wlan", StringComparison.OrdinalIgnoreCase)
                            || ni.Description.Contains("wifi", StringComparison.OrdinalIgnoreCase)))
                    .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                    .FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address;
                if (fallback is not null)
                {
                    localBridgeIp = fallback.ToString();
                }
            }
            catch
            {
                // no usable network interface API
            }
        }

        return localBridgeIp is not null && IsPrivateIPv4(localBridgeIp) ? localBridgeIp : null;
    }

    private static bool IsPrivateIPv4(string address)
    {
        if (!System.Net.IPAddress.TryParse(address, out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return false;
        }

        var b = ip.GetAddressBytes();
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168);
    }

    /// <summary>
    /// Scans the phone's own Wi-Fi /24 (derived from the local default-route adapter) for a host with
    /// 51337 open that answers IXROTO /ping with our token. Budget-capped: 4 s total, 48 concurrent 300 ms
    /// TCP probes. Returns "ip:port" on success (also saved) or null.
    /// </summary>
    public async Task<string?> ScanSubnetForDesktopAsync(string token, CancellationToken ct)
    {
        // A concurrent sweep makes this call return null at once.
        if (!await scanGate.WaitAsync(0))
        {
            return null; // another pairing scan is already in flight
        }

        try
        {
            var localIp = GetLocalWifiIPv4();
            if (localIp is null)
            {
                return null;
            }

            var octets = localIp.Split('.');
            if (octets.Length != 4 || !byte.TryParse(octets[3], out var lastOctet))
            {
                return null;
            }

            var prefix = $"{octets[0]}.{octets[1]}.{octets[2]}";

            using var overallCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // This cap bounds the TCP phase through the token passed to each probe. The HTTP
            // confirmations below each use their own 1.5 s token.
            overallCts.CancelAfter(TimeSpan.FromSeconds(4));

            List<string> openHosts = new();
            var openHostsLock = new object();

            // At most 48 TCP connects are in flight at once.
            using (var concurrency = new SemaphoreSlim(48))
            {
                var tasks = new List<Task>(254);
                // Addresses .1 through .254 are tried, which leaves out .0 and .255.
                for (var i = 1; i <= 254; i++)
                {
                    if (i != lastOctet) // skip the phone's own address
                    {
                        tasks.Add(ProbeTcpAsync($"{prefix}.{i}", concurrency, openHosts, openHostsLock, overallCts.Token));
                    }
                }

                await Task.WhenAll(tasks);
            }

            List<string> snapshot;
            lock (openHostsLock)
            {
                snapshot = openHosts;
            }

            // Hosts were added in the order their connects succeeded, so the earliest responder is
            // checked first.
            foreach (var ip in snapshot)
            {
                try
                {
                    using var pingCts = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
                    var target = $"{ip}:{DefaultBridgePort}";
                    using var pingResponse = await BridgeHttp.PostAsJsonAsync(BridgeUrl(target, "/ping"), new { token }, ApiClient.JsonOptions, pingCts.Token);
                    if (pingResponse.IsSuccessStatusCode)
                    {
                        // Saved with the default port, the only port the sweep probes.
                        Preferences.Default.Set("pcScannerHost", target);
                        return target;
                    }
                }
                catch
                {
                    // this host has 51337 open but it's not our IXROTO bridge — keep checking the others
                }
            }

            return null;
        }
        catch
        {
            return null;
        }
        finally
        {
            scanGate.Release();
        }
    }

    /// <summary>
    /// Adds ip to openHosts under the lock when a TCP connect to the default port finishes within
    /// 300 ms. A cancelled wait for a slot returns without releasing, because no slot was taken.
    /// </summary>
    private static async Task ProbeTcpAsync(string ip, SemaphoreSlim concurrency, List<string> openHosts, object openHostsLock, CancellationToken ct)
    {
        try
        {
            await concurrency.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var client = new System.Net.Sockets.TcpClient();
        try
        {
            var connectTask = client.ConnectAsync(ip, DefaultBridgePort);
            // Task.Delay throws once the overall token is cancelled; that exception is swallowed
            // below like any failed connect.
            if (await Task.WhenAny(connectTask, Task.Delay(300, ct)) == connectTask)
            {
                // Awaiting the finished task surfaces a refused or failed connect, so only real
                // connections are recorded.
                await connectTask; // propagate connection exceptions
                lock (openHostsLock)
                {
                    openHosts.Add(ip);
                }
            }
        }
        catch
        {
            // host down, refused, or per-probe overall timeout — not the IXROTO bridge
        }
        finally
        {
            // The slot is released whatever happened, which keeps the other probes from stalling.
            concurrency.Release();
            client.Dispose();
        }
    }

    /// <summary>
    /// The manual connection check. It saves the entered values, then tries a ping with
    /// rediscovery, then a test scan, and finally the saved host as a candidate plus a subnet
    /// sweep. Success is reported as soon as any step works.
    /// </summary>
    public async Task<(bool Ok, string Message)> TestConnectionAsync()
    {
        var host = CurrentHost();
        var token = CurrentToken();
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(token))
        {
            return (false, "Укажите IP ПК и код связи.");
        }

        Preferences.Default.Set("pcScannerHost", host);
        Preferences.Default.Set("pcScannerToken", token);

        if (await PingAsync())
        {
            SetLinkStatus(BridgeLinkStatus.Connected);
            return (true, "Связь с ПК работает.");
        }

        var fallback = await SendScanAsync("TEST-IXROTO", true);
        if (fallback.Sent)
        {
            SetLinkStatus(BridgeLinkStatus.Connected);
            return (true, fallback.Message ?? "Связь с ПК работает.");
        }

        // Saved host stale / unreachable — retry it as a candidate, then the subnet scan, before
        // reporting failure, so "Проверить связь" recovers a DHCP-moved PC like the heartbeat does.
        var recovery = await ConnectByCandidatesAsync([host], token, allowSubnetScan: true);
        // Only these two reasons mean a working link; WrongCode, Refused and NotVisible become
        // failures carrying their message.
        var ok = recovery.Reason is "Connected" or "FoundByScan";
        return (ok, recovery.Message);
    }

    /// <summary>
    /// Classifies one TCP candidate WITHOUT sending HTTP: open (something listens), closed (RST —
    /// host up, our port closed: firewall), or timeout (no host / LAN isolation). Lets the diagnostic
    /// tell apart "VPN/firewall" from "PC not found".
    /// </summary>
    private static async Task<TcpProbeOutcome> ClassifyTcpAsync(string hostPort, CancellationToken ct)
    {
        var (host, port) = SplitHostPort(hostPort);
        using var client = new System.Net.Sockets.TcpClient();
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(2));
            // The 2 s limit is linked to the caller's token. Cancellation from either source lands
            // in the generic catch as Timeout.
            await client.ConnectAsync(host, port, timeoutCts.Token);
            return TcpProbeOutcome.Open;
        }
        catch (System.Net.Sockets.SocketException ex) when (ex.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused)
        {
            return TcpProbeOutcome.Refused;
        }
        catch
        {
            return TcpProbeOutcome.Timeout; // no response at all (or capped by the 2 s guard)
        }
    }

    private static (string Host, int Port) SplitHostPort(string hostPort)
    {
        var colon = hostPort.LastIndexOf(':');
        if (colon > 0 && int.TryParse(hostPort[(colon + 1)..], out var port))
        {
            return (hostPort[..colon], port);
        }

        return (hostPort, DefaultBridgePort);
    }

    /// <summary>
    /// Detects an active system HTTP proxy by resolving the HttpClient default proxy for the same
    /// heartbeat URL we use ourselves (http://host:port/ping through HttpClient.DefaultProxy). Returns
    /// the proxy URI, or null when direct LAN access is the default.
    /// </summary>
    public static string? DetectSystemProxy(string sampleHostPort)
    {
        try
        {
            var (host, port) = SplitHostPort(sampleHostPort);
            var probe = new Uri($"http://{host}:{port}/ping");
            var proxy = System.Net.Http.HttpClient.DefaultProxy;
            // No default proxy, or a proxy that bypasses this URL, means direct LAN access.
            if (proxy is null || proxy.IsBypassed(probe))
            {
                return null;
            }

            var resolved = proxy.GetProxy(probe);
            return resolved?.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Stepwise diagnostic: runs a short pipeline (QR -> system proxy -> per-candidate
    /// open/refused/timeout -> /ping -> discovery -> subnet scan) and surfaces the first concrete blocker
    /// instead of the generic "PC не отвечает". Mutates no saved state until a candidate actually pongs.
    /// </summary>
    public async Task<SelfTestResult> RunPairingSelfTestAsync(PairingInfo info, Action<IReadOnlyList<SelfTestStep>>? onProgress, CancellationToken ct = default)
    {
        var steps = new List<SelfTestStep>();
        // Each progress call gets a fresh copy of the step list, so later pushes do not change a
        // list a handler still holds.
        void Push(SelfTestStep step)
        {
            steps.Add(step);
            onProgress?.Invoke(steps.ToList());
        }

        try
        {
            Push(new SelfTestStep("QR-код распознан", true, $"Адресов ПК в коде: {info.Hosts.Count}; код связи: {MaskToken(info.Token)}."));

            // Relies on at least one host, which TryParsePairingQr guarantees. An empty list would
            // throw and end in the catch below.
            var proxy = DetectSystemProxy(info.Hosts[0]);
            if (proxy is not null)
            {
                Push(new SelfTestStep("Прокси / VPN", null,
                    "На телефоне настроен прокси (" + proxy + "). IXROTO обходит его для связи с ПК, но включённый VPN может блокировать локальную сеть — если проверка ниже не пройдёт, отключите VPN/прокси и повторите."));
            }

            var sawUnauthorized = false;
            var sawRefused = false;
            // Each candidate gets a raw TCP check before any HTTP, so a firewall refusal and total
            // silence produce different advice.
            foreach (var candidate in info.Hosts)
            {
                ct.ThrowIfCancellationRequested();
                var outcome = await ClassifyTcpAsync(candidate, ct);
                if (outcome == TcpProbeOutcome.Refused)
                {
                    sawRefused = true;
                    Push(new SelfTestStep("Порт " + candidate, false,
                        "Соединение отклонено — файрвол на компьютере блокирует порт 51337. На ПК откройте «QR телефона» → «Разрешить в брандмауэре» и повторите."));
                    continue;
                }

                if (outcome == TcpProbeOutcome.Timeout)
                {
                    Push(new SelfTestStep("Порт " + candidate, false,
                        "Нет ответа — телефон не видит этот адрес. Проверьте: телефон и ПК в одной Wi-Fi сети (не гостевой), на роутере выключена «изоляция клиентов», VPN на телефоне выключен."));
                    continue;
                }

                Push(new SelfTestStep("Порт " + candidate, true, "Порт 51337 открыт, ПК отвечает."));

                // Only candidates with an open port reach the token check.
                switch (await PingProbeAsync(candidate, info.Token))
                {
                    case PingProbeOutcome.Ok200:
                        Push(new SelfTestStep("Код связи", true, "ПК принял код связи."));
                        return CompleteSelfTestPair(candidate, info, steps, Push);

                    case PingProbeOutcome.Unauthorized:
                        sawUnauthorized = true;
                        Push(new SelfTestStep("Код связи", false,
                            "ПК найден, но код связи неверный. На ПК откройте «QR телефона» заново и отсканируйте свежий QR-код."));
                        break;

                    case PingProbeOutcome.ReachedOther:
                        Push(new SelfTestStep("Код связи", false,
                            "На этом адресе отвечает другая программа (не IXROTO). Перезапустите IXROTO на ПК: возможно, порт 51337 занят."));
                        break;

                    default: // port looked open in the raw check, now no HTTP answer
                        Push(new SelfTestStep("Код связи", false,
                            "Порт открыт, но IXROTO на ПК не ответил на запрос. Перезапустите IXROTO на компьютере и повторите проверку."));
                        break;
                }
            }

            // A wrong token stops the test before discovery and the sweep, since both would use
            // the same token.
            if (sawUnauthorized)
            {
                SetLinkStatus(BridgeLinkStatus.Failed);
                Push(new SelfTestStep("Итог", false, "Код связи не подходит — отсканируйте новый QR-код с экрана ПК."));
                return new SelfTestResult(false, null, steps);
            }

            var discovered = await DiscoverDesktopAsync(ct);
            // A discovered address already among the candidates was just tested, so it is skipped
            // without pushing a step.
            if (discovered is not null && !info.Hosts.Any(h => string.Equals(h, discovered, StringComparison.OrdinalIgnoreCase)))
            {
                Push(new SelfTestStep("Автопоиск в сети", true, "ПК ответил на автопоиск: " + discovered + ". Проверяем код связи..."));
                var discoveredOutcome = await PingProbeAsync(discovered, info.Token);
                if (discoveredOutcome == PingProbeOutcome.Ok200)
                {
                    Push(new SelfTestStep("Код связи", true, "ПК принял код связи."));
                    return CompleteSelfTestPair(discovered, info, steps, Push);
                }

                Push(new SelfTestStep("Код связи", false,
                    discoveredOutcome == PingProbeOutcome.Unauthorized
                        ? "ПК найден автопоиском, но код связи неверный — отсканируйте новый QR-код с экрана ПК."
                        : "ПК найден автопоиском, но не отвечает на порт 51337 — на ПК нажмите «Разрешить в брандмауэре» в окне «QR телефона»."));
            }
            else if (discovered is null)
            {
                Push(new SelfTestStep("Автопоиск в сети", false, "ПК не ответил на автопоиск (UDP 51338). Это нормально, если сеть блокирует broadcast; продолжаем."));
            }

            Push(new SelfTestStep("Поиск по сети", null, "Сканируем подсеть телефона (до 4 секунд)..."));
            // Passing ct lets the caller cancel the sweep as well.
            var scanned = await ScanSubnetForDesktopAsync(info.Token, ct);
            if (scanned is not null)
            {
                Push(new SelfTestStep("Поиск по сети", true, "ПК найден сканированием сети: " + scanned + "."));
                return CompleteSelfTestPair(scanned, info, steps, Push);
            }

            Push(new SelfTestStep("Поиск по сети", false, "В сети телефона ПК с IXROTO не найден."));
            SetLinkStatus(BridgeLinkStatus.Failed);
            Push(new SelfTestStep("Итог", false,
                sawRefused
                    ? "ПК виден в сети, но подключение блокируется. На ПК: окно «QR телефона» → кнопка «Разрешить в брандмауэре» (подтвердите запрос администратора), затем повторите проверку."
                    : "ПК не найден. Проверьте: 1) IXROTO открыт на ПК; 2) телефон и ПК в одной Wi-Fi сети (не гостевой); 3) VPN/прокси на телефоне выключен; 4) на роутере выключена «изоляция клиентов»."));
            return new SelfTestResult(false, null, steps);
        }
        catch (Exception ex)
        {
            SetLinkStatus(BridgeLinkStatus.Failed);
            Push(new SelfTestStep("Итог", false, "Проверка прервана: " + ex.Message));
            return new SelfTestResult(false, null, steps);
        }
    }

    /// <summary>
    /// Shows the first four characters followed by up to eight bullets. An 18-character token shows
    /// four characters and eight bullets, a 6-character token four characters and two bullets, and
    /// tokens of four characters or fewer are shown unchanged.
    /// </summary>
    private static string MaskToken(string token)
    {
        return token.Length <= 4 ? token : token[..4] + new string('•', Math.Min(token.Length - 4, 8));
    }

    /// <summary>
    /// The only place the self-test writes Preferences: host and token are saved together once a
    /// candidate has accepted the token.
    /// </summary>
    private SelfTestResult CompleteSelfTestPair(string host, PairingInfo info, List<SelfTestStep> steps, Action<SelfTestStep> push)
    {
        Preferences.Default.Set("pcScannerHost", host);
        Preferences.Default.Set("pcScannerToken", info.Token);
        SetLinkStatus(BridgeLinkStatus.Connected);
        DesktopRediscovered?.Invoke(host);
        push(new SelfTestStep("Итог", true, "Связь с ПК работает: " + host + ". Адрес сохранён."));
        return new SelfTestResult(true, host, steps);
    }

    /// <summary>
    /// Raises LinkStatusChanged only on a real change, on the caller's thread.
    /// </summary>
    private void SetLinkStatus(BridgeLinkStatus status)
    {
        if (LinkStatus == status)
        {
            return;
        }

        LinkStatus = status;
        LinkStatusChanged?.Invoke();
    }

    private string CurrentHost()
    {
        // A provider returning null falls back to the saved value, while a provider returning an
        // empty string does not.
        return HostProvider?.Invoke()?.Trim() ?? Preferences.Default.Get("pcScannerHost", string.Empty);
    }

    private string CurrentToken()
    {
        return TokenProvider?.Invoke()?.Trim() ?? Preferences.Default.Get("pcScannerToken", string.Empty);
    }

    private static string ScanUrl(string host)
    {
        return BridgeUrl(host, "/scan");
    }

    private static string BridgeUrl(string host, string path)
    {
        if (!host.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            return "http://" + host.TrimEnd('/') + path;
        }

        return host.TrimEnd('/') + path;
    }

    // --- QR payload parsing -------

    private static System.Text.Json.JsonElement? JsonPropertyIgnoreCase(System.Text.Json.JsonElement root, string name)
    {
        // The first property whose name matches case-insensitively wins. Callers pass only
        // objects, because EnumerateObject throws on any other kind.
        foreach (var property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Strings come back as their value and numbers as raw text, so 51337 becomes "51337". Every
    /// other kind gives null.
    /// </summary>
    private static string? JsonStringProperty(System.Text.Json.JsonElement root, string name)
    {
        var value = JsonPropertyIgnoreCase(root, name);
        return value switch
        {
            { ValueKind: System.Text.Json.JsonValueKind.String } => value.Value.GetString(),
            { ValueKind: System.Text.Json.JsonValueKind.Number } number => number.GetRawText(),
            _ => null
        };
    }

    private static string AddPort(string candidate, string? port)
    {
        if (candidate.Contains(':') || string.IsNullOrWhiteSpace(port))
        {
            return candidate;
        }

        return candidate + ":" + port;
    }

    /// <summary>
    /// Skips blank candidates and adds each host with its port only once, compared
    /// case-insensitively.
    /// </summary>
    private static void AddPairingHost(List<string> hosts, string? candidate, string? port)
    {
        var trimmed = candidate?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return;
        }

        var withPort = AddPort(trimmed, port);
        if (!hosts.Any(h => string.Equals(h, withPort, StringComparison.OrdinalIgnoreCase)))
        {
            hosts.Add(withPort);
        }
    }
}
