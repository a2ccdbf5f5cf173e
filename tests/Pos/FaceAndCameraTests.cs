using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Ixroto.App.WinUI;
using Ixroto.Application.Analytics;
using Ixroto.Application.FaceRecognition;

namespace Ixroto.Tests.Pos;

/// <summary>
/// The camera jobs that need no camera: staff faces recognised on gray frames, the
/// door counter, the saved camera list and its addresses and the LAN search, through
/// the calls MainWindow makes. Frames are drawn here; no test reaches a camera.
/// </summary>
public sealed class FaceAndCameraTests
{
    private const int FrameWidth = 160;
    private const int FrameHeight = 120;

    /// <summary>A gray frame with a face-sized patch of the given texture at (40, 20), under some light.</summary>
    private static byte[] Frame(Func<int, int, double> texture, double gain, double offset, int seed)
    {
        var random = new Random(seed);
        var frame = new byte[FrameWidth * FrameHeight];
        for (var y = 0; y < FrameHeight; y++)
        {
            for (var x = 0; x < FrameWidth; x++)
            {
                var inFace = x is >= 40 and < 104 && y is >= 20 and < 84;
                var value = inFace ? texture(x - 40, y - 20) : 90;
                frame[y * FrameWidth + x] = (byte)Math.Clamp(value * gain + offset + random.Next(-2, 3), 0, 255);
            }
        }

        return frame;
    }

    /// <summary>What MainWindow.ComputeFaceDescriptor does with a detected face box.</summary>
    private static float[] Descriptor(byte[] frame)
    {
        var face = GrayFace.ExtractFace(frame, FrameWidth, FrameHeight, 36, 16, 72, 72);
        GrayFace.EqualizeHistogram(face);
        return LbphModel.ComputeDescriptor(face);
    }

    [Fact]
    public void An_enrolled_face_is_recognised_under_other_light_and_a_stranger_is_not()
    {
        static double Employee(int x, int y) => 120 + 60 * Math.Sin(x / 5.0) * Math.Cos(y / 7.0) + (x is > 12 and < 24 && y is > 18 and < 26 ? -50 : 0);
        static double Stranger(int x, int y) => 120 + 70 * Math.Sin((x + 2 * y) / 3.0);
        var employeeId = Guid.NewGuid();
        var samples = Enumerable.Range(0, 3).Select(i => Descriptor(Frame(Employee, 1 - 0.1 * i, 10 * i, i))).ToList();
        // Stored and read back as the face store keeps them.
        var enrolled = new[] { PersonTemplates.FromBytes(employeeId, new PersonTemplates(employeeId, samples).ToBytes()) };
        var matcher = new FaceMatcher(null);

        var seen = matcher.Identify(Descriptor(Frame(Employee, 0.6, 40, 7)), enrolled);
        var stranger = matcher.Identify(Descriptor(Frame(Stranger, 1, 0, 8)), enrolled);

        Assert.Equal(employeeId, seen?.UserId);
        Assert.Null(stranger);
    }

    /// <summary>An empty doorway with a person-sized bright patch centred at row y.</summary>
    private static byte[] Doorway(int? personY)
    {
        var frame = new byte[FrameWidth * FrameHeight];
        Array.Fill(frame, (byte)70);
        if (personY is { } centre)
        {
            for (var y = Math.Max(0, centre - 12); y < Math.Min(FrameHeight, centre + 12); y++)
            {
                Array.Fill(frame, (byte)200, y * FrameWidth + 72, 16);
            }
        }

        return frame;
    }

    [Fact]
    public void The_door_counter_counts_a_walk_in_across_the_line_and_not_a_walk_out()
    {
        var counter = new VisitorCounter(null);
        int Walk(params int?[] positions) => positions.Sum(y => counter.Feed(Doorway(y), FrameWidth, FrameHeight));

        Walk((int?)null);
        var walkIn = Walk(10, 30, 50, 70, 90, 110, null, null, null, null);
        var walkOut = Walk(110, 90, 70, 50, 30, 10, null, null, null, null);

        Assert.Equal((1, 0), (walkIn, walkOut));
    }

    [Fact]
    public void Cameras_are_saved_with_one_visitor_camera_and_give_their_brand_addresses()
    {
        var folder = Directory.CreateTempSubdirectory("ixroto-cameras-").FullName;
        var previous = CameraStore.FilePath;
        CameraStore.FilePath = Path.Combine(folder, "cameras.json");
        try
        {
            var door = new PharmacyCamera(Guid.NewGuid(), "Вход", "10.0.0.5", 554, CameraBrands.Hikvision, 2, "admin", "", true, true, false);
            var hall = new PharmacyCamera(Guid.NewGuid(), "Зал", "10.0.0.6", 554, CameraBrands.Dahua, 1, "admin", "", true, false, false);
            CameraStore.Add(door);
            CameraStore.Add(hall);
            CameraStore.Update(hall with { Name = "Торговый зал" });
            CameraStore.SetAnalyticsCamera(hall.Id);

            var saved = CameraStore.Load();

            Assert.Equal(new[] { ("Вход", false), ("Торговый зал", true) }, saved.Select(c => (c.Name, c.AnalyticsEnabled)));
            Assert.Equal("http://10.0.0.5/ISAPI/Streaming/channels/201/picture", CameraStore.SnapshotCandidates(saved[0]).First());
            Assert.Equal("http://10.0.0.6/cgi-bin/snapshot.cgi?channel=1", CameraStore.SnapshotCandidates(saved[1]).First());
            Assert.Equal(CameraBrands.Dahua, CameraStore.BrandFromSnapshotUrl(CameraStore.SnapshotCandidates(saved[1]).First()));
            Assert.Equal(
                "rtsp://admin:p%40ss%3A1@10.0.0.5:554/Streaming/tracks/201?starttime=20260601T080000Z&endtime=20260601T081000Z",
                CameraStore.BuildHikvisionPlaybackUri("10.0.0.5", 554, 2, "admin", "p@ss:1", new DateTime(2026, 6, 1, 8, 0, 0), new DateTime(2026, 6, 1, 8, 10, 0)));
            Assert.Single(CameraStore.Remove(door.Id));
        }
        finally
        {
            CameraStore.FilePath = previous;
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task Camera_search_reads_the_reply_to_its_own_probe()
    {
        // Stands for a camera answering WS-Discovery, on loopback.
        using var camera = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var search = CameraDiscovery.DiscoverAsync(TimeSpan.FromSeconds(2), (IPEndPoint)camera.Client.LocalEndPoint!);

        var probe = await camera.ReceiveAsync();
        var messageId = Regex.Match(Encoding.UTF8.GetString(probe.Buffer), "<w:MessageID>(.*?)</w:MessageID>").Groups[1].Value;
        async Task Reply(string relatesTo, string address)
        {
            var reply = Encoding.UTF8.GetBytes(
                "<e:Envelope><e:Header><w:RelatesTo>" + relatesTo + "</w:RelatesTo></e:Header><e:Body><d:ProbeMatches><d:ProbeMatch>" +
                "<d:Scopes>onvif://www.onvif.org/type/video_encoder onvif://www.onvif.org/name/DS-2CD1023</d:Scopes>" +
                "<d:XAddrs>http://" + address + "/onvif/device_service</d:XAddrs></d:ProbeMatch></d:ProbeMatches></e:Body></e:Envelope>");
            await camera.SendAsync(reply, reply.Length, probe.RemoteEndPoint);
        }

        await Reply("uuid:" + Guid.NewGuid(), "10.0.0.9");
        await Reply(messageId, "10.0.0.7");
        var found = await search;

        Assert.Contains("NetworkVideoTransmitter", Encoding.UTF8.GetString(probe.Buffer));
        Assert.Equal(new[] { ("10.0.0.7", "ONVIF · DS-2CD1023") }, found);
    }
}
