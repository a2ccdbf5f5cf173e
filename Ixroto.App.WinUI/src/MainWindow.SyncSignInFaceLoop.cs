using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT;
using Windows.UI;
using Windows.Data.Pdf;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Media.FaceAnalysis;
using Windows.Media.MediaProperties;
using Windows.Media.Core;
using Windows.Storage;
using Windows.Storage.Streams;
using Microsoft.Win32;
using Path = System.IO.Path;
using WinRT.Interop;
using Ixroto.Application;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Ixroto.Application.Suppliers;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;
using System.Net.Http;
using System.Threading;
using LibVLCSharp.Shared;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Devices.Enumeration;
using Windows.Media.Devices;
using Windows.Networking;
using Windows.Networking.Connectivity;
using Windows.Networking.Sockets;
using Windows.Management.Deployment;
using Windows.Storage.Pickers;
using System.Runtime.InteropServices;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns true once the sync client holds a session. With force set, the dialog is shown even
    /// if a session exists, so a rejected sync can be retried with fresh credentials.
    /// </summary>
    private async Task<bool> EnsureSyncAuthenticatedAsync(bool force = false)
    {
        if (!force && syncClient.IsAuthenticated)
        {
            return true;
        }

        var username = new TextBox { Header = "Пользователь", Text = currentUser.UserName };
        var password = new PasswordBox { Header = "Пароль" };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = force ? "Сервер отклонил синхронизацию. Войдите еще раз и повторите отправку." : "Для отправки данных на сервер нужен вход." });
        panel.Children.Add(username);
        panel.Children.Add(password);
        var dialog = new ContentDialog
        {
            Title = force ? "Повторный вход для синхронизации" : "Вход для синхронизации",
            Content = panel,
            PrimaryButtonText = "Войти",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };
        // Any result other than the primary button, including closing the dialog, counts as a
        // refusal and nothing is sent.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            SessionText.Text = "Синхронизация ожидает вход";
            ShowAction("Синхронизация не отправлена: сначала выполните вход.");
            return false;
        }

        try
        {
            var result = await syncClient.LoginAsync(new LoginRequest(username.Text.Trim(), password.Password, storeId, Environment.MachineName), CancellationToken.None);
            currentUser = ToLocalUser(result.User);
            userLoggedIn = true;
            // Only cashiers must open a shift separately. Any other role is treated as already
            // having a started session.
            if (currentUser.Role != UserRole.Cashier)
                cashierSessionStarted = true;
            ApplyRoleAccess();
            // The server snapshot is applied only after the user and role have been replaced, so
            // access rules match the account that just signed in.
            await ApplyServerSnapshotSafelyAsync(result.Snapshot);
            PlaySuccessAnimation("Вход выполнен");
            SessionText.Text = "Вход выполнен / синхронизация готова";
            ShowAction("Вход выполнен: можно отправить синхронизацию.");
            return true;
        }
        catch (Exception ex)
        {
            SessionText.Text = "Синхронизация ожидает вход";
            ShowAction($"Вход для синхронизации не выполнен: {ex.Message}");
            // Access is reapplied on failure too, because currentUser may still be the previous
            // account while the session state has changed.
            ApplyRoleAccess();
            return false;
        }
    }

    /// <summary>
    /// Гарантирует, что у аптеки заполнены адрес и телефон — они нужны поставщику,
    /// чтобы доставить заказ. Если чего-то нет, спрашивает. Возвращает true, когда
    /// можно сохранять без предупреждений.
    /// </summary>
    private async Task<bool> EnsureStoreContactAsync()
    {
        StoreContactDto contact;
        try
        {
            // A rule error from the server is shown and blocks the save. Any other failure, such
            // as a network error, lets work continue, because the contact cannot be checked.
            contact = await syncClient.GetStoreContactAsync(storeId, CancellationToken.None);
        }
        catch (ApiRuleException ex)
        {
            ShowAction(ex.Message);
            return false;
        }
        catch
        {
            // Не смогли узнать — чтобы не блокировать работу, идём дальше.
            return true;
        }

        // Both fields must be non-blank. If either is missing, the dialog opens with whatever is
        // already stored so the user only fills the gap.
        if (!string.IsNullOrWhiteSpace(contact.Address) && !string.IsNullOrWhiteSpace(contact.Phone))
            return true;

        var addressBox = new TextBox
        {
            Header = "Адрес аптеки",
            PlaceholderText = "Город, улица, дом",
            Text = contact.Address ?? string.Empty,
        };
        var phoneBox = new TextBox
        {
            Header = "Телефон",
            PlaceholderText = "+992 ...",
            Text = contact.Phone ?? string.Empty,
        };
        var errorText = new TextBlock
        {
            Foreground = MarketplaceErrorBrush,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };
        var panel = new StackPanel
        {
            Spacing = 10,
            Width = 420,
        };
        panel.Children.Add(new TextBlock
        {
            Text = "Поставщику нужны контакты для доставки заказа. Укажите адрес и телефон аптеки — они сохранятся в настройках и будут видны поставщику в заявке.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = MarketplaceMutedBrush,
        });
        panel.Children.Add(addressBox);
        panel.Children.Add(phoneBox);
        panel.Children.Add(errorText);

        var dialog = new ContentDialog
        {
            Title = "Адрес и телефон аптеки",
            Content = panel,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };

        var saved = false;
        // This handler validates and saves inside the click. Setting args.Cancel keeps the dialog
        // open, so the user can correct input or retry after a server error without losing typed
        // text.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var address = addressBox.Text.Trim();
            var phone = phoneBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(address) || string.IsNullOrWhiteSpace(phone))
            {
                errorText.Text = "Нужно указать и адрес, и телефон. Без них поставщик не сможет доставить заказ.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            var deferral = args.GetDeferral();
            try
            {
                await syncClient.UpdateStoreContactAsync(storeId, new Ixroto.Application.Suppliers.UpdateStoreContactRequest(address, phone), CancellationToken.None);
                saved = true;
                ShowAction("Адрес и телефон аптеки сохранены.");
            }
            catch (Exception ex)
            {
                errorText.Text = ex.Message;
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };

        await dialog.ShowAsync();
        // This is false if the user cancelled or closed the dialog without a successful save, and
        // true only after UpdateStoreContactAsync completed.
        return saved;
    }

    // Another version of adding the chosen product to the receipt (through an item dialog this program
    // lacks); the till adds it with AddProductToCart (MainWindow.Till.cs).
#if IXROTO_OTHER_VERSION
    private async void AddSelectedProductButton_Click(object sender, RoutedEventArgs e)
    {
        // The product travels in the button's Tag. Clicks from any element without a Product tag
        // are ignored.
        if (sender is not FrameworkElement { Tag: Product product })
        {
            return;
        }

        selectedProduct = product;
        await ShowAddItemDialogAsync(product, SaleLineKind.Sale);
    }
#endif

    private async void PdfReportButton_Click(object sender, RoutedEventArgs e)
    {
        // A null file means the user dismissed the picker, so no report is built.
        var file = await PickReportSaveFileAsync("PDF отчет", ".pdf", "PDF");
        if (file is null)
        {
            return;
        }

        var rows = BuildReportExportRows();
        var pdf = BuildPdfReport(rows);
        await FileIO.WriteBytesAsync(file, pdf);
        PlaySuccessAnimation("PDF отчет готов");
        ShowAction($"PDF отчет сохранен: {file.Name}.");
    }

    private async Task RunLiveFaceAnalyticsAsync(CancellationToken token)
    {
        // This buffer is reused for every decoded frame to avoid allocating each tick. 307200
        // bytes is one 8-bit gray frame, for example 640 × 480.
        var grayBuffer = new byte[307200];
        var lastIdentifyByCamera = new Dictionary<Guid, DateTimeOffset>();
        CameraRelaySession? relay = null;
        Guid relayCameraId = Guid.Empty;
        FaceDetector? detector = null;
        var detectorBackoffTicks = 0;
        var noFrameFailures = 0;
        var noFrameBackoffTicks = 0;
        var faceRecognitionUnattended = false;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // The loop assumes idle until the active branch clears this flag. It picks the
                // slower delay when there is no camera, nothing to match against, or a no-frame
                // backoff is running.
                faceRecognitionUnattended = true;
                try
                {
                    // After a reset request the relay is dropped and the frame-failure backoff is
                    // cleared, so the next active tick reconnects immediately.
                    if (faceTrackingReset)
                    {
                        faceTrackingReset = false;
                        relay?.Dispose();
                        relay = null;
                        noFrameFailures = 0;
                        noFrameBackoffTicks = 0;
                    }

                    await ReloadFaceTemplatesIfDirtyAsync(token);
                    var camera = faceCamera;
                    var enrollment = faceEnrollment;
                    // Нечего делать, пока нет ни снятия образца, ни сохранённых шаблонов сотрудников:
                    // детектор лиц на каждом кадре только тратил бы CPU.
                    if (camera is null || (enrollment is null && enrolledFaceTemplates.Count == 0) || noFrameBackoffTicks > 0)
                    {
                        if (noFrameBackoffTicks > 0) noFrameBackoffTicks--;
                    }
                    else
                    {
                        faceRecognitionUnattended = false;
                        // A new relay is opened whenever the selected camera changes, so frames
                        // never come from the previous device.
                        if (relay is null || relayCameraId != camera.Id)
                        {
                            relay?.Dispose();
                            relay = new CameraRelaySession();
                            relayCameraId = camera.Id;
                        }

                        if (detector is null && detectorBackoffTicks <= 0)
                        {
                            try { detector = await FaceDetector.CreateAsync(); }
                            catch { detectorBackoffTicks = 120; }
                        }
                        if (detectorBackoffTicks > 0) detectorBackoffTicks--;

                        // No frame is grabbed while there is no detector, so a missing detector
                        // does not count as a camera failure.
                        byte[]? jpeg = detector is null ? null : await relay.GrabAsync(camera, token);
                        if (jpeg is { Length: > 0 })
                        {
                            noFrameFailures = 0;
                            if (await DecodeJpegToGrayAsync(jpeg, grayBuffer))
                            {
                                var offsets = await DetectFacesAsync(detector!, grayBuffer);
                                // Enrollment takes priority: while capturing a sample, frames are
                                // not used to record attendance.
                                if (enrollment is not null)
                                    await HandleEnrollmentFrameAsync(enrollment, offsets, grayBuffer, token);
                                else if (offsets.Count > 0)
                                    await IdentifyAndRecordAsync(offsets, grayBuffer, lastIdentifyByCamera, token);
                            }
                        }
                        else if (detector is not null)
                        {
                            noFrameFailures++;
                            // The backoff grows by 6 ticks per consecutive failure and is capped
                            // at 60. For example, 3 failures skip 18 ticks, and 12 failures still
                            // skip 60.
                            noFrameBackoffTicks = Math.Min(noFrameFailures, 10) * 6;
                            enrollment?.ReportProgress("Камера не отвечает — проверьте подключение.");
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { /* разовый сбой не должен «ронять» фоновый цикл */ }

                try
                {
                    // When active, the loop runs every FaceTrackingTickMs. When idle, it polls
                    // every 1 s with a camera and every 5 s without one.
                    await Task.Delay(!faceRecognitionUnattended ? FaceTrackingTickMs : (faceCamera is null ? 5000 : 1000), token);
                }
                catch (OperationCanceledException) { break; }
            }
        }
        finally
        {
            // The relay is disposed however the loop ends, including on cancellation.
            relay?.Dispose();
        }
    }
}
