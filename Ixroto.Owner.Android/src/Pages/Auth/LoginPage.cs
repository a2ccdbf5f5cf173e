/*
 * Builds the sign-in screen: it saves the entered user name and any store ID to Preferences, then
 * passes the credentials to AuthFlow.LoginAsync along with a status callback and an error
 * callback. The error callback reveals a hidden store-ID panel when a 400 response mentions an
 * ambiguous username or Store ID, so the next tap sends the store ID, and it opens TariffPage for
 * a suspended business. A second button opens RegisterPage, and the eye button toggles password
 * masking.
 */
using Ixroto.Owner.Android.Pages.More;
using Microsoft.Maui.Storage;

namespace Ixroto.Owner.Android.Pages.Auth;

public sealed class LoginPage : ContentPage
{
    /// <summary>
    /// Kept as a field so that SetStatus, which AuthFlow receives as a callback, can update it
    /// after the constructor has returned.
    /// </summary>
    private readonly Label statusLabel;

    public LoginPage()
    {
        Title = "IXROTO";
        BackgroundColor = Theme.Background;
        NavigationPage.SetHasNavigationBar(this, false);

        // The user name is pre-filled from the value saved on the last tap, and is empty on first
        // launch.
        var userEntry = UI.Entry("Email владельца или логин кассира", Preferences.Default.Get("mobileUser", string.Empty));
        var passwordEntry = UI.Entry("Пароль", string.Empty, true);
        var storeEntry = UI.Entry("Store ID для кассира", Preferences.Default.Get("storeId", string.Empty));
        // The panel starts hidden, and only the error callback in the login handler shows it.
        var storePanel = new VerticalStackLayout { Spacing = 8, IsVisible = false };
        storePanel.Children.Add(UI.Muted("У этого логина несколько аптек — укажите Store ID из регистрации."));
        storePanel.Children.Add(UI.InputField("\uE8D1", storeEntry));
        var login = UI.PrimaryButton("Войти в IXROTO");
        var hint = UI.Muted("Логин выдается при регистрации (например apteka-primer-kassa)");
        statusLabel = UI.Muted(string.Empty);
        login.Clicked += async (_, _) =>
        {
            // The name is saved before the login attempt, so a failed attempt still keeps it for
            // next time; null text is saved as an empty string.
            Preferences.Default.Set("mobileUser", userEntry.Text?.Trim() ?? string.Empty);
            // A store ID is sent only while the panel is visible and not blank. For example, on
            // the first tap the panel is hidden, so null is sent even if the entry is pre-filled
            // with a saved ID.
            var storeId = storePanel.IsVisible && !string.IsNullOrWhiteSpace(storeEntry.Text)
                ? storeEntry.Text.Trim()
                : null;
            // Only a non-null ID overwrites the saved one, so blanking the entry does not clear
            // it.
            if (storeId is not null)
                Preferences.Default.Set("storeId", storeId);

            await AuthFlow.LoginAsync(userEntry.Text, passwordEntry.Text, storeId, SetStatus,
                (code, body) =>
                {
                    // Both markers are matched case-insensitively. This check and the suspension
                    // check below run independently, so a single response can trigger both.
                    if (code == 400 && (body.Contains("AMBIGUOUS_USERNAME", StringComparison.OrdinalIgnoreCase)
                        || body.Contains("Store ID", StringComparison.OrdinalIgnoreCase)))
                    {
                        storePanel.IsVisible = true;
                        SetStatus("У этого логина несколько аптек — укажите Store ID из регистрации.");
                    }

                    if (AuthFlow.IsSuspendedBusiness(code, body))
                        Navigation.PushAsync(new TariffPage());
                });
        };
        var eye = UI.IconButton("\uE8F4", Theme.TextPlaceholder, Colors.Transparent, 40, 22);
        eye.Clicked += (_, _) =>
        {
            passwordEntry.IsPassword = !passwordEntry.IsPassword;
            // The icon is chosen from the new masking state, so it always matches what the entry
            // shows.
            eye.Text = passwordEntry.IsPassword ? "\uE8F4" : "\uE8F5";
        };

        var buyBtn = new Button
        {
            Text = "Создать бизнес-аккаунт — 3 месяца бесплатно",
            BackgroundColor = Theme.PrimarySoft,
            TextColor = Theme.Primary,
            FontAttributes = FontAttributes.Bold,
            FontSize = 14,
            CornerRadius = 16,
            HeightRequest = 52
        };
        buyBtn.Clicked += buy;

        var header = new VerticalStackLayout
        {
            Spacing = 8,
            Padding = new Thickness(24, 64, 24, 48),
            Children =
            {
                new IconChip("\uF033", Colors.White, Colors.White.WithAlpha(0.18f), 64, 34)
                {
                    HorizontalOptions = LayoutOptions.Start
                },
                new Label { Text = "IXROTO", FontSize = 40, FontAttributes = FontAttributes.Bold, TextColor = Colors.White },
                new Label { Text = "Аптечная экосистема", FontSize = 16, TextColor = Colors.White.WithAlpha(0.75f) }
            }
        };

        var card = new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = new CornerRadius(28, 28, 0, 0)
            },
            Margin = new Thickness(0, -28, 0, 0),
            Padding = new Thickness(20, 26, 20, 28),
            Content = new VerticalStackLayout
            {
                Spacing = 14,
                Children =
                {
                    new Label { Text = "Вход в экосистему", FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary },
                    UI.InputField("\uE7FD", userEntry),
                    hint,
                    UI.InputField("\uEA67", passwordEntry, eye),
                    storePanel,
                    login,
                    buyBtn,
                    statusLabel
                }
            }
        };

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Children =
                {
                    new Border
                    {
                        StrokeThickness = 0,
                        Background = UI.HeaderGradient(),
                        Content = header
                    },
                    card
                }
            },
            BackgroundColor = Theme.Background
        };
    }

    private void SetStatus(string message) => statusLabel.Text = message;

    /// <summary>
    /// The handler must return void to match the Clicked event signature; it pushes the
    /// registration page onto the navigation stack.
    /// </summary>
    private async void buy(object? c, EventArgs e) => await Navigation.PushAsync(new RegisterPage());
}
