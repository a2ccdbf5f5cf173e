/*
 * Shows the result of a business registration: the admin and cashier logins with their temporary
 * passwords, and the store ID. The owner can copy each item to the clipboard and sign in from
 * here. The constructor saves the license token and a JSON copy of the whole registration result
 * in Preferences before it builds any UI. That copy is removed only when the owner confirms
 * leaving through back, or when the owner login succeeds. Every copy handler and the login flow
 * write their feedback to one shared status label. A busy flag stops a second login from starting
 * while one is still running.
 */
using System.Text.Json;
using Microsoft.Maui.Controls.Shapes;

namespace Ixroto.Owner.Android.Pages.Auth
{
    public sealed class RegisterResultPage : ContentPage
    {
        /// <summary>
        /// Registration result: its admin and cashier credentials and its store ID feed both the
        /// cards on screen and the clipboard texts.
        /// </summary>
        readonly RegisterBusinessResult result;
        readonly string ownerEmail;
        /// <summary>
        /// The owner password is never put on screen; it is kept only so LoginAsOwnerAsync can pass
        /// it to the login call.
        /// </summary>
        readonly string ownerPassword;
        readonly string businessName;
        readonly Label statusLabel;
        readonly Button loginButton;
        /// <summary>
        /// Becomes true when a login starts. It goes back to false only after a failed login, so
        /// after a success the button stays disabled.
        /// </summary>
        bool busy;

        public RegisterResultPage(RegisterBusinessResult result, string ownerEmail, string ownerPassword, string businessName)
        {
            this.result = result;
            this.ownerEmail = ownerEmail;
            this.ownerPassword = ownerPassword;
            this.businessName = businessName;
            Title = "Аккаунт создан";
            BackgroundColor = Theme.Background;
            // With the back button and navigation bar hidden, the hardware back key is the way
            // out, and it goes through the confirmation in OnBackButtonPressed.
            NavigationPage.SetHasBackButton(this, false);
            NavigationPage.SetHasNavigationBar(this, false);

            // These writes run as soon as the page is constructed, before anything is displayed,
            // so the token and the serialized result are stored even if the page is never shown.
            Preferences.Default.Set("licenseToken", result.License.Token);
            Preferences.Default.Set("registrationCredentials", JsonSerializer.Serialize(result, ApiClient.JsonOptions));

            statusLabel = UI.Muted(string.Empty);
            loginButton = UI.PrimaryButton("Войти как владелец");
            // The handler is attached after statusLabel is assigned, because SetStatus writes to
            // that label.
            loginButton.Clicked += async (_, _) => await LoginAsOwnerAsync();

            var warning = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 10 };
            warning.Add(new Icon("\uE002", 22, Theme.AccentRose), 0, 0);
            warning.Add(new Label { Text = "Сохраните эти данные СЕЙЧАС — пароли показываются только один раз.", TextColor = Theme.AccentRose, FontAttributes = FontAttributes.Bold, FontSize = 16, LineBreakMode = LineBreakMode.WordWrap }, 1, 0);
            var warningBorder = new Border { BackgroundColor = Theme.AccentRoseSoft, StrokeThickness = 0, Padding = 14, StrokeShape = new RoundRectangle { CornerRadius = 16 }, Content = warning };

            var copyAll = UI.SoftButton("Скопировать всё");
            copyAll.Clicked += async (_, _) =>
            {
                // One multi-line text holds the business name, both "login / password" pairs and
                // the store ID, so all access details can be pasted in one go.
                await Clipboard.SetTextAsync($"IXROTO — доступы\nБизнес: {businessName}\nАдминистратор: {result.AdminUserName} / {result.AdminTemporaryPassword}\nКассир: {result.CashierUserName} / {result.CashierTemporaryPassword}\nStore ID: {result.StoreId}");
                SetStatus("Скопировано");
            };
            var copyStoreButton = UI.IconButton("\uE14D", null, null, 48, 22);
            copyStoreButton.Clicked += async (_, _) =>
            {
                // Copies only the numeric store ID, as text from ToString, without a caption.
                await Clipboard.SetTextAsync(result.StoreId.ToString());
                SetStatus("Скопировано");
            };
            var storeRow = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
            var storeLabel = UI.Muted($"Store ID: {result.StoreId}");
            storeLabel.VerticalOptions = LayoutOptions.Center;
            storeRow.Add(storeLabel, 0, 0);
            storeRow.Add(copyStoreButton, 1, 0);

            var header = new VerticalStackLayout
            {
                Spacing = 10,
                Padding = new Thickness(20, 42, 20, 44),
                Children =
                {
                    new IconChip("\uE86C", Colors.White, Colors.White.WithAlpha(0.18f), 56, 30) { HorizontalOptions = LayoutOptions.Start },
                    new Label { Text = "3 месяца бесплатно активированы", FontSize = 26, FontAttributes = FontAttributes.Bold, TextColor = Colors.White, LineBreakMode = LineBreakMode.WordWrap },
                    new Label { Text = $"Бизнес: {businessName}", FontSize = 13, TextColor = Colors.White.WithAlpha(0.75f) }
                }
            };

            var credentials = new VerticalStackLayout
            {
                Spacing = 14,
                Children =
                {
                    warningBorder,
                    CredentialCard("Администратор", result.AdminUserName, result.AdminTemporaryPassword),
                    CredentialCard("Кассир", result.CashierUserName, result.CashierTemporaryPassword),
                    copyAll,
                    UI.Card(new VerticalStackLayout
                    {
                        Spacing = 6,
                        Children = { storeRow, UI.Muted("Store ID нужен кассиру для входа в приложение.") }
                    }),
                    loginButton,
                    statusLabel
                }
            };

            // The -28 top margin pulls the white card up over the gradient header, so its rounded
            // top corners (radius 28) overlap the header's 44-unit bottom padding.
            var card = new Border
            {
                BackgroundColor = Colors.White,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(28, 28, 0, 0) },
                Margin = new Thickness(0, -28, 0, 0),
                Padding = new Thickness(20, 26, 20, 28),
                Content = credentials
            };

            Content = new ScrollView { Content = new VerticalStackLayout { Children = { new Border { Background = UI.HeaderGradient(), StrokeThickness = 0, Content = header }, card } } };
        }

        protected override bool OnBackButtonPressed()
        {
            // OnBackButtonPressed has to answer synchronously, so the confirmation dialog is
            // dispatched and true is returned to cancel the default back action. The page is left
            // only after "Да, сохранил": the stored credentials are cleared, then the stack pops
            // to root.
            Dispatcher.Dispatch(async () =>
            {
                var leave = await DisplayAlert("Внимание", "Вы сохранили логины? Они больше не будут показаны.", "Да, сохранил", "Остаться");
                if (leave)
                {
                    Preferences.Default.Remove("registrationCredentials");
                    await Navigation.PopToRootAsync();
                }
            });
            return true;
        }

        /// <summary>
        /// Builds one card: a title row whose copy button copies "login / password", followed by a
        /// login row and a password row.
        /// </summary>
        View CredentialCard(string title, string userName, string password)
        {
            var copy = UI.IconButton("\uE14D", null, null, 48, 22);
            copy.Clicked += async (_, _) =>
            {
                await Clipboard.SetTextAsync($"{userName} / {password}");
                SetStatus("Скопировано");
            };
            var head = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
            var titleLabel = UI.Title(title);
            titleLabel.VerticalOptions = LayoutOptions.Center;
            head.Add(titleLabel, 0, 0);
            head.Add(copy, 1, 0);

            return UI.Card(new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    head,
                    ValueRow("Логин", userName),
                    ValueRow("Пароль", password)
                }
            });
        }

        /// <summary>
        /// The caption column sizes to its text. The value fills the rest, right-aligned in
        /// monospace, and wraps by character so a long password can break anywhere.
        /// </summary>
        static View ValueRow(string caption, string value)
        {
            var row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
                ColumnSpacing = 10
            };
            row.Add(new Label { Text = caption, FontSize = 13, TextColor = Theme.TextSecondary, VerticalOptions = LayoutOptions.Center }, 0, 0);
            row.Add(new Label { Text = value, FontFamily = "monospace", FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.CharacterWrap }, 1, 0);
            return row;
        }

        async Task LoginAsOwnerAsync()
        {
            if (busy) return;
            busy = true;
            loginButton.IsEnabled = false;
            loginButton.Text = "Входим...";
            // mobileUser is stored before the login attempt, so it keeps the owner email even if
            // the login fails.
            Preferences.Default.Set("mobileUser", ownerEmail);
            // SetStatus is passed so the login flow can show its messages in this page's status
            // label.
            var ok = await AuthFlow.LoginAsync(ownerEmail, ownerPassword, null, SetStatus, null);
            if (ok)
            {
                // On success the saved registration copy is dropped and the method returns without
                // resetting busy or the button.
                Preferences.Default.Remove("registrationCredentials");
                return;
            }
            // Only reached on failure: the button is enabled again and its original text restored
            // so the owner can retry.
            busy = false;
            loginButton.IsEnabled = true;
            loginButton.Text = "Войти как владелец";
        }

        void SetStatus(string message) => statusLabel.Text = message;
    }
}
