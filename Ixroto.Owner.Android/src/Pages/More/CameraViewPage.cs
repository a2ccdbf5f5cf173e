/*
 * Shows one camera full screen in three modes: live RTSP video, recorded footage for a chosen time
 * range, and HTTP snapshot polling. All three modes share one MediaElement and one Image inside a
 * host grid that can be zoomed. The snapshotMode and isPlayback flags select the mode. Each entry
 * point (StartVideoMode, EnterPlayback, StartSnapshotMode) sets which view is visible and then
 * calls UpdateModePill and UpdateControls so the overlay matches. A cancellation source tied to
 * page visibility is the parent of both the start watchdog and the polling loop, so leaving the
 * page stops them both, and OnAppearing resumes whichever mode was active last. Connection results
 * update the status badge and are written to the camera store only when the status changes.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Ixroto.Mobile.Shared;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace Ixroto.Owner.Android.Pages.More;

/// <summary>
/// Full-screen live camera view. The HD/SD button switches between the camera's main
/// (high-bitrate) and sub (low-bitrate) RTSP stream; when the RTSP stream can't be opened
/// (or doesn't produce data within 7 s) we automatically fall back to polling HTTP
/// snapshots approximately every 1.5 seconds.
///
/// The video host only scales/translates — it never changes its own size — so the overlay
/// controls added after it stay anchored to the screen while the picture is zoomed in.
/// </summary>
public sealed class CameraViewPage : ContentPage
{
    /// <summary>
    /// Counted from each new source assignment. If no Playing state arrives within this time, live
    /// video falls back to snapshots and playback shows its error screen.
    /// </summary>
    private const int VideoStartTimeoutMs = 7000;
    /// <summary>
    /// Pause that starts after each snapshot attempt finishes. The real period is this pause plus
    /// the request time, and the polling client allows up to 4 s per request.
    /// </summary>
    private const int SnapshotIntervalMs = 1500;
    /// <summary>
    /// Number of consecutive failed attempts before the error screen appears. A single bad frame is
    /// tolerated silently, and any success resets the count.
    /// </summary>
    private const int SnapshotFailuresBeforeError = 2;
    /// <summary>
    /// Bounds shared by pinch zoom and the +/− buttons; 1.0 is the unzoomed picture.
    /// </summary>
    private const double MinZoom = 1.0;
    private const double MaxZoom = 4.0;

    private readonly PharmacyCamera camera;
    private readonly CameraStore store;

    // Video mode
    private readonly MediaElement media;
    private readonly Image snapshotImage;
    private readonly Grid videoHost;

    private readonly ActivityIndicator spinner;
    private readonly Label centerLabel;
    private readonly Label modeLabel;
    private readonly ContentView statusBadgeHost;
    private readonly Button hdButton;
    private readonly Button modeButton;
    private readonly Button recordButton;
    private readonly Button captureButton;
    private readonly Button retryButton;

    /// <summary>
    /// Created in OnAppearing, then cancelled and set to null in OnDisappearing. While it is null
    /// the page is hidden, and StartPolling and RestartWatchdog both refuse to start background
    /// work.
    /// </summary>
    private CancellationTokenSource? lifetime;
    /// <summary>
    /// Linked to lifetime and replaced for every new source, so only the timer for the latest
    /// source can fire.
    /// </summary>
    private CancellationTokenSource? watchdog;
    /// <summary>
    /// Linked to lifetime. A non-cancelled instance means a poll loop is running, and StartPolling
    /// uses this to refuse a second loop.
    /// </summary>
    private CancellationTokenSource? pollCts;
    /// <summary>
    /// Shared by the poll loop and the capture button. It is created lazily and disposed in
    /// OnDisappearing.
    /// </summary>
    private HttpClient? snapshotClient;
    /// <summary>
    /// Address reported by the last successful grab, passed back into every later grab. Retry
    /// clears it.
    /// </summary>
    private string? workingSnapshotUrl;
    /// <summary>
    /// Last status written to the store. It is seeded from the camera, so a status that never
    /// changes is never written.
    /// </summary>
    private CameraStatus persistedStatus;

    private bool mainStream; // false -> sub stream (low bitrate, the default)
    private bool snapshotMode;
    /// <summary>
    /// Set only when the player reaches Playing after the current source was assigned. The watchdog
    /// reads it when its delay ends.
    /// </summary>
    private bool playbackConfirmed;
    private bool isPlayback;
    /// <summary>
    /// Kept so Retry can reload the same recorded range.
    /// </summary>
    private string? lastPlaybackUri;

    /// <summary>
    /// Translation committed at the end of the last pinch; the next pinch builds on it.
    /// </summary>
    private double xOffset;
    private double yOffset;
    /// <summary>
    /// Scale applied to videoHost right now. zoomStartScale holds the scale when the current pinch
    /// began, or the result of the last button zoom.
    /// </summary>
    private double currentScale = 1;
    private double zoomStartScale = 1;

    public CameraViewPage(PharmacyCamera camera)
    {
        this.camera = camera;
        store = AppServices.Get<CameraStore>();
        persistedStatus = camera.Status;
        Title = camera.Name;
        BackgroundColor = Colors.Black;
        Shell.SetNavBarIsVisible(this, false);
        Shell.SetTabBarIsVisible(this, false);
        NavigationPage.SetHasNavigationBar(this, false);

        media = new MediaElement
        {
            ShouldAutoPlay = true,
            ShouldShowPlaybackControls = false,
            Aspect = Aspect.AspectFit,
            BackgroundColor = Colors.Black,
            IsVisible = false
        };
        // Both outcomes are posted to the main thread because the handlers change controls.
        media.StateChanged += (_, e) =>
        {
            if (e.NewState == MediaElementState.Playing)
            {
                MainThread.BeginInvokeOnMainThread(OnPlaybackStarted);
            }
            else if (e.NewState == MediaElementState.Failed)
            {
                MainThread.BeginInvokeOnMainThread(() => OnVideoFailed("видео не запустилось"));
            }
        };
        // A failure can be reported here as well as through StateChanged. SwitchToSnapshots
        // ignores the second call, and ShowPlaybackError simply repeats the same screen.
        media.MediaFailed += (_, e) =>
        {
            // Uses the player's message when there is one, otherwise a fixed text; the reason ends
            // up in the centre label.
            var reason = string.IsNullOrWhiteSpace(e.ErrorMessage) ? "видео недоступно" : e.ErrorMessage;
            MainThread.BeginInvokeOnMainThread(() => OnVideoFailed(reason));
        };
        // Releases the native player when the page leaves the visual tree.
        Unloaded += (_, _) => media.Handler?.DisconnectHandler();

        snapshotImage = new Image { Aspect = Aspect.AspectFit, IsVisible = false };

        // Both views sit in the same cell and IsVisible selects one, so scaling this grid zooms
        // whichever view is showing.
        videoHost = new Grid();
        videoHost.Add(media);
        videoHost.Add(snapshotImage);

        var pinch = new PinchGestureRecognizer();
        pinch.PinchUpdated += OnPinchUpdated;
        videoHost.GestureRecognizers.Add(pinch);

        spinner = new ActivityIndicator { Color = Colors.White, IsRunning = false, IsVisible = false, HorizontalOptions = LayoutOptions.Center };
        centerLabel = new Label
        {
            Text = "Подключение к камере…",
            TextColor = Colors.White,
            FontSize = 16,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap
        };
        // Centre status area: a spinner plus a text that shows either progress or the current
        // error.
        var center = new VerticalStackLayout
        {
            Spacing = 14,
            Margin = new Thickness(28, 0),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Children = { spinner, centerLabel }
        };

        modeLabel = new Label
        {
            Text = string.Empty,
            TextColor = Colors.White,
            FontSize = 11,
            FontAttributes = FontAttributes.Bold
        };
        var modePill = new Border
        {
            BackgroundColor = Colors.Black.WithAlpha(0.55f),
            StrokeThickness = 0,
            Padding = new Thickness(12, 6),
            StrokeShape = new RoundRectangle { CornerRadius = 999 },
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 0, 24),
            Content = modeLabel
        };

        // Hidden until an error screen shows it. A successful frame or a playback start hides it
        // again.
        retryButton = new Button
        {
            Text = "Повторить",
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.TextPrimary,
            BackgroundColor = Colors.White,
            CornerRadius = 16,
            HeightRequest = 50,
            Padding = new Thickness(28, 0),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 0, 84),
            IsVisible = false
        };
        retryButton.Clicked += (_, _) => Retry();

        // ---- Overlay top bar ----
        var back = UI.IconButton("\uE5C4", Colors.White, Colors.White.WithAlpha(0.15f), 44, iconSize: 22);
        // Navigation errors are swallowed so this async handler can't crash the page.
        back.Clicked += async (_, _) => { try { await Navigation.PopAsync(); } catch { } };

        // Holds the current Badge; SetBadge replaces its content.
        statusBadgeHost = new ContentView { VerticalOptions = LayoutOptions.Center };

        modeButton = OverlayButton("Видео", 64);
        modeButton.Clicked += (_, _) => ToggleMode();

        // Starts hidden; UpdateControls shows it only during live video.
        hdButton = OverlayButton("HD", 52);
        hdButton.IsVisible = false;
        hdButton.Clicked += (_, _) => ToggleMainStream();

        var actionStack = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center, Children = { hdButton, modeButton } };
        var titleStack = new VerticalStackLayout
        {
            Spacing = 1,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = camera.Name, TextColor = Colors.White, FontSize = 16, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation },
                new Label { Text = $"{camera.Host} · {CameraStore.BrandTitle(camera.Brand)}", TextColor = Colors.White.WithAlpha(0.7f), FontSize = 11, LineBreakMode = LineBreakMode.TailTruncation }
            }
        };
        // Columns hold, in order, the back button, the title (which takes the remaining width),
        // the badge, and the HD/mode buttons.
        var topRow = new Grid
        {
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        topRow.Add(back, 0, 0);
        topRow.Add(titleStack, 1, 0);
        topRow.Add(statusBadgeHost, 2, 0);
        topRow.Add(actionStack, 3, 0);

        var topBar = new Border
        {
            BackgroundColor = Colors.Black.WithAlpha(0.45f),
            StrokeThickness = 0,
            Padding = new Thickness(12, 10),
            VerticalOptions = LayoutOptions.Start,
            Content = topRow
        };

        // ---- Overlay bottom middle: record + snapshot ----
        recordButton = OverlayButton("Запись", 78);
        // The same button opens the recording sheet or, during playback, returns to live video;
        // UpdateControls switches its label.
        recordButton.Clicked += async (_, _) =>
        {
            try
            {
                if (isPlayback)
                    ExitPlayback();
                else
                    await ShowPlaybackSheetAsync();
            }
            catch { /* errors from the sheet/alert are ignored so the async void handler can't crash the app */ }
        };

        captureButton = OverlayButton("Снимок", 78);
        captureButton.Clicked += async (_, _) => { try { await CaptureSnapshotAsync(); } catch { } };

        var bottomMiddle = new HorizontalStackLayout
        {
            Spacing = 10,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 0, 144),
            Children = { recordButton, captureButton }
        };

        // ---- Overlay bottom right: zoom + ----
        var zoomIn = ZoomButton("+");
        // Each tap moves the scale by 0.5 within 1–4, zooming around the centre.
        zoomIn.Clicked += (_, _) => ZoomBy(0.5);
        var zoomOut = ZoomButton("−");
        zoomOut.Clicked += (_, _) => ZoomBy(-0.5);
        var zoomDefault = ZoomButton("1×");
        zoomDefault.Clicked += (_, _) => ResetZoom();

        var zoomStack = new VerticalStackLayout
        {
            Spacing = 8,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 14, 144),
            Children = { zoomIn, zoomOut, zoomDefault }
        };

        // ---- Root: host fills the screen; overlays on top (screen-space, not scaled) ----
        var root = new Grid();
        // Later children draw on top, so the host goes first and the top bar last. The overlays
        // are siblings of the host and are not scaled with it.
        root.Add(videoHost);
        root.Add(center);
        root.Add(modePill);
        root.Add(retryButton);
        root.Add(zoomStack);
        root.Add(bottomMiddle);
        root.Add(topBar);
        Content = root;

        UpdateModePill();
        UpdateControls();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The screen stays on while watching; errors from the display API are ignored.
        try { DeviceDisplay.Current.KeepScreenOn = true; } catch { }
        // Every visit starts unzoomed.
        ResetZoom();
        // Must exist before a mode starts, because StartPolling and RestartWatchdog do nothing
        // while it is null.
        lifetime = new CancellationTokenSource();
        // snapshotMode survives leaving the page, so returning resumes snapshots if that was the
        // last mode.
        if (snapshotMode)
            StartSnapshotMode();
        else
            StartVideoMode();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        try { DeviceDisplay.Current.KeepScreenOn = false; } catch { }
        // The child sources are cancelled before lifetime, and all of them are set to null, so
        // StartPolling's guard lets a fresh loop start on the next OnAppearing.
        watchdog?.Cancel();
        watchdog = null;
        pollCts?.Cancel();
        pollCts = null;
        lifetime?.Cancel();
        lifetime = null;
        // Disposed here; StartPolling or the capture button create a new one when needed.
        snapshotClient?.Dispose();
        snapshotClient = null;
        spinner.IsRunning = false;
        try
        {
            // Detaching the source leaves the player with no stream while the page is hidden.
            media.Stop();
            media.Source = null;
        }
        catch { }
    }

    // ------------------------------------------------------------------
    // Mode selection
    // ------------------------------------------------------------------
    private void ToggleMode()
    {
        // Clears playback state whichever direction the switch goes.
        retryButton.IsVisible = false;
        isPlayback = false;
        if (snapshotMode)
        {
            snapshotMode = false;
            StartVideoMode();
        }
        else
        {
            // The flag is set before StopVideo, so a late Playing event is ignored by
            // OnPlaybackStarted.
            snapshotMode = true;
            StopVideo();
            StartSnapshotMode();
        }
    }

    private void Retry()
    {
        retryButton.IsVisible = false;
        if (isPlayback)
        {
            RetryPlayback();
            return;
        }
        if (snapshotMode)
        {
            // Forgets the cached snapshot address so the next grab is made without it.
            workingSnapshotUrl = null;
            ShowConnecting("Подключение к камере…");
            SetBadge(Badge.Info("Подключение"));
            // Stopping before starting is required: StartPolling refuses to run while a live poll
            // source exists.
            StopPolling();
            StartPolling();
        }
        else
        {
            StartVideoMode();
        }
    }

    // ------------------------------------------------------------------
    // Video mode (RTSP)
    // ------------------------------------------------------------------
    private void StartVideoMode()
    {
        isPlayback = false;
        lastPlaybackUri = null;
        ResetZoom();
        // Polling stops, but the last frame stays in the hidden Image. StartSnapshotMode checks
        // that frame to decide whether to show the connecting text.
        StopPolling();
        snapshotImage.IsVisible = false;
        media.IsVisible = true;
        // Reset before the source is assigned so the watchdog waits for this stream's Playing
        // event.
        playbackConfirmed = false;
        ShowConnecting("Подключение к видео…");
        SetBadge(Badge.Info("Подключение"));
        UpdateModePill();
        UpdateControls();
        try
        {
            // The second argument is the negation of mainStream, and SD is the default. An
            // exception while building or assigning the source switches to snapshots without
            // starting a watchdog.
            media.Source = MediaSource.FromUri(CameraStore.BuildRtspUri(camera, !mainStream));
        }
        catch
        {
            SwitchToSnapshots("не удалось открыть видеопоток");
            return;
        }
        RestartWatchdog();
    }

    private void StopVideo()
    {
        // The start timer is cancelled so it can't fire against a stopped player. Errors raised
        // while stopping are ignored.
        watchdog?.Cancel();
        watchdog = null;
        isPlayback = false;
        lastPlaybackUri = null;
        try
        {
            media.Stop();
            media.Source = null;
        }
        catch { }
        media.IsVisible = false;
    }

    private void OnPlaybackStarted()
    {
        // A Playing event that arrives after the switch to snapshots is ignored.
        if (snapshotMode) return;
        playbackConfirmed = true;
        retryButton.IsVisible = false;
        HideConnecting();
        if (isPlayback)
            SetBadge(Badge.Info("Запись"));
        else
        {
            // Only live video marks the camera online in the store; a recording that starts only
            // changes the badge.
            SetBadge(Badge.Success("Онлайн"));
            PersistStatus(CameraStatus.Online);
        }
        UpdateModePill();
    }

    private void RestartWatchdog()
    {
        // Cancelling the previous timer means only the newest source is judged.
        watchdog?.Cancel();
        if (lifetime == null) return;
        watchdog = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // Fire-and-forget; the task catches its own cancellation.
        _ = WatchdogAsync(watchdog.Token);
    }

    private async Task WatchdogAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(VideoStartTimeoutMs, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // When the delay ends: if playback was confirmed, nothing happens; during recorded
        // playback the error screen appears; during live video the page switches to snapshots. A
        // timer left over in snapshot mode does nothing.
        if (playbackConfirmed) return;
        if (isPlayback)
            ShowPlaybackError();
        else if (!snapshotMode)
            SwitchToSnapshots("видео не запустилось за 7 секунд");
    }

    private void ToggleMainStream()
    {
        // HD switching applies only to live video.
        if (snapshotMode || isPlayback) return;
        try
        {
            // Flipped before the URI is built. For example, going from the default SD to HD turns
            // mainStream from false to true, and false is then passed as the second argument.
            mainStream = !mainStream;
            hdButton.BackgroundColor = mainStream ? Colors.White : Colors.White.WithAlpha(0.15f);
            hdButton.TextColor = mainStream ? Theme.TextPrimary : Colors.White;
            playbackConfirmed = false;
            ShowConnecting("Переключаем поток…");
            SetBadge(Badge.Info("Подключение"));
            // Replacing the source restarts the player, and the restarted watchdog judges the new
            // stream.
            media.Source = MediaSource.FromUri(CameraStore.BuildRtspUri(camera, !mainStream));
            UpdateModePill();
            RestartWatchdog();
        }
        catch
        {
            SwitchToSnapshots("не удалось переключить поток");
        }
    }

    private void OnVideoFailed(string reason)
    {
        // During playback a failure shows the recording error screen instead of falling back to
        // snapshots.
        if (isPlayback)
        {
            ShowPlaybackError();
            return;
        }
        SwitchToSnapshots(reason);
    }

    private void SwitchToSnapshots(string reason)
    {
        // This guard turns repeated failure reports (from both player events or the watchdog) into
        // no-ops.
        if (snapshotMode) return;
        snapshotMode = true;
        StopVideo();
        ShowConnecting("Видео недоступно: " + reason + ". Показываем снимки…");
        SetBadge(Badge.Info("Подключение"));
        // Passing false keeps the failure reason in the centre label until the first frame
        // arrives.
        StartSnapshotMode(showConnecting: false);
    }

    // ------------------------------------------------------------------
    // Playback (recorded footage) mode
    // ------------------------------------------------------------------
    private async Task ShowPlaybackSheetAsync()
    {
        // Passed to the sheet and completed only after a valid range has been chosen.
        var completion = new TaskCompletionSource<bool>();
        // Future dates can't be picked; a future time on today's date is caught in the button
        // handler.
        var datePicker = new DatePicker { Date = DateTime.Today, MaximumDate = DateTime.Today, Format = "dd.MM.yyyy", BackgroundColor = Colors.White, TextColor = Theme.TextPrimary, HeightRequest = 48 };
        var timePicker = new TimePicker { Time = DateTime.Now.TimeOfDay, Format = "HH:mm", BackgroundColor = Colors.White, TextColor = Theme.TextPrimary, HeightRequest = 48 };
        var durationEntry = UI.Entry("Минуты, например 5", "5", false);
        durationEntry.Keyboard = Keyboard.Numeric;
        var errorLabel = UI.Muted(string.Empty);
        errorLabel.TextColor = Theme.Danger;

        var go = UI.PrimaryButton("Смотреть запись");
        go.Clicked += (_, _) =>
        {
            // Brands are matched by exact string.
            if (camera.Brand == "Other")
            {
                errorLabel.Text = "Просмотр записей поддерживается только для Hikvision и Dahua.";
                return;
            }
            // Date and time are combined as local time, and a missing picker value falls back to
            // today or to midnight. For example, 14:30 chosen today while the phone shows 14:00 is
            // rejected as being in the future.
            var localStart = DateTime.SpecifyKind((datePicker.Date ?? DateTime.Today).Date + (timePicker.Time ?? TimeSpan.Zero), DateTimeKind.Local);
            if (localStart > DateTime.Now)
            {
                errorLabel.Text = "Нельзя выбрать время в будущем.";
                return;
            }
            // Blank, non-numeric, zero or negative input becomes 5 minutes, and anything above 180
            // is capped. For example, "500" gives a range from the start time to the start time
            // plus 180 minutes.
            if (!int.TryParse(durationEntry.Text?.Trim(), out var minutes) || minutes < 1)
                minutes = 5;
            minutes = Math.Min(minutes, 180);

            var localEnd = localStart.AddMinutes(minutes);
            var uri = CameraStore.BuildPlaybackUri(camera, localStart, localEnd);
            // A null URI means the store can't build a playback address for this camera.
            if (uri == null)
            {
                errorLabel.Text = "Просмотр записей недоступен для этой марки камеры.";
                return;
            }
            // Signals the awaited sheet that a choice was made; the page then switches to the
            // recording.
            completion.TrySetResult(true);
            EnterPlayback(uri);
        };

        var note = camera.Brand == "Dahua"
            ? "Укажите дату и время начала по времени камеры."
            : "Укажите дату и время начала (по времени телефона) — конвертируется в UTC автоматически.";
        var content = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.Muted(note),
                UI.Muted("Дата"), datePicker,
                UI.Muted("Время начала"), timePicker,
                UI.Muted("Длительность, мин"), durationEntry,
                errorLabel,
                go
            }
        };
        // Playback starts from the button handler above, not after this await returns.
        await BottomSheet.ShowAsync(this, "Просмотр записи", content, completion);
    }

    private void EnterPlayback(string uri)
    {
        // snapshotMode is cleared, so playback can be entered from snapshot mode as well. Polling
        // stops and the player is shown.
        isPlayback = true;
        lastPlaybackUri = uri;
        snapshotMode = false;
        ResetZoom();
        StopPolling();
        snapshotImage.IsVisible = false;
        media.IsVisible = true;
        playbackConfirmed = false;
        retryButton.IsVisible = false;
        ShowConnecting("Загрузка записи…");
        SetBadge(Badge.Info("Загрузка"));
        UpdateModePill();
        UpdateControls();
        try
        {
            media.Source = MediaSource.FromUri(uri);
        }
        catch
        {
            ShowPlaybackError();
            return;
        }
        RestartWatchdog();
    }

    private void RetryPlayback()
    {
        // Without a saved range there is nothing to reload, so the page goes back to live video.
        if (lastPlaybackUri == null)
        {
            ExitPlayback();
            return;
        }
        playbackConfirmed = false;
        ShowConnecting("Загрузка записи…");
        SetBadge(Badge.Info("Загрузка"));
        try
        {
            media.Source = MediaSource.FromUri(lastPlaybackUri);
        }
        catch
        {
            ShowPlaybackError();
            return;
        }
        RestartWatchdog();
    }

    private void ShowPlaybackError()
    {
        // The timer is cancelled so it can't report again, and the player is stopped. The page
        // stays in playback, so Retry reloads lastPlaybackUri.
        watchdog?.Cancel();
        watchdog = null;
        try
        {
            media.Stop();
            media.Source = null;
        }
        catch { }
        spinner.IsRunning = false;
        spinner.IsVisible = false;
        centerLabel.Text = "Запись не найдена или недоступна";
        centerLabel.IsVisible = true;
        retryButton.IsVisible = true;
        SetBadge(Badge.Danger("Нет записи"));
    }

    private void ExitPlayback()
    {
        retryButton.IsVisible = false;
        // Restarts live video with the current SD/HD choice.
        StartVideoMode();
    }

    // ------------------------------------------------------------------
    // Snapshot mode (HTTP polling)
    // ------------------------------------------------------------------
    private void StartSnapshotMode(bool showConnecting = true)
    {
        isPlayback = false;
        lastPlaybackUri = null;
        media.IsVisible = false;
        snapshotImage.IsVisible = true;
        // The connecting text appears only when no frame has been loaded yet. Otherwise the last
        // frame stays on screen while polling resumes.
        if (showConnecting && snapshotImage.Source == null)
        {
            ShowConnecting("Подключение к камере…");
            SetBadge(Badge.Info("Подключение"));
        }
        UpdateModePill();
        UpdateControls();
        StartPolling();
    }

    private void StartPolling()
    {
        // Does nothing while the page is hidden or while a poll loop is already running; a
        // cancelled source counts as not running.
        if (lifetime == null || pollCts is { IsCancellationRequested: false }) return;
        // The client is reused across loops, with a 4 s timeout and the camera's credentials.
        snapshotClient ??= CameraStore.CreateSnapshotClient(camera.UserName, camera.Password, TimeSpan.FromSeconds(4));
        pollCts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        _ = PollSnapshotsAsync(pollCts.Token);
    }

    private void StopPolling()
    {
        pollCts?.Cancel();
        pollCts = null;
    }

    private async Task PollSnapshotsAsync(CancellationToken cancellationToken)
    {
        var failures = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            SnapshotAttempt attempt;
            try
            {
                // The client is read fresh each round; if it was disposed and set to null on
                // disappearing, the loop ends.
                var http = snapshotClient;
                if (http == null) break;
                attempt = await CameraStore.GrabSnapshotAsync(http, camera, workingSnapshotUrl, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Checked again after the await, so a loop that was stopped during a request never
            // updates the view.
            if (cancellationToken.IsCancellationRequested) return;

            if (attempt.Ok)
            {
                workingSnapshotUrl = attempt.WorkingUrl;
                var frame = attempt.Bytes!;
                // The factory opens a new stream over the same bytes each time the image asks for
                // one.
                snapshotImage.Source = ImageSource.FromStream(() => new MemoryStream(frame));
                failures = 0;
                retryButton.IsVisible = false;
                HideConnecting();
                SetBadge(Badge.Success("Онлайн"));
                PersistStatus(CameraStatus.Online);
            }
            else
            {
                failures++;
                // With a threshold of 2, two failures in a row show the error. Every later failure
                // shows it again, and because the loop keeps running, the next success clears it.
                if (failures >= SnapshotFailuresBeforeError)
                {
                    ShowSnapshotError(attempt);
                }
            }

            try
            {
                await Task.Delay(SnapshotIntervalMs, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void ShowSnapshotError(SnapshotAttempt attempt)
    {
        // Timeouts and network errors share one message; any other failed outcome shows the HTTP
        // status code.
        string message = attempt.Outcome switch
        {
            SnapshotOutcome.Unauthorized => "Неверный логин или пароль камеры",
            SnapshotOutcome.NotFound => "Поток не найден — проверьте марку/канал",
            SnapshotOutcome.Timeout or SnapshotOutcome.NetworkError => "Камера не отвечает — проверьте, что телефон в той же сети",
            _ => $"Ошибка камеры: HTTP {attempt.StatusCode}"
        };
        spinner.IsRunning = false;
        spinner.IsVisible = false;
        centerLabel.Text = message;
        centerLabel.IsVisible = true;
        retryButton.IsVisible = true;
        SetBadge(Badge.Danger("Нет связи"));
        PersistStatus(CameraStatus.Offline);
    }

    private async Task CaptureSnapshotAsync()
    {
        var originalText = captureButton.Text;
        // The button is disabled during the request so taps can't overlap; the finally block
        // restores it even on error.
        captureButton.IsEnabled = false;
        captureButton.Text = "...";
        try
        {
            // Reuses the polling client (4 s timeout) when there is one. Otherwise it creates one
            // with a 5 s timeout, which polling then reuses.
            var http = snapshotClient
                       ?? (snapshotClient = CameraStore.CreateSnapshotClient(
                           camera.UserName, camera.Password, TimeSpan.FromSeconds(5)));
            // Not tied to the page lifetime, so leaving the page doesn't cancel this grab.
            var attempt = await CameraStore.GrabSnapshotAsync(http, camera, workingSnapshotUrl, CancellationToken.None);
            if (!attempt.Ok)
            {
                await DisplayAlert("Снимок", "Не удалось получить снимок с камеры. Проверьте подключение.", "ОК");
                return;
            }
            workingSnapshotUrl = attempt.WorkingUrl;

            // For example, a camera named "Front/Door" gives IXROTO_Front_Door_, then a local
            // yyyyMMdd_HHmmss stamp, then .jpg.
            var fileName = $"IXROTO_{SanitizeFileName(camera.Name)}_{DateTime.Now:yyyyMMdd_HHmmss}.jpg";
            if (GallerySaver.TrySaveJpeg(attempt.Bytes!, fileName, out var error))
                await DisplayAlert("Снимок", "Снимок сохранён в галерее устройства.", "ОК");
            else
                await DisplayAlert("Снимок", "Не удалось сохранить снимок: " + error, "ОК");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Снимок", "Не удалось сохранить снимок: " + Formats.Friendly(ex), "ОК");
        }
        finally
        {
            captureButton.Text = originalText;
            captureButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name on this platform with '_', keeping
    /// the length.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    // ------------------------------------------------------------------
    // Pinch/zoom — scales and translates the video host only
    // ------------------------------------------------------------------
    private void OnPinchUpdated(object? sender, PinchGestureUpdatedEventArgs e)
    {
        if (e.Status == GestureStatus.Started)
        {
            zoomStartScale = videoHost.Scale;
            // Starting from the unzoomed state, the anchor moves to the top-left corner, which the
            // translation math below assumes.
            if (videoHost.Scale <= 1)
            {
                videoHost.AnchorX = 0;
                videoHost.AnchorY = 0;
            }
        }
        else if (e.Status == GestureStatus.Running)
        {
            // Each update's e.Scale is applied as a step weighted by the start scale. For example,
            // from a start scale of 1 a step of 1.1 gives 1.1; from a start scale of 2 a step of
            // 1.1 adds 0.2. The result is clamped to 1–4.
            currentScale = Math.Clamp(currentScale + (e.Scale - 1) * zoomStartScale, MinZoom, MaxZoom);

            var width = videoHost.Width;
            var height = videoHost.Height;
            // Before layout the host has no size, so only the scale is applied.
            if (width <= 0 || height <= 0)
            {
                videoHost.Scale = currentScale;
                return;
            }

            // The host origin is taken as a fraction of its size, including the committed
            // translation. The pinch point relative to that origin is then divided by the start
            // scale.
            var renderedX = (videoHost.X + xOffset) / width;
            var targetX = (e.ScaleOrigin.X - renderedX) * (width / (width * zoomStartScale));
            var renderedY = (videoHost.Y + yOffset) / height;
            var targetY = (e.ScaleOrigin.Y - renderedY) * (height / (height * zoomStartScale));

            if (currentScale > 1)
            {
                // Shifts the host so the pinch point stays under the fingers as the scale grows.
                // The clamp to [−size·(scale−1), 0] keeps the scaled host covering its original
                // bounds; for example, a width of 400 at scale 2 allows −400 to 0.
                var translationX = xOffset - targetX * width * (currentScale - zoomStartScale);
                var translationY = yOffset - targetY * height * (currentScale - zoomStartScale);
                translationX = Math.Clamp(translationX, -width * (currentScale - 1), 0);
                translationY = Math.Clamp(translationY, -height * (currentScale - 1), 0);
                videoHost.TranslationX = translationX;
                videoHost.TranslationY = translationY;
            }
            else
            {
                // At scale 1 the host returns to its original position.
                videoHost.TranslationX = 0;
                videoHost.TranslationY = 0;
            }

            // The translation above is worked out for a top-left anchor, so the anchor stays 0 and
            // a pinch leaves anchor and offsets consistent for the next gesture.
            videoHost.AnchorX = 0;
            videoHost.AnchorY = 0;
            videoHost.Scale = currentScale;
        }
        else
        {
            // On Completed or Canceled, the final translation becomes the base for the next pinch.
            xOffset = videoHost.TranslationX;
            yOffset = videoHost.TranslationY;
        }
    }

    private void ZoomBy(double delta)
    {
        var next = Math.Clamp(currentScale + delta, MinZoom, MaxZoom);
        // At a limit, for example already at 4, the clamp returns the same value and nothing
        // changes.
        if (Math.Abs(next - currentScale) < 0.0001) return;
        currentScale = next;
        // Updated here as well, so a later pinch starts from this scale.
        zoomStartScale = next;
        // Button zoom is centred on the host.
        videoHost.AnchorX = 0.5;
        videoHost.AnchorY = 0.5;
        // Back at 1, the translation and stored offsets are cleared; above 1, the existing
        // translation is kept.
        if (currentScale <= 1)
        {
            videoHost.TranslationX = 0;
            videoHost.TranslationY = 0;
            xOffset = 0;
            yOffset = 0;
        }
        videoHost.Scale = currentScale;
    }

    private void ResetZoom()
    {
        // Returns every zoom field to its neutral value, so pinch and buttons both start from a
        // centred 1× host.
        currentScale = 1;
        zoomStartScale = 1;
        xOffset = 0;
        yOffset = 0;
        videoHost.AnchorX = 0.5;
        videoHost.AnchorY = 0.5;
        videoHost.Scale = 1;
        videoHost.TranslationX = 0;
        videoHost.TranslationY = 0;
    }

    // ------------------------------------------------------------------
    // State/badge helpers
    // ------------------------------------------------------------------
    private void ShowConnecting(string text)
    {
        centerLabel.Text = text;
        centerLabel.IsVisible = true;
        spinner.IsVisible = true;
        spinner.IsRunning = true;
    }

    private void HideConnecting()
    {
        spinner.IsRunning = false;
        spinner.IsVisible = false;
        centerLabel.IsVisible = false;
    }

    /// <summary>
    /// The badge for the current state replaces any earlier one.
    /// </summary>
    private void SetBadge(Badge badge) => statusBadgeHost.Content = badge;

    private void PersistStatus(CameraStatus status)
    {
        // Skips the store write when the status hasn't changed, so a success on every poll writes
        // at most once.
        if (persistedStatus == status) return;
        persistedStatus = status;
        store.SetStatus(camera.Id, status);
    }

    private void UpdateControls()
    {
        // HD applies only to live video, and the mode toggle is hidden during playback, where the
        // record button reads as a return to live video.
        hdButton.IsVisible = !snapshotMode && !isPlayback;
        modeButton.Text = snapshotMode ? "Видео" : "Снимки";
        modeButton.IsVisible = !isPlayback;
        recordButton.Text = isPlayback ? "Эфир" : "Запись";
    }

    private void UpdateModePill()
    {
        // Snapshot mode takes precedence over playback, and playback over the SD/HD label.
        modeLabel.Text = snapshotMode
            ? "Режим снимков"
            : isPlayback
                ? "Просмотр записи"
                : (mainStream ? "Видео · HD (основной поток)" : "Видео · SD (экономный поток)");
    }

    private static Button OverlayButton(string text, double width) => new()
    {
        Text = text,
        FontSize = 14,
        FontAttributes = FontAttributes.Bold,
        TextColor = Colors.White,
        BackgroundColor = Colors.White.WithAlpha(0.15f),
        CornerRadius = 14,
        HeightRequest = 44,
        WidthRequest = width,
        Padding = 0
    };

    private static Button ZoomButton(string text) => new()
    {
        Text = text,
        FontSize = 18,
        FontAttributes = FontAttributes.Bold,
        TextColor = Colors.White,
        BackgroundColor = Colors.Black.WithAlpha(0.45f),
        CornerRadius = 20,
        HeightRequest = 40,
        WidthRequest = 40,
        Padding = 0
    };

    protected override bool OnBackButtonPressed()
    {
        // The hardware back button first closes an open bottom sheet; only when no sheet was open
        // does the page navigate back.
        if (BottomSheet.TryDismissCurrent()) return true;
        return base.OnBackButtonPressed();
    }
}
