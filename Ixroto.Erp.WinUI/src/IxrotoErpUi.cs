/*
 * Builds the app's styled WinUI controls in code: cards, icon chips, badges, legend items, a
 * gradient header, buttons and input fields, plus small text formatters. Most builders get their
 * colours through Res from keys in the application resource dictionary. Those resources must
 * therefore be loaded before any builder runs, and a missing key throws while the control is being
 * built. Shared size and radius constants keep type and corner shapes consistent across builders.
 * Composite builders reuse the simpler ones: MetricTile nests IconChip inside Card, and PillBadge
 * derives its fill from its text brush through WithAlpha.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace Ixroto.Erp.WinUI;

internal static partial class IxrotoErpUi
{
    /// <summary>
    /// The family string is a comma-separated list, so XAML falls back to the second font when the
    /// first is not installed and icon glyphs still render.
    /// </summary>
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Font sizes in device-independent pixels, from largest to smallest; the text builders below
    /// pick from this scale instead of literal sizes.
    /// </summary>
    public const double Display = 32;
    public const double Title1 = 26;
    public const double Title2 = 20;
    public const double Body = 15;
    public const double Caption = 13;
    public const double Micro = 11;

    /// <summary>
    /// Card corners are rounder than field corners. RadiusField is also used as padding in WrapCard
    /// and SoftButton, so changing it changes those spacings too.
    /// </summary>
    public const double RadiusCard = 20;
    public const double RadiusField = 16;
    /// <summary>
    /// A radius far above any chip height clamps to a full pill shape.
    /// </summary>
    public const double RadiusChip = 999;

    /// <summary>
    /// Throws if the key is absent from application resources or is not a Brush, so every key used
    /// here must exist in App resources.
    /// </summary>
    public static Brush Res(string key) => (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    /// <summary>
    /// Returns a new Border on each call with a 1-pixel outline. The element passed in becomes its
    /// Child, so it must not already have a parent elsewhere in the tree.
    /// </summary>
    public static Border Card(FrameworkElement content, double padding = 18)
    {
        return new Border
        {
            Child = content,
            Background = Res("IxrotoSurfaceBrush"),
            BorderBrush = Res("IxrotoBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(RadiusCard),
            Padding = new Thickness(padding),
        };
    }

    /// <summary>
    /// Reuses RadiusField (16) as the padding value, giving a tighter card than the default 18.
    /// </summary>
    public static Border WrapCard(FrameworkElement content) => Card(content, RadiusField);

    /// <summary>
    /// Vertical scrolling appears only when content overflows, and horizontal scrolling is
    /// disabled. Content is therefore laid out to the viewer's width and must wrap or shrink rather
    /// than scroll sideways.
    /// </summary>
    public static ScrollViewer WrapScroll(FrameworkElement content) =>
        new()
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

    /// <summary>
    /// Stacks a 40-pixel icon chip, a muted caption and a large bold value, then wraps them in a
    /// card with 18 padding. accentKey is passed on to IconChip, so it must be a prefix that has
    /// both Brush and SoftBrush resources.
    /// </summary>
    public static Border MetricTile(string glyph, string caption, string value, string accentKey = "IxrotoAccentTeal")
    {
        var sp = new StackPanel { Spacing = 10 };
        sp.Children.Add(IconChip(glyph, accentKey, 40));
        sp.Children.Add(
            new TextBlock
            {
                Text = caption,
                FontSize = Caption,
                FontWeight = FontWeights.SemiBold,
                Foreground = Res("IxrotoMutedTextBrush"),
            });
        sp.Children.Add(
            new TextBlock
            {
                Text = value,
                FontSize = Title1,
                FontWeight = FontWeights.Bold,
                Foreground = Res("IxrotoTextBrush"),
            });
        return Card(sp, 18);
    }

    /// <summary>
    /// Width equals height and the corner radius is half the size, so the chip is a circle. The
    /// glyph is scaled to 45% of size: the default 40 gives an 18-pixel glyph, and 24 gives about
    /// 10.8.
    /// </summary>
    public static Border IconChip(string glyph, string accentKey = "IxrotoAccentTeal", double size = 40)
    {
        // Accent keys are prefixes: "IxrotoAccentTeal" needs both "IxrotoAccentTealSoftBrush"
        // and "IxrotoAccentTealBrush" resources.
        var soft = Res(accentKey + "SoftBrush");
        var fore = Res(accentKey + "Brush");
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = soft,
            Child = new FontIcon
            {
                Glyph = glyph,
                FontFamily = IconFont,
                FontSize = size * 0.45,
                Foreground = fore,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    /// <summary>
    /// One brush key drives both text and fill. The text uses the brush as is; the background is
    /// the same colour at alpha 0x1C (28 of 255, about 11%) when the brush is a SolidColorBrush.
    /// Other brush types pass through WithAlpha unchanged.
    /// </summary>
    public static Border PillBadge(string text, string brushKey)
    {
        var brush = Res(brushKey);
        return new Border
        {
            Background = WithAlpha(brush, 0x1C),
            CornerRadius = new CornerRadius(RadiusChip),
            Padding = new Thickness(10, 3, 10, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text,
                FontSize = Micro,
                FontWeight = FontWeights.SemiBold,
                Foreground = brush,
            },
        };
    }

    /// <summary>
    /// Forwards straight to PillBadge with the same arguments.
    /// </summary>
    public static Border MakeBadge(string text, string brushKey) => PillBadge(text, brushKey);

    /// <summary>
    /// Pairs a 10-pixel rounded square, filled with the given brush, with a muted micro-size label.
    /// Unlike most builders here, it takes a Brush object instead of a resource key, so callers can
    /// pass brushes built at runtime.
    /// </summary>
    public static StackPanel BuildLegendItem(string label, Brush brush)
    {
        var sp = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        sp.Children.Add(
            new Border
            {
                Width = 10,
                Height = 10,
                CornerRadius = new CornerRadius(3),
                Background = brush,
                VerticalAlignment = VerticalAlignment.Center,
            });
        sp.Children.Add(
            new TextBlock
            {
                Text = label,
                FontSize = Micro,
                Foreground = Res("IxrotoMutedTextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
        return sp;
    }

    /// <summary>
    /// Reads no resources: the white title and the two-stop diagonal gradient are fixed colours, so
    /// changes to app resources do not affect this header.
    /// </summary>
    public static Border GradientHeader(string title, string? subtitle = null)
    {
        var sp = new StackPanel { Spacing = 4 };
        sp.Children.Add(
            new TextBlock
            {
                Text = title,
                FontSize = Title1,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Colors.White),
                TextWrapping = TextWrapping.Wrap,
            });
        // Null, empty or whitespace subtitles add no second line, so the header shrinks to the
        // title alone.
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            sp.Children.Add(
                new TextBlock
                {
                    Text = subtitle,
                    FontSize = Caption,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
                    TextWrapping = TextWrapping.Wrap,
                });
        }

        return new Border
        {
            Child = sp,
            Padding = new Thickness(22, 18, 22, 20),
            CornerRadius = new CornerRadius(20, 20, 24, 24),
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop { Color = Windows.UI.Color.FromArgb(255, 15, 118, 110), Offset = 0 },
                    new GradientStop { Color = Windows.UI.Color.FromArgb(255, 11, 90, 84), Offset = 1 },
                },
            },
        };
    }

    /// <summary>
    /// Shares RadiusField corners and SemiBold weight with SoftButton. It differs in its accent
    /// fill, white text and horizontal padding of 18 instead of 16.
    /// </summary>
    public static Button PrimaryButton(string text)
    {
        return new Button
        {
            Content = text,
            Background = Res("IxrotoAccentBrush"),
            Foreground = new SolidColorBrush(Colors.White),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(RadiusField),
            Padding = new Thickness(18, 8, 18, 8),
            FontWeight = FontWeights.SemiBold,
        };
    }

    public static Button SoftButton(string text)
    {
        return new Button
        {
            Content = text,
            Background = Res("IxrotoFieldBrush"),
            Foreground = Res("IxrotoAccentDarkBrush"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(RadiusField),
            Padding = new Thickness(RadiusField, 8, RadiusField, 8),
            FontWeight = FontWeights.SemiBold,
        };
    }

    /// <summary>
    /// With zero border thickness, the field is marked only by its filled background. MinHeight 44
    /// keeps it at least that tall even without a header.
    /// </summary>
    public static TextBox InputField(string? header = null, string? placeholder = null)
    {
        var tb = new TextBox
        {
            Background = Res("IxrotoFieldBrush"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(RadiusField),
            Padding = new Thickness(14, 9, 14, 9),
            MinHeight = 44,
        };
        // Null leaves the control defaults; an empty string still sets a header.
        if (header is not null)
        {
            tb.Header = header;
        }

        if (placeholder is not null)
        {
            tb.PlaceholderText = placeholder;
        }

        return tb;
    }

    /// <summary>
    /// Mirrors InputField property for property, so text and password fields line up in forms. A
    /// style change to one needs the same change in the other.
    /// </summary>
    public static PasswordBox PasswordField(string? header = null, string? placeholder = null)
    {
        var pb = new PasswordBox
        {
            Background = Res("IxrotoFieldBrush"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(RadiusField),
            Padding = new Thickness(14, 9, 14, 9),
            MinHeight = 44,
        };
        if (header is not null)
        {
            pb.Header = header;
        }

        if (placeholder is not null)
        {
            pb.PlaceholderText = placeholder;
        }

        return pb;
    }

    /// <summary>
    /// No header, only placeholder text.
    /// </summary>
    public static TextBox SearchBox(string placeholder = "Поиск") => InputField(null, placeholder);

    /// <summary>
    /// Only solid brushes are tinted; gradient or other brushes come back unchanged, with their own
    /// opacity.
    /// </summary>
    public static Brush WithAlpha(Brush source, byte alpha)
    {
        if (source is SolidColorBrush solid)
        {
            // Only the RGB channels of the source colour are kept and its alpha is replaced, so
            // any solid colour given alpha 0x1C yields the same faint tint of that hue.
            var c = solid.Color;
            // Building a new brush, instead of changing the source's Color or Opacity, leaves the
            // shared resource brush untouched for every other control that uses it.
            return new SolidColorBrush(Windows.UI.Color.FromArgb(alpha, c.R, c.G, c.B));
        }

        return source;
    }

    /// <summary>
    /// Math.Round defaults to banker's rounding: 2.5 becomes "2 TJS", 3.5 becomes "4 TJS".
    /// Invariant culture keeps output free of group separators whatever the user's locale.
    /// </summary>
    public static string FmtMoney(double amount) =>
        Math.Round(amount).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " TJS";

    /// <summary>
    /// Below 10 keeps one decimal, for example 2.35 gives "2.4" and 3.0 gives "3"; from 10 up
    /// rounds to whole, 12.6 gives "13". Negative values always take one decimal.
    /// </summary>
    public static string FmtQty(double qty) =>
        Math.Round(qty, qty < 10 ? 1 : 0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Null never matches; case is ignored, so "Warehouse" matches.
    /// </summary>
    public static bool IsWarehouse(string? type) =>
        string.Equals(type, "warehouse", StringComparison.OrdinalIgnoreCase);
}
