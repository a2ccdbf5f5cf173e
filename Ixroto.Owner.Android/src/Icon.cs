/*
 * Displays an icon glyph as text in the MaterialIcons font, centered. Size and color default to 22
 * and the theme's primary text color.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Ixroto.Owner.Android;

/// <summary>
/// Глиф Material Symbols из шрифта приложения (MaterialIcons).
/// </summary>
public sealed class Icon : Label
{
    public Icon(string glyph, double size = 22, Color? color = null)
    {
        Text = glyph;
        FontFamily = "MaterialIcons";
        FontSize = size;
        TextColor = color ?? Theme.TextPrimary;
        HorizontalTextAlignment = TextAlignment.Center;
        VerticalTextAlignment = TextAlignment.Center;
        VerticalOptions = LayoutOptions.Center;
    }
}
