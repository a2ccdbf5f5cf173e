/*
 * Builds one page that either creates a new store employee or edits an existing one, depending on
 * whether the constructor receives a user object. Both forms add cards to a shared scrollable
 * body. A status label pinned at the bottom shows validation errors, server errors and success
 * messages. Each network action checks and sets the shared busy flag and disables its own button
 * until the call finishes. Creation posts a request and closes the page on success. Editing sends
 * PUT requests with the active flag and, for a reset, a locally generated temporary password that
 * is then shown on the page.
 */
using System.Net;
using System.Net.Http.Json;
using Ixroto.Domain;

namespace Ixroto.Owner.Android.Pages.More;

/// <summary>Создание сотрудника или изменение сотрудника магазина.</summary>
public sealed class UserEditorPage : ContentPage
{
    /// <summary>
    /// Picker entries in display order. The picker's selected index is used directly as an index
    /// into this array, so this order must match the order BuildCreate adds the items.
    /// </summary>
    private static readonly (string Label, UserRole Role)[] Roles =
    [
        ("Кассир", UserRole.Cashier),
        ("Менеджер", UserRole.Manager),
        ("Склад", UserRole.Warehouse),
        ("Доставщик", UserRole.Courier),
        ("Администратор", UserRole.Admin)
    ];

    /// <summary>
    /// Null means create mode. The edit-mode handlers use the null-forgiving operator on it because
    /// only BuildEdit wires them up.
    /// </summary>
    private readonly MobileUserDto? user;
    private readonly SessionState session;
    private readonly ApiClient api;
    private readonly Label statusLabel;
    /// <summary>
    /// BuildCreate, BuildEdit and ShowTempPassword append their cards here. It sits inside the
    /// scroll view, so added cards scroll together with the form.
    /// </summary>
    private readonly VerticalStackLayout body = new() { Spacing = 14 };
    /// <summary>
    /// Shared by the create, update and reset handlers, so only one request from this page runs at
    /// a time even when different buttons are tapped.
    /// </summary>
    private bool busy;

    public UserEditorPage(MobileUserDto? user)
    {
        this.user = user;
        session = AppServices.Get<SessionState>();
        api = AppServices.Get<ApiClient>();
        Title = user is null ? "Новый сотрудник" : "Сотрудник";
        BackgroundColor = Theme.Background;
        // Created before the build methods run, so the handlers they attach can call SetStatus.
        // The label starts empty.
        statusLabel = UI.Muted(string.Empty);

        if (user is null) BuildCreate();
        else BuildEdit(user);

        // The star row gives the scroll area all remaining height. The auto row keeps the status
        // bar at the bottom, sized to its text.
        var content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        content.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 22, 16, 24),
                Spacing = 14,
                Children = { body }
            }
        }, 0, 0);
        content.Add(new VerticalStackLayout
        {
            Children =
            {
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                new Border
                {
                    BackgroundColor = Colors.White,
                    StrokeThickness = 0,
                    Padding = new Thickness(14, 10),
                    Content = statusLabel
                }
            }
        }, 0, 1);
        Content = content;
    }

    private void BuildCreate()
    {
        var loginEntry = UI.Entry("Логин");
        var nameEntry = UI.Entry("Отображаемое имя (необязательно)");
        var passwordEntry = UI.Entry("Пароль (минимум 4 символа)", isPassword: true);
        var rolePicker = new Picker
        {
            Title = "Роль",
            BackgroundColor = Colors.White,
            TextColor = Theme.TextPrimary,
            TitleColor = Theme.TextPlaceholder,
            HeightRequest = 48
        };
        foreach (var (label, _) in Roles) rolePicker.Items.Add(label);
        // Preselects the first role so a fresh form already has a valid choice.
        rolePicker.SelectedIndex = 0;
        var save = UI.PrimaryButton("Создать сотрудника");
        save.Clicked += async (_, _) => await CreateAsync(loginEntry, nameEntry, passwordEntry, rolePicker, save);

        body.Children.Add(UI.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.Title("Новый сотрудник"),
                UI.Muted("Сотрудник получит доступ к аптеке «" + (session.StoreName ?? "текущая") + "»."),
                loginEntry,
                nameEntry,
                passwordEntry,
                rolePicker,
                save
            }
        }));
    }

    private async Task CreateAsync(Entry loginEntry, Entry nameEntry, Entry passwordEntry, Picker rolePicker, Button save)
    {
        // Validation runs before busy is set, so a rejected form leaves the button enabled and
        // only shows a status message.
        if (busy) return;
        var login = loginEntry.Text?.Trim();
        var password = passwordEntry.Text;
        if (string.IsNullOrWhiteSpace(login)) { SetStatus("Укажите логин."); return; }
        // Only the login is trimmed, so the length check counts the password exactly as typed.
        if (string.IsNullOrWhiteSpace(password) || password.Length < 4)
        {
            SetStatus("Пароль должен быть не короче 4 символов.");
            return;
        }
        // A create needs both a chosen store and a token, and the store id is sent in the request
        // body.
        if (session.StoreId == Guid.Empty || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            SetStatus("Сначала войдите в IXROTO.");
            return;
        }

        busy = true;
        save.IsEnabled = false;
        try
        {
            // If SelectedIndex is -1 (nothing selected), Math.Max turns it into 0, so the first
            // role is used.
            var (label, role) = Roles[Math.Max(0, rolePicker.SelectedIndex)];
            // A blank name field falls back to the login. For example, login "cashier1" with an
            // empty name sends displayName "cashier1".
            var displayName = string.IsNullOrWhiteSpace(nameEntry.Text) ? login : nameEntry.Text!.Trim();
            using var response = await api.PostAsJsonRawAsync(
                "/api/mobile/users",
                new CreateUserRequest(session.StoreId, login, displayName, password, role));

            // A 409 is handled before the general failure branch. The server's JSON message is
            // shown if one can be read, otherwise a fixed "login taken" text.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                var raw = await response.Content.ReadAsStringAsync();
                SetStatus(Formats.TryGetJsonMessage(raw) ?? "Такой логин уже занят.");
                return;
            }
            if (!response.IsSuccessStatusCode)
            {
                var message = await Formats.ReadErrorAsync(response, "Сотрудник не создан.");
                SetStatus(message);
                return;
            }
            // Only a successful response leaves the page. The finally block still runs after this
            // call.
            await Navigation.PopAsync();
        }
        catch (Exception error)
        {
            // Any exception from the request becomes a status message instead of escaping the
            // async click handler.
            SetStatus("Сотрудник не создан: " + Formats.Friendly(error));
        }
        finally
        {
            // Reset in finally, so every exit inside the try, including the early returns, frees
            // the page for another attempt.
            busy = false;
            save.IsEnabled = true;
        }
    }

    private void BuildEdit(MobileUserDto existing)
    {
        // Starts from the user's current active state. Both Save and Reset send this switch's
        // value, so a reset also applies an unsaved toggle.
        var activeSwitch = new Switch
        {
            IsToggled = existing.IsActive,
            OnColor = Theme.PrimaryAccent,
            ThumbColor = Theme.Primary,
            HorizontalOptions = LayoutOptions.End
        };
        var activeRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        activeRow.Add(new Label
        {
            Text = "Активен",
            TextColor = Theme.TextPrimary,
            FontSize = 16,
            VerticalOptions = LayoutOptions.Center
        }, 0, 0);
        activeRow.Add(activeSwitch, 1, 0);

        var save = UI.PrimaryButton("Сохранить");
        save.Clicked += async (_, _) => await UpdateAsync(activeSwitch, save);

        var resetPassword = UI.SoftButton("Сбросить пароль");
        resetPassword.Clicked += async (_, _) => await ResetPasswordAsync(activeSwitch, resetPassword);

        body.Children.Add(UI.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.Title(string.IsNullOrWhiteSpace(existing.DisplayName) ? existing.UserName : existing.DisplayName!),
                UI.Muted("Логин: " + existing.UserName),
                UI.Muted("Роль: " + Formats.RoleTitle(existing.Role)),
                activeRow,
                save,
                resetPassword
            }
        }));
    }

    private async Task UpdateAsync(Switch activeSwitch, Button save)
    {
        if (busy) return;
        busy = true;
        save.IsEnabled = false;
        try
        {
            // Sends the switch state with no password.
            using var response = await PutUserAsync(new UpdateUserRequest(activeSwitch.IsToggled, null));
            SetStatus(response.IsSuccessStatusCode
                ? "Сохранено."
                : await Formats.ReadErrorAsync(response, "Изменения не сохранены."));
        }
        catch (Exception error)
        {
            SetStatus("Изменения не сохранены: " + Formats.Friendly(error));
        }
        finally
        {
            busy = false;
            save.IsEnabled = true;
        }
    }

    private async Task ResetPasswordAsync(Switch activeSwitch, Button resetButton)
    {
        if (busy) return;
        // The user field is non-null here because this handler is attached only in edit mode. The
        // name follows the same display-name-or-login rule as the card title.
        var name = string.IsNullOrWhiteSpace(user!.DisplayName) ? user.UserName : user.DisplayName;
        // The dialog appears before busy is set, so other buttons still respond while it is open.
        var confirm = await DisplayAlert(
            "Сброс пароля",
            $"Сгенерировать новый пароль для {name}? Старый пароль перестанет работать.",
            "Да", "Отмена");
        if (!confirm) return;

        busy = true;
        resetButton.IsEnabled = false;
        try
        {
            // Пароль генерируется здесь, чтобы показать его владельцу один раз.
            var tempPassword = Guid.NewGuid().ToString("N")[..8];
            // Guid format "N" gives 32 hex digits without dashes, and the range keeps the first 8.
            // This PUT sends that value together with the current switch state.
            using var response = await PutUserAsync(new UpdateUserRequest(activeSwitch.IsToggled, tempPassword));
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Пароль не сброшен."));
                return;
            }
            // The password is shown only after the server accepted it, so a failed reset never
            // displays a value.
            ShowTempPassword(tempPassword);
            SetStatus("Пароль сброшен.");
        }
        catch (Exception error)
        {
            SetStatus("Пароль не сброшен: " + Formats.Friendly(error));
        }
        finally
        {
            busy = false;
            resetButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Appends a new card on every call, so repeated resets stack several password cards. Each copy
    /// button captures the password from its own call.
    /// </summary>
    private void ShowTempPassword(string tempPassword)
    {
        var copy = UI.SoftButton("Копировать");
        copy.Clicked += async (_, _) =>
        {
            // Copies the captured value for this card, not the newest one.
            await Clipboard.SetTextAsync(tempPassword);
            SetStatus("Скопировано");
        };
        body.Children.Add(UI.Card(new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                UI.Title("Временный пароль"),
                new Label
                {
                    Text = "Сохраните пароль СЕЙЧАС — он показывается только один раз.",
                    TextColor = Theme.Danger,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 13,
                    LineBreakMode = LineBreakMode.WordWrap
                },
                new Label
                {
                    Text = tempPassword,
                    FontFamily = "monospace",
                    FontSize = 20,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Theme.TextPrimary
                },
                copy
            }
        }));
    }

    /// <summary>
    /// Builds an authorized PUT to this user's URL and serializes the body with the client's shared
    /// JSON options. It sends the request on the shared HttpClient, and the caller owns and
    /// disposes the returned response.
    /// </summary>
    private async Task<HttpResponseMessage> PutUserAsync(UpdateUserRequest request)
    {
        // The request message is disposed only when the method returns, which happens after
        // SendAsync has completed.
        using var message = api.AuthorizedRequest(HttpMethod.Put, $"/api/mobile/users/{user!.Id}");
        message.Content = JsonContent.Create(request, options: ApiClient.JsonOptions);
        return await ApiClient.Http.SendAsync(message);
    }

    /// <summary>
    /// The one place that writes the bottom status label. Each new message replaces the previous
    /// one.
    /// </summary>
    private void SetStatus(string message) => statusLabel.Text = message;
}
