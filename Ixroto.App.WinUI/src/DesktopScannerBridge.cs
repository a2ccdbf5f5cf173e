/*
 * Runs a small LAN endpoint that a phone scanner app uses to send barcodes and sales to this
 * desktop. A TCP listener serves a minimal HTTP-like protocol: each connection carries one POST
 * request and gets one plain-text reply, and then the connection is closed. A UDP responder
 * answers discovery broadcasts with the host and port to connect to. Every request except a 404 or
 * a bad body length must carry the shared token, and the token is checked before any callback
 * runs. Thread-safe timestamps record the last discovery, the last inbound connection and the last
 * authorized request, and the three loops and all handlers share one cancellation source.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static System.Text.Encoding;

namespace Ixroto.App.WinUI;

/// <summary>
/// Embedded TCP endpoint for IXROTO Scanner on LAN (same network as the main Windows install).
/// </summary>
internal sealed class DesktopScannerBridge : IAsyncDisposable
{
    public const int DiscoveryPort = 51338;
    private const string DiscoveryRequest = "IXROTO-DISCOVER-V1";
    private readonly TcpListener listener;
    private readonly string token;
    private readonly Action<string> onBarcode;
    private readonly Func<PhoneSaleDto, Task<PhoneSaleAck>> onSale;
    private UdpClient? discovery;
    private static readonly JsonSerializerOptions SaleJsonOptions = new() { PropertyNameCaseInsensitive = true };
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Each stamp holds UTC ticks written through Interlocked, because the accept and discovery
    /// loops write them on pool threads while UI code reads them; 0 means the event has not
    /// happened yet.
    /// </summary>
    private long lastDiscoveryTicks;
    private long lastInboundTicks;
    private long lastAuthorizedTicks;

    private DesktopScannerBridge(int port, string token, Action<string> onBarcode, Func<PhoneSaleDto, Task<PhoneSaleAck>> onSale)
    {
        listener = new TcpListener(IPAddress.Any, port);
        this.token = token;
        this.onBarcode = onBarcode;
        this.onSale = onSale;
        Port = port;
    }

    public int Port { get; }
    public bool IsListening { get; private set; }
    public string? StartError { get; private set; }
    public string Host => LocalIpAddress();
    public string Token => token;
    public bool DiscoveryEnabled => discovery != null;

    public DateTimeOffset? LastDiscoveryAtUtc => ReadStamp(ref lastDiscoveryTicks);
    public DateTimeOffset? LastInboundAtUtc => ReadStamp(ref lastInboundTicks);
    public DateTimeOffset? LastAuthorizedAtUtc => ReadStamp(ref lastAuthorizedTicks);

    private static DateTimeOffset? ReadStamp(ref long field)
    {
        long ticks = Interlocked.Read(ref field);
        // An unset field reads as null rather than as the year-one date that 0 ticks would give.
        return ticks == 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
    }

    private static void Stamp(ref long field) => Interlocked.Exchange(ref field, DateTimeOffset.UtcNow.UtcTicks);

    public string PairingPayload
    {
        get
        {
            // Up to four addresses in score order; the phone gets the whole list as well as the
            // first entry as its primary host, with the loopback address used only when nothing
            // was found.
            List<string> candidates = LocalIpCandidates().Take(4).ToList();
            string primaryHost = candidates.FirstOrDefault() ?? "127.0.0.1";
            return System.Text.Json.JsonSerializer.Serialize(new
            {
                p = "ixroto-scanner",
                h = primaryHost,
                hosts = candidates,
                port = Port,
                t = token,
            });
        }
    }

    /// <summary>
    /// This never throws for a port that cannot be opened: callers check IsListening and
    /// StartError, and the returned bridge still has to be disposed.
    /// </summary>
    public static DesktopScannerBridge Start(int port, string token, Action<string> onBarcode, Func<PhoneSaleDto, Task<PhoneSaleAck>> onSale)
    {
        DesktopScannerBridge bridge = new DesktopScannerBridge(port, token, onBarcode, onSale);
        bridge.TryStartListening();
        return bridge;
    }

    private void TryStartListening()
    {
        try
        {
            listener.Start();
            IsListening = true;
            // Both loops are started without being awaited and stop through the shared
            // cancellation token. Discovery is only attempted once the TCP listener has started,
            // so a failed Start leaves discovery off as well.
            _ = AcceptLoopAsync();
            StartDiscoveryResponder();
        }
        catch (Exception ex)
        {
            IsListening = false;
            StartError = ex.Message;
        }
    }

    /// <summary>
    /// Answers phone auto-discovery broadcasts so the app can reconnect without asking for the desktop IP.
    /// </summary>
    private void StartDiscoveryResponder()
    {
        try
        {
            UdpClient udp = new UdpClient(AddressFamily.InterNetwork);
            // ReuseAddress is set before Bind so the bind can succeed while another socket also
            // uses the discovery port. If the bind fails, discovery stays null and
            // DiscoveryEnabled reports false.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
            discovery = udp;
            _ = DiscoveryLoopAsync(udp);
        }
        catch
        {
            // Manual pairing / saved host still works if discovery cannot bind.
        }
    }

    private async Task DiscoveryLoopAsync(UdpClient udp)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                UdpReceiveResult received = await udp.ReceiveAsync(cancellation.Token).ConfigureAwait(false);
                // The whole datagram has to equal the request string exactly, so trailing bytes or
                // other traffic on the port are ignored without any reply.
                string text = ASCII.GetString(received.Buffer);
                if (text != DiscoveryRequest)
                {
                    continue;
                }

                Stamp(ref lastDiscoveryTicks);
                string host = BestHostForRequester(received.RemoteEndPoint.Address);
                // The doubled braces give literal braces, so the reply is the marker, a space and
                // a small JSON object, for example IXROTO-HERE followed by host and port fields,
                // sent back to the sender's endpoint.
                byte[] response = ASCII.GetBytes($"IXROTO-HERE {{\"host\":\"{host}\",\"port\":{Port}}}");
                await udp.SendAsync(response, received.RemoteEndPoint, cancellation.Token).ConfigureAwait(false);
            }
            catch when (cancellation.IsCancellationRequested)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch
            {
                try
                {
                    await Task.Delay(100, cancellation.Token).ConfigureAwait(false);
                }
                catch
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Prefer the PC IP on the same subnet as the phone (e.g. guest 192.168.31.177 when phone is 192.168.31.x,
    /// even if this PC also uses 192.168.105.x for another adapter).
    /// </summary>
    private static string BestHostForRequester(IPAddress requester)
    {
        List<string> candidates = LocalIpCandidates();
        // Only IPv4 requesters are matched; any other address family falls straight through to the
        // best-scored candidate.
        if (requester.AddressFamily == AddressFamily.InterNetwork)
        {
            byte[] req = requester.GetAddressBytes();
            foreach (string candidate in candidates)
            {
                if (!IPAddress.TryParse(candidate, out IPAddress? pc))
                {
                    continue;
                }

                byte[] b = pc.GetAddressBytes();
                // Only the first three bytes are compared, so the check treats every network as a
                // /24. The first candidate in score order that shares those bytes with the phone
                // wins.
                if (b[0] == req[0] && b[1] == req[1] && b[2] == req[2])
                {
                    return candidate;
                }
            }
        }

        return candidates.FirstOrDefault() ?? "127.0.0.1";
    }

    private async Task AcceptLoopAsync()
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                TcpClient client = await listener.AcceptTcpClientAsync(cancellation.Token);
                // Each connection is handled on the thread pool so a slow client cannot block
                // further accepts.
                _ = Task.Run(() => HandleClientAsync(client), cancellation.Token);
            }
            catch when (cancellation.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                // A non-cancellation accept error pauses 250 ms before the loop tries again.
                await Task.Delay(250, cancellation.Token).ConfigureAwait(false);
            }
        }
    }

    private async Task HandleClientAsync(TcpClient client)
    {
        try
        {
            // Inbound is stamped before any parsing, so it records every connection, including
            // ones later rejected.
            Stamp(ref lastInboundTicks);
            using TcpClient c = client;
            NetworkStream stream = c.GetStream();
            try
            {
                using System.IO.StreamReader reader = new(stream, UTF8, true, -1, true);
                string? requestLine = await reader.ReadLineAsync().ConfigureAwait(false);

                // Routes are matched case-insensitively by prefix of the request line; the path
                // must follow "POST " directly, and anything else gets a 404 without the headers
                // being read.
                string? route = requestLine is null ? null
                    : requestLine.StartsWith("POST /scan", StringComparison.OrdinalIgnoreCase) ? "scan"
                    : requestLine.StartsWith("POST /ping", StringComparison.OrdinalIgnoreCase) ? "ping"
                    : requestLine.StartsWith("POST /sale", StringComparison.OrdinalIgnoreCase) ? "sale"
                    : null;
                if (route is null)
                {
                    await WriteResponseAsync(stream, 404, "not found").ConfigureAwait(false);
                    return;
                }

                int contentLength = 0;
                string? header;
                // Headers are read until the blank line that ends them, or until end of stream.
                // Lines with no colon or an empty name are skipped, and if Content-Length appears
                // more than once, the last value that parses is used.
                while (!string.IsNullOrEmpty(header = await reader.ReadLineAsync().ConfigureAwait(false)))
                {
                    int colon = header.IndexOf(':');
                    if (colon <= 0)
                    {
                        continue;
                    }

                    string name = header[..colon];
                    if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(header[(colon + 1)..].Trim(), out int parsed))
                    {
                        contentLength = parsed;
                    }
                }

                // A missing Content-Length leaves 0, so every route needs a body of 1 to 16384
                // bytes.
                if (contentLength <= 0 || contentLength > 16 * 1024)
                {
                    await WriteResponseAsync(stream, 400, "bad request").ConfigureAwait(false);
                    return;
                }

                // Content-Length counts bytes while the reads count chars, so the loop tracks the
                // UTF-8 byte size of the chars read and stops once it reaches the declared length.
                char[] buffer = new char[contentLength];
                int read = 0;
                int bytesRead = 0;
                while (bytesRead < contentLength)
                {
                    // Each read asks for at most as many chars as bytes remain, which can never
                    // overshoot because every char is at least one UTF-8 byte. For example, with
                    // Content-Length 5 and the body "é" followed by "abc", four chars come back,
                    // they count as 5 bytes, and the loop stops.
                    int n = await reader.ReadAsync(buffer.AsMemory(read, contentLength - bytesRead)).ConfigureAwait(false);
                    if (n == 0)
                    {
                        // A client that closes early leaves a short body, which is passed on as it
                        // is.
                        break;
                    }

                    read += n;
                    bytesRead = UTF8.GetByteCount(buffer, 0, read);
                }

                string body = new string(buffer, 0, read);
                switch (route)
                {
                    case "ping":
                        await HandlePingAsync(stream, body).ConfigureAwait(false);
                        return;
                    case "sale":
                        await HandleSaleAsync(stream, body).ConfigureAwait(false);
                        return;
                    default:
                        break;
                }

                using JsonDocument document = JsonDocument.Parse(body);
                JsonElement root = document.RootElement;
                string? kv = root.TryGetProperty("token", out JsonElement tokenEl) ? tokenEl.GetString() : null;
                string? barcode = root.TryGetProperty("barcode", out JsonElement barcodeEl) ? barcodeEl.GetString() : null;
                // The token must match exactly, case-sensitively, and a blank barcode is answered
                // with 401 just like a bad token.
                if (!string.Equals(kv, token, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(barcode))
                {
                    await WriteResponseAsync(stream, 401, "unauthorized").ConfigureAwait(false);
                    return;
                }

                Stamp(ref lastAuthorizedTicks);
                // The reply is written before the callback, so the phone gets its 200 whatever
                // onBarcode does. An exception from the callback is swallowed by the outer catch.
                await WriteResponseAsync(stream, 200, "ok").ConfigureAwait(false);
                // The callback runs on a pool thread, not the UI thread.
                onBarcode(barcode.Trim());
            }
            finally
            {
                await stream.DisposeAsync();
            }
        }
        catch
        {
            // Scanner traffic must never crash the desktop app.
        }
    }

    /// <summary>
    /// A ping only checks the token, so the phone can test whether the pairing still works without
    /// sending data. A body that is not valid JSON gets a 400 here instead of silently closing the
    /// connection.
    /// </summary>
    private async Task HandlePingAsync(Stream stream, string body)
    {
        string? kv;
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            kv = document.RootElement.TryGetProperty("token", out JsonElement tokenEl) ? tokenEl.GetString() : null;
        }
        catch (JsonException)
        {
            await WriteResponseAsync(stream, 400, "bad request").ConfigureAwait(false);
            return;
        }

        if (!string.Equals(kv, token, StringComparison.Ordinal))
        {
            await WriteResponseAsync(stream, 401, "unauthorized").ConfigureAwait(false);
            return;
        }

        Stamp(ref lastAuthorizedTicks);
        await WriteResponseAsync(stream, 200, "pong").ConfigureAwait(false);
    }

    private async Task HandleSaleAsync(Stream stream, string body)
    {
        // Checks run in a fixed order: parse, null body, token, then sale shape. The authorized
        // stamp and the callback are reached only after all four pass.
        PhoneSaleEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<PhoneSaleEnvelope>(body, SaleJsonOptions);
        }
        catch (JsonException)
        {
            await WriteResponseAsync(stream, 400, "bad request").ConfigureAwait(false);
            return;
        }

        if (envelope is null)
        {
            await WriteResponseAsync(stream, 400, "bad request").ConfigureAwait(false);
            return;
        }

        // A missing Token in the envelope is null and never equals the configured token.
        if (!string.Equals(envelope.Token, token, StringComparison.Ordinal))
        {
            await WriteResponseAsync(stream, 401, "unauthorized").ConfigureAwait(false);
            return;
        }

        // A sale needs a non-empty Id and at least one line; this is the only validation done
        // before the sale is handed to onSale.
        if (envelope.Sale is null || envelope.Sale.Id == Guid.Empty || envelope.Sale.Lines is null || envelope.Sale.Lines.Count == 0)
        {
            await WriteResponseAsync(stream, 400, "bad request").ConfigureAwait(false);
            return;
        }

        Stamp(ref lastAuthorizedTicks);
        PhoneSaleAck ack;
        try
        {
            ack = await onSale(envelope.Sale).ConfigureAwait(false);
        }
        catch
        {
            // A throwing callback is reported the same way as a Failed result, as a 500.
            ack = PhoneSaleAck.Failed;
        }

        switch (ack)
        {
            case PhoneSaleAck.Persisted:
                await WriteResponseAsync(stream, 200, "ok").ConfigureAwait(false);
                break;
            case PhoneSaleAck.Duplicate:
                // Duplicate still gets a 200, with a different body, so a resend of an
                // already-stored sale is answered as a success.
                await WriteResponseAsync(stream, 200, "duplicate").ConfigureAwait(false);
                break;
            default:
                await WriteResponseAsync(stream, 500, "sale not persisted").ConfigureAwait(false);
                break;
        }
    }

    private static async Task WriteResponseAsync(Stream stream, int status, string body)
    {
        byte[] payload = UTF8.GetBytes(body);
        // Every status other than 200 gets the reason text "Error"; the phone has to tell cases
        // apart by the status code and the body.
        string statusText = status == 200 ? "OK" : "Error";

        string headerText =
            $"HTTP/1.1 {status} {statusText}\r\n" +
            $"Content-Type: text/plain; charset=utf-8\r\n" +
            $"Content-Length: {payload.Length}\r\n" +
            "Connection: close\r\n\r\n";

        byte[] header = UTF8.GetBytes(headerText);
        await stream.WriteAsync(header).ConfigureAwait(false);
        await stream.WriteAsync(payload).ConfigureAwait(false);
    }

    private static string LocalIpAddress() => LocalIpCandidates().FirstOrDefault() ?? "127.0.0.1";

    /// <summary>
    /// Every plausible LAN IPv4 on this PC. Multi-homed PCs prefer non-virtual IPs on private networks.
    /// </summary>
    public static List<string> LocalIpCandidates()
    {
        // Each address scores 4 if its adapter has an IPv4 gateway, 2 if it is in a private range,
        // and 1 for Ethernet or Wi-Fi adapters. For example, a private Wi-Fi address behind a
        // gateway scores 7, while a private Ethernet address with no gateway scores 3.
        List<(int Score, string Address)> scored = new List<(int, string)>();
        try
        {
            foreach (System.Net.NetworkInformation.NetworkInterface ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that are down, loopback, tunnel, or whose name or description contains
                // a virtual-adapter marker are skipped entirely.
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up ||
                    ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback ||
                    ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel ||
                    IsVirtualAdapter(ni.Description) ||
                    IsVirtualAdapter(ni.Name))
                {
                    continue;
                }

                var props = ni.GetIPProperties();
                bool hasGateway = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                foreach (var unicast in props.UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(unicast.Address))
                    {
                        continue;
                    }

                    string ip = unicast.Address.ToString();
                    int score = 0;
                    if (hasGateway)
                    {
                        score += 4;
                    }

                    if (IsPrivate(unicast.Address))
                    {
                        score += 2;
                    }

                    if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet ||
                        ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                    {
                        score += 1;
                    }

                    scored.Add((score, ip));
                }
            }
        }
        catch
        {
            // Fall through to DNS resolution.
        }

        // OrderByDescending is stable, so equal scores keep the order in which the adapters were
        // enumerated. Distinct keeps the first, highest-scored copy of an address.
        List<string> list = scored.OrderByDescending(x => x.Score).Select(x => x.Address).Distinct().ToList();
        // DNS resolution is used only when no adapter produced an address, or when adapter
        // enumeration threw. Its results are unscored and can still include virtual adapters.
        if (list.Count == 0)
        {
            try
            {
                string hostName = System.Net.Dns.GetHostName();
                list.AddRange(System.Net.Dns.GetHostAddresses(hostName)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                    .Select(a => a.ToString()));
            }
            catch
            {
                // Keep empty list.
            }
        }

        // This can be empty; callers fall back to the loopback address.
        return list;
    }

    private static bool IsVirtualAdapter(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // Matching is a case-insensitive substring test, so a marker anywhere in the adapter's
        // name or description excludes it.
        string[] markers =
        {
            "virtual",
            "hyper-v",
            "vmware",
            "virtualbox",
            "vethernet",
            "wsl",
            "loopback",
            "pseudo",
            "tap-",
            "tunnel",
            "docker",
            "bluetooth",
        };
        return markers.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsPrivate(IPAddress address)
    {
        byte[] bytes = address.GetAddressBytes();
        // Covers the private 10/8, 172.16/12 and 192.168/16 ranges plus the 169.254 link-local
        // range. The caller only passes IPv4 addresses, so four bytes are always present.
        return bytes[0] == 10 ||
               (bytes[0] == 192 && bytes[1] == 168) ||
               (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) ||
               (bytes[0] == 169 && bytes[1] == 254);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first means the faults that Stop and Dispose cause in the pending accept and
        // receive are recognized as shutdown and end both loops. Handlers already running are not
        // awaited.
        cancellation.Cancel();
        listener.Stop();
        try
        {
            discovery?.Dispose();
        }
        catch
        {
            // Best effort shutdown.
        }

        await Task.CompletedTask;
    }
}
