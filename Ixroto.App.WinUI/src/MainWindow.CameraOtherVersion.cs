/*
 * Builds and drives the window's camera view: status badges and overlays, snapshot pollers, and a
 * LibVLC video player with live and recorded modes. MakeRender returns a callback that paints one
 * camera's status onto a badge, a centre overlay and that camera's dot in the camera list, and
 * both pollers and the video player report through such callbacks. ShowFocusedVideo builds the
 * player and its controls, and every video callback compares a captured generation number so that
 * events from an earlier view are dropped. CanUseVideo can only return true after EnsureVlcProbed
 * has succeeded, and StopCameraPollers tears down the video and all pollers together.
 */
using System;
using System.Linq;
using Ixroto.Application;
using Ixroto.Domain;
using Ixroto.Infrastructure.Http;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Returns a closure over the given controls, so each caller gets a renderer bound to its own
    /// badge and overlay while sharing the list-dot lookup by camera id.
    /// </summary>
    private Action<CameraStatus> MakeRender(Guid cameraId, Ellipse dot, TextBlock badgeText, Border badge,
        Border overlay, ProgressRing ring, TextBlock overlayText)
    {
        return status =>
        {
            // The badge is made visible on every call, even for a state the switch does not
            // handle; such a state only shows the badge and syncs the list dot.
            badge.Visibility = Visibility.Visible;
            switch (status.State)
            {
                case CameraConnState.Connecting:
                    dot.Fill = Res("IxrotoMutedTextBrush");
                    badgeText.Text = "Подключение…";
                    overlay.Visibility = Visibility.Visible;
                    ring.IsActive = true;
                    overlayText.Text = "Подключение…";
                    overlayText.Foreground = new SolidColorBrush(Colors.White);
                    break;
                case CameraConnState.Online:
                    dot.Fill = Res("IxrotoSuccessBrush");
                    badgeText.Text = "В сети";
                    // Online hides the overlay but leaves its text as it was; the text is
                    // overwritten when Connecting or Error shows the overlay again.
                    overlay.Visibility = Visibility.Collapsed;
                    ring.IsActive = false;
                    break;
                case CameraConnState.Error:
                    dot.Fill = Res("IxrotoDangerBrush");
                    badgeText.Text = "Нет сигнала";
                    overlay.Visibility = Visibility.Visible;
                    ring.IsActive = false;
                    // In the error state the overlay shows the status message itself, so the badge
                    // carries the short label and the overlay carries the detail.
                    overlayText.Text = status.Message;
                    overlayText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 196, 196));
                    break;
            }

            // Цвет точки в списке камер совпадает с индикатором.
            if (cameraListDots.TryGetValue(cameraId, out var listDot))
            {
                // The list dot gets the same brush object as the indicator; a camera with no entry
                // in cameraListDots is simply skipped.
                listDot.Fill = dot.Fill;
            }
        };
    }

    /// <summary>Центральный оверлей состояния камеры: крутилка + текст.</summary>
    private (Border Host, ProgressRing Ring, TextBlock Text) CreateCenterOverlay()
    {
        // The overlay starts in the connecting look, with an active ring and the connecting text,
        // which matches the first status ShowFocusedVideo renders.
        var text = new TextBlock
        {
            Text = "Подключение…",
            Foreground = new SolidColorBrush(Colors.White),
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 280,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var ring = new ProgressRing
        {
            IsActive = true,
            Width = 28,
            Height = 28,
            Foreground = new SolidColorBrush(Colors.White)
        };
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        stack.Children.Add(ring);
        stack.Children.Add(text);
        var host = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(136, 0, 0, 0)),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20, 16, 20, 16),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = stack
        };
        // The ring and text are returned alongside the host so MakeRender can switch them without
        // searching the visual tree.
        return (host, ring, text);
    }

    /// <summary>Статус камеры — цвет точки дублирует его и в списке камер.</summary>
    private (Border Host, Ellipse Dot, TextBlock Text) CreateStatusBadge(bool overVideo)
    {
        // The dot starts with the same muted brush that MakeRender uses for Connecting, so a badge
        // looks correct before the first status arrives.
        var dot = new Ellipse
        {
            Width = 9,
            Height = 9,
            Fill = Res("IxrotoMutedTextBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // When overVideo is true, white text and a dark translucent background keep the badge
        // readable on top of video; otherwise theme brushes from the app resources are used.
        var text = new TextBlock
        {
            Text = "Подключение…",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = overVideo
                ? (Brush)new SolidColorBrush(Colors.White)
                : Res("IxrotoTextBrush")
        };
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(dot);
        stack.Children.Add(text);
        var host = new Border
        {
            Child = stack,
            Background = overVideo ? new SolidColorBrush(Windows.UI.Color.FromArgb(153, 0, 0, 0)) : Res("IxrotoPillBrush"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 4, 10, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        return (host, dot, text);
    }

    /// <summary>
    /// Static helper for centred white hint text, wrapped within a fixed maximum width.
    /// </summary>
    private static TextBlock NewCameraHint(string text) => new()
    {
        Text = text,
        Foreground = new SolidColorBrush(Colors.White),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 360
    };

    private void StartPoller(PharmacyCamera camera, Image target, Action<CameraStatus> render)
    {
        // The window's DispatcherQueue is passed in, so the poller has the UI queue to post frames
        // and statuses back on.
        var poller = new CameraPoller(camera, target, render, DispatcherQueue);
        // The poller is registered before Start, so StopCameraPollers can reach it even if it
        // fails right after starting.
        activeCameraPollers.Add(poller);
        poller.Start();
    }

    /// <summary>
    /// Looks up a brush by key in the application-wide resources and casts it, so the key must name
    /// a Brush.
    /// </summary>
    private static Brush Res(string key) => (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    private void StopCameraPollers()
    {
        // Video is stopped before the pollers, and the list is cleared afterwards so the next
        // round of StartPoller calls begins from an empty set.
        StopCameraVideo();
        foreach (var p in activeCameraPollers) p.Stop();
        activeCameraPollers.Clear();
    }

    private void EnsureVlcProbed()
    {
        // The probe runs once per window; after the first call vlcAvailable keeps its result,
        // whether success or failure.
        if (vlcProbed) return;
        vlcProbed = true;
        try
        {
            var libVlcDir = System.IO.Path.Combine(System.AppContext.BaseDirectory, "libvlc", "win-x64");
            // A bundled libvlc folder next to the executable is used when present; otherwise null
            // is passed and LibVLCSharp uses its default lookup.
            LibVLCSharp.Shared.Core.Initialize(System.IO.Directory.Exists(libVlcDir) ? libVlcDir : null);
            vlcAvailable = true;
        }
        catch
        {
            // Any initialization failure only turns video off; callers then see CanUseVideo return
            // false.
            vlcAvailable = false;
        }
    }

    /// <summary>Видеоплеер вместо снимков — только для RTSP-брендов при доступном VLC.</summary>
    private bool CanUseVideo(PharmacyCamera camera) =>
        vlcAvailable && camera.Brand is "Hikvision" or "Dahua";

    private void ShowFocusedVideo(PharmacyCamera camera)
    {
        // Without a view host there is nowhere to place the player, so nothing is reset or
        // created.
        if (cameraViewHost == null) return;
        videoCamera = camera;
        videoZoom = 1;
        videoIsPlaybackMode = false;
        // Each call bumps the generation; handlers capture this value, and a later call makes them
        // ignore events from this player. For example, if a view opened as generation 3 raises
        // Playing after generation 4 has been opened, 3 differs from 4 and the event is dropped.
        var generation = ++videoGeneration;

        var root = new Grid();
        var videoHost = new Grid { Background = new SolidColorBrush(Colors.Black) };
        root.Children.Add(videoHost);

        var (overlay, ring, overlayText) = CreateCenterOverlay();
        // The overlay parts are kept in fields because SetVideoMode and the playback path reuse
        // them outside this method.
        videoOverlay = overlay;
        videoOverlayRing = ring;
        videoOverlayText = overlayText;
        root.Children.Add(overlay);

        // The header badge, not a new one, receives the video status, so the header and the camera
        // list dot follow the player.
        videoStatusRender = MakeRender(camera.Id, cameraHeaderDot, cameraHeaderBadgeText, cameraHeaderBadge,
            overlay, ring, overlayText);
        // Connecting is rendered at once, before VLC starts, so the overlay shows a spinner while
        // the view initializes.
        videoStatusRender(new CameraStatus(CameraConnState.Connecting, "Подключение…"));

        root.Children.Add(BuildVideoControls(camera));
        cameraViewHost.Children.Add(root);

        var view = new LibVLCSharp.Platforms.Windows.VideoView();
        videoView = view;
        // LibVLC is created only in Initialized because it needs the swap-chain options that the
        // view supplies at that point.
        view.Initialized += (_, e) =>
        {
            if (generation != videoGeneration) return;
            try
            {
                libVlc = new LibVLCSharp.Shared.LibVLC(false, e.SwapChainOptions);
                mediaPlayer = new LibVLCSharp.Shared.MediaPlayer(libVlc);
                // LibVLC raises Playing and EncounteredError off the UI thread, so the handlers
                // queue their work onto the window's dispatcher before touching controls.
                mediaPlayer.Playing += (_, _) => DispatcherQueue.TryEnqueue(() =>
                {
                    if (generation != videoGeneration) return;
                    // Zoom is applied once playback starts, so the level kept in videoZoom
                    // survives a switch between live and recorded video.
                    ApplyZoom(videoZoom);
                    videoStatusRender?.Invoke(new CameraStatus(CameraConnState.Online, string.Empty));
                });
                mediaPlayer.EncounteredError += (_, _) => DispatcherQueue.TryEnqueue(() =>
                {
                    if (generation != videoGeneration) return;
                    // In recorded mode an error means the chosen interval could not be played, so
                    // only the overlay reports it and the player stays; in live mode the view
                    // falls back to snapshots.
                    if (videoIsPlaybackMode)
                    {
                        videoStatusRender?.Invoke(new CameraStatus(CameraConnState.Error, "Запись за выбранное время не найдена."));
                        return;
                    }
                    FallbackToSnapshot(camera);
                });
                view.MediaPlayer = mediaPlayer;
                PlayLive();
            }
            catch
            {
                // A failure while creating LibVLC or the player also falls back to snapshots
                // instead of leaving an empty black view.
                FallbackToSnapshot(camera);
            }
        };
        videoHost.Children.Add(view);
    }

    /// <summary>
    /// The two toggles act as a pair of segmented buttons (rounded only on their outer corners),
    /// and their fields let SetVideoMode keep exactly one of them checked.
    /// </summary>
    private FrameworkElement BuildVideoControls(PharmacyCamera camera)
    {
        var liveToggle = new ToggleButton
        {
            Content = "Прямой эфир",
            IsChecked = true,
            CornerRadius = new CornerRadius(8, 0, 0, 8)
        };
        var recordToggle = new ToggleButton
        {
            Content = "Запись",
            CornerRadius = new CornerRadius(0, 8, 8, 0)
        };
        videoLiveToggle = liveToggle;
        videoRecordToggle = recordToggle;
        liveToggle.Click += (_, _) => SetVideoMode(false);
        recordToggle.Click += (_, _) => SetVideoMode(true);

        var modeStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
        modeStack.Children.Add(liveToggle);
        modeStack.Children.Add(recordToggle);

        var zoomOut = new Button { Content = "−", MinWidth = 40 };
        var zoomLabel = new TextBlock
        {
            Text = "100%",
            MinWidth = 46,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Colors.White)
        };
        // The label starts at 100% to match the zoom of 1 that ShowFocusedVideo sets; each minus
        // or plus press requests a half-step change.
        videoZoomLabel = zoomLabel;
        var zoomIn = new Button { Content = "+", MinWidth = 40 };
        var zoomReset = new Button { Content = "Сброс" };
        zoomOut.Click += (_, _) => ChangeZoom(-0.5);
        zoomIn.Click += (_, _) => ChangeZoom(0.5);
        zoomReset.Click += (_, _) => SetZoomLevel(1);

        var snapshot = new Button { Content = "Снимок" };
        snapshot.Click += (_, _) => CaptureSnapshot();

        var toolsStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        toolsStack.Children.Add(zoomOut);
        toolsStack.Children.Add(zoomLabel);
        toolsStack.Children.Add(zoomIn);
        toolsStack.Children.Add(zoomReset);
        toolsStack.Children.Add(snapshot);

        var topRow = new Grid { ColumnSpacing = 10 };
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(modeStack, 0);
        Grid.SetColumn(toolsStack, 1);
        topRow.Children.Add(modeStack);
        topRow.Children.Add(toolsStack);

        // The record panel is built hidden and stored in a field so SetVideoMode can show it only
        // in recorded mode.
        videoRecordPanel = BuildRecordPanel(camera);

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(topRow);
        content.Children.Add(videoRecordPanel);

        return new Border
        {
            Child = content,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(180, 0, 0, 0)),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(12),
            VerticalAlignment = VerticalAlignment.Bottom
        };
    }

    private Border BuildRecordPanel(PharmacyCamera camera)
    {
        var datePicker = new CalendarDatePicker
        {
            Date = DateTimeOffset.Now,
            MinWidth = 150,
            PlaceholderText = "Дата"
        };
        videoDatePicker = datePicker;
        var timePicker = new TimePicker
        {
            Time = DateTime.Now.TimeOfDay,
            ClockIdentifier = "24HourClock",
            MinWidth = 120
        };
        videoTimePicker = timePicker;

        var durationBox = new ComboBox { MinWidth = 110 };
        // Each item's Tag holds its length in minutes as an int, which ViewRecording reads back;
        // the text is only for display.
        foreach (var (label, minutes) in new[] { ("5 мин", 5), ("10 мин", 10), ("15 мин", 15), ("30 мин", 30), ("60 мин", 60) })
        {
            durationBox.Items.Add(new ComboBoxItem { Content = label, Tag = minutes });
        }
        // Index 1 selects the 10-minute item, the same length ViewRecording falls back to when no
        // item is selected.
        durationBox.SelectedIndex = 1;
        videoDurationBox = durationBox;

        var watchButton = new Button
        {
            Content = "Смотреть запись",
            Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Style
        };
        watchButton.Click += (_, _) => ViewRecording(camera);

        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(datePicker);
        stack.Children.Add(timePicker);
        stack.Children.Add(durationBox);
        stack.Children.Add(watchButton);

        return new Border { Child = stack, Visibility = Visibility.Collapsed };
    }

    /// <summary>
    /// Clicking a ToggleButton flips its own state, so both toggles are set explicitly here;
    /// clicking the already active one would otherwise uncheck it.
    /// </summary>
    private void SetVideoMode(bool playback)
    {
        videoIsPlaybackMode = playback;
        if (videoLiveToggle != null) videoLiveToggle.IsChecked = !playback;
        if (videoRecordToggle != null) videoRecordToggle.IsChecked = playback;
        if (videoRecordPanel != null)
        {
            videoRecordPanel.Visibility = playback ? Visibility.Visible : Visibility.Collapsed;
        }

        if (!playback)
        {
            PlayLive();
            return;
        }

        // Entering recorded mode stops the live stream and waits for the user to pick a time
        // before anything plays.
        mediaPlayer?.Stop();
        ShowNeutralOverlay("Выберите дату и время, затем нажмите «Смотреть запись».");
    }

    private void ViewRecording(PharmacyCamera camera)
    {
        try
        {
            // A missing date falls back to today and a missing time to the current time of day, so
            // a window can always be built.
            var date = videoDatePicker?.Date?.DateTime.Date ?? DateTime.Today;
            var time = videoTimePicker?.Time ?? DateTime.Now.TimeOfDay;
            // The start is the chosen day plus the time of day; for example 14:30 with the
            // 15-minute item gives 14:30 to 14:45 on that day.
            var from = date + time;
            var minutes = (videoDurationBox?.SelectedItem as ComboBoxItem)?.Tag is int selected ? selected : 10;
            var to = from.AddMinutes(minutes);

            var uri = CameraStore.BuildPlaybackUri(camera, from, to);
            // A null URI means no recorded-video address could be built for this camera, which is
            // reported as a message instead of being played.
            if (uri == null)
            {
                ShowAction("Для этой камеры просмотр записи по RTSP недоступен.");
                return;
            }

            PlayPlaybackUri(uri);
        }
        catch (Exception ex)
        {
            // Any exception from building or starting the recording is shown to the user with its
            // message rather than escaping the click handler.
            ShowAction("Не удалось открыть запись: " + ex.Message);
        }
    }
}
