using System.Net;
using System.Net.Sockets;
using System.Text;
using CommunityToolkit.Maui.Views;
using Ixroto.Application.Mobile;
using Ixroto.Owner.Android;
using Ixroto.Owner.Android.Pages.More;
using Ixroto.Stubs.OwnerHost;
using Ixroto.Tests.CentralServer;
using Microsoft.Maui.Controls;
using SkiaSharp;

namespace Ixroto.Tests.Owner;

/// <summary>
/// The pharmacy's IP cameras through the app's camera pages: found on the LAN, checked and kept on
/// the phone, viewed live, in the archive and as snapshots, in a grid, and from the till through
/// the server's relay. A camera here is a small HTTP server on loopback serving a JPEG the test
/// makes, reached only at the address the user types; the player and the gallery are the
/// example host's stand-ins.
/// </summary>
[Collection(OwnerAppCollection.Name)]
public sealed class CameraTests(CentralServerFixture server)
{
    private const string CameraPassword = "cam-pass";

    private static async Task<byte[]> Bytes(ImageSource? source)
    {
        await using var stream = await ((StreamImageSource)source!).Stream(CancellationToken.None);
        using var copy = new MemoryStream();
        await stream.CopyToAsync(copy);
        return copy.ToArray();
    }

    private static PharmacyCamera Camera(string name, string host) =>
        new(Guid.NewGuid(), name, host, 554, CameraStore.BrandHikvision, 1, "admin", CameraPassword, CameraStatus.Unknown);

    private OwnerPhone OnCameras(TestBusiness business, params PharmacyCamera[] saved)
    {
        var phone = server.OwnerPhoneOf(business);
        foreach (var camera in saved) AppServices.Get<CameraStore>().Add(camera);
        phone.OpenFromMore<CamerasPage>("Камеры аптеки");
        return phone;
    }

    [Fact]
    public void A_camera_found_on_the_lan_is_checked_saved_online_and_deleted()
    {
        var business = TestBusiness.Register(server);
        using var camera = new Devices.LoopbackFiles(Photos.Jpeg(64, 48, SKColors.OrangeRed), "image/jpeg", "admin", CameraPassword);
        // Stands for the ONVIF camera answering the phone's WS-Discovery probe, on loopback.
        using var onvif = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var answered = Task.Run(async () =>
        {
            var probe = await onvif.ReceiveAsync();
            var reply = Encoding.UTF8.GetBytes("<e:Envelope><e:Body><d:ProbeMatches><d:ProbeMatch><d:XAddrs>http://127.0.0.1/onvif/device_service</d:XAddrs>" +
                "</d:ProbeMatch></d:ProbeMatches></e:Body></e:Envelope>");
            await onvif.SendAsync(reply, reply.Length, probe.RemoteEndPoint);
            return Encoding.UTF8.GetString(probe.Buffer);
        });
        var lan = CameraDiscovery.ProbeTarget;
        CameraDiscovery.ProbeTarget = (IPEndPoint)onvif.Client.LocalEndPoint!;
        try
        {
            using var phone = OnCameras(business);
            phone.Press("Найти камеры в сети");
            phone.TapRow("127.0.0.1 · ONVIF");
            Assert.Contains("NetworkVideoTransmitter", answered.Result);

            var form = phone.WaitFor<ContentPage>(page => Screen.All(page).OfType<Entry>().Any(e => e.Placeholder?.StartsWith("IP камеры", StringComparison.Ordinal) == true));
            var host = Screen.Entry(form, "IP камеры");
            Assert.Equal("127.0.0.1", host.Text);
            // The camera's web server listens on another port here; the user types it after the address.
            host.Text = camera.Host;
            Screen.Entry(form, "Название").Text = "Торговый зал";
            Screen.Entry(form, "Пароль камеры").Text = CameraPassword;
            phone.Press("Проверить и сохранить");

            phone.WaitFor<CamerasPage>(page => Screen.Texts(page).Contains("Камера подключена (Hikvision): Торговый зал."));
            Assert.Contains("В сети", Screen.Texts(Screen.Find<ListRow>(phone.Page, r => Screen.Texts(r).Contains("Торговый зал"))));
            var saved = Assert.Single(AppServices.Get<CameraStore>().Load());
            Assert.Equal((camera.Host, CameraStore.BrandHikvision, CameraStatus.Online), (saved.Host, saved.Brand, saved.Status));

            var row = Screen.Find<ListRow>(phone.Page, r => Screen.Texts(r).Contains("Торговый зал"));
            Screen.Click(Screen.Find<Button>(row, b => b.Text == "\uE872"));
            Assert.Equal("Удалить «Торговый зал»?", phone.Alert().Message);
            phone.WaitForText("Камера «Торговый зал» удалена.");
            Assert.Empty(AppServices.Get<CameraStore>().Load());
        }
        finally
        {
            CameraDiscovery.ProbeTarget = lan;
        }
    }

    [Fact]
    public void Camera_view_hands_the_live_stream_hd_and_the_archive_to_the_player()
    {
        var business = TestBusiness.Register(server);
        var door = Camera("Вход", "127.0.0.1");
        using var phone = OnCameras(business, door);
        phone.TapRow("Вход");
        var view = phone.WaitFor<CameraViewPage>();
        var player = Screen.Find<MediaElement>(view);
        Assert.Equal("rtsp://admin:cam-pass@127.0.0.1:554/Streaming/Channels/102", player.Source!.Uri.ToString());
        phone.Press("HD");
        Assert.Equal("rtsp://admin:cam-pass@127.0.0.1:554/Streaming/Channels/101", player.Source!.Uri.ToString());

        phone.Press("Запись");
        var sheet = phone.WaitFor<ContentPage>(page => page != view);
        var start = DateTime.Today.AddDays(-1).AddHours(10);
        Screen.Find<DatePicker>(sheet).Date = start.Date;
        Screen.Find<TimePicker>(sheet).Time = start.TimeOfDay;
        Screen.Entry(sheet, "Минуты").Text = "15";
        phone.Press("Смотреть запись");

        phone.WaitFor<CameraViewPage>();
        var (from, to) = (start.ToUniversalTime(), start.AddMinutes(15).ToUniversalTime());
        Assert.Equal($"rtsp://admin:cam-pass@127.0.0.1:554/Streaming/tracks/101?starttime={from:yyyyMMdd'T'HHmmss'Z'}&endtime={to:yyyyMMdd'T'HHmmss'Z'}",
            player.Source!.Uri.ToString());
        Assert.Contains("Просмотр записи", phone.Texts);
    }

    [Fact]
    public void Camera_view_shows_http_snapshots_when_no_stream_opens_and_saves_one_to_the_gallery()
    {
        var business = TestBusiness.Register(server);
        var frame = Photos.Jpeg(64, 48, SKColors.SeaGreen);
        using var camera = new Devices.LoopbackFiles(frame, "image/jpeg", "admin", CameraPassword);
        var gallery = Directory.CreateTempSubdirectory("ixroto-gallery-").FullName;
        var previous = global::Android.App.Application.Context;
        global::Android.App.Application.Context = new Gallery(gallery);
        try
        {
            using var phone = OnCameras(business, Camera("Касса", camera.Host));
            phone.TapRow("Касса");
            var view = phone.WaitFor<CameraViewPage>();
            // No RTSP address can be made of a host with a web port: the view goes to snapshots at once.
            phone.Wait(() => Screen.Texts(view).Contains("Онлайн"), "the first snapshot");
            Assert.Equal(frame, OwnerPhone.Await(() => Bytes(Screen.All(view).OfType<Image>().Single(i => i.IsVisible).Source)));
            Assert.Contains("Режим снимков", phone.Texts);

            phone.Press("Снимок");
            Assert.Equal("Снимок сохранён в галерее устройства.", phone.Alert().Message);
            var saved = Assert.Single(Directory.GetFiles(Path.Combine(gallery, "Pictures", "IXROTO")));
            Assert.StartsWith("IXROTO_Касса_", Path.GetFileName(saved));
            Assert.Equal(frame, File.ReadAllBytes(saved));
            Assert.Equal(CameraStatus.Online, AppServices.Get<CameraStore>().Load().Single().Status);
        }
        finally
        {
            global::Android.App.Application.Context = previous;
            Directory.Delete(gallery, true);
        }
    }

    [Fact]
    public void Camera_grid_shows_a_snapshot_tile_of_each_camera_that_answers()
    {
        var business = TestBusiness.Register(server);
        var frame = Photos.Jpeg(64, 48, SKColors.SteelBlue);
        using var hall = new Devices.LoopbackFiles(frame, "image/jpeg", "admin", CameraPassword);
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var closed = $"127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}";
        silent.Stop();

        using var phone = OnCameras(business, Camera("Зал", hall.Host), Camera("Склад", closed));
        phone.Press("Сетка камер");
        var grid = phone.WaitFor<CamerasGridPage>();
        Image Tile(string name) => Screen.All(grid).OfType<Grid>().First(g => g.Children.OfType<Image>().Any() && Screen.Texts(g).Contains(name)).Children.OfType<Image>().Single();
        phone.Wait(() => Tile("Зал").Source is not null, "the hall's tile");
        Assert.Equal(frame, OwnerPhone.Await(() => Bytes(Tile("Зал").Source)));
        Assert.Null(Tile("Склад").Source);
    }

    [Fact]
    public void Remote_camera_shared_by_the_till_shows_its_latest_relayed_frame()
    {
        var business = TestBusiness.Register(server);
        var entry = new CameraRegistryEntry(Guid.NewGuid(), "Касса ПК", CameraStore.BrandDahua, 2);
        var frame = Photos.Jpeg(64, 48, SKColors.Gold);
        OwnerPhone.Await(async () =>
        {
            await business.Owner.PushCameraRegistryAsync(business.StoreId, [entry], default);
            await business.Owner.PushCameraFrameAsync(business.StoreId, entry.CameraId, frame, default);
            return true;
        });

        using var phone = OnCameras(business);
        phone.TapRow("Касса ПК");
        var view = phone.WaitFor<RemoteCameraViewPage>();
        phone.Wait(() => Screen.Texts(view).Contains("Онлайн (удалённо)"), "the relayed frame");
        Assert.Equal(frame, OwnerPhone.Await(() => Bytes(Screen.All(view).OfType<Image>().Single().Source)));
    }

    /// <summary>The phone's gallery: MediaStore items written as files under a folder.</summary>
    private sealed class Gallery : global::Android.Content.Context
    {
        public Gallery(string folder) => ContentResolver = new global::Android.Content.ContentResolver(folder);
    }
}
