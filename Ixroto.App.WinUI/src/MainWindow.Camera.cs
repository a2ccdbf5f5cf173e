/*
 * Builds the camera part of the main window: status badges, centre overlays, snapshot pollers and
 * a focused live/recorded video view played through LibVLC. MakeRender returns a closure that maps
 * a CameraStatus onto a set of badge and overlay controls. Pollers and the video view call that
 * closure to report connection state. The static vlcProbed/vlcAvailable flags must be set by
 * EnsureVlcProbed before CanUseVideo can return true. In the focused view, the videoGeneration
 * counter lets late LibVLC callbacks from a replaced view detect that they are stale and do
 * nothing.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.Platforms.Windows;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Color = Windows.UI.Color;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    // ---- Отрисовка состояния (бейдж очереди + центральная плашка на видео) ----

    private Action<CameraStatus> MakeRender(Guid cameraId, Ellipse dot, TextBlock badgeText, Border badge,
        Border overlay, ProgressRing ring, TextBlock overlayText)
    {
        // The closure captures the given controls and rewrites them on every call. For a state
        // outside the three cases, only the badge is made visible, and the dot's current brush is
        // still copied to the list.
        return status =>
        {
            // Бейдж статуса.
            badge.Visibility = Visibility.Visible;
            switch (status.State)
            {
                // Connecting shows the overlay with a spinning ring and white text, the same look
                // that CreateCenterOverlay and CreateStatusBadge start with.
                case CameraConnState.Connecting:
                    dot.Fill = Res("IxrotoMutedTextBrush");
                    badgeText.Text = "Подключение…";
                    overlay.Visibility = Visibility.Visible;
                    ring.IsActive = true;
                    overlayText.Text = "Подключение…";
                    overlayText.Foreground = new SolidColorBrush(Colors.White);
                    break;

                // Online hides the overlay and stops the ring. Overlay text is left unchanged
                // because it is hidden anyway.
                case CameraConnState.Online:
                    dot.Fill = Res("IxrotoSuccessBrush");
                    badgeText.Text = "В сети";
                    overlay.Visibility = Visibility.Collapsed;
                    ring.IsActive = false;
                    break;

                // Error keeps the overlay visible with the ring stopped, and shows status.Message
                // in a light red on the dark backdrop.
                case CameraConnState.Error:
                    dot.Fill = Res("IxrotoDangerBrush");
                    badgeText.Text = "Нет сигнала";
                    overlay.Visibility = Visibility.Visible;
                    ring.IsActive = false;
                    overlayText.Text = status.Message;
                    overlayText.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xC4, 0xC4));
                    break;
            }

            // Продублировать цвет точки в списке камер (без перерисовки списка).
            if (cameraListDots.TryGetValue(cameraId, out var listDot))
            {
                // The list dot gets the same brush instance as the badge dot. A camera with no
                // entry in cameraListDots is simply skipped.
                listDot.Fill = dot.Fill;
            }
        };
    }

    // ---- Создание элементов ----

    private (Border overlay, ProgressRing ring, TextBlock text) CreateCenterOverlay()
    {
        // The ring starts active and the text reads "connecting", so the overlay already looks
        // right before the first render call.
        var ring = new ProgressRing { IsActive = true, Width = 28, Height = 28, Foreground = new SolidColorBrush(Colors.White) };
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
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        stack.Children.Add(ring);
        stack.Children.Add(text);

        // Uses a semi-transparent black backing (alpha 0x88) so the white text stays readable over
        // any frame.
        var overlay = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x88, 0, 0, 0)),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20, 16, 20, 16),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = stack
        };

        // Ring and text are returned separately so the caller can pass them into MakeRender.
        return (overlay, ring, text);
    }

    /// <summary>
    /// When overVideo is true, the badge uses white text on translucent black to stay legible over
    /// video. Otherwise it uses the app's theme brushes.
    /// </summary>
    private (Border badge, Ellipse dot, TextBlock text) CreateStatusBadge(bool overVideo)
    {
        // The muted dot and "connecting" text match the Connecting branch of MakeRender.
        var dot = new Ellipse
        {
            Width = 9,
            Height = 9,
            Fill = Res("IxrotoMutedTextBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        var text = new TextBlock
        {
            Text = "Подключение…",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = overVideo ? new SolidColorBrush(Colors.White) : Res("IxrotoTextBrush")
        };
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(dot);
        content.Children.Add(text);

        var badge = new Border
        {
            Background = overVideo
                ? new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0))
                : Res("IxrotoPillBrush"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 4, 10, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Child = content
        };

        return (badge, dot, text);
    }

    private static TextBlock NewCameraHint(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360
        };
    }

    /// <summary>
    /// The poller is registered in activeCameraPollers before Start, so StopCameraPollers can
    /// always reach it.
    /// </summary>
    private void StartPoller(PharmacyCamera camera, Microsoft.UI.Xaml.Controls.Image target,
        Action<CameraStatus> render)
    {
        var poller = new CameraPoller(camera, target, render, DispatcherQueue);
        activeCameraPollers.Add(poller);
        poller.Start();
    }

    private void StopCameraPollers()
    {
        // Video is stopped first, then each poller. The list is cleared so the same pollers are
        // not stopped again next time.
        StopCameraVideo();

        foreach (var poller in activeCameraPollers)
        {
            poller.Stop();
        }
        activeCameraPollers.Clear();
    }

    private static Brush Res(string key)
    {
        // Casts straight to Brush, so a resource of another type under that key throws
        // InvalidCastException.
        return (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];
    }

    // ---- Фокус-режим: видеострим камеры + оверлей ----

    private static bool vlcProbed;
    /// <summary>
    /// Both flags are static, so the probe result is shared by the whole process.
    /// </summary>
    private static bool vlcAvailable;

    /// <summary>
    /// Проверяет, что откроется нативный libvlc. При неудаче помечает видеорежим как
    /// недоступный навсегда: дальше камеры остаются снимками.
    /// </summary>
    private void EnsureVlcProbed()
    {
        // Runs only once per process, even when the first attempt failed.
        if (vlcProbed)
        {
            return;
        }

        // The flag is set before the try, so a failing Core.Initialize is not retried on later
        // calls.
        vlcProbed = true;
        try
        {
            // A bundled libvlc/win-x64 folder under the app directory is used when present;
            // otherwise null is passed and LibVLCSharp searches on its own.
            var libvlcDir = System.IO.Path.Combine(AppContext.BaseDirectory, "libvlc", "win-x64");
            Core.Initialize(Directory.Exists(libvlcDir) ? libvlcDir : null);
            vlcAvailable = true;
        }
        catch
        {
            vlcAvailable = false;
        }
    }

    private bool CanUseVideo(PharmacyCamera camera)
    {
        // Needs a successful probe and an exact, case-sensitive brand match on one of the two
        // strings.
        return vlcAvailable
            && (camera.Brand is "Hikvision" or "Dahua");
    }

    /// <summary>Собирает focus-вид: видео + оверлей + панель управления.</summary>
    private void ShowFocusedVideo(PharmacyCamera camera)
    {
        // Without a host, nothing is built and the shared video fields keep their old values.
        if (cameraViewHost is null)
        {
            return;
        }

        videoCamera = camera;
        videoZoom = 1d;
        videoIsPlaybackMode = false;
        // Each open bumps the counter. For example, handlers captured with generation 3 stop
        // acting once another focus view makes videoGeneration 4.
        var generation = ++videoGeneration;

        // Контейнер: чёрный фон + VideoView + центральный оверлей статуса.
        var container = new Grid();

        // The black background grid is added first so the overlay and controls draw above it. The
        // VideoView is later placed inside this grid.
        var background = new Grid { Background = new SolidColorBrush(Colors.Black) };
        container.Children.Add(background);

        var (overlay, ring, text) = CreateCenterOverlay();
        videoOverlay = overlay;
        videoOverlayRing = ring;
        videoOverlayText = text;
        container.Children.Add(overlay);

        // The render closure drives the header badge controls together with this view's new
        // overlay.
        videoStatusRender = MakeRender(camera.Id, cameraHeaderDot, cameraHeaderBadgeText, cameraHeaderBadge,
            overlay, ring, text);
        videoStatusRender(new CameraStatus(CameraConnState.Connecting, "Подключение…"));

        container.Children.Add(BuildVideoControls(camera));

        // The container is placed in the host before the VideoView exists, so the overlay shows
        // while LibVLC starts.
        cameraViewHost.Children.Add(container);

        var videoView = new VideoView();
        this.videoView = videoView;
        // LibVLC is created only in Initialized because it needs the view's SwapChainOptions to
        // render into it.
        videoView.Initialized += (_, e) =>
        {
            if (generation != videoGeneration)
            {
                return;
            }
            try
            {
                libVlc = new LibVLC(enableDebugLogs: false, e.SwapChainOptions);
                mediaPlayer = new MediaPlayer(libVlc);
                // LibVLC raises events off the UI thread, so the work is marshalled through
                // DispatcherQueue, and the generation is checked again there.
                mediaPlayer.Playing += (_, _) => DispatcherQueue.TryEnqueue(() =>
                {
                    if (generation != videoGeneration)
                    {
                        return;
                    }
                    // The current zoom is reapplied each time playback starts, including after
                    // switching streams.
                    ApplyZoom(videoZoom);
                    videoStatusRender?.Invoke(new CameraStatus(CameraConnState.Online, string.Empty));
                });
                mediaPlayer.EncounteredError += (_, _) => DispatcherQueue.TryEnqueue(() =>
                {
                    if (generation != videoGeneration)
                    {
                        return;
                    }
                    // In record mode, an error means no footage for that window, so a message is
                    // shown and the view stays in video mode. In live mode, it falls back to
                    // snapshots.
                    if (videoIsPlaybackMode)
                    {
                        videoStatusRender?.Invoke(new CameraStatus(CameraConnState.Error,
                            "Запись за выбранное время не найдена."));
                        return;
                    }
                    FallbackToSnapshot(camera);
                });
                videoView.MediaPlayer = mediaPlayer;
                PlayLive();
            }
            catch
            {
                // Any exception while creating LibVLC, the player, or starting live playback also
                // falls back to snapshots.
                FallbackToSnapshot(camera);
            }
        };
        // The Initialized handler is attached before the view joins the visual tree.
        background.Children.Add(videoView);
    }

    private FrameworkElement BuildVideoControls(PharmacyCamera camera)
    {
        // Переключатель «Прямой эфир» / «Запись».
        var liveToggle = new ToggleButton { Content = "Прямой эфир", IsChecked = true, CornerRadius = new CornerRadius(8, 0, 0, 8) };
        // Live starts checked, matching videoIsPlaybackMode = false set in ShowFocusedVideo.
        var recordToggle = new ToggleButton { Content = "Запись", CornerRadius = new CornerRadius(0, 8, 8, 0) };
        videoLiveToggle = liveToggle;
        videoRecordToggle = recordToggle;
        // Both clicks go through SetVideoMode, which sets IsChecked on both toggles. Clicking the
        // already active toggle therefore leaves it checked instead of unchecking it.
        liveToggle.Click += (_, _) => SetVideoMode(false);
        recordToggle.Click += (_, _) => SetVideoMode(true);

        var modeGroup = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
        modeGroup.Children.Add(liveToggle);
        modeGroup.Children.Add(recordToggle);

        // Лупа.
        var zoomOut = new Button { Content = "−", MinWidth = 40 };
        var zoomLabel = new TextBlock
        {
            Text = "100%",
            MinWidth = 46,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Colors.White),
        };
        videoZoomLabel = zoomLabel;
        var zoomIn = new Button { Content = "+", MinWidth = 40 };
        var resetZoom = new Button { Content = "Сброс" };
        // Zoom moves in steps of 0.5, and Reset asks for level 1, which is the 100% shown at
        // start.
        zoomOut.Click += (_, _) => ChangeZoom(-0.5);
        zoomIn.Click += (_, _) => ChangeZoom(0.5);
        resetZoom.Click += (_, _) => SetZoomLevel(1);

        var snapshot = new Button { Content = "Снимок" };
        snapshot.Click += (_, _) => CaptureSnapshot();

        var zoomGroup = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        zoomGroup.Children.Add(zoomOut);
        zoomGroup.Children.Add(zoomLabel);
        zoomGroup.Children.Add(zoomIn);
        zoomGroup.Children.Add(resetZoom);
        zoomGroup.Children.Add(snapshot);

        // The mode group takes its natural width and the right-aligned zoom group fills the rest
        // of the row.
        var controlsRow = new Grid { ColumnSpacing = 10 };
        controlsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        controlsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(modeGroup, 0);
        Grid.SetColumn(zoomGroup, 1);
        controlsRow.Children.Add(modeGroup);
        controlsRow.Children.Add(zoomGroup);

        // The record panel starts collapsed and is shown only by SetVideoMode(true).
        var recordPanel = BuildRecordPanel(camera);
        videoRecordPanel = recordPanel;

        var layout = new StackPanel { Spacing = 8 };
        layout.Children.Add(controlsRow);
        layout.Children.Add(recordPanel);

        // The controls are docked to the bottom edge over the video with a darker backing (alpha
        // 0xB4).
        var controls = new Border
        {
            Child = layout,
            Background = new SolidColorBrush(Color.FromArgb(0xB4, 0, 0, 0)),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(12),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        return controls;
    }

    private Border BuildRecordPanel(PharmacyCamera camera)
    {
        // Дата.
        var datePicker = new CalendarDatePicker
        {
            Date = DateTimeOffset.Now,
            MinWidth = 150,
            PlaceholderText = "Дата",
        };
        // The picker fields are stored so ViewRecording can read them later.
        videoDatePicker = datePicker;

        // Время.
        var timePicker = new TimePicker
        {
            Time = DateTime.Now.TimeOfDay,
            ClockIdentifier = "24HourClock",
            MinWidth = 120,
        };
        videoTimePicker = timePicker;

        // Длительность.
        var durationBox = new ComboBox { MinWidth = 110 };
        // Each item's Tag holds its duration in minutes as an int, which ViewRecording reads back.
        foreach (var (label, minutes) in new[]
        {
            ("5 мин", 5), ("10 мин", 10), ("15 мин", 15),
            ("30 мин", 30), ("60 мин", 60)
        })
        {
            durationBox.Items.Add(new ComboBoxItem { Content = label, Tag = minutes });
        }
        durationBox.SelectedIndex = 1; // 10 минут по умолчанию.
        videoDurationBox = durationBox;

        var viewButton = new Button
        {
            Content = "Смотреть запись",
            Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Microsoft.UI.Xaml.Style
        };
        viewButton.Click += (_, _) => ViewRecording(camera);

        var layout = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        layout.Children.Add(datePicker);
        layout.Children.Add(timePicker);
        layout.Children.Add(durationBox);
        layout.Children.Add(viewButton);

        return new Border
        {
            Child = layout,
            Visibility = Visibility.Collapsed
        };
    }

    private void SetVideoMode(bool playback)
    {
        // The flag is set first, because the EncounteredError handler reads it to choose between a
        // message and a snapshot fallback.
        videoIsPlaybackMode = playback;
        if (videoLiveToggle is not null)
        {
            videoLiveToggle.IsChecked = !playback;
        }
        if (videoRecordToggle is not null)
        {
            videoRecordToggle.IsChecked = playback;
        }
        if (videoRecordPanel is not null)
        {
            videoRecordPanel.Visibility = playback ? Visibility.Visible : Visibility.Collapsed;
        }

        if (!playback)
        {
            PlayLive();
        }
        else
        {
            // Entering record mode stops the live stream and shows a prompt until a recording is
            // requested.
            mediaPlayer?.Stop();
            ShowNeutralOverlay("Выберите дату и время, затем нажмите «Смотреть запись».");
        }
    }

    private void ViewRecording(PharmacyCamera camera)
    {
        try
        {
            // CalendarDatePicker.Date — DateTimeOffset?; .Date в .NET обозначает DateTime.Date
            // (дата в полночь), не свойство DateTimeOffset. Берём через DateTime.
            var datePart = (videoDatePicker?.Date?.DateTime ?? DateTime.Today).Date;
            // A null picker or time falls back to the current time of day.
            var timePart = videoTimePicker?.Time ?? DateTime.Now.TimeOfDay;
            var startTime = datePart + timePart;
            // Without a selected item holding an int tag, 10 minutes is used.
            var minutes = (videoDurationBox?.SelectedItem as ComboBoxItem)?.Tag is int tag ? tag : 10;
            // For example, 14:30 with the "15 min" item gives an end of 14:45. 23:55 plus 10
            // minutes ends at 00:05 the next day.
            var endTime = startTime.AddMinutes(minutes);

            var playbackUri = CameraStore.BuildPlaybackUri(camera, startTime, endTime);
            // A null URI means this camera has no recording URI, so the user is told and nothing
            // is played.
            if (playbackUri is null)
            {
                ShowAction("Для этой камеры просмотр записи по RTSP недоступен.");
                return;
            }

            PlayPlaybackUri(playbackUri);
        }
        catch (Exception exception)
        {
            // Any exception from reading the pickers, building the URI or starting playback is
            // shown to the user instead of being thrown.
            ShowAction($"Не удалось открыть запись: {exception.Message}");
        }
    }
}
