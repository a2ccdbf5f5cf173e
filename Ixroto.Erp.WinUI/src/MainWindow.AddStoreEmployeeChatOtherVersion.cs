/*
 * Runs three creation dialogs for the main window: a new store or warehouse, a new employee for a
 * given store, and a new chat thread. Each flow checks access, builds its form in code and calls
 * the sync client from the dialog's primary-button handler, so a server error appears inside the
 * dialog that is still open. The handler sets a local variable, and the code after ShowAsync reads
 * it to decide whether to refresh the network, staff or chat lists. The store and employee dialogs
 * stay open by always cancelling the button and close with Hide on success, while the chat dialog
 * holds a deferral and cancels only on failure.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Security.Cryptography;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using System.Text.Json;
using Ixroto.Application.Erp;
using Ixroto.Domain;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using WinRT.Interop;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    private async Task AddErpStoreAsync()
    {
        // The permission check runs before EnsureErpAuthAsync, so users without manage rights are
        // turned away without awaiting it.
        if (!CanManage)
        {
            ShowAction("Добавление аптеки доступно только владельцу или администратору.");
            return;
        }
        if (!await EnsureErpAuthAsync())
        {
            ShowAction("Нужен вход на сервер, чтобы создать аптеку.");
            return;
        }

        var nameBox = new TextBox { Header = "Название" };
        var typeCombo = new ComboBox { Header = "Тип", HorizontalAlignment = HorizontalAlignment.Stretch };
        typeCombo.Items.Add(new ComboBoxItem { Content = "Аптека", Tag = "pharmacy" });
        typeCombo.Items.Add(new ComboBoxItem { Content = "Склад", Tag = "warehouse" });
        // Index 0 is the "pharmacy" item, so a new entry defaults to a pharmacy unless the user
        // picks the warehouse.
        typeCombo.SelectedIndex = 0;
        var errorText = new TextBlock { Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

        var panel = new StackPanel { Spacing = 10, Width = 380 };
        panel.Children.Add(nameBox);
        panel.Children.Add(typeCombo);
        panel.Children.Add(errorText);
        var dialog = new ContentDialog { Title = "Новая аптека или склад", Content = panel, PrimaryButtonText = "Создать", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, XamlRoot = Content.XamlRoot };
        var created = false;
        // Cancel is set before the await, so the dialog stays open while the call runs and after
        // an error, and only Hide closes it on success. With no item selected the type sent is
        // null. The new store is selected in StoreSelector before the network reload below.
        dialog.PrimaryButtonClick += async (_, args) => { args.Cancel = true; try { var store = await syncClient.CreateStoreAsync(nameBox.Text, typeCombo.SelectedItem is ComboBoxItem { Tag: string type } ? type : null); StoreSelector.SelectedItem = new BranchSelectionItem(store); created = true; ShowAction($"Аптека «{store.Name}» создана."); dialog.Hide(); } catch (Exception exception) { errorText.Text = exception.Message; errorText.Visibility = Visibility.Visible; } };
        await dialog.ShowAsync();
        // Only a returned store sets created, so a cancelled dialog or a failed call skips the
        // reload.
        if (created)
        {
            await LoadNetworkAsync();
        }
    }

    /// <summary>
    /// The warehouse flag only chooses the default role and storeName is only shown as text. The
    /// employee is created in targetStoreId.
    /// </summary>
    private async Task AddEmployeeAsync(Guid targetStoreId, bool warehouse, string storeName)
    {
        if (!CanManage)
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
        // The generated password is only a starting value, and whatever text is in the box when
        // the user clicks Create is sent.
        var passwordBox = new TextBox { Header = "Временный пароль", Text = GenerateTempPassword() };
        var positionBox = new TextBox { Header = "Должность (необязательно)" };
        var phoneBox = new TextBox { Header = "Телефон (необязательно)" };
        var roleCombo = new ComboBox { Header = "Роль", HorizontalAlignment = HorizontalAlignment.Stretch };
        roleCombo.Items.Add(new ComboBoxItem { Content = "Кассир", Tag = UserRole.Cashier });
        roleCombo.Items.Add(new ComboBoxItem { Content = "Менеджер", Tag = UserRole.Manager });
        roleCombo.Items.Add(new ComboBoxItem { Content = "Склад", Tag = UserRole.Warehouse });
        // A warehouse target preselects index 2 (Warehouse), and any other target preselects index
        // 0 (Cashier).
        roleCombo.SelectedIndex = warehouse ? 2 : 0;
        var errorText = new TextBlock { Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

        var panel = new StackPanel { Spacing = 10, Width = 380 };
        panel.Children.Add(new TextBlock { Text = $"Новый сотрудник для «{storeName}»", Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(displayBox);
        panel.Children.Add(loginBox);
        panel.Children.Add(passwordBox);
        panel.Children.Add(positionBox);
        panel.Children.Add(phoneBox);
        panel.Children.Add(roleCombo);
        panel.Children.Add(errorText);
        var dialog = new ContentDialog
        {
            Title = "Добавить сотрудника",
            Content = new ScrollViewer { Content = panel, MaxHeight = 520 },
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        EmployeeProfileDto? created = null;
        string? createdPassword = null;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            args.Cancel = true;
            try
            {
                // If no role item is selected, Cashier is sent. The profile and password come from
                // the server result, so the dialog shown later uses the returned
                // TemporaryPassword, not the text box.
                var result = await syncClient.CreateEmployeeAsync(
                    displayBox.Text,
                    loginBox.Text,
                    passwordBox.Text,
                    positionBox.Text,
                    phoneBox.Text,
                    roleCombo.SelectedItem is ComboBoxItem { Tag: UserRole role } ? role : UserRole.Cashier,
                    targetStoreId,
                    CancellationToken.None);
                created = result.Employee;
                createdPassword = result.TemporaryPassword;
                dialog.Hide();
            }
            catch (Exception exception)
            {
                errorText.Text = exception.Message;
                errorText.Visibility = Visibility.Visible;
            }
        };
        // Both conditions must hold: the handler stored both the profile and the password.
        // Cancelling or a failed call leaves them null,
        // so nothing is reloaded.
        await dialog.ShowAsync();
        if (created is not null && createdPassword is not null)
        {
            // The temporary password is shown before any reload, so the user sees the credentials
            // before the lists refresh.
            await ShowTempPasswordAsync(created.DisplayName, created.UserName, createdPassword, storeName);
            await LoadNetworkAsync();
            // Staff are reloaded only when erpRoster is already set. The network reload above
            // always runs.
            if (erpRoster is not null)
            {
                await LoadStaffAsync();
            }
        }
    }

    /// <summary>
    /// Unlike the other two flows, this one checks only IsAuthenticated. It has no CanManage check
    /// and no EnsureErpAuthAsync call.
    /// </summary>
    private async Task CreateChatAsync()
    {
        if (!syncClient.IsAuthenticated)
        {
            ShowAction("Сначала войдите в ERP.");
            return;
        }

        var titleBox = new TextBox
        {
            Header = "Название чата",
            MaxLength = 120
        };
        var errorText = new TextBlock
        {
            Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };

        var panel = new StackPanel { Spacing = 10, Width = 360 };
        panel.Children.Add(titleBox);
        panel.Children.Add(errorText);

        var dialog = CreateDialog("Новый чат", panel, "Создать");
        ChatThreadListItem? created = null;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral makes the dialog wait for the async call before closing. On success it
            // closes with the Primary result, and on failure Cancel keeps it open.
            var deferral = args.GetDeferral();
            try
            {
                // This hides the error from an earlier failed attempt when the user tries again.
                errorText.Visibility = Visibility.Collapsed;
                created = await syncClient.CreateChatThreadAsync(titleBox.Text, CancellationToken.None);
            }
            catch (Exception exception)
            {
                errorText.Text = exception.Message;
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                // Completing in finally releases the dialog on both paths, so it never stays
                // waiting after an exception.
                deferral.Complete();
            }
        };

        // A dialog closed by Cancel or Escape returns a non-Primary result and leaves created
        // null, so the method stops there.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || created is null)
        {
            return;
        }

        ShowAction($"Чат «{created.Title}» создан.");
        // The thread list is refreshed first, and then the thread returned by the server is
        // opened.
        await LoadChatThreadsAsync();
        await OpenChatThreadAsync(created);
    }
}
