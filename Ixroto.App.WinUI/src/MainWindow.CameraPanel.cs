using Ixroto.Application.Mobile;
using LibVLCSharp.Platforms.Windows;
using LibVLCSharp.Shared;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace Ixroto.App.WinUI;

/// <summary>
/// The cameras section and the camera services behind it: the list with its buttons, the view
/// pane (MainPage.xaml.cs), the face attendance card (MainWindow.FaceAttendanceCard.cs); the visitor loop
/// (RunAnalyticsCameraLoopAsync) with the hourly counts it writes to the store and the outbox; the
/// face loop (StartFaceTracking); and the focused video (MainWindow.Camera.cs) played through
/// LibVLC. Cameras are reached only at the addresses the user entered or picked from discovery.
/// </summary>
public sealed partial class MainWindow
{
    private bool camerasPanelBuilt;
    private VideoView? videoView;
    private TextBlock? visitorsTodayText;
    private DateTimeOffset visitorHourUtc = DateTimeOffset.MinValue;
    private DateTimeOffset visitorLastFlushUtc = DateTimeOffset.MinValue;
    private int visitorHourFlushed;

    // ---- Section ----

    private void InitCamerasPanel()
    {
        if (!camerasPanelBuilt)
        {
            BuildCamerasPanel();
            camerasPanelBuilt = true;
        }

        RefreshCameraList();
        UpdateVisitorsTodayLine();
        UpdateFaceAttendanceUi();
        UpdateFaceRecognitionStatusLine();
    }

    private void BuildCamerasPanel()
    {
        EnsureVlcProbed();
        cameraListView = new ListView { SelectionMode = ListViewSelectionMode.Single, MinHeight = 240 };
        cameraListView.SelectionChanged += CameraList_SelectionChanged;

        var add = new Button { Content = "Добавить" };
        add.Click += AddCamera_Click;
        var edit = new Button { Content = "Изменить" };
        edit.Click += EditCamera_Click;
        var remove = new Button { Content = "Удалить" };
        remove.Click += (_, _) => RemoveSelectedCamera();
        var find = new Button { Content = "Найти камеры" };
        find.Click += FindCameras_Click;

        cameraGridToggle = new ToggleButton { Content = "Все камеры" };
        cameraGridToggle.Checked += (_, _) => { cameraGridMode = true; ShowCameraView(); };
        cameraGridToggle.Unchecked += (_, _) => { cameraGridMode = false; ShowCameraView(); };
        var gridSize = new ComboBox { ItemsSource = new[] { 1, 4, 9, 16 }, SelectedItem = cameraGridSize, MinWidth = 70 };
        ToolTipService.SetToolTip(gridSize, "Камер в сетке");
        gridSize.SelectionChanged += (_, _) =>
        {
            cameraGridSize = gridSize.SelectedItem is int size ? size : 4;
            if (cameraGridMode)
            {
                ShowCameraView();
            }
        };

        visitorsTodayText = new TextBlock { Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap };
        var listColumn = new StackPanel { Spacing = 10, Width = 300 };
        listColumn.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { add, edit, remove } });
        listColumn.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { find, cameraGridToggle, gridSize } });
        listColumn.Children.Add(cameraListView);
        listColumn.Children.Add(visitorsTodayText);

        var top = new Grid { ColumnSpacing = 12 };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.Children.Add(WrapCard(listColumn));
        var pane = BuildCameraViewPane();
        Grid.SetColumn(pane, 1);
        top.Children.Add(pane);

        var root = new StackPanel { Spacing = 12 };
        root.Children.Add(top);
        root.Children.Add(BuildFaceAttendanceCard());
        CamerasPanelHost.Children.Clear();
        CamerasPanelHost.Children.Add(new ScrollViewer { Content = root });
    }

    // ---- Camera services ----

    /// <summary>
    /// Loads the camera list and starts the visitor and face loops once the local store is open;
    /// StopCameraServices ends them when the window closes.
    /// </summary>
    private void StartCameraServices()
    {
        cameras = CameraStore.Load();
        PublishAnalyticsCamera();
        PublishFaceTrackingCamera();
        if (analyticsCts is null)
        {
            analyticsCts = new CancellationTokenSource();
            var token = analyticsCts.Token;
            _ = Task.Run(() => RunAnalyticsCameraLoopAsync(token), token);
        }

        StartFaceTracking();
    }

    private void StopCameraServices()
    {
        try { analyticsCts?.Cancel(); } catch { }
        StopFaceTracking();
        StopCameraPollers();
    }

    /// <summary>
    /// The cameras the owner may watch away from the pharmacy (RemoteEnabled) go to the server's
    /// camera registry.
    /// </summary>
    private void PublishRelayCameras()
    {
        if (!syncClient.IsAuthenticated)
        {
            return;
        }

        var remote = cameras
            .Where(c => c.RemoteEnabled)
            .Select(c => new CameraRegistryEntry(c.Id, c.Name, c.Brand, c.Channel))
            .ToList();
        _ = syncClient.PushCameraRegistryAsync(storeId, remote, CancellationToken.None);
    }

    /// <summary>
    /// The camera that counts visitors for the visitor loop; the loop starts its count afresh.
    /// </summary>
    private void PublishAnalyticsCamera()
    {
        analyticsCamera = cameras.FirstOrDefault(c => c.AnalyticsEnabled);
        cameraAnalyticsReset = true;
    }

    /// <summary>Today's visitors as the local store has them, under the camera list.</summary>
    private async void UpdateVisitorsTodayLine()
    {
        if (visitorsTodayText is null)
        {
            return;
        }

        if (analyticsCamera is null)
        {
            visitorsTodayText.Text = "Посетители не считаются: отметьте камеру у входа «Аналитика посетителей».";
            return;
        }

        try
        {
            var today = await operationalStore.GetVisitorsTodayAsync(storeId, CancellationToken.None);
            visitorsTodayText.Text = $"Посетителей сегодня: {today} (камера «{analyticsCamera.Name}»).";
        }
        catch (Exception ex)
        {
            visitorsTodayText.Text = "Посетители: " + ex.Message;
        }
    }

    /// <summary>
    /// Keeps visitorHourCount the running total of the current UTC hour: when the hour turns, the
    /// last hour is written once more and the new hour starts from what the store already has.
    /// </summary>
    private async Task MaintainVisitorHourAsync(CancellationToken token)
    {
        var now = DateTimeOffset.UtcNow;
        var hour = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, 0, 0, TimeSpan.Zero);
        if (hour == visitorHourUtc)
        {
            return;
        }

        if (visitorHourUtc != DateTimeOffset.MinValue)
        {
            await FlushVisitorHourAsync(true, token);
        }

        var stored = await operationalStore.GetVisitorHourAsync(storeId, hour, token);
        lock (visitorHourGate)
        {
            visitorHourUtc = hour;
            visitorHourCount = stored;
        }

        visitorHourFlushed = stored;
    }

    /// <summary>
    /// Writes the hour's running total to the store (with its outbox event) when it changed, at
    /// most once per VisitorFlushInterval unless forced.
    /// </summary>
    private async Task FlushVisitorHourAsync(bool force, CancellationToken token)
    {
        if (visitorHourUtc == DateTimeOffset.MinValue || (!force && DateTimeOffset.UtcNow - visitorLastFlushUtc < VisitorFlushInterval))
        {
            return;
        }

        int total;
        DateTimeOffset hour;
        lock (visitorHourGate)
        {
            total = visitorHourCount;
            hour = visitorHourUtc;
        }

        visitorLastFlushUtc = DateTimeOffset.UtcNow;
        if (total == visitorHourFlushed)
        {
            return;
        }

        await operationalStore.UpsertVisitorHourAsync(storeId, sessionId, analyticsCamera?.Id, hour, total, token);
        visitorHourFlushed = total;
        DispatcherQueue.TryEnqueue(UpdateVisitorsTodayLine);
    }

    // ---- Focused video ----

    /// <summary>Stops and releases the player of the focused video; callbacks still queued see a new generation.</summary>
    private void StopCameraVideo()
    {
        videoGeneration++;
        var player = mediaPlayer;
        var vlc = libVlc;
        mediaPlayer = null;
        libVlc = null;
        if (videoView is not null)
        {
            videoView.MediaPlayer = null;
            videoView = null;
        }

        videoCamera = null;
        try
        {
            player?.Stop();
            player?.Dispose();
            vlc?.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>The focused camera's live stream (its main RTSP stream).</summary>
    private void PlayLive()
    {
        if (videoCamera is null)
        {
            return;
        }

        PlayUri(CameraStore.BuildRtspUri(videoCamera, substream: false), "Подключение…");
    }

    /// <summary>A recording of the focused camera (the URI CameraStore.BuildPlaybackUri gives).</summary>
    private void PlayPlaybackUri(string playbackUri) => PlayUri(playbackUri, "Загружаем запись…");

    private void PlayUri(string uri, string status)
    {
        if (mediaPlayer is null || libVlc is null)
        {
            return;
        }

        videoStatusRender?.Invoke(new CameraStatus(CameraConnState.Connecting, status));
        using var media = new Media(libVlc, new Uri(uri));
        mediaPlayer.Play(media);
    }

    /// <summary>The video scaled about its centre (1 = fit), with the level shown as a percentage.</summary>
    private void ApplyZoom(double zoom)
    {
        if (videoView is not null)
        {
            videoView.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
            videoView.RenderTransform = new ScaleTransform { ScaleX = zoom, ScaleY = zoom };
        }

        if (videoZoomLabel is not null)
        {
            videoZoomLabel.Text = $"{zoom * 100:0}%";
        }
    }

    private void ChangeZoom(double step) => SetZoomLevel(videoZoom + step);

    /// <summary>Zoom from 1 (fit) to 4.</summary>
    private void SetZoomLevel(double level)
    {
        videoZoom = Math.Clamp(level, 1d, 4d);
        ApplyZoom(videoZoom);
    }

    /// <summary>
    /// When the stream cannot be played, the focused camera is shown as polled snapshots instead.
    /// </summary>
    private void FallbackToSnapshot(PharmacyCamera camera)
    {
        StopCameraVideo();
        if (cameraViewHost is null)
        {
            return;
        }

        cameraViewHost.Children.Clear();
        var (grid, image, render) = CreateSingleTile(camera);
        cameraViewHost.Children.Add(grid);
        StartPoller(camera, image, render);
    }

    /// <summary>The centre plate of the video with a plain hint and no spinner.</summary>
    private void ShowNeutralOverlay(string text)
    {
        if (videoOverlay is null || videoOverlayText is null)
        {
            return;
        }

        videoOverlay.Visibility = Visibility.Visible;
        if (videoOverlayRing is not null)
        {
            videoOverlayRing.IsActive = false;
        }

        videoOverlayText.Text = text;
        videoOverlayText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
    }

    /// <summary>Saves the current video frame to Pictures\IXROTO.</summary>
    private void CaptureSnapshot()
    {
        if (mediaPlayer is null || videoCamera is null)
        {
            ShowAction("Снимок недоступен: видео не воспроизводится.");
            return;
        }

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "IXROTO");
        Directory.CreateDirectory(folder);
        var name = string.Concat(videoCamera.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var path = Path.Combine(folder, $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}.png");
        ShowAction(mediaPlayer.TakeSnapshot(0, path, 0, 0) ? "Снимок сохранён: " + path : "Не удалось сохранить снимок.");
    }
}
