using Ixroto.Application.Chat;
using Ixroto.Domain;
using Ixroto.Licensing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Shows the add/edit dialog for a shop camera. A null existing camera means a new one, and
    /// prefillHost is used only then. On confirm it probes the camera and saves it even if the
    /// probe fails.
    /// </summary>
    private async Task ShowCameraDialogAsync(PharmacyCamera? existing, string? prefillHost = null)
    {
        var nameBox = new TextBox { Header = "Название", Text = existing?.Name ?? "Камера" };
        var hostBox = new TextBox { Header = "IP-адрес", Text = existing?.Host ?? prefillHost ?? string.Empty };
        var portBox = new NumberBox { Header = "RTSP-порт", Value = existing?.RtspPort ?? 554, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        var brandBox = new ComboBox
        {
            Header = "Марка",
            ItemsSource = new[] { "Hikvision", "Dahua", "Другая" },
            SelectedIndex = existing?.Brand switch { "Hikvision" => 0, "Dahua" => 1, "Other" => 2, _ => 0 }
        };
        var channelBox = new NumberBox { Header = "Канал", Value = existing?.Channel ?? 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        var userBox = new TextBox { Header = "Логин", Text = existing?.UserName ?? "admin" };
        var passBox = new PasswordBox
        {
            Header = "Пароль",
            Password = existing is null ? string.Empty : CameraStore.UnprotectPassword(existing.ProtectedPassword)
        };
        // По умолчанию удалённый доступ включён: камера нужна не только за кассой в аптеке —
        // владельцу и управляющему в любой момент нужно посмотреть, что происходит в торговом зале.
        var remoteBox = new CheckBox { Content = "Удалённый доступ (смотреть вне аптеки)", IsChecked = existing?.RemoteEnabled ?? true };
        var analyticsBox = new CheckBox
        {
            Content = "Аналитика посетителей — считать входы по этой камере",
            IsChecked = existing?.AnalyticsEnabled ?? false
        };
        var faceTrackingBox = new CheckBox
        {
            Content = "Учёт сотрудников — распознавать лица на этой камере",
            IsChecked = existing?.FaceTrackingEnabled ?? false
        };

        var hint = new TextBlock
        {
            Text = "IXROTO проверит подключение и сам определит марку камеры.",
            Foreground = Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap
        };

        var panel = new StackPanel { Spacing = 8, Width = 380 };
        panel.Children.Add(nameBox);
        panel.Children.Add(hostBox);
        panel.Children.Add(portBox);
        panel.Children.Add(brandBox);
        panel.Children.Add(channelBox);
        panel.Children.Add(userBox);
        panel.Children.Add(passBox);
        panel.Children.Add(remoteBox);
        panel.Children.Add(analyticsBox);
        panel.Children.Add(faceTrackingBox);
        panel.Children.Add(hint);

        var dialog = new ContentDialog
        {
            Title = existing is null ? "Новая камера" : "Изменить камеру",
            Content = new ScrollViewer { Content = panel, MaxHeight = 460 },
            PrimaryButtonText = "Проверить и сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // Validation and probing run only after the dialog has closed, so an empty host ends the
        // flow and the typed values are lost.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        var host = hostBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(host))
        {
            ShowAction("Укажите IP-адрес камеры.");
            return;
        }

        // The index mapping must follow the ItemsSource order above. The third item is shown in
        // Russian but stored as "Other".
        var declaredBrand = brandBox.SelectedIndex switch { 1 => "Dahua", 2 => "Other", _ => "Hikvision" };
        // A cleared box holds NaN, which would cast to a garbage number; it counts as the first
        // channel, and a cleared port as the RTSP default 554.
        var channel = (int)Math.Max(1, double.IsNaN(channelBox.Value) ? 1 : channelBox.Value);
        var user = userBox.Text.Trim();
        var pass = passBox.Password;

        ShowAction("Проверяем подключение к камере...");
        var probe = await ProbeCameraAsync(host, declaredBrand, channel, user, pass);

        // The detected brand wins only when the probe succeeded and returned one. Otherwise the
        // user's choice is kept, so an unreachable camera is still saved.
        var resolvedBrand = probe.Ok && probe.Brand is not null ? probe.Brand : declaredBrand;
        // Editing keeps the existing Id, so Update can find the record. An empty name falls back
        // to the host.
        PharmacyCamera camera = new(
            existing?.Id ?? Guid.NewGuid(),
            string.IsNullOrWhiteSpace(nameBox.Text) ? host : nameBox.Text.Trim(),
            host,
            (int)Math.Max(1, double.IsNaN(portBox.Value) ? 554 : portBox.Value),
            resolvedBrand,
            channel,
            user,
            CameraStore.ProtectPassword(pass),
            RemoteEnabled: remoteBox.IsChecked == true,
            AnalyticsEnabled: analyticsBox.IsChecked == true,
            FaceTrackingEnabled: faceTrackingBox.IsChecked == true);

        // The camera must be added or updated first, because the analytics and face-tracking
        // setters below look it up by Id. Each call returns the fresh list, so cameras is
        // reassigned every time.
        cameras = existing is null
            ? CameraStore.Add(camera)
            : CameraStore.Update(camera);
        if (camera.AnalyticsEnabled)
        {
            cameras = CameraStore.SetAnalyticsCamera(camera.Id);
        }

        if (camera.FaceTrackingEnabled)
        {
            cameras = CameraStore.SetFaceTrackingCamera(camera.Id);
        }

        // Refresh and publish only after all store writes, so the list, relay and attendance views
        // see the final state.
        RefreshCameraList();
        PublishRelayCameras();
        PublishAnalyticsCamera();
        PublishFaceTrackingCamera();
        UpdateVisitorsTodayLine();
        UpdateFaceAttendanceUi();
        ShowAction(probe.Message + ": " + camera.Name + ".");
    }

    /// <summary>
    /// Creates a server chat. It needs ERP sign-in because chats live on the server.
    /// </summary>
    private async Task AddStoreAsync()
    {
        if (!await EnsureErpAuthAsync())
        {
            ShowAction("Чат работает через сервер: сначала выполните вход для синхронизации.");
            return;
        }

        var titleBox = new TextBox { Header = "Название чата", MaxLength = 120 };
        var errorText = new TextBlock
        {
            Foreground = Res("IxrotoDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        var panel = new StackPanel { Spacing = 10, Width = 360 };
        panel.Children.Add(titleBox);
        panel.Children.Add(errorText);
        ContentDialog dialog = new()
        {
            Title = "Новый чат",
            Content = panel,
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        ChatThreadDto? created = null;

        // On failure, Cancel keeps the dialog open and the server error is shown in place. created
        // is set only on success.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            var result = await CreateChatAsync(titleBox.Text);
            if (result.ok)
            {
                created = result.thread;
                deferral.Complete();
                return;
            }

            args.Cancel = true;
            errorText.Text = result.error;
            errorText.Visibility = Visibility.Visible;
            deferral.Complete();
        };

        // Both checks are needed: Primary alone can also mean a failed attempt that was later
        // closed some other way.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && created is not null)
        {
            ShowAction($"Чат «{created.Title}» создан.");
            await LoadChatThreadsAsync();
            await OpenChatThreadAsync(created);
        }
    }

    // Another copy stands in MainWindow.SetupAndMarketplaceDialogs.cs (CreateEmployeeAsync), the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Creates an employee for a store. The warehouse flag only preselects the Warehouse role. A
    /// Guid.Empty targetStoreId falls back to the selected store.
    /// </summary>
    private async Task AddEmployeeAsync(Guid targetStoreId, bool warehouse, string storeName)
    {
        // The permission check runs before sign-in, so users without rights never trigger a server
        // round-trip.
        if (!CanUseErp)
        {
            ShowAction("Создание сотрудников доступно только владельцу или администратору.");
            return;
        }

        if (!await EnsureErpAuthAsync())
        {
            ShowAction("Нужен вход на сервер, чтобы создать сотрудника.");
            return;
        }

        var displayBox = new TextBox { Header = "Имя сотрудника" };
        var loginBox = new TextBox { Header = "Логин" };
        // The temporary password is generated up front but stays editable. The server result
        // decides what is finally shown.
        var passwordBox = new TextBox { Header = "Временный пароль", Text = GenerateTempPassword() };
        var roleCombo = new ComboBox { Header = "Роль", HorizontalAlignment = HorizontalAlignment.Stretch };
        roleCombo.Items.Add(new ComboBoxItem { Content = "Кассир", Tag = UserRole.Cashier });
        roleCombo.Items.Add(new ComboBoxItem { Content = "Менеджер", Tag = UserRole.Manager });
        roleCombo.Items.Add(new ComboBoxItem { Content = "Склад", Tag = UserRole.Warehouse });
        roleCombo.SelectedIndex = warehouse ? 2 : 0;
        var errorText = new TextBlock
        {
            Foreground = Res("IxrotoDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = $"Новый сотрудник для «{storeName}»",
            Foreground = Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(displayBox);
        panel.Children.Add(loginBox);
        panel.Children.Add(passwordBox);
        panel.Children.Add(roleCombo);
        panel.Children.Add(errorText);

        ContentDialog dialog = new()
        {
            Title = "Добавить сотрудника",
            Content = panel,
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        ChainUser? created = null;
        string? createdPassword = null;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            // The role mapping must follow the order of the items added above. Any other index
            // falls back to Cashier.
            var result = await CreateEmployeeAsync(displayBox.Text, loginBox.Text, passwordBox.Text, roleCombo.SelectedIndex switch
            {
                1 => UserRole.Manager,
                2 => UserRole.Warehouse,
                _ => UserRole.Cashier
            }, targetStoreId == Guid.Empty ? selectedStore.Id : targetStoreId);
            if (result.ok)
            {
                created = result.user;
                createdPassword = result.password;
                deferral.Complete();
                return;
            }

            args.Cancel = true;
            errorText.Text = result.error;
            errorText.Visibility = Visibility.Visible;
            deferral.Complete();
        };

        // The password comes from the server result rather than the text box. It is shown once
        // here and then not kept by this method.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && created is not null && createdPassword is not null)
        {
            PlaySuccessAnimation("Сотрудник создан");
            await ShowTempPasswordAsync(created.DisplayName, created.UserName, createdPassword, storeName);
            await LoadChainAsync();
        }
    }
#endif
}
