/*
 * Builds modal dialogs for four tasks: editing an employee, editing a legacy supplier profile,
 * turning on or updating supplier mode, and showing a one-time invite code. Each of the three edit
 * dialogs fills its input boxes from the DTO it is given. Its async primary-button handler takes a
 * deferral, parses the form, calls the server, and then either records success or shows red error
 * text and cancels the close. Only after ShowAsync returns with the Primary result and a recorded
 * success does the caller refresh shared window state: the staff list, the settings panel, or the
 * navigation and supplier gateway built from supplierModeStatus.
 */
using System;
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using WMonitor = Microsoft.UI.Windowing.DisplayArea;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Text;
using Microsoft.Win32;
using Windows.Storage.Pickers;
using IxrotoErpCore = Ixroto.Infrastructure.Http.IxrotoErpCore;
using Ixroto.Application.Catalogs;
using Ixroto.Application.Erp;
using Ixroto.Application.Ingestion;
using Ixroto.Application.Shifts;
using Ixroto.Application.Suppliers;
using Ixroto.Application.Partners;
using Ixroto.Domain.Core.Catalogs;
using Erp = Ixroto.Application.Erp;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task EditEmployeeAsync(EmployeeProfileDto employee, bool includesSalary)
    {
        // The rights check runs before any control is built. A user who fails it only sees the
        // action-bar message and no dialog.
        if (!CanManage)
        {
            ShowAction("Редактирование сотрудников доступно только владельцу или администратору.");
            return;
        }

        // Null DTO fields become empty boxes, and the save sends the box text as it stands. A
        // missing position therefore comes back as an empty string, not null.
        var positionBox = new TextBox { Header = "Должность", Text = employee.Position ?? string.Empty };
        var phoneBox = new TextBox { Header = "Телефон", Text = employee.Phone ?? string.Empty };
        var scheduleBox = new TextBox { Header = "График работы", Text = employee.WorkSchedule ?? string.Empty };
        // "0.##" with the invariant culture writes a dot separator and drops trailing zeros, so
        // 1500.50 shows as "1500.5" and 1200 as "1200". The save parses with the same culture, so
        // the value survives the round trip.
        var salaryBox = new TextBox
        {
            Header = "Зарплата в месяц, TJS",
            Text = employee.Salary?.ToString("0.##", CultureInfo.InvariantCulture) ?? string.Empty,
        };
        var activeToggle = new ToggleSwitch
        {
            Header = "Активен",
            IsOn = employee.IsActive,
            OnContent = "Активен",
            OffContent = "Отключён",
        };
        // The box starts empty and its text goes into the request on every save, whether or not
        // anything was typed.
        var passwordBox = new TextBox { Header = "Новый пароль (необязательно)" };
        var errorText = new TextBlock
        {
            Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };

        var panel = new StackPanel { Spacing = 10, Width = 380 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{employee.DisplayName} · @{employee.UserName} · {RoleLabel(employee.Role)}",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(positionBox);
        panel.Children.Add(phoneBox);
        panel.Children.Add(scheduleBox);
        // Without includesSalary the salary box is left out of the panel. The request then carries
        // employee.Salary unchanged, so the hidden field keeps its stored value.
        if (includesSalary)
        {
            panel.Children.Add(salaryBox);
        }

        panel.Children.Add(activeToggle);
        panel.Children.Add(passwordBox);
        panel.Children.Add(errorText);

        // ContentDialog needs the window's XamlRoot to know where to appear. Without it, ShowAsync
        // cannot attach the dialog to this window.
        var dialog = new ContentDialog
        {
            Title = "Изменить сотрудника",
            Content = new ScrollViewer { Content = panel, MaxHeight = 520 },
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };

        var saved = false;
        // The handler is async, so it takes a deferral; ContentDialog waits for it to complete
        // before reading args.Cancel. The saved flag is what records a real success.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            errorText.Visibility = Visibility.Collapsed;
            try
            {
                // The request is built inside the try, so a salary that fails to parse lands in
                // the catch below. For example, "abc" gives a FormatException and the form
                // message, while an empty or whitespace box sends null.
                var request = new AdminEmployeeUpdateRequest
                {
                    IsActive = activeToggle.IsOn,
                    Position = positionBox.Text,
                    Phone = phoneBox.Text,
                    WorkSchedule = scheduleBox.Text,
                    Salary = includesSalary
                        ? (string.IsNullOrWhiteSpace(salaryBox.Text)
                            ? null
                            : decimal.Parse(salaryBox.Text, CultureInfo.InvariantCulture))
                        : employee.Salary,
                    Password = passwordBox.Text,
                };
                var result = await syncClient.UpdateEmployeeAsync(employee.Id, request);
                if (result.Success)
                {
                    saved = true;
                    // Returning from inside the try still runs the finally, so the deferral
                    // completes with args.Cancel left false. The dialog then closes with the
                    // Primary result.
                    return;
                }

                errorText.Text = result.ErrorMessage ?? "Не удалось сохранить.";
                errorText.Visibility = Visibility.Visible;
                // Cancelling keeps the dialog open with the typed values, so the user can correct
                // them and press Save again. Each new press hides the old error first.
                args.Cancel = true;
            }
            catch (Exception ex) when (ex is FormatException or OverflowException)
            {
                errorText.Text = "Проверьте заполнение формы.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };

        // Both conditions are needed: the Primary result alone does not prove the save succeeded,
        // so the staff list reloads only after a confirmed server success.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && saved)
        {
            await LoadStaffAsync();
        }
    }
    /// <summary>
    /// Edits the name, phone, region and minimum order of a legacy supplier profile through
    /// syncClient. Like the employee dialog, it uses a saved flag set inside the handler and
    /// checked after ShowAsync.
    /// </summary>
    private async Task EditProfileAsync()
    {
        // This method only applies to a legacy supplier session that has a loaded profile. In
        // every other case it returns without showing anything.
        if (sessionKind != SessionKind.LegacySupplier || supplierProfile is null)
        {
            return;
        }

        var nameBox = new TextBox { Header = "Название", Text = supplierProfile.Name };
        var phoneBox = new TextBox { Header = "Телефон", Text = supplierProfile.Phone ?? string.Empty };
        var regionBox = new TextBox { Header = "Регион", Text = supplierProfile.Region ?? string.Empty };
        var minOrderBox = IxrotoErpUi.InputField("Минимальная сумма заказа, TJS (необязательно)", "Например: 500");
        // Zero, negative or missing minimum totals all show as an empty box, so saving unchanged
        // sends null rather than 0. For example, a stored 0 becomes null on save.
        minOrderBox.Text = supplierProfile.MinOrderTotal is > 0m
            ? supplierProfile.MinOrderTotal.Value.ToString("0.##", CultureInfo.InvariantCulture)
            : string.Empty;
        var errorText = new TextBlock
        {
            Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };

        var panel = new StackPanel { Spacing = 10, Width = 380 };
        panel.Children.Add(nameBox);
        panel.Children.Add(phoneBox);
        panel.Children.Add(regionBox);
        panel.Children.Add(minOrderBox);
        panel.Children.Add(errorText);

        var dialog = CreateDialog("Профиль поставщика", panel, "Сохранить");
        var saved = false;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            errorText.Visibility = Visibility.Collapsed;
            try
            {
                // A blank box sends no minimum. "500" sends 500 and "500.75" sends 500.75. No
                // range check is done here, so a typed 0 is sent as 0, even though a stored 0 is
                // shown as blank.
                decimal? minOrder = string.IsNullOrWhiteSpace(minOrderBox.Text)
                    ? null
                    : decimal.Parse(minOrderBox.Text, CultureInfo.InvariantCulture);

                var request = new SupplierProfileRequest
                {
                    Name = nameBox.Text,
                    Phone = phoneBox.Text,
                    Region = regionBox.Text,
                    MinOrderTotal = minOrder,
                };
                // A result with Success false is not an exception. It is handled below by showing
                // its message and keeping the dialog open.
                var result = await syncClient.UpdateSupplierProfileAsync(request);
                if (result.Success)
                {
                    saved = true;
                    return;
                }

                errorText.Text = result.ErrorMessage ?? "Не удалось сохранить профиль.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            catch (Exception ex) when (ex is FormatException or OverflowException)
            {
                errorText.Text = "Проверьте заполнение формы.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary && saved)
        {
            // The header is refreshed from supplierProfile, which this method does not reassign.
            // It shows the new name only if the update call refreshes that field.
            SessionUserText.Text = supplierProfile?.Name ?? SessionUserText.Text;
            // RenderSettings runs after the header update, so the settings view redraws from the
            // same supplierProfile the header just read.
            RenderSettings();
            ShowAction("Профиль поставщика обновлён.");
        }
    }
    /// <summary>
    /// Serves two cases picked by existing. A null profile means supplier mode is being turned on,
    /// and a non-null one means its profile is being edited. The intro text, title, button text and
    /// final message all switch on that value.
    /// </summary>
    private async Task EditSupplierModeAsync(SupplierProfileDto? existing)
    {
        // The name is filled from the first non-null source: the existing profile name, then the
        // IXROTO_STORE_NAME environment variable, then the session header text, and an empty
        // string last.
        var nameBox = new TextBox
        {
            Header = "Название поставщика (видно аптекам)",
            Text = existing?.Name ?? Environment.GetEnvironmentVariable("IXROTO_STORE_NAME") ?? SessionUserText.Text ?? string.Empty,
        };
        var phoneBox = new TextBox { Header = "Телефон (необязательно)", Text = existing?.Phone ?? string.Empty };
        var regionBox = new TextBox { Header = "Регион (необязательно)", Text = existing?.Region ?? string.Empty };
        var minOrderBox = IxrotoErpUi.InputField("Минимальная сумма заказа, TJS (необязательно)", "Например: 500");
        // The pattern match fails on a null existing profile, so the Value access on the next line
        // runs only when existing is not null.
        minOrderBox.Text = existing?.MinOrderTotal is > 0m
            ? existing.MinOrderTotal.Value.ToString("0.##", CultureInfo.InvariantCulture)
            : string.Empty;
        var errorText = new TextBlock
        {
            Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };

        var panel = new StackPanel { Spacing = 10, Width = 380 };
        panel.Children.Add(new TextBlock
        {
            Text = existing is null
                ? "Аптеки увидят это название при получении ваших поставок."
                : "Обновите данные — аптеки увидят новое название.",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(nameBox);
        panel.Children.Add(phoneBox);
        panel.Children.Add(regionBox);
        panel.Children.Add(minOrderBox);
        panel.Children.Add(errorText);

        // Unlike the legacy profile dialog, the panel is wrapped in a ScrollViewer capped at 520,
        // so the extra intro text cannot push the buttons off screen.
        var dialog = CreateDialog(existing is null ? "Включить режим поставщика" : "Профиль поставщика", new ScrollViewer { Content = panel, MaxHeight = 520 }, existing is null ? "Включить" : "Сохранить");
        // Here the result, not a flag, marks success. It stays null on an exception and is reset
        // to null on a failed result, so the code after ShowAsync runs only for a successful
        // build.
        MaybeBuildResult? result = null;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            errorText.Visibility = Visibility.Collapsed;
            try
            {
                decimal? minOrder = string.IsNullOrWhiteSpace(minOrderBox.Text)
                    ? null
                    : decimal.Parse(minOrderBox.Text, CultureInfo.InvariantCulture);

                var request = new SupplierProfileRequest
                {
                    Name = nameBox.Text,
                    Phone = phoneBox.Text,
                    Region = regionBox.Text,
                    MinOrderTotal = minOrder,
                };

                // This save goes through dataGateway rather than syncClient. The status it returns
                // later replaces supplierModeStatus and supplierProfile.
                result = await dataGateway.MaybeBuildSupplierProfileAsync(request);
            }
            catch (Exception ex)
            {
                // Every exception is caught here. Only an IxrotoErpOperationException shows its
                // own message; any other failure shows the generic form hint instead of its raw
                // text.
                errorText.Text = ex is IxrotoErpOperationException ? ex.Message : "Проверьте форму и попробуйте еще раз.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            // This check runs after the try/catch. A result returned from the gateway with Success
            // false is turned into a visible error, and the dialog is cancelled.
            if (result is not null && !result.Success)
            {
                errorText.Text = result.ErrorMessage ?? "Не удалось сохранить профиль.";
                result = null;
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }

            // No finally is used. The catch above takes every exception, so control reaches this
            // completion after the error path, the failed result path and the success path.
            deferral.Complete();
        };

        // A cancel, a closed dialog or a failed save returns here, before any field, gateway or
        // navigation is touched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || result is null)
        {
            return;
        }

        // Navigation and panels are rebuilt from the new status. The supply gateway exists only
        // while supplier mode is enabled and is cleared otherwise.
        supplierModeStatus = result;
        supplierProfile = result.Profile;
        supplyGateway = SupplierModeEnabled ? new BusinessSupplyGateway(syncClient) : null;
        // BuildNav runs first so navigation reflects the new mode, and the supply panels are made
        // sure to exist. Settings is then marked active again, and RenderSettings shows the
        // profile just returned.
        BuildNav();
        EnsureSupplyPanelsBuilt();
        ApplyNavActive(ErpNav.Settings);
        RenderSettings();
        ShowAction(existing is null ? "Режим поставщика включён." : "Профиль поставщика обновлён.");
    }

    /// <summary>
    /// The invite code is shown only in this dialog. The closing note tells the user it is single
    /// use and will not be shown again.
    /// </summary>
    private async Task ShowInviteCodeDialogAsync(SupplierLinkInviteResult invite, string storeName)
    {
        // Width 420 is wider than the 380 of the edit forms, which leaves room for the large
        // spaced code text.
        var panel = new StackPanel { Spacing = 14, Width = 420 };

        panel.Children.Add(new TextBlock
        {
            Text = $"Код приглашения для «{storeName}»",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
        });

        // The code is set in a large fixed-width font with wide character spacing and can be
        // selected. The user can still copy it by hand if the clipboard call below fails.
        var codeText = new TextBlock
        {
            Text = invite.InviteCode,
            FontFamily = new FontFamily("Consolas, Cascadia Mono, Courier New"),
            FontSize = 38,
            FontWeight = FontWeights.Bold,
            CharacterSpacing = 140,
            Foreground = IxrotoErpUi.Res("IxrotoAccentDarkBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        };

        var codeBox = new Border
        {
            Child = codeText,
            Background = IxrotoErpUi.Res("IxrotoAccentTealSoftBrush"),
            BorderBrush = IxrotoErpUi.Res("IxrotoAccentBrush"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(24, 20, 24, 20),
        };
        panel.Children.Add(codeBox);

        var copyButton = IxrotoErpUi.PrimaryButton("Скопировать код");
        copyButton.HorizontalAlignment = HorizontalAlignment.Center;
        // Clipboard access can throw, for example when another process holds the clipboard. A
        // failure is reported in the action bar instead of closing the dialog.
        copyButton.Click += (_, _) =>
        {
            try
            {
                var package = new DataPackage();
                package.SetText(invite.InviteCode);
                Clipboard.SetContent(package);
                // The label change is the only sign of a successful copy. It stays "Скопировано ✓"
                // until the dialog closes.
                copyButton.Content = "Скопировано ✓";
            }
            catch (Exception ex)
            {
                ShowAction($"Не удалось скопировать код: {ex.Message}. Выделите его и скопируйте вручную.");
            }
        };
        panel.Children.Add(copyButton);

        panel.Children.Add(new TextBlock
        {
            Text = "Передайте код поставщику — он введёт его в своём приложении IXROTO ERP («Поставки → Партнёры» → «Ввести код приглашения»). Код одноразовый и больше не будет показан.",
            Foreground = IxrotoErpUi.Res("IxrotoWarnBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        });

        // The dialog has only a close button and no primary action. The ShowAsync result is not
        // needed and is ignored below.
        var dialog = new ContentDialog
        {
            Title = "Код приглашения",
            Content = panel,
            CloseButtonText = "Готово",
            XamlRoot = Content.XamlRoot,
        };

        await dialog.ShowAsync();
        // This runs whenever the dialog closes, whatever button was pressed.
        ShowAction("Код приглашения создан и показан один раз.");
    }
}
