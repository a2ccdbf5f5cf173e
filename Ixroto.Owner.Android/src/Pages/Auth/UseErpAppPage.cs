/*
 * Tells a signed-in owner that their workspace is in the separate ERP app, and offers a download
 * button and a logout button. The download button opens a fixed APK path on the session's API host
 * through the system launcher. Logout clears the stored token first and only then switches the app
 * root to the login screen.
 */
namespace Ixroto.Owner.Android.Pages.Auth
{
    public sealed class UseErpAppPage : ContentPage
    {
        public UseErpAppPage()
        {
            Title = "IXROTO";
            BackgroundColor = Theme.Background;
            NavigationPage.SetHasNavigationBar(this, false);

            var download = UI.PrimaryButton("Скачать IXROTO ERP");
            download.Clicked += async (_, _) =>
            {
                try
                {
                    // The path is appended directly to ApiUrl, so a trailing slash on ApiUrl would
                    // produce a double slash.
                    var api = AppServices.Get<SessionState>().ApiUrl;
                    await Launcher.Default.OpenAsync(api + "/api/downloads/client/IXROTO-ERP-Android.apk");
                }
                catch { }
            };

            var logout = UI.SoftButton("Выйти из аккаунта");
            logout.Clicked += async (_, _) =>
            {
                // The token is cleared and awaited before the root changes, so the login screen
                // never starts with the old session's token still stored.
                await AppServices.Get<SessionState>().ClearTokenAsync();
                AppRoot.SetRoot(RootKind.Login);
            };

            Content = new VerticalStackLayout
            {
                Spacing = 14,
                VerticalOptions = LayoutOptions.Center,
                Padding = 24,
                Children =
                {
                    new IconChip("\uE558", Theme.AccentAmber, Theme.AccentAmberSoft, 72, 38) { HorizontalOptions = LayoutOptions.Center },
                    new Label { Text = "Ваш кабинет — в IXROTO ERP", FontSize = 26, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary, HorizontalTextAlignment = TextAlignment.Center },
                    new Label { Text = "Заказы на доставку, маршруты и фото-подтверждения доступны в приложении IXROTO ERP. Установите его и войдите этим же логином.", FontSize = 16, TextColor = Theme.TextSecondary, HorizontalTextAlignment = TextAlignment.Center },
                    download,
                    logout
                }
            };
        }
    }
}
