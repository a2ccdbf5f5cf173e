using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Ixroto.Domain;
using Ixroto.Licensing;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Диалог «Новая камера»: сначала спрашивает данные, затем проверяет камеру и сохраняет её.
    /// </summary>
    private async Task ShowAddCameraDialogAsync(PharmacyCamera? existing, string? prefillHost)
    {
        var name = new TextBox { Header = "Название", Text = existing?.Name ?? "Камера" };
        var host = new TextBox { Header = "IP-адрес", Text = existing?.Host ?? prefillHost ?? string.Empty };
        var port = new NumberBox { Header = "RTSP-порт", Value = existing?.RtspPort ?? 554, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        var brand = new ComboBox { Header = "Марка", ItemsSource = new[] { "Hikvision", "Dahua", "Другая" }, SelectedIndex = existing?.Brand switch { "Dahua" => 1, "Other" => 2, _ => 0 } };
        var channel = new NumberBox { Header = "Канал", Value = existing?.Channel ?? 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        var login = new TextBox { Header = "Логин", Text = existing?.UserName ?? "admin" };
        // Existing cameras get their stored password unprotected to prefill the box, and it is
        // protected again when saved. New cameras start empty.
        var password = new PasswordBox { Header = "Пароль", Password = existing is null ? string.Empty : CameraStore.UnprotectPassword(existing.ProtectedPassword) };
        // Remote access defaults to on for a new camera, since null != false. Analytics and face
        // tracking default to off.
        var remote = new CheckBox { Content = "Удалённый доступ (смотреть вне аптеки)", IsChecked = existing?.RemoteEnabled != false };
        var analytics = new CheckBox { Content = "Аналитика посетителей — считать входы по этой камере", IsChecked = existing?.AnalyticsEnabled == true };
        var faceTracking = new CheckBox { Content = "Учёт сотрудников — распознавать лица на этой камере", IsChecked = existing?.FaceTrackingEnabled == true };
        var autoNote = new TextBlock { Text = "IXROTO проверит подключение и сам определит марку камеры.", Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap };

        var panel = new StackPanel { Spacing = 8, Width = 380 };
        panel.Children.Add(name);
        panel.Children.Add(host);
        panel.Children.Add(port);
        panel.Children.Add(brand);
        panel.Children.Add(channel);
        panel.Children.Add(login);
        panel.Children.Add(password);
        panel.Children.Add(remote);
        panel.Children.Add(analytics);
        panel.Children.Add(faceTracking);
        panel.Children.Add(autoNote);

        var dialog = new ContentDialog
        {
            Title = existing is null ? "Новая камера" : "Изменить камеру",
            Content = new ScrollViewer { Content = panel, MaxHeight = 460 },
            PrimaryButtonText = "Проверить и сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Validation runs after the dialog has closed, so an empty host ends the flow and discards
        // everything entered.
        var hostValue = host.Text.Trim();
        if (string.IsNullOrWhiteSpace(hostValue))
        {
            ShowAction("Укажите IP-адрес камеры.");
            return;
        }

        var selectedBrand = brand.SelectedIndex switch { 1 => "Dahua", 2 => "Other", _ => "Hikvision" };
        // Values below 1 become 1, and fractions are truncated, e.g. 2.7 gives channel 2. A cleared
        // box holds NaN and counts as channel 1, and a cleared port as the RTSP default 554.
        var channelValue = (int)Math.Max(1, double.IsNaN(channel.Value) ? 1 : channel.Value);
        var loginValue = login.Text.Trim();
        var passwordValue = password.Password;

        ShowAction("Проверяем подключение к камере...");
        var probe = await ProbeCameraAsync(hostValue, selectedBrand, channelValue, loginValue, passwordValue);
        // The detected brand overrides the user's choice only when the probe succeeded and
        // reported a brand. The camera is saved even if the probe fails, and the probe's message
        // is shown.
        var brandToSave = probe.Ok && probe.Brand is not null ? probe.Brand : selectedBrand;

        var camera = new PharmacyCamera(
            existing?.Id ?? Guid.NewGuid(),
            string.IsNullOrWhiteSpace(name.Text) ? hostValue : name.Text.Trim(),
            hostValue,
            (int)Math.Max(1, double.IsNaN(port.Value) ? 554 : port.Value),
            brandToSave,
            channelValue,
            loginValue,
            CameraStore.ProtectPassword(passwordValue),
            remote.IsChecked == true,
            analytics.IsChecked == true,
            faceTracking.IsChecked == true);

        // Each store call returns the current list, so the later assignments to cameras replace
        // this one.
        cameras = existing is null ? CameraStore.Add(camera) : CameraStore.Update(camera);
        if (camera.AnalyticsEnabled)
        {
            // This runs after Add/Update so the camera with this Id is already stored.
            cameras = CameraStore.SetAnalyticsCamera(camera.Id);
        }
        if (camera.FaceTrackingEnabled)
        {
            cameras = CameraStore.SetFaceTrackingCamera(camera.Id);
        }
        // The UI refresh and publishing run only after every store change above, so they see the
        // final list.
        RefreshCameraList();
        PublishRelayCameras();
        PublishAnalyticsCamera();
        PublishFaceTrackingCamera();
        UpdateVisitorsTodayLine();
        UpdateFaceAttendanceUi();
        ShowAction($"{probe.Message}: {camera.Name}.");
    }

    // Another copy stands in MainWindow.SetupAndMarketplaceDialogs.cs (CreateEmployeeAsync), the one built.
#if IXROTO_OTHER_VERSION
    private async Task ShowCreateStaffDialogAsync(Guid targetStoreId, string storeName, bool warehouse)
    {
        // The role check comes before server sign-in, so users without access get no sign-in
        // prompt.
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
        var passwordBox = new TextBox { Header = "Временный пароль", Text = GenerateTempPassword() };
        var roleCombo = new ComboBox { Header = "Роль", HorizontalAlignment = HorizontalAlignment.Stretch };
        roleCombo.Items.Add(new ComboBoxItem { Content = "Кассир", Tag = UserRole.Cashier });
        roleCombo.Items.Add(new ComboBoxItem { Content = "Менеджер", Tag = UserRole.Manager });
        roleCombo.Items.Add(new ComboBoxItem { Content = "Склад", Tag = UserRole.WarehouseUser });
        roleCombo.Items.Add(new ComboBoxItem { Content = "Доставщик", Tag = UserRole.Deliverer });
        // Index 2 is "Склад", so the Items order above must not change without updating this.
        roleCombo.SelectedIndex = warehouse ? 2 : 0;
        var errorText = new TextBlock
        {
            Foreground = Res("IxrotoDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = $"Новый сотрудник для «{storeName}»", Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(displayBox);
        panel.Children.Add(loginBox);
        panel.Children.Add(passwordBox);
        panel.Children.Add(roleCombo);
        panel.Children.Add(errorText);

        var dialog = new ContentDialog
        {
            Title = "Добавить сотрудника",
            Content = panel,
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        UserRow? created = null;
        string? createdPassword = null;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Cancel is set before the first await so it still takes effect. The dialog stays open
            // while the server call runs and on failure, and it closes only through Hide on
            // success.
            args.Cancel = true;
            errorText.Visibility = Visibility.Collapsed;
            try
            {
                // If no role is selected, the role is Cashier.
                var selectedRole = (roleCombo.SelectedItem as ComboBoxItem)?.Tag as UserRole? ?? UserRole.Cashier;
                created = await CreateEmployeeAsync(
                    displayBox.Text,
                    loginBox.Text,
                    passwordBox.Text,
                    selectedRole,
                    [targetStoreId]);
                // The password is read at success time because the user may have edited the
                // generated one.
                createdPassword = passwordBox.Text;
                dialog.Hide();
            }
            catch (Exception)
            {
                // Exception details are not shown here. Only a generic message appears, and the
                // dialog stays open for another try.
                errorText.Text = "Не удалось создать сотрудника. Проверьте логин и данные.";
                errorText.Visibility = Visibility.Visible;
            }
        };

        await dialog.ShowAsync();
        if (created is not null && createdPassword is not null)
        {
            PlaySuccessAnimation("Сотрудник создан");
            await ShowTempPasswordAsync(created.DisplayName, created.UserName, createdPassword, storeName);
            await LoadChainAsync();
        }
    }
#endif

    // Another copy stands in MainWindow.CameraEditNewChat.cs (AddStoreAsync, which creates a chat), the one built.
#if IXROTO_OTHER_VERSION
    private async Task ShowCreateChatDialogAsync()
    {
        if (!await EnsureErpAuthAsync())
        {
            ShowAction("Чат работает через сервер: сначала выполните вход для синхронизации.");
            return;
        }

        var titleBox = new TextBox { Header = "Название чата", MaxLength = 80 };
        var errorText = new TextBlock
        {
            Foreground = Res("IxrotoDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        var panel = new StackPanel { Spacing = 10, Width = 360 };
        panel.Children.Add(titleBox);
        panel.Children.Add(errorText);

        var dialog = new ContentDialog
        {
            Title = "Новый чат",
            Content = panel,
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        ChatThreadRow? created = null;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Cancel is set before the first await so the dialog stays open for the call and for
            // any error text.
            args.Cancel = true;
            errorText.Visibility = Visibility.Collapsed;
            try
            {
                if (erpClient is null)
                {
                    // Throwing sends the missing-client case through the same catch, so the
                    // message appears inside the dialog.
                    throw new InvalidOperationException("Нет подключения к серверу.");
                }
                created = await erpClient.CreateChatThreadAsync(titleBox.Text);
                dialog.Hide();
            }
            catch (Exception ex)
            {
                errorText.Text = $"Не удалось создать чат: {ex.Message}";
                errorText.Visibility = Visibility.Visible;
            }
        };

        await dialog.ShowAsync();
        if (created is not null)
        {
            ShowAction($"Чат «{created.Title}» создан.");
            // The thread list is reloaded before the new thread is opened.
            await LoadChatThreadsAsync();
            await OpenChatThreadAsync(created);
        }
    }
#endif

}
