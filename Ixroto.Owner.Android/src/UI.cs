/*
 * Static factory helpers that build .NET MAUI views with a shared look taken from Theme. Every
 * call returns new controls, and the class holds no state. Small builders such as Card, Title,
 * Muted, IconButton and WithPressFeedback are reused by the composite ones. Section wraps titled
 * rows in a Card. MetricGrid lays Cards out in two columns. CatalogSuggestionRow turns a catalog
 * DTO into a ListRow. Some builders change properties on views the caller passes in, such as
 * alignment on trailing views or the background and height of the entry.
 */
using System.Text.Json;
using Microsoft.Maui.Controls;
using Ixroto.Application.Catalog;

namespace Ixroto.Owner.Android;

public static class UI
{
    /// <summary>
    /// White, borderless, rounded panel with Theme's card shadow. HeaderCard, MetricGrid and
    /// Section use it as their container.
    /// </summary>
    public static Border Card(View content)
    {
        var border = new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            Padding = 16,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 },
            Shadow = Theme.CardShadow()
        };
        border.Content = content;
        return border;
    }

    /// <summary>
    /// The title always appears. The trailing view sits in an auto-width column to the right of the
    /// text. The optional bottom content is stacked below that row.
    /// </summary>
    public static Border GradientHeader(string title, string subtitle, View? trailing = null, View? bottomContent = null)
    {
        var captionStack = new VerticalStackLayout
        {
            Spacing = 3, VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = title, FontSize = 26, FontAttributes = FontAttributes.Bold, TextColor = Colors.White, LineBreakMode = LineBreakMode.TailTruncation }
            }
        };
        // A blank or whitespace subtitle is skipped entirely, so no empty label adds height under
        // the title.
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            captionStack.Children.Add(new Label
            {
                Text = subtitle, FontSize = 13, TextColor = Colors.White.WithAlpha(0.70f), LineBreakMode = LineBreakMode.TailTruncation
            });
        }

        var topRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };
        topRow.Add(captionStack, 0, 0);
        if (trailing is not null)
        {
            // This changes the caller's view so that it centres vertically against the title
            // block.
            trailing.VerticalOptions = LayoutOptions.Center;
            topRow.Add(trailing, 1, 0);
        }

        var stack = new VerticalStackLayout
        {
            Spacing = 14,
            Padding = new Thickness(20, 18, 20, 22),
            Children = { topRow }
        };
        if (bottomContent is not null) stack.Children.Add(bottomContent);

        // CornerRadius(0, 0, 24, 24) rounds only the bottom-left and bottom-right corners, so the
        // header sits flush against the top edge.
        return new Border
        {
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(0, 0, 24, 24) },
            Background = HeaderGradient(),
            Content = stack
        };
    }

    /// <summary>
    /// The start and end points are relative to the brush area, so (0,0)→(1,1) runs diagonally from
    /// top-left to bottom-right. It goes from Theme.Primary to a fixed darker colour.
    /// </summary>
    public static LinearGradientBrush HeaderGradient() =>
        new(new GradientStopCollection
        {
            new GradientStop(Theme.Primary, 0.0f),
            new GradientStop(Color.FromArgb("#0B5A54"), 1.0f),
        }, new Microsoft.Maui.Graphics.Point(0, 0), new Microsoft.Maui.Graphics.Point(1, 1));

    public static View HeaderCard(string title, string subtitle) =>
        Card(new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                new Label { Text = title, FontSize = 26, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary },
                Muted(subtitle)
            }
        });

    public static Label Title(string text) =>
        new() { Text = text, TextColor = Theme.TextPrimary, FontSize = 20, FontAttributes = FontAttributes.Bold };

    /// <summary>
    /// An auto-width column holds a 34-unit IconChip with an 18-unit glyph. The bold title fills
    /// the rest and is centred beside the chip.
    /// </summary>
    public static View TitleWithIcon(string glyph, Color accentStrong, Color accentSoft, string text)
    {
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10
        };
        row.Add(new IconChip(glyph, accentStrong, accentSoft, 34, 18), 0, 0);
        var label = Title(text);
        label.VerticalOptions = LayoutOptions.Center;
        row.Add(label, 1, 0);
        return row;
    }

    public static Label Muted(string text) =>
        new() { Text = text, TextColor = Theme.TextSecondary, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap };

    public static Entry Entry(string placeholder, string text = "", bool isPassword = false) =>
        new() { Placeholder = placeholder, Text = text, IsPassword = isPassword, BackgroundColor = Colors.White, TextColor = Theme.TextPrimary, PlaceholderColor = Theme.TextPlaceholder, HeightRequest = 48 };

    /// Input, обёрнутый в pill-поле с иконкой слева и опциональным trailing-контентом справа
    /// (тогл глаза у пароля, кнопка-сканер и т.п.).
    public static Border InputField(string glyph, Entry entry, View? trailing = null)
    {
        // This overrides the entry's own styling, including the white background and 48 height
        // from Entry(). The Border's Field colour then shows through, and the entry gets the
        // taller 52 height.
        entry.BackgroundColor = Colors.Transparent;
        entry.HeightRequest = 52;
        entry.VerticalOptions = LayoutOptions.Center;

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10
        };
        grid.Add(new Icon(glyph, size: 22, color: Theme.TextPlaceholder), 0, 0);
        grid.Add(entry, 1, 0);
        if (trailing is not null)
        {
            // The third column is added only when there is a trailing view, so without one the
            // star column gives the entry all the remaining width.
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            trailing.VerticalOptions = LayoutOptions.Center;
            grid.Add(trailing, 2, 0);
        }

        return new Border
        {
            BackgroundColor = Theme.Field,
            StrokeThickness = 0,
            Padding = new Thickness(14, 0),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            Content = grid
        };
    }

    /// Поле поиска в системном pill-стиле: лупа в input'е.
    public static Border SearchBar(string placeholder, out Entry entry)
    {
        // The entry is created here and handed back through the out parameter, so the caller can
        // read the text or subscribe to it. The returned Border is only the visual wrapper.
        var input = new Entry
        {
            Placeholder = placeholder,
            BackgroundColor = Colors.Transparent,
            TextColor = Theme.TextPrimary,
            PlaceholderColor = Theme.TextPlaceholder,
            HeightRequest = 48,
            VerticalOptions = LayoutOptions.Center
        };
        entry = input;

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8
        };
        grid.Add(new Icon("\uE8B6", size: 22, color: Theme.TextPlaceholder), 0, 0);
        grid.Add(input, 1, 0);

        // A corner radius of 999 is far larger than half the field height, so both ends render as
        // full semicircles, which gives the pill shape.
        return new Border
        {
            BackgroundColor = Theme.Field,
            StrokeThickness = 0,
            Padding = new Thickness(16, 0),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 999 },
            Content = grid
        };
    }

    /// <summary>
    /// Primary call-to-action button with a filled Primary background and white bold text.
    /// Press-scale feedback is attached.
    /// </summary>
    public static Button PrimaryButton(string text) => WithPressFeedback(new Button
    {
        Text = text,
        BackgroundColor = Theme.Primary,
        TextColor = Colors.White,
        CornerRadius = 16,
        HeightRequest = 54,
        FontSize = 17,
        FontAttributes = FontAttributes.Bold
    });

    /// <summary>
    /// Secondary button with a PrimarySoft background and Primary text. It gets the same press
    /// feedback.
    /// </summary>
    public static Button SoftButton(string text) => WithPressFeedback(new Button
    {
        Text = text,
        BackgroundColor = Theme.PrimarySoft,
        TextColor = Theme.Primary,
        CornerRadius = 14,
        HeightRequest = 48,
        FontSize = 15,
        FontAttributes = FontAttributes.Bold
    });

    /// Квадратная кнопка-иконка в системном стиле: --primary иконка на --primary-soft фоне.
    public static Button IconButton(string glyph, Color? icon = null, Color? background = null, double size = 48, double iconSize = 22)
    {
        // The text is a glyph drawn in the MaterialIcons font. Null colours fall back to Primary
        // on PrimarySoft. Width, height and their minimums are all set to size so the button stays
        // square, and zero padding keeps the glyph from being clipped.
        var button = new Button
        {
            Text = glyph,
            FontFamily = "MaterialIcons",
            FontSize = iconSize,
            FontAttributes = FontAttributes.None,
            TextColor = icon ?? Theme.Primary,
            BackgroundColor = background ?? Theme.PrimarySoft,
            CornerRadius = 14,
            HeightRequest = size,
            WidthRequest = size,
            MinimumHeightRequest = size,
            MinimumWidthRequest = size,
            Padding = 0
        };
        return button;
    }

    /// Компактная inline-кнопка для «закрыть секцию» — «×» внутри `Danger`-цвета.
    public static Button GhostCloseButton()
    {
        // The background is transparent, and setting the corner radius to 18, half of the 36 size,
        // makes the button a circle.
        var button = IconButton("\uE5CD", Theme.Danger, Colors.Transparent, size: 36, iconSize: 18);
        button.CornerRadius = 18;
        return button;
    }

    /// <summary>
    /// On press the button shrinks to 98% over 70 ms, and on release it returns to 100% over 110
    /// ms. The handlers are async void lambdas, so any exception from the animation is swallowed to
    /// keep it from escaping the event handler.
    /// </summary>
    static Button WithPressFeedback(Button button)
    {
        button.Pressed += async (_, _) =>
        {
            try { await button.ScaleTo(0.98, 70, Easing.CubicOut); } catch { }
        };
        button.Released += async (_, _) =>
        {
            try { await button.ScaleTo(1.0, 110, Easing.CubicOut); } catch { }
        };
        return button;
    }

    /// <summary>
    /// Color.FromArgb parses accent as a hex colour string. The 10×10 border with radius 5 draws a
    /// round dot to the left of the title and subtitle.
    /// </summary>
    public static View CreateRow(string title, string subtitle, string accent)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10
        };
        grid.Add(new Border
        {
            BackgroundColor = Color.FromArgb(accent),
            HeightRequest = 10,
            WidthRequest = 10,
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 5 },
            VerticalOptions = LayoutOptions.Center
        }, 0, 0);
        grid.Add(new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                new Label { Text = title, TextColor = Theme.TextPrimary, FontAttributes = FontAttributes.Bold, FontSize = 14 },
                new Label { Text = subtitle, TextColor = Theme.TextSecondary, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap }
            }
        }, 1, 0);
        return new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            Padding = 12,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            Content = grid
        };
    }

    /// <summary>
    /// Metrics fill two equal columns left to right. A new auto row is added at each even index,
    /// and item i goes to column i % 2, row i / 2. For example, five metrics give three rows, item
    /// 4 lands at column 0, row 2, and the last right cell stays empty. An empty call returns a
    /// grid with no rows.
    /// </summary>
    public static Grid MetricGrid(params (string Label, string Value)[] metrics)
    {
        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (var index = 0; index < metrics.Length; index++)
        {
            if (index % 2 == 0) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.Add(Card(new VerticalStackLayout
            {
                Spacing = 4,
                Children =
                {
                    Muted(metrics[index].Label),
                    new Label { Text = metrics[index].Value, TextColor = Theme.Primary, FontSize = 21, FontAttributes = FontAttributes.Bold }
                }
            }), index % 2, index / 2);
        }
        return grid;
    }

    /// <summary>
    /// The subtitle joins the manufacturer (if not blank) and the pack size (only above 1) with " ·
    /// ". For example, a manufacturer plus pack 10 gives "&lt;manufacturer&gt; · уп. 10". A DTO
    /// with neither shows "Общий каталог". The reference price is formatted by Formats.MoneyText.
    /// </summary>
    public static View CatalogSuggestionRow(CatalogSearchItemDto item, Action onTap)
    {
        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(item.Manufacturer)) meta.Add(item.Manufacturer);
        if (item.PackSize > 1) meta.Add($"уп. {item.PackSize}");
        var subtitle = meta.Count == 0 ? "Общий каталог" : string.Join(" · ", meta);

        View leading = new IconChip("\uE1A1", Theme.AccentSky, Theme.AccentSkySoft, 40, 20);
        return new ListRow(item.Name,
            subtitle,
            null,
            Formats.MoneyText(item.ReferencePrice),
            Theme.Primary,
            null,
            false,
            onTap,
            leading);
    }

    /// <summary>
    /// Overload without a heading icon; it forwards null so a plain Title is used.
    /// </summary>
    public static View Section(string title, IEnumerable<View> rows) => Section(title, rows, null);

    public static View Section(string title, IEnumerable<View> rows, (string Glyph, Color Strong, Color Soft)? icon)
    {
        var stack = new VerticalStackLayout { Spacing = 4 };
        // When the icon tuple is present, its glyph and colours build a TitleWithIcon header;
        // otherwise a plain Title is used.
        stack.Children.Add(icon is { } i ? TitleWithIcon(i.Glyph, i.Strong, i.Soft, title) : Title(title));
        // The sequence is materialised once, so the emptiness check and the loop do not enumerate
        // it twice.
        var list = rows.ToList();
        // With no rows, a muted placeholder with a little vertical margin replaces the list, so
        // the card never shows just a bare title.
        if (list.Count == 0)
        {
            var empty = Muted("Нет данных.");
            empty.Margin = new Thickness(0, 8, 0, 4);
            stack.Children.Add(empty);
        }
        else
        {
            foreach (var row in list) stack.Children.Add(row);
        }

        return Card(stack);
    }
}
