/*
 * Backs up and restores the local SQLite database, runs a background loop that counts camera
 * visitors per hour, and changes the signed-in administrator's password. The backup and password
 * handlers admit only the Owner and Admin roles, build their ContentDialogs in code, and act only
 * when the user confirms. The camera loop shares state with other members of the window: it reads
 * the cameraAnalyticsReset flag and analyticsCamera on every tick, adds finished visitor counts to
 * visitorHourCount under visitorHourGate, and passes the hour on through FlushVisitorHourAsync,
 * ending with a forced flush when it stops.
 */
using System.Net.Http.Json;
using Ixroto.Application.Analytics;
using Ixroto.Application.Security;
using Ixroto.Application.Sync;
using Ixroto.Domain;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Security;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI;
using WinRT.Interop;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using DeviceMotionSensor = Windows.Devices.Sensors.Accelerometer;
using StorageFile = Windows.Storage.StorageFile;
using StorageFolder = Windows.Storage.StorageFolder;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async void RestoreLocalBackup_Click(object sender, RoutedEventArgs e)
    {
        if (currentUser.Role != UserRole.Owner && currentUser.Role != UserRole.Admin)
        {
            ShowAction("Резервные копии доступны только администратору или владельцу.");
            return;
        }

        // Creating the folder first keeps EnumerateFiles from throwing on a fresh install; with no
        // .db files the list is simply empty.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO", "backups");
        Directory.CreateDirectory(folder);
        // Newest copies come first, and the list shows labels in the same order, so
        // list.SelectedIndex indexes straight into choices.
        var choices = Directory.EnumerateFiles(folder, "*.db")
            .OrderByDescending(File.GetCreationTimeUtc)
            .Select(path => new BackupChoice(path, BackupLabel(path)))
            .ToList();
        var list = new ListView
        {
            ItemsSource = choices.Select(x => x.Label).ToList(),
            Height = 260
        };
        var panel = new StackPanel
        {
            Spacing = 10,
            Width = 560,
            Children =
            {
                new TextBlock
                {
                    Text = "IXROTO создает копии перед синхронизацией, после синхронизации и при запуске. Перед восстановлением будет создана еще одна защитная копия текущей базы.",
                    TextWrapping = TextWrapping.Wrap
                },
                list
            }
        };
        var dialog = new ContentDialog
        {
            Title = "Резервные копии SQLite",
            Content = panel,
            PrimaryButtonText = "Создать копию",
            SecondaryButtonText = "Восстановить выбранную",
            CloseButtonText = "Закрыть",
            XamlRoot = Content.XamlRoot
        };
        var result = await dialog.ShowAsync();
        // The primary button makes a manual copy and ends the handler, so the list selection is
        // ignored in that case.
        if (result == ContentDialogResult.Primary)
        {
            await CreateLocalBackupAsync("manual", false);
            PlaySuccessAnimation("Копия создана");
            ShowAction("Резервная копия локальной базы создана.");
            return;
        }

        // SelectedIndex is -1 when nothing is picked, so closing the dialog or choosing restore
        // without a selection does nothing.
        if (result != ContentDialogResult.Secondary || list.SelectedIndex < 0 || list.SelectedIndex >= choices.Count) return;

        var confirmation = new ContentDialog
        {
            Title = "Восстановить локальную базу?",
            Content = "Текущая локальная база будет заменена выбранной копией. Перед заменой IXROTO сохранит текущую базу в backup.",
            PrimaryButtonText = "Восстановить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };
        if (await confirmation.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            // The current database is copied before it is overwritten, so a bad restore can still
            // be undone from the backup list.
            await CreateLocalBackupAsync("before-restore", false);
            // Pooled connections can keep the database file open; clearing them releases those
            // handles so the overwriting copy is less likely to hit a locked file.
            SqliteConnection.ClearAllPools();
            File.Copy(choices[list.SelectedIndex].Path, localDbPath, true);
            // The store is reinitialized so the app reloads its state from the restored file
            // instead of using data read from the old one.
            await InitializeOfflineStoreAsync();
            PlaySuccessAnimation("База восстановлена");
            ShowAction($"Локальная база восстановлена из копии: {Path.GetFileName(choices[list.SelectedIndex].Path)}.");
        }
        catch (Exception error)
        {
            // By this point the before-restore copy may already exist even though the restore
            // itself failed.
            ShowAction($"Восстановление не выполнено: {error.Message}");
        }
    }

    private async Task RunAnalyticsCameraLoopAsync(CancellationToken token)
    {
        // The decode buffer is allocated once and reused for every frame; the remaining locals
        // hold session and backoff state for this loop only.
        var visitorCounter = new VisitorCounter(null);
        var decodeBuffer = new byte[19200];
        CameraRelaySession session = null;
        Guid sessionCameraId = Guid.Empty;
        int decodeFailures = 0;
        int processCooldown = 0;
        bool hasActiveAccumulator = false;
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Another part of the window sets this flag; the loop clears it, then drops
                    // the session and all counters so the next tick starts fresh.
                    if (cameraAnalyticsReset)
                    {
                        cameraAnalyticsReset = false;
                        session?.Dispose();
                        session = null;
                        visitorCounter.Reset();
                        decodeFailures = 0;
                        processCooldown = 0;
                    }

                    await MaintainVisitorHourAsync(token);
                    // Reading analyticsCamera into a local once keeps the camera the same for the
                    // whole tick even if the field changes meanwhile.
                    var camera = analyticsCamera;
                    if (camera is not null && processCooldown == 0)
                    {
                        // Switching to a different camera replaces the relay session and resets
                        // the counter, so counts from two cameras are never mixed.
                        if (session is null || sessionCameraId != camera.Id)
                        {
                            session?.Dispose();
                            session = new CameraRelaySession();
                            sessionCameraId = camera.Id;
                            visitorCounter.Reset();
                        }

                        var frame = await session.GrabAsync(camera, token);
                        // A null or empty frame counts as a failure.
                        if (frame is { Length: > 0 })
                        {
                            // The first good frame after a failure resets the counter, so partial
                            // tracking from before the gap is not merged with new frames.
                            if (hasActiveAccumulator)
                            {
                                visitorCounter.Reset();
                                hasActiveAccumulator = false;
                            }

                            decodeFailures = 0;
                            var completed = await FeedVisitorCounterAsync(frame, decodeBuffer, visitorCounter);
                            if (completed > 0)
                            {
                                lock (visitorHourGate)
                                {
                                    visitorHourCount += completed;
                                }
                            }
                        }
                        else
                        {
                            decodeFailures++;
                            hasActiveAccumulator = true; // make sure next success resets
                            // Backoff grows with consecutive failures and is capped: 1 failure
                            // skips 10 ticks, 3 skip 30, and 10 or more skip 100. Since
                            // decodeFailures is cleared only on success, each failure after a
                            // cooldown moves up one step.
                            processCooldown = Math.Min(decodeFailures, 10) * 10;
                        }
                    }
                    else if (processCooldown > 0)
                    {
                        // While cooling down, no frame is grabbed; each tick only counts down.
                        processCooldown--;
                    }

                    // The hourly flush runs on every tick, including cooldown ticks and ticks with
                    // no camera.
                    await FlushVisitorHourAsync(false, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // The analytics loop is optional. Keep the POS online when a camera has a temporary fault.
                }

                try
                {
                    // With no camera the loop waits CameraRelayTickMs, otherwise
                    // CameraAnalyticsTickMs; cancellation during the wait ends the loop.
                    await Task.Delay(analyticsCamera is null ? CameraRelayTickMs : CameraAnalyticsTickMs, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
        finally
        {
            session?.Dispose();
            try
            {
                // CancellationToken.None lets the final forced flush run even though the loop's
                // token has already been cancelled.
                await FlushVisitorHourAsync(true, CancellationToken.None);
            }
            catch
            {
                // Shutdown must never be blocked by an analytics upload problem.
            }
        }
    }

    private async void ChangeAdminPassword_Click(object sender, RoutedEventArgs e)
    {
        if (currentUser.Role != UserRole.Owner && currentUser.Role != UserRole.Admin)
        {
            ShowAction("Пароль администратора может менять только владелец или администратор.");
            return;
        }

        // After local users are loaded, the stored record is found by id, or by the same store and
        // a case-insensitive username, so the check below uses the latest saved hash and not a
        // stale copy.
        await EnsureAlphaLocalUsersAsync();
        var storedUser = users.FirstOrDefault(x => x.Id == currentUser.Id || x.StoreId == storeId && x.UserName.Equals(currentUser.UserName, StringComparison.OrdinalIgnoreCase));
        if (storedUser is not null)
        {
            currentUser = storedUser;
        }

        var currentPassword = new PasswordBox
        {
            Header = "Текущий пароль"
        };
        var newPassword = new PasswordBox
        {
            Header = "Новый пароль",
            PlaceholderText = "Минимум 6 символов"
        };
        var repeatPassword = new PasswordBox
        {
            Header = "Повторите новый пароль"
        };
        var panel = new StackPanel
        {
            Spacing = 10,
            Width = 360,
            Children =
            {
                new TextBlock
                {
                    Text = $"Пользователь: {currentUser.DisplayName} ({currentUser.UserName})",
                    TextWrapping = TextWrapping.Wrap
                },
                currentPassword,
                newPassword,
                repeatPassword
            }
        };
        var dialog = new ContentDialog
        {
            Title = "Сменить пароль администратора",
            Content = panel,
            PrimaryButtonText = "Сохранить пароль",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            ShowAction("Смена пароля отменена.");
            return;
        }

        // The checks run in order: current password, length, repeat match, then difference from
        // the old password. Any failure returns early and nothing is saved.
        if (!PasswordHasher.Verify(currentPassword.Password, currentUser.PasswordHash))
        {
            ShowAction("Пароль не изменен: текущий пароль указан неверно.");
            return;
        }

        // Length counts UTF-16 code units, so six characters is the minimum for typical input.
        if (newPassword.Password.Length < 6)
        {
            ShowAction("Пароль не изменен: новый пароль должен быть не короче 6 символов.");
            return;
        }

        if (!string.Equals(newPassword.Password, repeatPassword.Password, StringComparison.Ordinal))
        {
            ShowAction("Пароль не изменен: новые пароли не совпадают.");
            return;
        }

        if (string.Equals(currentPassword.Password, newPassword.Password, StringComparison.Ordinal))
        {
            ShowAction("Пароль не изменен: новый пароль совпадает с текущим.");
            return;
        }

        // The with-expression makes a new user record that differs only in its hash; currentUser
        // is then pointed at it.
        var updatedUser = currentUser with { PasswordHash = PasswordHasher.Hash(newPassword.Password) };
        currentUser = updatedUser;
        UpsertLocalUser(updatedUser);
        // The audit entry records the username and a change tag, not the password or its hash.
        AddAudit(AuditAction.UserUpdated, "UserAccount", updatedUser.Id, new { updatedUser.UserName, Change = "AdminPasswordChanged" });
        await PersistReferenceDataChangeAsync();
        // Persisting before role access is reapplied means the UI is rebuilt from the saved user
        // record.
        ApplyRoleAccess();
        PlaySuccessAnimation("Пароль сохранен");
        ShowAction("Пароль администратора изменен. При следующем входе используйте новый пароль.");
    }
}
