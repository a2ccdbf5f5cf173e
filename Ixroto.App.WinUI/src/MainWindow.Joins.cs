using Ixroto.Application.Sessions;
using Ixroto.Domain.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.App.WinUI;

/// <summary>
/// Small members the chain, staff and marketplace files call and no file defines.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>Opens the store's address and phone (EditStoreContact_Click); the supplier delivers marketplace orders there.</summary>
    private readonly Button StoreContactButton = new() { Content = "Контакты аптеки" };

    /// <summary>The store's address and phone as last read from or saved to the server.</summary>
    private string contactAddress = string.Empty;
    private string contactPhone = string.Empty;

    /// <summary>
    /// Shows the store's address and phone as the server has them and saves the edit
    /// (EditContactAsync).
    /// </summary>
    private async void EditStoreContact_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureErpAuthAsync())
        {
            ShowAction("Контакты аптеки хранятся на сервере: выполните вход для синхронизации.");
            return;
        }

        try
        {
            var contact = await syncClient.GetStoreContactAsync(storeId, CancellationToken.None);
            (contactAddress, contactPhone) = (contact.Address ?? string.Empty, contact.Phone ?? string.Empty);
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось прочитать контакты аптеки: " + ex.Message);
            return;
        }

        if (await EditContactAsync())
        {
            ShowAction("Адрес и телефон аптеки сохранены.");
        }
    }

    /// <summary>The theme the window shows, for dialogs that set their own.</summary>
    private ElementTheme ActualTheme() => (Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default;

    /// <summary>
    /// A message of the chain panel: in its status line (coloured as a warning or an error) and in
    /// the window's status line.
    /// </summary>
    private void Banner(string message, bool warn = false, bool error = false)
    {
        if (erpNetworkStatus is not null)
        {
            erpNetworkStatus.Visibility = Visibility.Visible;
            erpNetworkStatus.Foreground = Res(error ? "IxrotoDangerBrush" : warn ? "IxrotoWarnBrush" : "IxrotoSuccessBrush");
            erpNetworkStatus.Text = message;
        }

        ShowAction(message);
    }

    /// <summary>
    /// Asks the user to agree that the supplier receives the text listed in disclosure. Null when
    /// the user does not agree; the consent names the scope and the version of the text shown.
    /// </summary>
    private async Task<PharmacyTextConsent?> ShowPharmacyTextConsentDialogAsync(string scope, int disclosureVersion, string disclosure)
    {
        var agree = new CheckBox { Content = "Согласен передать эти данные поставщику" };
        var panel = new StackPanel { Spacing = 10, Width = 460 };
        panel.Children.Add(new TextBlock { Text = "Поставщик получит:", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = disclosure, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(agree);
        var dialog = new ContentDialog
        {
            Title = "Передача данных поставщику",
            Content = panel,
            PrimaryButtonText = "Отправить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
            XamlRoot = Content.XamlRoot
        };
        agree.Checked += (_, _) => dialog.IsPrimaryButtonEnabled = true;
        agree.Unchecked += (_, _) => dialog.IsPrimaryButtonEnabled = false;
        return await dialog.ShowAsync() == ContentDialogResult.Primary && agree.IsChecked == true
            ? new PharmacyTextConsent(scope, disclosureVersion, DateTimeOffset.UtcNow)
            : null;
    }

    private sealed record PharmacyTextConsent(string Scope, int DisclosureVersion, DateTimeOffset AcceptedAtUtc);

    /// <summary>
    /// After an employee is created: the sign-in details, shown once, and the face enrolment for
    /// the face sign-in and attendance when a face camera is set.
    /// </summary>
    private async Task OpenEmployeeSettingsAsync(UserManagementDto employee, string password)
    {
        var storeName = erpChain?.Stores.FirstOrDefault(x => x.StoreId == employee.StoreId)?.Name ?? "аптека";
        await ShowEmployeeCredentialsAsync(employee.DisplayName, storeName, employee.UserName, password);
        if (employee.StoreId == storeId)
        {
            UpsertLocalUser(ToLocalUser(employee));
            if (faceCamera is not null)
            {
                await EnrollFaceAsync();
            }
        }
    }

    /// <summary>
    /// Rewrites the typed expiry date in the form the date fields use (FormatExpiryDateInput),
    /// leaving the caret at the end.
    /// </summary>
    private static void FormatExpiryTextAsDigits(TextBox expiryBox)
    {
        var formatted = FormatExpiryDateInput(expiryBox.Text);
        if (formatted != expiryBox.Text)
        {
            expiryBox.Text = formatted;
            expiryBox.Select(expiryBox.Text.Length, 0);
        }
    }

    /// <summary>
    /// A server account as a local one. The password hash of the local copy with the same id is
    /// kept (the server sends none).
    /// </summary>
    private UserAccount ToLocalUser(UserManagementDto user) => new(
        user.Id,
        user.StoreId,
        user.UserName,
        user.DisplayName,
        user.Role,
        user.IsActive,
        users.FirstOrDefault(x => x.Id == user.Id)?.PasswordHash ?? string.Empty);
}
