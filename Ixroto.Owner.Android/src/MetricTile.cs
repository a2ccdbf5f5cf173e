/*
 * A dashboard card built on Border: white, borderless, rounded to 20 and shadowed, with a vertical
 * stack of optional icon chip, caption, large bold value and optional hint. The alias parameters
 * are folded into glyph, glyphColor and glyphBackground before anything is built.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Ixroto.Owner.Android;

/// <summary>
/// A dashboard card: icon chip, caption, large value and an optional hint line under it.
/// </summary>
public sealed class MetricTile : Border
{
    /// <summary>
    /// The parameters after <paramref name="glyphBackground"/> are the same three icon slots under
    /// the names other screens use for them.
    /// </summary>
    public MetricTile(string label, string value, Color? valueColor = null, string? hint = null, Color? hintColor = null,
        string? glyph = null, Color? glyphColor = null, Color? glyphBackground = null,
        string? icon = null, string? iconGlyph = null,
        Color? iconColor = null, Color? iconTint = null, Color? accent = null,
        Color? iconBg = null, Color? iconBackground = null, Color? iconSoft = null, Color? accentSoft = null)
    {
        // After these three lines glyphColor and glyphBackground are never null, because each
        // chain ends in a Theme colour. glyph can still be null.
        glyph ??= icon ?? iconGlyph;
        glyphColor ??= iconColor ?? iconTint ?? accent ?? Theme.Primary;
        glyphBackground ??= iconBg ?? iconBackground ?? iconSoft ?? accentSoft ?? Theme.PrimarySoft;

        BackgroundColor = Colors.White;
        StrokeThickness = 0;
        Padding = 14;
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 };
        Shadow = Theme.CardShadow();

        var stack = new VerticalStackLayout { Spacing = 6 };
        // The chip is skipped for a null or empty glyph; the resolved colours then go unused. A
        // whitespace-only glyph still gets a chip, since this check is IsNullOrEmpty.
        if (!string.IsNullOrEmpty(glyph))
            stack.Children.Add(new IconChip(glyph, glyphColor, glyphBackground, 36, 18) { HorizontalOptions = LayoutOptions.Start });
        stack.Children.Add(new Label { Text = label, FontSize = 13, TextColor = Theme.TextSecondary, LineBreakMode = LineBreakMode.TailTruncation });
        stack.Children.Add(new Label
        {
            Text = value,
            FontSize = 22,
            FontAttributes = FontAttributes.Bold,
            TextColor = valueColor ?? Theme.TextPrimary,
            LineBreakMode = LineBreakMode.TailTruncation
        });
        // The hint check treats whitespace as blank, unlike the glyph check, so a hint of spaces
        // adds no line.
        if (!string.IsNullOrWhiteSpace(hint))
            stack.Children.Add(new Label { Text = hint, FontSize = 12, TextColor = hintColor ?? Theme.TextSecondary, LineBreakMode = LineBreakMode.WordWrap });
        Content = stack;
    }
}
