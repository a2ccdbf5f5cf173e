using System.Text.Json;
using Ixroto.Application;
using Ixroto.Application.Catalog;
using Ixroto.Application.Erp;
using Ixroto.Application.Sessions;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Security;
using System.Threading;
using Ixroto.Licensing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task OpenCashierSessionAsync()
    {
        var pendingSummary = await localStore.GetPendingSyncSummaryAsync(storeId);
        var alphaMode = AlphaMode.IsEnabled;
        // Outside alpha mode the pending count is not shown, because the shift cannot start
        // without the server anyway.
        var message = !alphaMode
            ? "Для работы кассира нужно подключиться к серверу, получить актуальный склад и открыть смену."
            : pendingSummary.PendingCount > 0
                ? $"На устройстве есть несинхронизированные операции: {pendingSummary.PendingCount}. Они сохранены локально и не будут удалены. Можно начать смену и синхронизировать позже."
                : "Смена будет открыта на этом устройстве. Если сервер доступен, IXROTO также обновит склад перед началом работы.";

        var confirmation = new ContentDialog
        {
            Title = "Начать смену",
            Content = message,
            PrimaryButtonText = "Начать смену",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // Cancelling clears the started flag and reapplies access, so the cashier view is hidden
        // until a shift opens.
        if (await confirmation.ShowAsync() != ContentDialogResult.Primary)
        {
            cashierSessionStarted = false;
            ApplyRoleAccess();
            ShowAction("Смена не начата. Касса скрыта до открытия смены.");
            return;
        }

        try
        {
            // In alpha mode without server auth the shift opens locally and no server call is
            // attempted; outside alpha mode an unauthenticated client still calls the server, and
            // a failure lands in the catch below.
            if (!syncClient.IsAuthenticated && alphaMode)
            {
                StartLocalCashierSession(pendingSummary.PendingCount, "Серверная сессия не открывалась: вход выполнен локально.");
                return;
            }

            var serverResult = await syncClient.StartSessionAsync(new StartCashierSessionRequest(
                storeId,
                sessionId,
                deviceId,
                Environment.MachineName));

            // Flags are set before the snapshot is applied so ApplyRoleAccess below sees an open,
            // not closed, shift.
            cashierSessionStarted = true;
            cashierSessionClosed = false;
            await ApplyServerSnapshotSafelyAsync(serverResult.Snapshot);
            ApplyRoleAccess();
            PlaySuccessAnimation("Смена начата");
            ShowAction($"Смена начата: {serverResult.Session.StartedAtUtc.LocalDateTime:g}. Касса готова к работе.");
            ScanBox.Focus(FocusState.Programmatic);
        }
        catch (Exception ex)
        {
            // Only alpha mode falls back to a local shift when the server call throws; otherwise
            // the cashier stays locked out, since the cashier needs the server to work.
            if (alphaMode)
            {
                StartLocalCashierSession(pendingSummary.PendingCount, $"Сервер недоступен: {ex.Message}");
                return;
            }

            cashierSessionStarted = false;
            ApplyRoleAccess();
            ShowAction($"Смена не начата: {ex.Message}. Кассир не может работать без подключения.");
        }
    }

    /// <summary>
    /// The password appears only in this dialog; the follow-up status message names the login but
    /// not the password.
    /// </summary>
    private async Task ShowEmployeeCredentialsAsync(string displayName, string storeName, string userName, string password)
    {
        var credentials = new StackPanel { Spacing = 8d };
        credentials.Children.Add(new TextBlock
        {
            Text = $"Сотрудник «{displayName}» создан для «{storeName}». Передайте эти данные для входа — временный пароль показывается один раз.",
            TextWrapping = TextWrapping.Wrap
        });
        credentials.Children.Add(new TextBlock { Text = $"Логин: {userName}", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        credentials.Children.Add(new TextBlock { Text = $"Пароль: {password}", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        await new ContentDialog
        {
            Title = "Данные для входа",
            Content = credentials,
            CloseButtonText = "Готово",
            XamlRoot = Content.XamlRoot
        }.ShowAsync();

        ShowAction($"Сотрудник создан: {userName}. Временный пароль показан один раз.");
    }

    private async void ToggleFavorite_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not Ixroto.Domain.Inventory.Product product) return;

        var index = products.FindIndex(p => p.Id == product.Id);
        if (index < 0) return;

        // Products are records; the list entry is replaced with a copy rather than mutated, and
        // the in-memory toggle stays even if saving fails below.
        var updated = products[index] with { IsFavorite = !products[index].IsFavorite };
        products[index] = updated;

        try
        {
            // Image path is passed back unchanged because this call writes both presentation
            // fields together.
            await localStore.SetProductPresentationAsync(updated.Id, updated.IsFavorite, updated.ImagePath, CancellationToken.None);
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось сохранить избранное: {ex.Message}");
        }

        // Runs after a failed save too, so the screen shows the toggled state and the later
        // message overwrites the error text.
        RefreshAll(ScanBox?.Text);
        ShowAction(updated.IsFavorite
            ? $"«{updated.NameRu}» добавлен в избранное."
            : $"«{updated.NameRu}» убран из избранного.");
    }

    private async Task SetPharmacyEnabledAsync(bool enable, Guid targetStoreId, string storeName)
    {
        if (!CanUseErp)
        {
            ShowAction("Управление аптеками доступно только владельцу или администратору.");
            return;
        }

        // The pharmacy currently in use cannot be disabled; enabling it is allowed.
        if (!enable && targetStoreId == storeId)
        {
            ShowAction($"Нельзя отключить «{storeName}» — вы сейчас работаете в этой аптеке.");
            return;
        }

        // Only disabling asks for confirmation; the default button is Cancel so Enter does not
        // disable by accident.
        if (!enable)
        {
            var confirm = new ContentDialog
            {
                Title = "Отключить аптеку?",
                Content = new TextBlock
                {
                    Text = $"Отключить аптеку «{storeName}»? Она скроется из сети, данные сохранятся.",
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = "Отключить",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot
            };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
        }

        try
        {
            if (!await EnsureErpAuthAsync())
            {
                ShowAction("Нужен вход на сервер, чтобы изменить состояние аптеки.");
                return;
            }

            // On success the chain list is reloaded so the changed state is shown from the server.
            await syncClient.SetPharmacyStateAsync(targetStoreId, new SetPharmacyStateRequest(enable), CancellationToken.None);
            ShowAction(enable
                ? $"«{storeName}» включена и снова видна в сети."
                : $"«{storeName}» отключена — данные сохранены.");
            await LoadChainAsync();
        }
        catch (ApiRuleException ex)
        {
            ShowAction(ex.Message);
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось изменить состояние аптеки: {ex.Message}");
        }
    }

    private async void ShowTotal_Click(object sender, RoutedEventArgs e)
    {
        // Lines are summed as Money starting at zero TJS, so an empty sale gives 0.00.
        var total = currentLines.Aggregate(Ixroto.Domain.Money.Zero("TJS"), (sum, line) => sum.Add(line.LineTotal));
        var discount = currentDiscount?.Amount ?? 0m;
        // The payable amount is clamped at zero for display: total 50.00 with discount 60.00 shows
        // 0.00 to pay.
        var payable = total.Amount - discount;

        await new ContentDialog
        {
            Title = "Итог операции",
            Content = $"Позиций: {currentLines.Count}\nСумма: {total.Amount:0.00}\nСкидка: {discount:0.00}\nК оплате: {Math.Max(0m, payable):0.00}",
            CloseButtonText = "Закрыть",
            XamlRoot = Content.XamlRoot
        }.ShowAsync();

        ShowAction($"Итог показан: к оплате {Math.Max(0m, payable):0.00} TJS.");
    }

    // Another copy stands in MainWindow.PharmacyStateLogin.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async Task ShowLoginDialogAsync()
    {
        var userBox = new TextBox { Header = "Пользователь" };
        var passwordBox = new PasswordBox { Header = "Пароль" };

        var panel = new StackPanel { Spacing = 10d };
        panel.Children.Add(new TextBlock
        {
            Text = AlphaMode.IsEnabled
                ? "Введите логин и пароль. Для beta по умолчанию доступны admin / <admin-password> и cashier / <cashier-password>."
                : "Введите логин и пароль. IXROTO откроет разделы по роли пользователя.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(userBox);
        panel.Children.Add(passwordBox);

        var dialog = new ContentDialog
        {
            Title = "Вход в IXROTO",
            Content = panel,
            PrimaryButtonText = "Войти",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // Cancelling sign-in also ends any started shift flag, so the app stays closed until
        // someone signs in.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            userLoggedIn = false;
            cashierSessionStarted = false;
            ApplyRoleAccess();
            ShowAction("Вход отменен. Система закрыта до входа пользователя.");
            return;
        }

        await TryLoginWithCredentialsAsync(userBox.Text, passwordBox.Password);
    }
#endif
}
