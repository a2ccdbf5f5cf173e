/*
 * Runs a background loop that pulls payloads from the selected analytics camera, feeds them to a
 * visitor counter and adds the resulting visitor events to a shared hourly total, with a growing
 * pause after failed grabs. It also handles password changes for an owner or administrator
 * account. The loop keeps one camera session, one counter and one frame buffer for its whole life,
 * and the password handler validates the dialog input before it stores a new hash.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Ixroto.Application.Security;
using Ixroto.Domain;
using Ixroto.Domain.Security;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    private async Task RunSystemAnalyticsAsync(CancellationToken token)
    {
        var counter = new VisitorCounter(null);
        // One buffer, created once and passed to every decode call instead of a new one per
        // payload.
        var frames = new byte[19200];
        CameraRelaySession? cameraSession = null;
        Guid cameraId = Guid.Empty;
        int cameraFailures = 0;
        int cameraSleepCycles = 0;
        var cameraRetarget = false;
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The flag is cleared before anything is torn down, so each reset request is
                    // handled once. The next grab then opens a fresh session.
                    if (cameraAnalyticsReset)
                    {
                        cameraAnalyticsReset = false;
                        cameraSession?.Dispose();
                        cameraSession = null;
                        counter.Reset();
                        cameraFailures = 0;
                        cameraSleepCycles = 0;
                    }

                    await MaintainVisitorHourAsync(token);

                    var camera = analyticsCamera;
                    // A grab is attempted only after the failure pause has counted down to zero.
                    if (camera is not null && cameraSleepCycles <= 0)
                    {
                        // A new session is opened when none exists or when the selected camera's
                        // Id changed. The counter is reset so counts from the previous camera do
                        // not carry over.
                        if (cameraSession is null || cameraId != camera.Id)
                        {
                            cameraSession?.Dispose();
                            cameraSession = new CameraRelaySession();
                            cameraId = camera.Id;
                            counter.Reset();
                        }

                        var payload = await cameraSession.GrabAsync(camera, token);
                        if (payload is not null && payload.Length > 0)
                        {
                            // cameraRetarget is set after a failed grab, so the first good payload
                            // after a failure restarts counting from a clean state.
                            if (cameraRetarget)
                            {
                                counter.Reset();
                                cameraRetarget = false;
                            }
                            cameraFailures = 0;
                            var visitorEvents = await DecodeAndFeedAsync(payload, counter, frames);
                            if (visitorEvents > 0)
                                lock (visitorHourGate) visitorHourCount += visitorEvents;
                        }
                        else
                        {
                            cameraFailures++; cameraRetarget = true;
                            // The pause grows by 10 ticks per consecutive failure, capped at 100.
                            // For example, 3 failures give 30 ticks, and each later tick lowers it
                            // by one without grabbing.
                            cameraSleepCycles = Math.Min(cameraFailures, 10) * 10;
                        }
                    }
                    else if (cameraSleepCycles > 0)
                        cameraSleepCycles--;

                    await FlushVisitorHourAsync(false, token);
                }
                catch (OperationCanceledException) { break; }
                catch { }

                // The delay is CameraRelayTickMs while no camera is selected and
                // CameraAnalyticsTickMs otherwise.
                try { await Task.Delay(analyticsCamera is null ? CameraRelayTickMs : CameraAnalyticsTickMs, token); }
                catch (OperationCanceledException) { break; }
            }
        }
        finally
        {
            cameraSession?.Dispose();
            // The final flush passes true and CancellationToken.None, so it runs even though the
            // loop's token is already cancelled. Errors from it are ignored.
            try { await FlushVisitorHourAsync(true, CancellationToken.None); } catch { }
        }
    }

    private async void ChangeAdministratorPassword()
    {
        if (currentUser.Role is not (UserRole.Owner or UserRole.Administrator))
        {
            ShowAction("Пароль администратора может менять только владелец или администратор.");
            return;
        }

        // Local users are loaded first, then the current account is found again by Id, or by store
        // and a case-insensitive user name. This way the hash checked below is the stored one.
        await EnsureAlphaLocalUsersAsync();
        var account = users.FirstOrDefault(x =>
            x.Id == currentUser.Id ||
            (x.StoreId == storeId && x.UserName.Equals(currentUser.UserName, StringComparison.OrdinalIgnoreCase)));
        if (account is not null) currentUser = account;

        var currentPassword = new PasswordBox { Header = "Текущий пароль" };
        var newPassword = new PasswordBox { Header = "Новый пароль", PlaceholderText = "Минимум 6 символов" };
        var confirmation = new PasswordBox { Header = "Повторите новый пароль" };
        var panel = new StackPanel { Spacing = 10, Width = 360 };
        panel.Children.Add(new TextBlock { Text = $"Пользователь: {currentUser.DisplayName} ({currentUser.UserName})", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(currentPassword);
        panel.Children.Add(newPassword);
        panel.Children.Add(confirmation);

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
        // The current password is checked before any rule about the new one, so a wrong current
        // password is reported first.
        if (!PasswordHasher.Verify(currentPassword.Password, currentUser.PasswordHash))
        {
            ShowAction("Пароль не изменен: текущий пароль указан неверно.");
            return;
        }
        if (newPassword.Password.Length < 6)
        {
            ShowAction("Пароль не изменен: новый пароль должен быть не короче 6 символов.");
            return;
        }
        if (!string.Equals(newPassword.Password, confirmation.Password, StringComparison.Ordinal))
        {
            ShowAction("Пароль не изменен: новые пароли не совпадают.");
            return;
        }
        // This compares the typed plaintext entries, not hashes.
        if (string.Equals(currentPassword.Password, newPassword.Password, StringComparison.Ordinal))
        {
            ShowAction("Пароль не изменен: новый пароль совпадает с текущим.");
            return;
        }

        // The with-expression builds a new record that differs only in PasswordHash. The new hash
        // is then stored locally, audited and persisted.
        var updated = currentUser with { PasswordHash = PasswordHasher.Hash(newPassword.Password) };
        currentUser = updated;
        UpsertLocalUser(updated);
        AddAudit(AuditAction.UserUpdated, nameof(UserAccount), updated.Id,
            new { updated.UserName, Event = "AdminPasswordChanged" });
        await PersistReferenceDataChangeAsync();
        // Access is applied again because currentUser now refers to the updated record.
        ApplyRoleAccess();
        PlaySuccessAnimation("Пароль сохранен");
        ShowAction("Пароль администратора изменен. При следующем входе используйте новый пароль.");
    }
}
