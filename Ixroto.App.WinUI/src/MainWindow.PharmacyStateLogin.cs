/*
 * Handles three window actions: switching a pharmacy on or off on the server, showing a summary of
 * the current sale, and asking the user to log in. The pharmacy switch checks role access, asks
 * before disabling, makes sure there is a server login, calls syncClient and then reloads the
 * chain list. The summary reads currentLines and currentDiscount without changing them. The login
 * dialog either passes the entered credentials to TryLoginWithCredentialsAsync or, on cancel,
 * clears the login and cashier-session flags and reapplies role access.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Ixroto.Application;
using Ixroto.Application.Erp;
using Ixroto.Application.Sessions;
using Ixroto.Application.Sync;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Security;
using Ixroto.Licensing;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using QRCoder;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Results and errors are reported only through ShowAction; nothing is returned to the caller.
    /// </summary>
    private async Task SetErpPharmacyStateAsync(bool enable, Guid targetStoreId, string storeName)
    {
        if (!CanUseErp)
        {
            ShowAction("Управление аптеками доступно только владельцу или администратору.");
            return;
        }

        // Only disabling is blocked for the pharmacy the user is working in (storeId); enabling it
        // is allowed.
        if (!enable && targetStoreId == storeId)
        {
            ShowAction($"Нельзя отключить «{storeName}» — вы сейчас работаете в этой аптеке.");
            return;
        }
        // Only disabling asks for confirmation, and DefaultButton is Close, so pressing Enter
        // cancels.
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
            // If no server login can be ensured, the method stops before any state change is sent.
            if (!await EnsureErpAuthAsync())
            {
                ShowAction("Нужен вход на сервер, чтобы изменить состояние аптеки.");
                return;
            }
            await syncClient.SetPharmacyStateAsync(targetStoreId, new SetPharmacyStateRequest(enable), CancellationToken.None);
            ShowAction(enable
                ? $"«{storeName}» включена и снова видна в сети."
                : $"«{storeName}» отключена — данные сохранены.");
            // The chain is reloaded only after a successful call, so the list shows the new state.
            await LoadChainAsync();
        }
        catch (ApiRuleException ex)
        {
            // Rule errors from the API are shown as they are; other exceptions get a generic
            // prefix.
            ShowAction(ex.Message);
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось изменить состояние аптеки: {ex.Message}");
        }
    }

    private async void ShowOperationSummary()
    {
        // Sums each line's LineTotal, starting from zero in TJS.
        var total = currentLines.Aggregate(Money.Zero("TJS"), (sum, line) => sum.Add(line.LineTotal));
        // Payable can go negative when the discount is larger than the total. For example, a total
        // of 50.00 with a discount of 60.00 gives -10.00, which the dialog and message show as
        // 0.00 through Math.Max.
        var payable = total.Amount - (currentDiscount?.Amount ?? 0m);
        var dialog = new ContentDialog
        {
            Title = "Итог операции",
            Content = $"Позиций: {currentLines.Count}\nСумма: {total.Amount:0.00}\nСкидка: {(currentDiscount?.Amount ?? 0m):0.00}\nК оплате: {Math.Max(0m, payable):0.00}",
            CloseButtonText = "Закрыть",
            XamlRoot = Content.XamlRoot
        };
        await dialog.ShowAsync();
        ShowAction($"Итог показан: к оплате {Math.Max(0m, payable):0.00} TJS.");
    }

    private async Task ShowLoginDialogAsync()
    {
        var userBox = new TextBox { Header = "Пользователь" };
        var passwordBox = new PasswordBox { Header = "Пароль" };
        var panel = new StackPanel { Spacing = 10 };
        // The hint text differs when AlphaMode is enabled.
        panel.Children.Add(new TextBlock
        {
            Text = AlphaMode.IsEnabled
                ? "Введите логин и пароль. Для beta по умолчанию доступны admin / admin123 и cashier / cashier123."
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
        // Cancelling or closing the dialog locks the UI: the login and cashier flags are cleared
        // before ApplyRoleAccess runs.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            userLoggedIn = false;
            cashierSessionStarted = false;
            ApplyRoleAccess();
            ShowAction("Вход отменен. Система закрыта до входа пользователя.");
            return;
        }

        // The text is passed exactly as typed; all checking and handling of the result happen in
        // TryLoginWithCredentialsAsync.
        await TryLoginWithCredentialsAsync(userBox.Text, passwordBox.Password);
    }
}
