// Members of MainWindow.SettingsCardsAndStaff.cs written against another version of the program
// (other client APIs, types or UI helpers). Nothing in the build calls them; this file is kept for
// reference and is excluded from the build.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Ixroto.Application.Erp;
using Ixroto.Application.Suppliers;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Serialization;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Windows.Foundation;
using Windows.UI;
using WinRT.Interop;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Shows a form that turns supplier mode on when existing is null, or edits the supplier
    /// profile otherwise. After Primary it calls enable or update on SupplierClient, then drops the
    /// cached supplierProfile and supplierModeStatus and redraws the profile. Any exception is
    /// written to profileStatus in the danger brush.
    /// </summary>
    private async Task ShowEnableSupplierModeDialogAsync(SupplierProfileDto? existing)
    {
        var dialog = new ContentDialog
        {
            Title = existing is null ? "Включить режим поставщика" : "Профиль поставщика",
            PrimaryButtonText = existing is null ? "Включить" : "Сохранить",
            CloseButtonText = "Отмена",
            XamlRoot = Content!.XamlRoot,
            RequestedTheme = ElementTheme.Dark,
        };
        var panel = IxrotoErpUi.FormStack();
        var name = IxrotoErpUi.Input(existing?.Name, "Название (например, Примерфарм)");
        panel.Children.Add(IxrotoErpUi.Group("Название", name));
        var phone = IxrotoErpUi.Input(existing?.Phone, "Телефон");
        panel.Children.Add(IxrotoErpUi.Group("Телефон", phone));
        var region = IxrotoErpUi.Input(existing?.Region, "Регион (город)");
        panel.Children.Add(IxrotoErpUi.Group("Регион", region));
        // Both this formatting and the TryParse below use the current culture, so a shown value
        // parses back the same way. A null minimum leaves the field empty.
        var minOrder = IxrotoErpUi.Input(existing?.MinOrderTotal?.ToString("0.##"), "Мин. сумма заказа (0 = без минимума)");
        panel.Children.Add(IxrotoErpUi.Group("Минимальная сумма заказа", minOrder));
        dialog.Content = panel;

        // The fields are read only after the dialog has closed, so nothing is checked while it is
        // open; Cancel returns before any request is sent.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // Empty or unparseable text becomes 0, which the placeholder describes as no minimum. For
        // example, "1500" gives 1500 and "abc" gives 0.
        var decimalMin = decimal.TryParse(minOrder.Text, out var parsedMin) ? parsedMin : 0;

        try
        {
            if (existing is null)
            {
                // All text fields are trimmed before they are sent; an empty name is sent as an
                // empty string.
                await SupplierClient.EnableSupplierModeAsync(new EnableSupplierModeRequest(
                    name.Text.Trim(), phone.Text.Trim(), region.Text.Trim(), decimalMin), default);
                profileStatus.Text = "Режим поставщика включён. Раздел «ПОСТАВКИ» доступен в меню. " +
                                     "Теперь предложите свои поставщики аптекам IXROTO во вкладке «Предложения аптекам».";
                await ToastAsync("Режим поставщика включён");
            }
            else
            {
                // The update request keeps the supplier id from the existing profile and passes
                // ContactEmail as null explicitly.
                await SupplierClient.UpdateSupplierModeAsync(new UpdateSupplierModeRequest(
                    existing.SupplierId, ContactEmail: null, name.Text.Trim(), phone.Text.Trim(),
                    region.Text.Trim(), decimalMin), default);
                profileStatus.Text = "Профиль поставщика обновлён.";
                await ToastAsync("Профиль поставщика обновлён");
            }
            // Both cached values are dropped only after the request succeeds, and then the profile
            // view is redrawn.
            supplierProfile = null;
            supplierModeStatus = null;
            RenderProfile();
        }
        catch (Exception exception)
        {
            profileStatus.Text = $"Не удалось: {exception.Message}";
            profileStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
        }
    }

    /// <summary>
    /// Asks for confirmation and then turns supplier mode off. DefaultButton is Close, so the
    /// default choice cancels.
    /// </summary>
    private async Task DisableSupplierModeWithConfirmAsync()
    {
        var dialog = new ContentDialog
        {
            Title = "Отключить режим поставщика?",
            Content = "Раздел «ПОСТАВКИ» исчезнет из меню, новых предложений аптекам и локальных поставщиков больше не будет. " +
                      "Заказы от уже связанных аптек сохранятся в облаке, но новые прёмки будут заблокированы. " +
                      "Включить обратно можно будет в любой момент.",
            PrimaryButtonText = "Отключить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = ElementTheme.Dark,
            XamlRoot = Content!.XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            // After the disable call succeeds, the caches are cleared and the mode status is
            // reloaded before the auth state is reapplied and the profile rendered. A failure at
            // any step goes to the catch below.
            await SupplierClient.DisableSupplierModeAsync(default);
            supplierProfile = null;
            supplierModeStatus = null;
            await ReloadSupplierModeStatusAsync();
            ApplyAuthState();
            RenderProfile();
            profileStatus.Text = "Режим поставщика отключён.";
            await ToastAsync("Режим поставщика отключён");
        }
        catch (Exception exception)
        {
            profileStatus.Text = $"Не удалось отключить: {exception.Message}";
            profileStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
        }
    }

    /// <summary>
    /// Shows an information-only dialog with the employee's display name and role label.
    /// </summary>
    private async Task ShowEditEmployeeDialogAsync(EmployeeProfileDto employee, bool includesSalary)
    {
        var dialog = new ContentDialog
        {
            Title = "Сотрудник",
            Content = $"{employee.DisplayName} · {RoleLabel(employee.Role)}\n\nСотрудник привязывается к системному аккаунту. Полноценный редактор профиля появится в следующем обновлении.",
            PrimaryButtonText = "ОК",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = ElementTheme.Dark,
            XamlRoot = Content!.XamlRoot,
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Shows an information-only dialog titled with the target store's name.
    /// </summary>
    private async Task ShowCreateEmployeeDialogAsync(Guid targetStoreId, string storeName, bool warehouse)
    {
        var dialog = new ContentDialog
        {
            Title = $"Добавить в: {storeName}",
            Content = "Создание сотрудника появится в следующем обновлении (нужна доработка сервера).",
            PrimaryButtonText = "ОК",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = ElementTheme.Dark,
            XamlRoot = Content!.XamlRoot,
        };
        await dialog.ShowAsync();
    }
}
