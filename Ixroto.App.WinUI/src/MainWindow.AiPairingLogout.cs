/*
 * Adds three dialog flows to the main window: a password-recovery notice, a pairing-key dialog for
 * IXROTO AI, and a check before exit for local operations not yet synchronized. The pairing dialog
 * checks the user's role and the server login, asks syncClient for a code, and runs a one-second
 * timer that shows the time left until the dialog closes. The exit check reads the pending-sync
 * summary from localStore. Cashiers are sent through a sync that must succeed, while other users
 * can sync, leave after a second confirmation, or stay. Its bool result says whether the exit may
 * go ahead.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Ixroto.App.WinUI;
using Ixroto.Application;
using Ixroto.Domain;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.UI;
using WinRT.Interop;

namespace Ixroto.App.WinUI
{
    public sealed partial class MainWindow : Window
    {
        private async void ShowForgotDialogAsync()
        {
            var dialog = new ContentDialog
            {
                Title = "Восстановление пароля",
                Content = "Alpha 2.0 работает локально. Для сброса пароля обратитесь к администратору аптеки — он может пересоздать пользователя в разделе «Сотрудники».",
                CloseButtonText = "Понятно"
            };
            // A ContentDialog needs a XamlRoot before ShowAsync so it knows which window to appear
            // in.
            dialog.XamlRoot = Content.XamlRoot;
            await dialog.ShowAsync();
        }

        private async void ShowPairingCodeDialogAsync()
        {
            // Only Admin and Owner pass this check. Every other role gets a message and returns
            // before any network call is made.
            if (currentUser.Role is not UserRole.Admin and not UserRole.Owner)
            {
                ShowAction("Ключ сопряжения IXROTO AI может создать только администратор или владелец.");
                return;
            }

            // The key comes from the server, so without an authenticated client the method stops
            // here.
            if (!syncClient.IsAuthenticated)
            {
                ShowAction("Нужна связь с сервером: войдите онлайн (кнопка «Синхронизировать»), затем создайте ключ.");
                return;
            }

            var codeText = new TextBlock
            {
                Text = "…",
                FontSize = 44,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                IsTextSelectionEnabled = true
            };
            var statusText = new TextBlock
            {
                Text = "Создаём ключ…",
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            var hint = new TextBlock
            {
                Text = "Введите этот ключ в IXROTO AI на ноутбуке инженера («Подключиться к аптеке»). Ключ одноразовый и действует 5 минут.",
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.7
            };
            var panel = new StackPanel { Spacing = 14, Width = 420 };
            panel.Children.Add(codeText);
            panel.Children.Add(statusText);
            panel.Children.Add(hint);

            var dialog = new ContentDialog
            {
                Title = "IXROTO AI: ключ сопряжения",
                Content = panel,
                PrimaryButtonText = "Новый ключ",
                CloseButtonText = "Закрыть",
                DefaultButton = ContentDialogButton.Close
            };
            dialog.XamlRoot = Content.XamlRoot;

            // MinValue means no key has arrived yet. The tick handler skips while it holds, so the
            // "creating" text and any first error message stay visible.
            var expiresAt = DateTimeOffset.MinValue;
            var countdown = DispatcherQueue.CreateTimer();
            countdown.Interval = TimeSpan.FromSeconds(1);
            countdown.Tick += (_, _) =>
            {
                if (expiresAt == DateTimeOffset.MinValue)
                {
                    return;
                }
                // The cast truncates toward zero. With 125.7 s left, left is 125 and the label
                // reads "2:05". At zero or below, the expired text is shown.
                var left = (int)(expiresAt - DateTimeOffset.UtcNow).TotalSeconds;
                statusText.Text = left > 0
                    ? $"Действует ещё {left / 60}:{left % 60:00}"
                    : "Срок ключа истёк — нажмите «Новый ключ»";
            };

            // This local function shares expiresAt and both text blocks with the timer. It runs
            // once when the dialog opens and again on each primary-button click.
            async void RequestCode()
            {
                statusText.Text = "Создаём ключ…";
                try
                {
                    var pairing = await syncClient.GenerateAiPairingKeyAsync(storeId, CancellationToken.None);
                    expiresAt = pairing.ExpiresAt;
                    // Inserts a space after the fourth character, so "12345678" becomes "1234
                    // 5678". A code shorter than four characters throws here, and the catch below
                    // shows that error.
                    codeText.Text = $"{pairing.Code[..4]} {pairing.Code[4..]}";
                    statusText.Text = "Ключ готов";
                }
                catch (Exception exception)
                {
                    // On failure expiresAt is left as it was. Any exception is reported in the
                    // status line instead of being thrown.
                    statusText.Text = $"Не удалось создать ключ: {exception.Message}";
                }
            }

            dialog.PrimaryButtonClick += (_, _) => RequestCode();

            RequestCode();
            // RequestCode is not awaited, so the timer starts while the request is still running.
            // It is stopped only after ShowAsync returns, when the dialog has closed.
            countdown.Start();
            await dialog.ShowAsync();
            countdown.Stop();
        }

        /// <summary>
        /// Returns true when the window may be left and false when the user stays.
        /// </summary>
        private async Task<bool> ConfirmLogoutBeforeLeavingAsync()
        {
            PendingSyncSummary pendingSummary;
            try
            {
                pendingSummary = await localStore
                    .GetPendingSyncSummaryAsync(storeId, CancellationToken.None);
            }
            catch
            {
                // If the pending summary cannot be read, leaving is allowed without any prompt.
                return true;
            }

            // A logged-in cashier with a started session or any pending operation must go through
            // the forced-sync path. There is no option to leave without syncing.
            if (userLoggedIn &&
                currentUser.Role == UserRole.Cashier &&
                (cashierSessionStarted || pendingSummary.PendingCount > 0))
            {
                var cashierDialog = new ContentDialog
                {
                    Title = "Закрытие смены кассира",
                    Content = $"Перед выходом кассир должен отправить локальные операции и закрыть смену на сервере. Ожидает отправки: {pendingSummary.PendingCount}.",
                    PrimaryButtonText = "Синхронизировать и закрыть",
                    CloseButtonText = "Остаться в IXROTO",
                    DefaultButton = ContentDialogButton.Primary
                };
                cashierDialog.XamlRoot = Content.XamlRoot;
                var cashierLogoutResult = await cashierDialog.ShowAsync();
                if (cashierLogoutResult != ContentDialogResult.Primary)
                {
                    ShowAction("Выход отменен: кассир должен закрыть смену через синхронизацию.");
                    return false;
                }

                // The cashier path passes true, while the general path below passes false.
                await SynchronizePendingEventsAsync(true);
                var remainingCashierSummary = await localStore
                    .GetPendingSyncSummaryAsync(storeId, CancellationToken.None);
                // Leaving is allowed only if the summary read again shows zero pending and
                // cashierSessionStarted is false after the sync. If either fails, the window stays
                // open.
                var canLeave = remainingCashierSummary.PendingCount == 0 && !cashierSessionStarted;
                if (!canLeave)
                {
                    ShowAction($"IXROTO остался открыт: смена или pending sync еще не закрыты. Ожидает отправки: {remainingCashierSummary.PendingCount}.");
                }

                return canLeave;
            }

            // A user with nothing pending leaves silently. This includes a cashier who has no
            // started session.
            if (pendingSummary.PendingCount <= 0)
            {
                return true;
            }

            var dialog = new ContentDialog
            {
                Title = "Есть несинхронизированные данные",
                Content = $"На этом устройстве есть локальные операции, которых еще нет в центральной базе: {pendingSummary.PendingCount}. Лучше синхронизировать перед выходом.",
                PrimaryButtonText = "Синхронизировать",
                SecondaryButtonText = "Выйти без синхронизации",
                CloseButtonText = "Остаться",
                DefaultButton = ContentDialogButton.Primary
            };
            dialog.XamlRoot = Content.XamlRoot;

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // After this sync the result depends only on whether the count read again is zero.
                // No message is shown either way.
                await SynchronizePendingEventsAsync(false);
                var remainingSummary = await localStore
                    .GetPendingSyncSummaryAsync(storeId, CancellationToken.None);
                return remainingSummary.PendingCount == 0;
            }

            // The Close button, or dismissing the dialog, counts as cancelling the exit.
            if (result != ContentDialogResult.Secondary)
            {
                ShowAction("Выход отменен. Данные остаются на этом устройстве и ждут синхронизации.");
                return false;
            }

            // This second confirmation defaults to the Close button, so pressing Enter keeps the
            // user in the app.
            var confirmDialog = new ContentDialog
            {
                Title = "Выйти без синхронизации?",
                Content = "IXROTO сохранит данные на этом компьютере, но центральная база, другие устройства и отчеты не увидят эти операции до следующей синхронизации.",
                PrimaryButtonText = "Понимаю, выйти",
                CloseButtonText = "Остаться и синхронизировать",
                DefaultButton = ContentDialogButton.Close
            };
            confirmDialog.XamlRoot = Content.XamlRoot;

            var confirmResult = await confirmDialog.ShowAsync();
            if (confirmResult == ContentDialogResult.Primary)
            {
                // The count shown comes from the summary read at the start of the method.
                ShowAction($"Выход без синхронизации: {pendingSummary.PendingCount} событий сохранены локально и будут отправлены позже.");
                return true;
            }

            ShowAction("Выход отменен. Нажмите «Синхронизировать», когда сервер доступен.");
            return false;
        }
    }
}
