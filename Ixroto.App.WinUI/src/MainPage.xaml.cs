using System.Net;
using System.Net.Http;
using Ixroto.Application;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    // ----- Camera view pane: header with status and refresh, camera surface below.

    /// <summary>Builds the camera pane: a header with the camera name, status badge and refresh button,
    /// above a black surface that hosts the camera view.</summary>
    private Grid BuildCameraViewPane()
    {
        var cameraPane = new Grid { RowSpacing = 12 };
        cameraPane.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        cameraPane.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var cameraHeader = new Grid { ColumnSpacing = 10 };
        cameraHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cameraHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cameraHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cameraViewHeaderName = new TextBlock
        {
            Text = "Камеры",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Res("IxrotoTextBrush"),
        };
        Grid.SetColumn(cameraViewHeaderName, 0);
        (cameraHeaderBadge, cameraHeaderDot, cameraHeaderBadgeText) = CreateStatusBadge(overVideo: false);
        cameraHeaderBadge.Visibility = Visibility.Collapsed;
        Grid.SetColumn(cameraHeaderBadge, 1);
        var refreshButton = new Button { Content = "Обновить", VerticalAlignment = VerticalAlignment.Center };
        refreshButton.Click += RefreshCameraView_Click;
        Grid.SetColumn(refreshButton, 2);
        cameraHeader.Children.Add(cameraViewHeaderName);
        cameraHeader.Children.Add(cameraHeaderBadge);
        cameraHeader.Children.Add(refreshButton);

        var cameraHeaderBorder = new Border
        {
            Child = cameraHeader,
            Background = Res("IxrotoSurfaceBrush"),
            BorderBrush = Res("IxrotoBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 12, 10),
        };
        Grid.SetRow(cameraHeaderBorder, 0);

        // MinHeight keeps the video area visible even when the window leaves little room for the
        // row.
        cameraViewHost = new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Black), CornerRadius = new CornerRadius(12), MinHeight = 420 };
        var cameraCard = new Border
        {
            Child = cameraViewHost,
            CornerRadius = new CornerRadius(12),
            BorderBrush = Res("IxrotoBorderBrush"),
            BorderThickness = new Thickness(1),
        };
        Grid.SetRow(cameraCard, 1);
        cameraPane.Children.Add(cameraHeaderBorder);
        cameraPane.Children.Add(cameraCard);
        return cameraPane;
    }

    // ----- Camera selection / list.

    private void CameraList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Programmatic selection changes are ignored while suppressCameraSelection is set, and in
        // grid mode the list selection does not drive the view, so the grid is not replaced by a
        // single camera.
        if (suppressCameraSelection || cameraGridMode) return;
        ShowCameraView();
    }

    /// <summary>Rebuilds the camera list, re-selecting the previously chosen camera when it still exists.</summary>
    private void RefreshCameraList()
    {
        if (cameraListView is null) return;
        // Read the selection before Items.Clear(), which drops the selected item and would make
        // SelectedCamera() return null.
        var selectedId = SelectedCamera()?.Id;
        // Dots and the face status line are recreated per row in BuildCameraListRow, so the old
        // references are dropped to avoid updating detached elements.
        cameraListDots.Clear();
        faceCameraStatusLine = null;
        cameraListView.Items.Clear();
        foreach (var camera in cameras) cameraListView.Items.Add(BuildCameraListRow(camera));

        // Suppression stops the SelectedIndex assignment below from calling ShowCameraView through
        // SelectionChanged; the view is rebuilt once, explicitly, after the flag is cleared.
        suppressCameraSelection = true;
        if (cameras.Count > 0)
        {
            // Selection is restored by Id, not by index, because Items were rebuilt from scratch;
            // if the camera was removed, FindIndex gives -1 and the first camera is selected
            // instead.
            var index = selectedId is { } id ? cameras.FindIndex(c => c.Id == id) : -1;
            cameraListView.SelectedIndex = index >= 0 ? index : 0;
        }
        suppressCameraSelection = false;
        ShowCameraView();
    }

    private Grid BuildCameraListRow(PharmacyCamera camera)
    {
        var dot = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center, Fill = Res("IxrotoMutedTextBrush") };
        cameraListDots[camera.Id] = dot;

        var name = new TextBlock { Text = camera.Name, FontWeight = FontWeights.SemiBold, Foreground = Res("IxrotoTextBrush"), TextTrimming = TextTrimming.CharacterEllipsis };
        var caption = new TextBlock
        {
            Text = $"{camera.Host}  ·  {CameraStore.BrandLabel(camera.Brand)}"
                + (camera.AnalyticsEnabled ? "  ·  Аналитика" : string.Empty)
                + (camera.FaceTrackingEnabled ? "  ·  Лица" : string.Empty),
            FontSize = 12,
            Foreground = Res("IxrotoMutedTextBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var captionStack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        captionStack.Children.Add(name);
        captionStack.Children.Add(caption);

        if (camera.FaceTrackingEnabled)
        {
            // Only one reference is kept: with several face-tracking cameras, the field ends up
            // pointing at the last such row built.
            faceCameraStatusLine = new TextBlock
            {
                Text = FaceRecognitionStatusText(),
                FontSize = 12,
                Foreground = Res("IxrotoMutedTextBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            captionStack.Children.Add(faceCameraStatusLine);
        }

        var grid = new Grid
        {
            Tag = camera.Id,
            ColumnSpacing = 10,
            Padding = new Thickness(2, 4, 2, 4),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(dot, 0);
        Grid.SetColumn(captionStack, 1);
        grid.Children.Add(dot);
        grid.Children.Add(captionStack);
        return grid;
    }

    // ----- Discovery / manual add / edit / remove (RTSP config).

    // Another copy stands in MainWindow.FinanceDeleteDiagnosticsCameras.cs (FindCameras_Click), the one built.
#if IXROTO_OTHER_VERSION
    private async void DiscoverCameras_Click(object sender, RoutedEventArgs e)
    {
        var window = new ContentDialog
        {
            Title = "Поиск камер",
            Content = new TextBlock
            {
                Text = "Сканирую локальную сеть, чтобы найти IP-камеры. Это займёт несколько секунд.",
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = "Начать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Main.XamlRoot,
        };
        // Scanning starts only on the primary button; closing or dismissing the dialog cancels it.
        if (await window.ShowAsync() != ContentDialogResult.Primary) return;
        await RunDiscoveryAsync();
    }
#endif

    private async void AddCamera_Click(object sender, RoutedEventArgs e)
    {
        // async void handlers must catch here, because an exception escaping them cannot be
        // awaited by the caller.
        try { await ShowCameraDialogAsync(null); }
        catch (Exception error) { ShowAction("Не удалось добавить камеру: " + error.Message); }
    }

    private async void EditCamera_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var camera = SelectedCamera();
            if (camera is null) { ShowAction("Выберите камеру для изменения."); return; }
            await ShowCameraDialogAsync(camera);
        }
        catch (Exception error) { ShowAction("Не удалось изменить камеру: " + error.Message); }
    }

    private void RefreshCameraView_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ShowCameraView();
            ShowAction("Обновляем изображение с камер...");
        }
        catch (Exception error)
        {
            ShowAction("Не удалось обновить: " + error.Message);
        }
    }

    // Another copy stands in MainWindow.CameraEditNewChat.cs (ShowCameraDialogAsync), the one built; this one
    // edits another version of the camera record (ports, trip line and zones).
#if IXROTO_OTHER_VERSION
    /// <summary>Add (existing == null) or edit a camera: brand, host, channel, brand-derived
    /// RTSP/HTTP ports, analytics toggle (tripwire/intrusion/loitering).</summary>
    private async Task ShowCameraEditorAsync(PharmacyCamera? existing, string? prefillHost = null)
    {
        // existing == null means add; otherwise the same object is edited in place and saved.
        bool wantsNew = existing is null;

        var hostInput = new TextBox { Header = "IP-адрес камеры", PlaceholderText = "например 192.168.1.50", MinWidth = 260, Text = existing?.Host ?? prefillHost ?? string.Empty };
        var brandInput = new ComboBox { Header = "Марка", ItemsSource = CameraStore.Brands.Select(CameraStore.BrandLabel).ToArray(), SelectedItem = CameraStore.BrandLabel(existing?.Brand ?? CameraBrands.Hikvision) };
        var channelInput = new NumberBox { Header = "Канал (обычно 1)", Value = existing?.Channel ?? 1, Minimum = 1, Maximum = 16, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };

        var loginInput = new TextBox { Header = "Логин", Text = existing?.Username ?? "admin", MinWidth = 200 };
        var passwordInput = new PasswordBox { Header = "Пароль", Password = existing?.Password ?? string.Empty, MinWidth = 200 };
        const string embeddedEyeGlyph = "";
        const string embeddedEyeOffGlyph = "";
        var forgetPasswordButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            IsEnabled = false,
            Content = new FontIcon { Glyph = embeddedEyeGlyph, FontSize = 15, Foreground = Res("IxrotoMutedTextBrush") },
        };
        ToolTipService.SetToolTip(forgetPasswordButton, "Показать / скрыть пароль");
        forgetPasswordButton.Click += (_, _) =>
        {
            // The button toggles: with a password present it clears the box, otherwise it fills
            // the box from the stored password for this host and channel, if one exists.
            bool shown = passwordInput.Password.Length > 0;
            if (shown)
                passwordInput.Password = string.Empty;
            else if (CameraStore.TryGetStoredPassword(hostInput.Text.Trim(), channelInput.Value >= 1 ? (int)channelInput.Value : 1, out var cached))
                passwordInput.Password = cached;
            passwordInput.Focus(FocusState.Programmatic);
            // The icon reflects the state after the click: the off glyph is shown when the
            // password was just filled in.
            if (forgetPasswordButton.Content is FontIcon icon) icon.Glyph = shown ? embeddedEyeGlyph : embeddedEyeOffGlyph;
        };
        var passwordRow = new Grid { ColumnSpacing = 8 };
        passwordRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        passwordRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(passwordInput, 0);
        Grid.SetColumn(forgetPasswordButton, 1);
        passwordRow.Children.Add(passwordInput);
        passwordRow.Children.Add(forgetPasswordButton);
        // For an existing camera, a stored password for its host and channel takes precedence over
        // the one on the camera object.
        if (!wantsNew && CameraStore.TryGetStoredPassword(existing!.Host, existing.Channel, out var cachedPassword))
        {
            passwordInput.Password = cachedPassword;
            forgetPasswordButton.IsEnabled = true;
        }
        else if (wantsNew)
        {
            passwordInput.KeyDown += (_, ek) =>
            {
                if (ek.Key != Windows.System.VirtualKey.Enter || hostInput.Text.Trim().Length == 0) return;
                // Channel values below 1, including an empty NumberBox, fall back to channel 1 for
                // the password lookup.
                int channelValue = channelInput.Value >= 1 ? (int)channelInput.Value : 1;
                // Enter fills the stored password only when it differs from the typed one; Handled
                // stops Enter from also pressing the dialog's default button.
                if (CameraStore.TryGetStoredPassword(hostInput.Text.Trim(), channelValue, out var pw)
                    && passwordInput.Password != pw)
                { passwordInput.Password = pw; forgetPasswordButton.IsEnabled = true; ek.Handled = true; }
            };
        }

        // Analytics toggle + rules — the RTSP/HTTP stream ports are derived from brand.
        var analyticsToggle = new Microsoft.UI.Xaml.Controls.ToggleSwitch { Header = "Аналитика (пересечение линии / зона / слоняние)", IsOn = existing?.AnalyticsEnabled == true };
        var faceTrackingToggle = new Microsoft.UI.Xaml.Controls.ToggleSwitch { Header = "Сигнал по лицам из БД", IsOn = existing?.FaceTrackingEnabled == true };
        var faceTrackingAlwaysDetectToggle = new Microsoft.UI.Xaml.Controls.ToggleSwitch { Header = "Всегда обнаруживать лица (не только при движении)", IsOn = existing?.FaceTrackingAlwaysDetect == true };
        const string faceTrackingAlwaysDetectToolTip = "В покое может мигать из-за шума кадра; отключено — детекция только при движении";
        var tripLine = CameraStore.SplitList(existing?.AnalyticsTripLine);
        var intrusionZone = CameraStore.SplitList(existing?.AnalyticsIntrusionZone);
        var loiteringZone = CameraStore.SplitList(existing?.AnalyticsLoiteringZone);
        var loiterSeconds = existing?.AnalyticsLoiteringSeconds ?? 30;
        // A line needs at least 4 values (two points) and a zone at least 6 (three points) to
        // count as set.
        var tripLineButton = new Button { Content = tripLine.Count >= 4 ? "Линия задана ✓" : "Провести линию", MinWidth = 150 };
        tripLineButton.Click += async (_, _) => { (tripLine, _, _) = await CaptureLineAsync("Линия пересечения", hostInput.Text.Trim(), (int)channelInput.Value, loginInput.Text.Trim(), passwordInput.Password, string.Empty, tripLine); if (tripLine.Count >= 4) tripLineButton.Content = "Линия задана ✓"; };
        var intrusionZoneButton = new Button { Content = intrusionZone.Count >= 6 ? "Зона задана ✓" : "Нарисовать зону", MinWidth = 160 };
        // Only the zone from the result is used here; in zone mode the line part of the tuple is
        // ignored.
        intrusionZoneButton.Click += async (_, _) => { var (_, zone, _) = await CaptureLineAsync("Зона вторжения", hostInput.Text.Trim(), (int)channelInput.Value, loginInput.Text.Trim(), passwordInput.Password, string.Empty, lineMode: false, existing: intrusionZone); intrusionZone = zone; if (intrusionZone.Count >= 6) intrusionZoneButton.Content = "Зона задана ✓"; };
        var loiteringZoneButton = new Button { Content = loiteringZone.Count >= 6 ? $"Зона / {loiterSeconds} с ✓" : "Зона слоняния", MinWidth = 160 };
        // The loitering dialog returns both the zone and the dwell time; the time is saved with
        // the camera even if no zone is drawn.
        loiteringZoneButton.Click += async (_, _) => { var result = await CaptureLineAsync("Зона слоняния", hostInput.Text.Trim(), (int)channelInput.Value, loginInput.Text.Trim(), passwordInput.Password, string.Empty, lineMode: false, existing: loiteringZone, loiterSeconds: loiterSeconds); loiteringZone = result.zone; loiterSeconds = result.loiterSeconds; if (loiteringZone.Count >= 6) loiteringZoneButton.Content = $"Зона / {loiterSeconds} с ✓"; };
        // Disabling the rule buttons does not clear the captured line or zones; they are still
        // saved when analytics is off.
        void SyncAnalyticsRuleButtons()
        {
            bool on = analyticsToggle.IsOn;
            tripLineButton.Content = tripLine.Count >= 4 ? "Линия пересечения: готово ✓" : "Линия пересечения";
            tripLineButton.IsEnabled = on;
            intrusionZoneButton.Content = intrusionZone.Count >= 6 ? "Ближняя зона: готово ✓" : "Ближняя зона";
            intrusionZoneButton.IsEnabled = on;
            loiteringZoneButton.Content = loiteringZone.Count >= 6 ? $"Зона слоняния: {loiterSeconds} с ✓" : "Зона слоняния";
            loiteringZoneButton.IsEnabled = on;
        }
        analyticsToggle.Toggled += (_, _) => SyncAnalyticsRuleButtons();
        // Run once so buttons start in the right enabled state and labels before the toggle is
        // ever changed.
        SyncAnalyticsRuleButtons();
        var channelPanel = new StackPanel { Spacing = 8 };
        channelPanel.Children.Add(channelInput);
        channelPanel.Children.Add(analyticsToggle);
        ToolTipService.SetToolTip(faceTrackingAlwaysDetectToggle, faceTrackingAlwaysDetectToolTip);
        var faceTrackingPanel = new StackPanel { Spacing = 4 };
        faceTrackingPanel.Children.Add(faceTrackingToggle);
        channelPanel.Children.Add(faceTrackingPanel);
        var ruleButtons = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        ruleButtons.Children.Add(tripLineButton);
        ruleButtons.Children.Add(intrusionZoneButton);
        ruleButtons.Children.Add(loiteringZoneButton);
        channelPanel.Children.Add(ruleButtons);
        var form = new StackPanel { Spacing = 10 };
        var notice = new TextBlock { Foreground = Res("IxrotoWarningTextBrush"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var testButton = new Button { Content = "Проверить" };
        void SyncFaceTrackingPanel()
        {
            // The Contains check stops the sub-toggle from being added twice, which would throw
            // because an element can have only one parent.
            if (faceTrackingToggle.IsOn && !faceTrackingPanel.Children.Contains(faceTrackingAlwaysDetectToggle))
                faceTrackingPanel.Children.Add(faceTrackingAlwaysDetectToggle);
            else if (!faceTrackingToggle.IsOn)
                faceTrackingPanel.Children.Remove(faceTrackingAlwaysDetectToggle);
        }
        faceTrackingToggle.Toggled += (_, _) => SyncFaceTrackingPanel();
        // Run once so an existing camera with face tracking off starts without the sub-toggle.
        SyncFaceTrackingPanel();

        var testTip = new ToolTip { Content = new StackPanel { Children = { new TextBlock { Text = "Проверить соединение", FontWeight = FontWeights.SemiBold }, new TextBlock { Text = "F1 — проверить соединение", FontSize = 12 } }, Spacing = 2 } };
        testButton.KeyboardAccelerators.Add(new KeyboardAccelerator { Key = Windows.System.VirtualKey.H, Modifiers = Windows.System.VirtualKeyModifiers.Control });
        testButton.KeyboardAccelerators.Add(new KeyboardAccelerator { Key = Windows.System.VirtualKey.F1 });
        ToolTipService.SetToolTip(testButton, testTip);
        testButton.Click += async (_, _) =>
        {
            string host = hostInput.Text.Trim();
            string user = loginInput.Text.Trim();
            string password = passwordInput.Password ?? string.Empty;
            // Probing without credentials is refused, matching the rule enforced on save.
            if (host.Length == 0 || user.Length == 0 || password.Length == 0)
            {
                notice.Text = "Укажите IP, логин и пароль перед проверкой.";
                notice.Visibility = Visibility.Visible;
                return;
            }

            // The button stays disabled during the probe so overlapping probes cannot run; the
            // probe's timeout of 4 seconds per request bounds the wait.
            testButton.IsEnabled = false;
            notice.Text = "Проверяем...";
            notice.Visibility = Visibility.Visible;
            // SelectedIndex is used as an index into Brands, relying on the combo items having
            // been built from Brands in the same order.
            var result = await ProbeCameraAsync(host, CameraStore.Brands[brandInput.SelectedIndex], (int)channelInput.Value, user, password);
            testButton.IsEnabled = true;
            notice.Text = result.Ok ? $"OK — {result.Url}" : result.Error ?? "Нет ответа от камеры";
            notice.Visibility = Visibility.Visible;
        };
        var hostRow = new Grid { ColumnSpacing = 8 };
        hostRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        hostRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        hostRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(hostInput, 0);
        Grid.SetColumn(brandInput, 1);
        Grid.SetColumn(testButton, 2);
        hostRow.Children.Add(hostInput);
        hostRow.Children.Add(brandInput);
        hostRow.Children.Add(testButton);
        form.Children.Add(hostRow);
        form.Children.Add(channelPanel);
        form.Children.Add(passwordRow);
        form.Children.Add(loginInput);
        form.Children.Add(notice);

        void AutoLookupPassword(string host, int channel)
        {
            // An already entered password is never overwritten; lookups happen only into an empty
            // box with a non-empty host.
            if (passwordInput.Password.Length > 0 || host.Length == 0) return;
            if (CameraStore.TryGetStoredPassword(host, channel, out var known))
            {
                passwordInput.Password = known;
                forgetPasswordButton.IsEnabled = true;
            }
        }

        AutoLookupPassword(hostInput.Text.Trim(), channelInput.Value >= 1 ? (int)channelInput.Value : 1);
        // Host and channel edits retry the lookup, so a stored password appears once the typed
        // host and channel match a saved camera.
        hostInput.TextChanged += (_, _) => AutoLookupPassword(hostInput.Text.Trim(), channelInput.Value >= 1 ? (int)channelInput.Value : 1);
        channelInput.ValueChanged += (_, _) => AutoLookupPassword(hostInput.Text.Trim(), channelInput.Value >= 1 ? (int)channelInput.Value : 1);

        var window = new ContentDialog
        {
            Title = wantsNew ? "Добавить камеру" : "Изменить камеру",
            Content = form,
            PrimaryButtonText = wantsNew ? "Добавить" : "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Main.XamlRoot,
        };
        window.PrimaryButtonClick += (_, ev) =>
        {
            // A deferral is taken so the dialog waits for validation and saving; it is completed
            // in finally so the dialog never hangs if saving throws.
            var deferral = ev.GetDeferral();
            try
            {
                string brand = CameraStore.Brands[brandInput.SelectedIndex];
                string host = hostInput.Text.Trim();
                string user = loginInput.Text.Trim();
                string password = passwordInput.Password ?? string.Empty;
                int channel = channelInput.Value >= 1 ? (int)channelInput.Value : 1;
                var rtsp = CameraStore.BrandPortsRtsp(brand);
                var http = CameraStore.BrandPortsHttp(brand);
                bool analytics = analyticsToggle.IsOn;
                bool faceTracking = faceTrackingToggle.IsOn;
                bool faceTrackingAlwaysDetect = faceTrackingAlwaysDetectToggle.IsOn;
                string tripLineValue = CameraStore.JoinList(tripLine);
                string intrusionZoneValue = CameraStore.JoinList(intrusionZone);
                string loiteringZoneValue = CameraStore.JoinList(loiteringZone);

                if (!CameraStore.IsValidHost(host))
                {
                    notice.Text = "Укажите IP или имя камеры, например 192.168.1.50.";
                    notice.Visibility = Visibility.Visible;
                    // Cancel keeps the dialog open so the notice is visible and the input is not
                    // lost.
                    ev.Cancel = true;
                    return;
                }
                if (user.Length == 0 || password.Length == 0)
                {
                    notice.Text = "Нужны и логин, и пароль — без них поток не открывается.";
                    notice.Visibility = Visibility.Visible;
                    ev.Cancel = true;
                    return;
                }

                var camera = existing ?? new PharmacyCamera { Id = Guid.NewGuid() };
                camera.Host = host;
                // The display name is always reset to the host, so any other name is replaced on
                // save.
                camera.Name = host;
                camera.Brand = brand;
                camera.Channel = channel;
                camera.Username = user;
                camera.Password = password;
                // Ports come from the brand, not from user input, so changing the brand changes
                // the ports.
                camera.PortRtsp = rtsp;
                camera.PortHttp = http;
                camera.AnalyticsEnabled = analytics;
                camera.FaceTrackingEnabled = faceTracking;
                camera.FaceTrackingAlwaysDetect = faceTrackingAlwaysDetect;
                camera.AnalyticsTripLine = tripLineValue;
                camera.AnalyticsIntrusionZone = intrusionZoneValue;
                camera.AnalyticsLoiteringZone = loiteringZoneValue;
                camera.AnalyticsLoiteringSeconds = loiterSeconds;
                // Only new cameras are appended; an edited camera is already in the list by
                // reference.
                if (wantsNew) cameras.Add(camera);
                // Save before RefreshCameraList so the list rebuild reflects what was persisted.
                cameraStore.Save(cameras);
                RefreshCameraList();
                if (wantsNew)
                {
                    ShowAction($"Камера «{camera.Name}» добавлена.");
                }
                else
                {
                    ShowAction($"Камера «{camera.Name}» сохранена.");
                }
            }
            catch (Exception error)
            {
                notice.Text = "Не удалось сохранить: " + error.Message;
                notice.Visibility = Visibility.Visible;
                // A failed save keeps the dialog open with the error shown instead of closing
                // silently.
                ev.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };
        await window.ShowAsync();
    }
#endif

    /// <summary>Tries to reach the camera by stepping through the snapshot URL candidates
    /// with the given username/password. A candidate that answers "unauthorized" is retried
    /// once with Digest authentication.</summary>
    private static async Task<CameraProbeResult> ProbeCameraAsync(string host, string brand, int channel, string user, string password)
    {
        string pwd = password ?? string.Empty;
        // PreAuthenticate sends the credentials on later requests to the same handler, saving a
        // round trip per candidate URL.
        using var handler = new HttpClientHandler { Credentials = new NetworkCredential(user, pwd), PreAuthenticate = true };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(4) };
        var best = FetchResult.None;
        foreach (var url in CameraStore.SnapshotCandidates(host, brand, channel))
        {
            var result = await CameraPoller.FetchAsync(http, url, user, pwd, explicitBasic: false, CancellationToken.None);
            // The first candidate that returns an image wins; its URL is reported back as the
            // working stream address.
            if (result.Outcome == FetchOutcome.Image) return ProbeResultForSnapshotUrl(url);
            if (result.Outcome == FetchOutcome.Unauthorized)
            {
                // An unauthorized reply gets exactly one retry with Digest; any other failure
                // moves on to the next candidate.
                var retry = await CameraPoller.FetchAsync(http, url, user, pwd, explicitBasic: true, CancellationToken.None);
                if (retry.Outcome == FetchOutcome.Image) return ProbeResultForSnapshotUrl(url);
                result = CameraPoller.Worse(result, retry);
            }
            // Across all candidates, the most informative failure is kept, so the message reflects
            // e.g. a wrong password rather than a plain timeout on another URL.
            best = CameraPoller.Worse(best, result);
        }
        string error = best.Outcome switch
        {
            FetchOutcome.Unauthorized => "Неверный логин или пароль",
            FetchOutcome.NotFound => "Поток не найден — проверьте марку/канал",
            FetchOutcome.HttpError => $"Ошибка камеры: HTTP {best.StatusCode}",
            _ => "Камера не отвечает по адресу " + host,
        };
        return new(false, brand, error);
    }

    // Another copy stands in MainWindow.PhoneSaleApply.cs (RemoveSelectedCamera), the one built.
#if IXROTO_OTHER_VERSION
    private async void RemoveCamera_Click(object sender, RoutedEventArgs e)
    {
        var camera = SelectedCamera();
        if (camera is null) { ShowAction("Выберите камеру для удаления."); return; }
        var confirmBox = new ContentDialog
        {
            Title = "Удалить камеру?",
            Content = new TextBlock { Text = $"«{camera.Name}» перестанет отображаться в списке. Действие нельзя отменить.", TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Main.XamlRoot,
        };
        var result = await confirmBox.ShowAsync();
        if (result != ContentDialogResult.Primary) return;

        // Removal is by Id, so the list is correct even if the same camera object is not the one
        // in the list.
        cameras.RemoveAll(c => c.Id == camera.Id);
        cameraStore.Save(cameras);
        RefreshCameraList();
        ShowAction($"Камера «{camera.Name}» удалена.");
    }
#endif

    private PharmacyCamera? SelectedCamera()
    {
        // The selected row is matched by the Guid stored in its Tag, then looked up in cameras; a
        // stale or untagged row yields null.
        if (cameraListView?.SelectedItem is not FrameworkElement { Tag: Guid id }) return null;
        return cameras.FirstOrDefault(c => c.Id == id);
    }

    // ----- Camera display: grid vs single focused camera.

    private void ShowCameraView()
    {
        // Pollers from the previous view are stopped before the host is cleared, so no poller
        // keeps writing into removed tiles.
        StopCameraPollers();
        if (cameraViewHost is null) return;
        cameraViewHost.Children.Clear();
        cameraViewHost.RowDefinitions.Clear();
        cameraViewHost.ColumnDefinitions.Clear();

        if (cameras.Count == 0)
        {
            SetHeader("Камеры", null);
            cameraViewHost.Children.Add(NewCameraHint("Камеры не добавлены — нажмите «Найти камеры»"));
            return;
        }

        if (cameraGridMode)
        {
            SetHeader("Все камеры", null);
            // Grid size maps to a square layout: 1→1 column, 4→2, 9→3, 16→4; any other size falls
            // back to 2 columns.
            int columns = cameraGridSize switch { 1 => 1, 4 => 2, 9 => 3, 16 => 4, _ => 2 };
            // Cameras beyond the grid size are not shown and get no poller.
            var shown = cameras.Take(cameraGridSize).ToList();
            for (int i = 0; i < columns; i++) cameraViewHost.ColumnDefinitions.Add(new ColumnDefinition());
            // Rows are rounded up so a partial last row still fits, e.g. 5 cameras with 2 columns
            // give 3 rows.
            int rows = (int)Math.Ceiling(shown.Count / (double)columns);
            // At least one row is added even if no cameras are shown, so the host grid keeps a
            // defined layout.
            for (int i = 0; i < Math.Max(1, rows); i++) cameraViewHost.RowDefinitions.Add(new RowDefinition());
            for (int i = 0; i < shown.Count; i++)
            {
                var (tile, _, render) = CreateGridTile(shown[i]);
                Grid.SetRow(tile, i / columns);
                Grid.SetColumn(tile, i % columns);
                // Copy to a local so each Tapped handler captures its own camera rather than the
                // loop variable.
                var cam = shown[i];
                tile.Tapped += (_, _) => OpenFocusedFromGrid(cam);
                cameraViewHost.Children.Add(tile);
                // The tile's first Image child is the one created in CreateGridTile, which the
                // poller writes frames into.
                StartPoller(shown[i], tile.Children.OfType<Image>().First(), render);
            }
            return;
        }

        var camera = SelectedCamera();
        if (camera is null)
        {
            SetHeader("Камеры", null);
            cameraViewHost.Children.Add(NewCameraHint("Выберите камеру для просмотра."));
            return;
        }

        SetHeader(camera.Name, camera);

        // Cameras that can play video use the video path; the rest fall back to a polled snapshot
        // tile.
        if (CanUseVideo(camera))
        {
            ShowFocusedVideo(camera);
            return;
        }

        var (grid, image, render2) = CreateSingleTile(camera);
        cameraViewHost.Children.Add(grid);
        StartPoller(camera, image, render2);
    }

    private void OpenFocusedFromGrid(PharmacyCamera camera)
    {
        // Select the tapped camera in the list and leave grid mode.
        var index = cameras.FindIndex(c => c.Id == camera.Id);
        if (index >= 0 && cameraListView is not null)
        {
            // Selection is set under suppression so SelectionChanged does not rebuild the view
            // while grid mode is still on.
            suppressCameraSelection = true;
            cameraListView.SelectedIndex = index;
            suppressCameraSelection = false;
        }
        cameraGridMode = false;
        // Unchecking the toggle is left to refresh the view through its own handler;
        // ShowCameraView is called directly only when no toggle change will happen, so the view is
        // rebuilt exactly once.
        if (cameraGridToggle is not null && cameraGridToggle.IsChecked == true)
            cameraGridToggle.IsChecked = false;
        else
            ShowCameraView();
    }

    private void SetHeader(string title, PharmacyCamera? camera)
    {
        if (cameraViewHeaderName is not null) cameraViewHeaderName.Text = title;
        if (cameraHeaderBadge is not null) cameraHeaderBadge.Visibility = camera is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>One full-size tile for the single-camera view.</summary>
    private (Grid tile, Image image, Action<CameraStatus> render) CreateSingleTile(PharmacyCamera camera)
    {
        var grid = new Grid();
        var image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        grid.Children.Add(image);
        var (overlay, ring, label) = CreateCenterOverlay();
        grid.Children.Add(overlay);
        // The single tile reports status into the shared header badge rather than its own badge.
        var render = MakeRender(camera.Id, cameraHeaderDot, cameraHeaderBadgeText, cameraHeaderBadge, overlay, ring, label);
        return (grid, image, render);
    }

    /// <summary>A compact tile for the multi-camera grid: image, name label, status badge and spinner overlay.</summary>
    private (Grid tile, Image image, Action<CameraStatus> render) CreateGridTile(PharmacyCamera camera)
    {
        var grid = new Grid { Margin = new Thickness(3), CornerRadius = new CornerRadius(10), Background = new SolidColorBrush(Microsoft.UI.Colors.Black) };
        var image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        grid.Children.Add(image);
        var (overlay, ring, label) = CreateCenterOverlay();
        grid.Children.Add(overlay);

        var (badge, dot, badgeText) = CreateStatusBadge(overVideo: true);
        var nameText = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x99, 0, 0, 0)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = camera.Name, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), FontSize = 12, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
        };
        var header = new Grid { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 8, 8, 0), ColumnSpacing = 6 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(nameText, 0);
        Grid.SetColumn(badge, 1);
        header.Children.Add(nameText);
        header.Children.Add(badge);
        grid.Children.Add(header);

        var render = MakeRender(camera.Id, dot, badgeText, badge, overlay, ring, label);
        return (grid, image, render);
    }
}
