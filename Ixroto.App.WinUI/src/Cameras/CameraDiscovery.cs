using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixroto.App.WinUI;

/// <summary>
/// Finds IP cameras on the pharmacy's network: an ONVIF WS-Discovery probe sent to the LAN
/// multicast group, answered by every ONVIF camera and recorder.
/// </summary>
public static class CameraDiscovery
{
    private static readonly IPEndPoint MulticastGroup = new(IPAddress.Parse("239.255.255.250"), 3702);

    /// <summary>
    /// Each answering device once: its address and a hint of what it is ("ONVIF", with the model
    /// name when the device gives one).
    /// </summary>
    public static Task<List<(string Host, string Hint)>> DiscoverAsync(TimeSpan timeout) => DiscoverAsync(timeout, MulticastGroup);

    /// <summary>Sends the probe to target and collects the replies until the timeout.</summary>
    internal static async Task<List<(string Host, string Hint)>> DiscoverAsync(TimeSpan timeout, IPEndPoint target)
    {
        var found = new List<(string Host, string Hint)>();
        var messageId = "uuid:" + Guid.NewGuid();
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        var probe = Encoding.UTF8.GetBytes(
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
            "<e:Envelope xmlns:e=\"http://www.w3.org/2003/05/soap-envelope\" " +
            "xmlns:w=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" " +
            "xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" " +
            "xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\">" +
            "<e:Header><w:MessageID>" + messageId + "</w:MessageID>" +
            "<w:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</w:To>" +
            "<w:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</w:Action></e:Header>" +
            "<e:Body><d:Probe><d:Types>dn:NetworkVideoTransmitter</d:Types></d:Probe></e:Body></e:Envelope>");
        await udp.SendAsync(probe, probe.Length, target);

        using var cancellation = new CancellationTokenSource(timeout);
        try
        {
            while (true)
            {
                var reply = await udp.ReceiveAsync(cancellation.Token);
                var text = Encoding.UTF8.GetString(reply.Buffer);
                // A reply to another computer's probe names that probe's id, not ours.
                var relatesTo = Regex.Match(text, @"RelatesTo[^>]*>\s*([^<\s]+)\s*<");
                if (relatesTo.Success && relatesTo.Groups[1].Value != messageId)
                {
                    continue;
                }

                // The device's service address (XAddrs) names its host; the sender is the fallback.
                var address = Regex.Match(text, @"https?://(\d{1,3}(?:\.\d{1,3}){3})");
                var host = address.Success ? address.Groups[1].Value : reply.RemoteEndPoint.Address.ToString();
                var name = Regex.Match(text, @"onvif://www\.onvif\.org/(?:name|hardware)/([^\s<]+)");
                var hint = name.Success ? "ONVIF · " + Uri.UnescapeDataString(name.Groups[1].Value) : "ONVIF";
                if (!found.Any(x => x.Host == host))
                {
                    found.Add((host, hint));
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The search time is over.
        }

        return found;
    }
}
