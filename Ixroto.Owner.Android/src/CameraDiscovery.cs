using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixroto.Owner.Android;

/// <summary>
/// Finds IP cameras in the pharmacy's Wi-Fi: an ONVIF WS-Discovery probe sent to the LAN
/// multicast group, answered by every ONVIF camera and recorder.
/// </summary>
public static class CameraDiscovery
{
    private static readonly IPEndPoint MulticastGroup = new(IPAddress.Parse("239.255.255.250"), 3702);

    /// <summary>Where the probe goes: the ONVIF multicast group; a host that has no LAN points it at its own stand-in.</summary>
    public static IPEndPoint ProbeTarget { get; set; } = MulticastGroup;

    /// <summary>Each answering device once, with how it was found.</summary>
    public static async Task<List<(string Host, string Method)>> DiscoverAsync(TimeSpan timeout)
    {
        var found = new List<(string Host, string Method)>();
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        var probe = Encoding.UTF8.GetBytes(
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
            "<e:Envelope xmlns:e=\"http://www.w3.org/2003/05/soap-envelope\" " +
            "xmlns:w=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" " +
            "xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" " +
            "xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\">" +
            "<e:Header><w:MessageID>uuid:" + Guid.NewGuid() + "</w:MessageID>" +
            "<w:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</w:To>" +
            "<w:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</w:Action></e:Header>" +
            "<e:Body><d:Probe><d:Types>dn:NetworkVideoTransmitter</d:Types></d:Probe></e:Body></e:Envelope>");
        await udp.SendAsync(probe, probe.Length, ProbeTarget);

        using var cancellation = new CancellationTokenSource(timeout);
        try
        {
            while (true)
            {
                var reply = await udp.ReceiveAsync(cancellation.Token);
                // The reply names the device's service address; the sender's address is the fallback.
                var text = Encoding.UTF8.GetString(reply.Buffer);
                var match = Regex.Match(text, @"https?://(\d{1,3}(?:\.\d{1,3}){3})");
                var host = match.Success ? match.Groups[1].Value : reply.RemoteEndPoint.Address.ToString();
                if (!found.Any(x => x.Host == host)) found.Add((host, "ONVIF"));
            }
        }
        catch (OperationCanceledException) { /* время поиска вышло */ }
        return found;
    }
}
