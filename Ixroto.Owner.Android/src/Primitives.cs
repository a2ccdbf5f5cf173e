/*
 * Builds two small visual pieces: a round initial-letter avatar and a pill-shaped label. Avatar
 * colours come from a shared palette, with the entry picked by hashing the name; the Badge
 * factories pair a soft background with a strong text colour. Badges are only built through the
 * static factories, because the constructor is private.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Ixroto.Owner.Android
{
    /// <summary>
    /// A round avatar with the first letter of a display name, coloured by a hash of that name.
    /// </summary>
    public sealed class Avatar : Border
    {
        /// <summary>
        /// The name picks the colour pair and the letter, and the size drives every dimension. With
        /// the default size of 44, the corner radius is 22, which makes a full circle, and the font
        /// size is Math.Round(18.48), which is 18.
        /// </summary>
        public Avatar(string name, double size = 44)
        {
            var (strong, soft) = PairFor(name);
            // The whitespace check guarantees the trimmed name has at least one character, so the
            // [..1] range cannot fail. For example, " anna " shows "A", while a null, empty or
            // blank name shows a bullet.
            var initial = string.IsNullOrWhiteSpace(name) ? "•" : name.Trim()[..1].ToUpperInvariant();

            BackgroundColor = soft;
            StrokeThickness = 0;
            HeightRequest = size;
            WidthRequest = size;
            StrokeShape = new RoundRectangle { CornerRadius = size / 2 };
            HorizontalOptions = LayoutOptions.Center;
            VerticalOptions = LayoutOptions.Center;

            Content = new Label
            {
                Text = initial,
                FontSize = Math.Round(size * 0.42),
                FontAttributes = FontAttributes.Bold,
                TextColor = strong,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
        }

        /// <summary>
        /// Null or blank names always map to palette entry 0. For other names, the remainder keeps
        /// the index within -(Length-1)..Length-1, so Math.Abs cannot overflow. The palette must be
        /// non-empty. String hash codes in .NET are randomized per process, so a name keeps its
        /// colour within one run but may get another after a restart.
        /// </summary>
        public static (Color Strong, Color Soft) PairFor(string? name)
        {
            var hash = string.IsNullOrWhiteSpace(name) ? 0 : Math.Abs(name.GetHashCode() % Theme.AccentPairs.Length);
            return Theme.AccentPairs[hash];
        }
    }

    /// <summary>
    /// A compact rounded tag used for order statuses and counters.
    /// </summary>
    public sealed class Badge : ContentView
    {
        private Badge(string text, Color background, Color foreground)
        {
            VerticalOptions = LayoutOptions.Center;
            HorizontalOptions = LayoutOptions.Start;

            // A corner radius of 999 is far above half the badge height, so the ends render fully
            // rounded whatever the text length.
            Content = new Border
            {
                BackgroundColor = background,
                StrokeThickness = 0,
                Padding = new Thickness(10, 4),
                StrokeShape = new RoundRectangle { CornerRadius = 999 },
                Content = new Label
                {
                    Text = text,
                    FontSize = 11,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = foreground,
                },
            };
        }

        public static Badge Success(string text) => new(text, Theme.SuccessSoft, Theme.Success);
        public static Badge Warning(string text) => new(text, Theme.WarningSoft, Color.FromArgb("#B45309"));
        public static Badge Danger(string text) => new(text, Theme.DangerSoft, Theme.Danger);
        public static Badge Info(string text) => new(text, Color.FromArgb("#E0F2FE"), Theme.Info);
        public static Badge Neutral(string text) => new(text, Color.FromArgb("#F1F5F9"), Theme.TextSecondary);
        public static Badge Teal(string text) => new(text, Theme.AccentTealSoft, Theme.AccentTeal);

        /// <summary>
        /// Any count above 99 is capped in the text, so 100 or 250 shows "99+", while 7 shows "7".
        /// Zero and negative numbers are shown as they are.
        /// </summary>
        public static Badge Counter(int count)
            => new(count > 99 ? "99+" : count.ToString(), Theme.Primary, Colors.White);

        /// <summary>
        /// The parameters come in the order (text, strong, soft), the same order PairFor and
        /// TransferTaskStatus.Accent return. They are swapped here to fit the constructor's
        /// (background, foreground) order.
        /// </summary>
        public static Badge Custom(string text, Color strongText, Color softBackground)
            => new(text, softBackground, strongText);
    }
}
