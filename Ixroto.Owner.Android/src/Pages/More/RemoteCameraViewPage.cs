/*
 * Shows a remote camera by polling the server for the newest frame of this camera and store, then
 * placing it in a pinch- and button-zoomable image under an overlay with a status badge and a
 * retry button. Polling starts in OnAppearing and stops in OnDisappearing. Exactly one loop is
 * tied to pollCts at a time, and Retry restarts it. Each loop keeps its own failure counter and
 * "has a frame" flag. The zoom methods share currentScale, zoomStartScale and the stored offsets,
 * so pinch and buttons continue from each other's scale.
 */
using System.Net;
using System.Net.Http.Json;

namespace Ixroto.Owner.Android.Pages.More;

/// Удалённый просмотр камеры владельца. Просмотр через сервер: ПК аптеки пушит кадры, страница
/// раз в ~2 c забирает последний кадр и кладёт в `Image`.
public sealed class RemoteCameraViewPage : ContentPage
{
    /// <summary>
    /// Pause after each request finishes, not a fixed period, so the real interval is 1.8 s plus
    /// request time.
    /// </summary>
    private const int PollIntervalMs = 1800;
    /// Сколько кадров подряд без свежей картинки терпим, прежде чем считать камеру недоступной
    /// (один промах почти всегда — обычная задержка аплоада с ПК, маскируем его).
    private const int FailuresBeforeError = 2;
    private const double MinZoom = 1.0;
    private const double MaxZoom = 4.0;

    private readonly CameraRegistryItemDto camera;
    private readonly ApiClient api;
    private readonly SessionState session;
    private readonly Image snapshotImage;
    private readonly Grid imageHost;
    private readonly ActivityIndicator spinner;
    private readonly Label centerLabel;
    private readonly ContentView statusBadgeHost;
    private readonly Button retryButton;

    /// <summary>
    /// Token source of the running poll loop. It is null or cancelled when no loop runs, and
    /// StartPolling uses that to refuse a second loop.
    /// </summary>
    private CancellationTokenSource? pollCts;

    /// <summary>
    /// Translation left on imageHost when the last pinch ended; the next pinch computes its target
    /// from these values.
    /// </summary>
    private double xOffset;
    private double yOffset;
    /// <summary>
    /// Scale the image is meant to have, kept between MinZoom and MaxZoom by every writer.
    /// </summary>
    private double currentScale = MinZoom;
    /// <summary>
    /// Scale at the start of the current pinch, read from imageHost.Scale on Started; ZoomBy and
    /// ResetZoom also set it.
    /// </summary>
    private double zoomStartScale = MinZoom;

    public RemoteCameraViewPage(CameraRegistryItemDto camera)
    {
        this.camera = camera;
        api = AppServices.Get<ApiClient>();
        session = AppServices.Get<SessionState>();

        Title = camera.Name;
        BackgroundColor = Colors.Black;
        // Hides shell and navigation bars so the frame fills the screen; the custom top bar
        // supplies the back button instead.
        Shell.SetNavBarIsVisible(this, false);
        Shell.SetTabBarIsVisible(this, false);
        NavigationPage.SetHasNavigationBar(this, false);

        snapshotImage = new Image
        {
            Aspect = Aspect.AspectFit
        };
        // Wrapper that receives scale and translation, so zooming moves the image together with
        // its host cell.
        imageHost = new Grid();
        imageHost.Add(snapshotImage);

        // Pinch is attached to the host rather than the Image so the gesture area stays the full
        // cell even when AspectFit leaves borders.
        var pinch = new PinchGestureRecognizer();
        pinch.PinchUpdated += OnPinchUpdated;
        imageHost.GestureRecognizers.Add(pinch);

        spinner = new ActivityIndicator
        {
            Color = Colors.White,
            IsRunning = false,
            IsVisible = false,
            HorizontalOptions = LayoutOptions.Center
        };
        centerLabel = new Label
        {
            Text = "Подключение к камере…",
            TextColor = Colors.White,
            FontSize = 16,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap
        };
        var centerStack = new VerticalStackLayout
        {
            Children = { spinner, centerLabel },
            Spacing = 14,
            Margin = new Thickness(28, 0),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };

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
            Margin = new Thickness(0, 0, 0, 24),
            IsVisible = false
        };
        retryButton.Clicked += (_, _) => Retry();

        var backButton = UI.IconButton("\uE5C4", Colors.White, Colors.White.WithAlpha(0.15f), 44, 22);
        backButton.Clicked += async (_, _) =>
        {
            try { await Navigation.PopAsync(); } catch { /* уже закрыта */ }
        };

        statusBadgeHost = new ContentView
        {
            VerticalOptions = LayoutOptions.Center
        };

        // Имя камеры и способ подключения.
        var titleStack = new VerticalStackLayout
        {
            Spacing = 1,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    Text = camera.Name,
                    TextColor = Colors.White,
                    FontSize = 16,
                    FontAttributes = FontAttributes.Bold,
                    LineBreakMode = LineBreakMode.TailTruncation
                },
                new Label
                {
                    Text = $"{CameraStore.BrandTitle(camera.Brand)} · удалённо, через сервер",
                    TextColor = Colors.White.WithAlpha(0.7f),
                    FontSize = 11,
                    LineBreakMode = LineBreakMode.TailTruncation
                }
            }
        };
        var bar = new Grid
        {
            ColumnSpacing = 10,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        bar.Add(backButton, column: 0);
        bar.Add(titleStack, column: 1);
        bar.Add(statusBadgeHost, column: 2);

        var topBar = new Border
        {
            BackgroundColor = Colors.Black.WithAlpha(0.45f),
            StrokeThickness = 0,
            Padding = new Thickness(12, 10),
            VerticalOptions = LayoutOptions.Start,
            Content = bar
        };

        var zoomIn = ZoomButton("+");
        zoomIn.Clicked += (_, _) => ZoomBy(0.5);
        var zoomOut = ZoomButton("−");
        zoomOut.Clicked += (_, _) => ZoomBy(-0.5);
        var zoomReset = ZoomButton("1×");
        zoomReset.Clicked += (_, _) => ResetZoom();
        var zoomStack = new VerticalStackLayout
        {
            Spacing = 8,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 14, 24),
            Children = { zoomIn, zoomOut, zoomReset }
        };

        // All children share one cell and later ones are drawn on top, so the top bar added last
        // stays above the image and zoom buttons.
        var overlay = new Grid();
        overlay.Add(imageHost);
        overlay.Add(centerStack);
        overlay.Add(retryButton);
        overlay.Add(zoomStack);
        overlay.Add(topBar);
        Content = overlay;

        // Badge shows "connecting" until the first frame or the second failure replaces it.
        SetBadge(Badge.Info("Подключение"));
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        try { Microsoft.Maui.Devices.DeviceDisplay.Current.KeepScreenOn = true; } catch { /* не настаиваем */ }
        // Each return to the page starts unzoomed, even if the previous visit left a pinch
        // applied.
        ResetZoom();
        StartPolling();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        try { Microsoft.Maui.Devices.DeviceDisplay.Current.KeepScreenOn = false; } catch { /* не настаиваем */ }
        // Cancelling here also ends the pending Task.Delay, so the loop exits promptly when the
        // page is left.
        StopPolling();
    }

    private void Retry()
    {
        retryButton.IsVisible = false;
        ShowConnecting("Подключение к камере…");
        SetBadge(Badge.Info("Подключение"));
        // Stop must come first: StartPolling returns early while a non-cancelled token exists. The
        // fresh loop starts with failures = 0 and hasFrame = false.
        StopPolling();
        StartPolling();
    }

    private void StartPolling()
    {
        var existing = pollCts;
        // A second call while a loop is alive (for example OnAppearing twice) would otherwise
        // start two parallel loops.
        if (existing is { IsCancellationRequested: false })
        {
            return;
        }

        pollCts = new CancellationTokenSource();
        // Not awaited; the loop runs until its token is cancelled. Its awaits have no
        // ConfigureAwait(false), so when started from the UI thread the UI updates inside it
        // resume on that thread.
        _ = PollAsync(pollCts.Token);
    }

    private void StopPolling()
    {
        pollCts?.Cancel();
        pollCts = null;
    }

    private async Task PollAsync(CancellationToken cancellationToken)
    {
        // failures resets only on a non-empty frame. With FailuresBeforeError = 2, one miss stays
        // silent and the second consecutive miss shows the error.
        var failures = 0;
        var hasFrame = false;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                using var request = api.AuthorizedRequest(
                    HttpMethod.Get,
                    $"/api/mobile/cameras/relay/{camera.CameraId}?storeId={session.StoreId}");
                // Returns once headers arrive; the body is read separately below with the same
                // token, so cancellation also stops a slow download.
                using var response = await ApiClient.Http.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);

                if (response.IsSuccessStatusCode)
                {
                    var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                    // A 200 with an empty body counts as a miss but does not by itself show an
                    // error state.
                    if (bytes.Length > 0)
                    {
                        // The factory creates a new MemoryStream over the same bytes on every
                        // call, so the image can reopen the source if it needs to read it again.
                        snapshotImage.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
                        hasFrame = true;
                        failures = 0;
                        retryButton.IsVisible = false;
                        HideConnecting();
                        SetBadge(Badge.Success("Онлайн (удалённо)"));
                    }
                    else
                    {
                        failures++;
                    }
                }
                else if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    // Кадра нет — ПК аптеки offline или камера не передаёт кадры.
                    failures++;
                    if (failures >= FailuresBeforeError)
                    {
                        ShowNoSignal(hasFrame);
                    }
                }
                else
                {
                    failures++;
                    if (failures >= FailuresBeforeError)
                    {
                        ShowServerError((int)response.StatusCode, hasFrame);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation caused by this token ends the loop. Any other
                // OperationCanceledException, such as an HttpClient timeout, falls to the next
                // catch as a network failure.
                return;
            }
            catch
            {
                // Any other exception (DNS, socket, or body-read failure) is counted like an HTTP
                // error and shown as a connectivity problem.
                failures++;
                if (failures >= FailuresBeforeError)
                {
                    ShowNetworkError(hasFrame);
                }
            }

            try
            {
                // Delay errors only on cancellation, which ends the loop without another request.
                await Task.Delay(PollIntervalMs, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private void ShowNoSignal(bool hasFrame)
    {
        SetBadge(Badge.Warning("Нет сигнала с ПК"));
        // Once a frame has been shown it stays on screen, and only the badge and retry button
        // signal the problem. The text message appears only when nothing was ever received in this
        // loop. The same rule holds in ShowServerError and ShowNetworkError.
        if (!hasFrame)
        {
            spinner.IsRunning = false;
            spinner.IsVisible = false;
            centerLabel.Text = "Нет сигнала с ПК — камера не передаёт кадры или компьютер аптеки offline.";
            centerLabel.IsVisible = true;
        }
        retryButton.IsVisible = true;
    }

    private void ShowServerError(int statusCode, bool hasFrame)
    {
        SetBadge(Badge.Danger("Ошибка сервера"));
        if (!hasFrame)
        {
            spinner.IsRunning = false;
            spinner.IsVisible = false;
            centerLabel.Text = $"Сервер вернул ошибку (HTTP {statusCode}).";
            centerLabel.IsVisible = true;
        }
        retryButton.IsVisible = true;
    }

    private void ShowNetworkError(bool hasFrame)
    {
        SetBadge(Badge.Danger("Нет связи"));
        if (!hasFrame)
        {
            spinner.IsRunning = false;
            spinner.IsVisible = false;
            centerLabel.Text = "Нет связи с сервером. Проверьте интернет-соединение.";
            centerLabel.IsVisible = true;
        }
        retryButton.IsVisible = true;
    }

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

    private void SetBadge(Badge badge)
    {
        statusBadgeHost.Content = badge;
    }

    private void OnPinchUpdated(object? sender, PinchGestureUpdatedEventArgs e)
    {
        if (e.Status == GestureStatus.Started)
        {
            // Top-left anchor makes Scale grow the host rightward and downward, which the
            // translation math below assumes.
            zoomStartScale = imageHost.Scale;
            imageHost.AnchorX = 0;
            imageHost.AnchorY = 0;
        }
        else if (e.Status == GestureStatus.Running)
        {
            // e.Scale is the change since the previous update. Example: currentScale 1.5,
            // zoomStartScale 1.5, e.Scale 1.1 gives 1.5 + 0.1 × 1.5 = 1.65, then the clamp keeps
            // it within 1..4.
            currentScale = Math.Clamp(currentScale + (e.Scale - 1) * zoomStartScale, MinZoom, MaxZoom);

            // Before layout Width or Height is 0 and the ratios below would divide by zero, so
            // only the scale is applied.
            if (imageHost.Width <= 0 || imageHost.Height <= 0)
            {
                imageHost.Scale = currentScale;
                return;
            }

            var renderedX = imageHost.X + xOffset;
            var deltaX = renderedX / imageHost.Width;
            // Equals 1 / zoomStartScale; it turns the normalized ScaleOrigin of the enlarged view
            // into a fraction of the unscaled host.
            var deltaWidth = imageHost.Width / (imageHost.Width * zoomStartScale);
            var originX = (e.ScaleOrigin.X - deltaX) * deltaWidth;

            var renderedY = imageHost.Y + yOffset;
            var deltaY = renderedY / imageHost.Height;
            var deltaHeight = imageHost.Height / (imageHost.Height * zoomStartScale);
            var originY = (e.ScaleOrigin.Y - deltaY) * deltaHeight;

            if (currentScale > 1)
            {
                // Shifts the content by the part of the scale growth that lies left of or above
                // the finger point, so that point stays roughly under the fingers.
                var targetX = xOffset - (originX * imageHost.Width) * (currentScale - zoomStartScale);
                var targetY = yOffset - (originY * imageHost.Height) * (currentScale - zoomStartScale);

                // Keeps the enlarged content covering the host. Example: Width 400 at scale 2
                // allows TranslationX from -400 (right edge) to 0 (left edge).
                targetX = Math.Clamp(targetX, -imageHost.Width * (currentScale - 1), 0);
                targetY = Math.Clamp(targetY, -imageHost.Height * (currentScale - 1), 0);

                imageHost.TranslationX = targetX;
                imageHost.TranslationY = targetY;
            }
            else
            {
                imageHost.TranslationX = 0;
                imageHost.TranslationY = 0;
            }

            // The translation above is worked out for a top-left anchor, so the anchor stays 0.
            imageHost.AnchorX = 0;
            imageHost.AnchorY = 0;
            imageHost.Scale = currentScale;
        }
        else
        {
            // On Completed or Canceled the final translation is stored so the next pinch continues
            // from it.
            xOffset = imageHost.TranslationX;
            yOffset = imageHost.TranslationY;
        }
    }

    private void ZoomBy(double delta)
    {
        // Each button step is 0.5. At 4.0, "+" yields 4.0 again, the difference is 0 and nothing
        // changes.
        var target = Math.Clamp(currentScale + delta, MinZoom, MaxZoom);
        if (Math.Abs(target - currentScale) < 0.0001)
        {
            return;
        }

        currentScale = target;
        zoomStartScale = target;
        // Button zoom scales around the centre, unlike pinch, which uses a top-left anchor.
        imageHost.AnchorX = 0.5;
        imageHost.AnchorY = 0.5;
        // Back at 1× any pinch translation is dropped, so the image returns to its unzoomed
        // position.
        if (currentScale <= 1)
        {
            imageHost.TranslationX = 0;
            imageHost.TranslationY = 0;
            xOffset = 0;
            yOffset = 0;
        }

        imageHost.Scale = currentScale;
    }

    private void ResetZoom()
    {
        // Clears scale, anchors, translation and stored offsets together so neither pinch nor
        // buttons inherit a stale state.
        currentScale = MinZoom;
        zoomStartScale = MinZoom;
        xOffset = 0;
        yOffset = 0;
        imageHost.AnchorX = 0.5;
        imageHost.AnchorY = 0.5;
        imageHost.Scale = MinZoom;
        imageHost.TranslationX = 0;
        imageHost.TranslationY = 0;
    }

    /// <summary>
    /// Width and height of 40 with corner radius 20 make each zoom button a circle.
    /// </summary>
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
}
