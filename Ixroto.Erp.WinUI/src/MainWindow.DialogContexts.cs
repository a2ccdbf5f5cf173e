/*
 * Nested dialog-context classes for the main window, each holding one dialog's controls and
 * handling its primary button. Every handler follows the same path: take a deferral, validate the
 * input locally, then disable the primary button while awaiting one server call through the
 * owner's clients. On success it records the outcome in a field such as created, result, saved or
 * redeemed. Any validation or server failure shows the message in errorText and sets args.Cancel
 * so the dialog stays open for correction. The outer finally completes the deferral on every path,
 * including early returns after failed validation.
 */
using System.Globalization;
using System.Threading;
using Ixroto.Application;
using Ixroto.Application.Erp;
using Ixroto.Application.Sessions;
using Ixroto.Application.Suppliers;
using Ixroto.Domain;
using Ixroto.Domain.Network;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>Диалог создания аптеки/склада владельца.</summary>
    private sealed partial class CreatePharmacyDialogContext
    {
        /// <summary>
        /// Being async void, the handler must catch everything itself; both the ApiRuleException
        /// and general Exception branches turn failures into inline text rather than letting them
        /// escape the event.
        /// </summary>
        internal async void OnPrimaryButtonClick(ContentDialog s, ContentDialogButtonClickEventArgs args)
        {
            // ContentDialog waits for this deferral before acting on args.Cancel, so the awaited
            // server call can still keep the dialog open; the outer finally is what releases it.
            var deferral = args.GetDeferral();
            try
            {
                var name = nameBox.Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(name))
                {
                    errorText.Text = "Укажите название.";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }

                // A missing selection or a non-string Tag falls back to the pharmacy tag, so only
                // an exact warehouse tag creates a warehouse node; the raw tag is also sent
                // alongside the enum.
                var kindTag = (typeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "pharmacy";
                var kind = kindTag == "warehouse" ? PharmacyNodeKind.Warehouse : PharmacyNodeKind.Pharmacy;
                // Disabling the button stops a second click from sending a duplicate create
                // request while the first is awaited.
                s.IsPrimaryButtonEnabled = false;
                errorText.Visibility = Visibility.Collapsed;
                try
                {
                    var pharmacy = await owner.syncClient.CreatePharmacyAsync(new CreatePharmacyRequest(null, null, name, kind, kindTag), CancellationToken.None);
                    // Set only after the call returns, so it stays unchanged when either catch
                    // branch runs.
                    created = true;
                    owner.ShowAction($"Создано: {pharmacy.Name}. Обновляю сеть…");
                }
                catch (ApiRuleException ex)
                {
                    // Only the slot_limit and plan_limit rule codes get the extra hint about where
                    // more pharmacies can be added; other rule errors show the server message
                    // unchanged.
                    var isLimit = ex.Code is "slot_limit" or "plan_limit";
                    errorText.Text = isLimit
                        ? ex.Message + "\nДобавить аптеку (+180/мес) можно в приложении-лаунчере или в мобильном приложении владельца."
                        : ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                catch (Exception ex)
                {
                    errorText.Text = $"Не удалось создать: {ex.Message}";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                finally
                {
                    // Re-enabled on every outcome so the user can retry after a failure; on
                    // success the dialog closes anyway.
                    s.IsPrimaryButtonEnabled = true;
                }
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    /// <summary>Включение режима поставщика: название, телефон, регион, минимальная сумма заказа.</summary>
    private sealed class EnableSupplierModeDialogContext
    {
        /// <summary>
        /// Fields are public and have no initializers, so each holds null (or default) until
        /// assigned before the dialog is shown.
        /// </summary>
        public TextBox nameBox;
        public TextBlock errorText;
        public TextBox minOrderBox;
        public MainWindow owner;
        public TextBox phoneBox;
        public TextBox regionBox;
        /// <summary>
        /// Receives the server's status only when EnableSupplierModeAsync succeeds; it stays at its
        /// previous value otherwise.
        /// </summary>
        public SupplierModeStatusDto result;

        internal async void OnPrimaryButtonClick(ContentDialog s, ContentDialogButtonClickEventArgs args)
        {
            var deferral = args.GetDeferral();
            try
            {
                string name;
                try
                {
                    // Name validation is delegated to the domain rule, which returns the value to
                    // send and reports invalid input by throwing IxrotoDomainException, shown
                    // inline here.
                    name = SupplierCapabilityRules.ValidateSupplierName(nameBox.Text);
                }
                catch (IxrotoDomainException ex)
                {
                    errorText.Text = ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }

                // An empty minimum-order box means no minimum and sends null; a filled one must
                // parse through TryParseMoney and be strictly positive, so "0" or "-5" is rejected
                // while blank is accepted.
                decimal? minOrder = null;
                if (!string.IsNullOrWhiteSpace(minOrderBox.Text))
                {
                    if (!TryParseMoney(minOrderBox.Text, out var amount) || amount <= 0)
                    {
                        errorText.Text = "Минимальная сумма заказа — число больше нуля (или пусто).";
                        errorText.Visibility = Visibility.Visible;
                        args.Cancel = true;
                        return;
                    }
                    minOrder = amount;
                }

                s.IsPrimaryButtonEnabled = false;
                errorText.Visibility = Visibility.Collapsed;
                try
                {
                    // Phone and region go through NullIfBlank, while the name sent is the value
                    // returned by the domain validation, not the raw box text.
                    result = await owner.syncClient.EnableSupplierModeAsync(new EnableSupplierModeRequest(name, NullIfBlank(phoneBox.Text), NullIfBlank(regionBox.Text), minOrder), CancellationToken.None);
                }
                catch (ApiRuleException ex)
                {
                    errorText.Text = ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                catch (Exception ex)
                {
                    errorText.Text = "Не удалось включить режим: " + ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                finally
                {
                    s.IsPrimaryButtonEnabled = true;
                }
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    /// <summary>Карточка сотрудника: активность, пароль, телефон, должность, зарплата, график.</summary>
    private sealed class EditEmployeeDialogContext
    {
        public EmployeeProfileDto employee;
        public bool includesSalary;
        public TextBox salaryBox;
        public TextBlock errorText;
        public ToggleSwitch activeToggle;
        public TextBox passwordBox;
        public TextBox phoneBox;
        public TextBox positionBox;
        public TextBox scheduleBox;
        public MainWindow owner;
        public bool saved;

        /// <summary>
        /// The salary field is validated only when includesSalary is set; otherwise the employee's
        /// existing salary is sent back unchanged.
        /// </summary>
        internal async void OnPrimaryButtonClick(ContentDialog s, ContentDialogButtonClickEventArgs args)
        {
            var deferral = args.GetDeferral();
            try
            {
                // Starts from the stored salary so a dialog without the salary box does not clear
                // it.
                var salary = employee.Salary;
                if (includesSalary)
                {
                    // Commas become dots before parsing with the invariant culture, so "2500,75"
                    // becomes "2500.75" and parses to 2500.75. A text with both separators, such
                    // as "1,500.50", turns into "1.500.50" and fails.
                    var salaryText = (salaryBox.Text ?? string.Empty).Trim().Replace(',', '.');
                    if (string.IsNullOrWhiteSpace(salaryText))
                    {
                        // A blank salary box explicitly clears the salary by sending null.
                        salary = null;
                    }
                    else if (decimal.TryParse(salaryText, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) && parsed >= 0)
                    {
                        // Zero is allowed here (parsed >= 0), unlike the minimum order amounts,
                        // which must be above zero.
                        salary = parsed;
                    }
                    else
                    {
                        errorText.Text = "Укажите корректную зарплату или оставьте поле пустым.";
                        errorText.Visibility = Visibility.Visible;
                        args.Cancel = true;
                        return;
                    }
                }

                // Hire date and comment are copied from the loaded profile so this update leaves
                // them unchanged. A blank password box sends null; otherwise the trimmed text is
                // sent. When a salary is present the currency falls back to TJS if the employee
                // has none; with no salary the stored currency is passed through, possibly null.
                var request = new UpdateStoreUserRequest(
                    activeToggle.IsOn,
                    string.IsNullOrWhiteSpace(passwordBox.Text) ? null : passwordBox.Text.Trim(),
                    NullIfBlank(phoneBox.Text),
                    NullIfBlank(positionBox.Text),
                    salary,
                    salary.HasValue ? employee.SalaryCurrency ?? "TJS" : employee.SalaryCurrency,
                    NullIfBlank(scheduleBox.Text),
                    employee.HireDate,
                    employee.Comment);
                s.IsPrimaryButtonEnabled = false;
                errorText.Visibility = Visibility.Collapsed;
                try
                {
                    await owner.syncClient.UpdateEmployeeAsync(employee.Id, request, CancellationToken.None);
                    // saved flips to true only after the update call returns, just before the
                    // confirmation message is shown.
                    saved = true;
                    owner.ShowAction($"Сотрудник «{employee.DisplayName}» обновлён.");
                }
                catch (ApiRuleException ex)
                {
                    errorText.Text = ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                catch (Exception ex)
                {
                    errorText.Text = $"Не удалось сохранить: {ex.Message}";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                finally
                {
                    s.IsPrimaryButtonEnabled = true;
                }
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    /// <summary>Новый сотрудник: логин, пароль, роль, имя, телефон, должность.</summary>
    private sealed class CreateEmployeeDialogContext
    {
        public TextBox loginBox;
        public TextBox passwordBox;
        public TextBlock errorText;
        public ComboBox roleCombo;
        public TextBox displayBox;
        public MainWindow owner;
        public Guid targetStoreId;
        public TextBox phoneBox;
        public TextBox positionBox;
        public UserManagementDto created;
        public string createdPassword;

        internal async void OnPrimaryButtonClick(ContentDialog s, ContentDialogButtonClickEventArgs args)
        {
            var deferral = args.GetDeferral();
            try
            {
                // Both login and password are trimmed before the emptiness check, so
                // whitespace-only input counts as missing.
                var login = loginBox.Text?.Trim() ?? string.Empty;
                var password = passwordBox.Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
                {
                    errorText.Text = "Логин и пароль обязательны.";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }

                // Tag is read as a boxed UserRole; with no selection or a Tag of another type the
                // role defaults to Pharmacist.
                var role = ((roleCombo.SelectedItem as ComboBoxItem)?.Tag as UserRole?) ?? UserRole.Pharmacist;
                // An empty display name falls back to the login.
                var displayName = string.IsNullOrWhiteSpace(displayBox.Text) ? login : displayBox.Text.Trim();
                s.IsPrimaryButtonEnabled = false;
                errorText.Visibility = Visibility.Collapsed;
                try
                {
                    // The new user is bound to targetStoreId; the five trailing optional request
                    // fields are sent as null.
                    var user = await owner.syncClient.CreateEmployeeAsync(
                        new CreateStoreUserRequest(targetStoreId, login, displayName, password, role, NullIfBlank(phoneBox.Text), NullIfBlank(positionBox.Text), null, null, null, null, null),
                        CancellationToken.None);
                    created = user;
                    // The trimmed password is kept next to the created user only after success, so
                    // the plain text the user typed is available once the dialog closes.
                    createdPassword = password;
                }
                catch (ApiRuleException ex)
                {
                    errorText.Text = ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                catch (Exception ex)
                {
                    errorText.Text = $"Не удалось создать сотрудника: {ex.Message}";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                finally
                {
                    s.IsPrimaryButtonEnabled = true;
                }
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    /// <summary>Активация кода приглашения поставщика.</summary>
    private sealed class RedeemInviteDialogContext
    {
        public TextBox codeBox;
        public TextBlock errorText;
        public MainWindow owner;
        public SupplierLinkDto redeemed;

        internal async void OnPrimaryButtonClick(ContentDialog s, ContentDialogButtonClickEventArgs args)
        {
            var deferral = args.GetDeferral();
            try
            {
                // Only an empty code after trimming is rejected here; format checks are left to
                // the server, whose ApiRuleException message is shown as-is.
                var code = codeBox.Text?.Trim() ?? string.Empty;
                if (code.Length == 0)
                {
                    errorText.Text = "Укажите код приглашения.";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }

                s.IsPrimaryButtonEnabled = false;
                errorText.Visibility = Visibility.Collapsed;
                try
                {
                    // Unlike the other dialogs, this goes through owner.supplyGateway rather than
                    // syncClient.
                    redeemed = await owner.supplyGateway.RedeemInviteAsync(code, CancellationToken.None);
                }
                catch (ApiRuleException ex)
                {
                    errorText.Text = ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                catch (Exception ex)
                {
                    errorText.Text = "Не удалось активировать код: " + ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                finally
                {
                    s.IsPrimaryButtonEnabled = true;
                }
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    /// <summary>Профиль поставщика: название, телефон, регион, минимальная сумма заказа.</summary>
    private sealed class EditSupplierProfileDialogContext
    {
        public TextBox nameBox;
        public TextBlock errorText;
        public TextBox minOrderBox;
        public MainWindow owner;
        public TextBox phoneBox;
        public TextBox regionBox;
        public bool saved;

        internal async void OnPrimaryButtonClick(ContentDialog s, ContentDialogButtonClickEventArgs args)
        {
            var deferral = args.GetDeferral();
            try
            {
                // Only blankness is checked here, not the domain name rule used when supplier mode
                // is enabled; the name is trimmed when sent.
                if (string.IsNullOrWhiteSpace(nameBox.Text))
                {
                    errorText.Text = "Укажите название поставщика.";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }

                decimal? minOrder = null;
                if (!string.IsNullOrWhiteSpace(minOrderBox.Text))
                {
                    if (!TryParseMoney(minOrderBox.Text, out var amount) || amount <= 0)
                    {
                        errorText.Text = "Минимальная сумма заказа — число больше нуля (или пусто).";
                        errorText.Visibility = Visibility.Visible;
                        args.Cancel = true;
                        return;
                    }
                    minOrder = amount;
                }

                s.IsPrimaryButtonEnabled = false;
                errorText.Visibility = Visibility.Collapsed;
                try
                {
                    // Phone and region pass through NullIfBlank; minOrder is null when its box was
                    // left empty.
                    var profile = await owner.SupplierClient.UpdateProfileAsync(
                        new SupplierProfileUpdateRequest(nameBox.Text.Trim(), NullIfBlank(phoneBox.Text), NullIfBlank(regionBox.Text), minOrder),
                        CancellationToken.None);
                    // The returned profile replaces the owner's cached supplierProfile before
                    // saved is set, so whatever reads saved afterwards sees both updated together.
                    owner.supplierProfile = profile;
                    saved = true;
                }
                catch (ApiRuleException ex)
                {
                    errorText.Text = ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                catch (Exception ex)
                {
                    errorText.Text = $"Не удалось сохранить профиль: {ex.Message}";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                finally
                {
                    s.IsPrimaryButtonEnabled = true;
                }
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    /// <summary>Приглашение поставщика для выбранной аптеки.</summary>
    private sealed partial class SupplierInviteDialogContext
    {
        /// <summary>
        /// Public fields with no initializers, so they hold null until assigned; invite and
        /// storeName are written by other members of this partial class.
        /// </summary>
        public ComboBox storeCombo;
        public TextBlock errorText;
        public MainWindow owner;
        public SupplierLinkInviteResult invite;
        public string storeName;
    }
}
