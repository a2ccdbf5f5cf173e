/*
 * Shows an icon on a round, borderless background, sized to a square of the given size. The soft
 * color fills the background and the strong color tints the icon.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;

namespace Ixroto.Owner.Android;

/// <summary>
/// Круглый мягкий чип с иконкой.
/// </summary>
public sealed class IconChip : Border
{
    public IconChip(string glyph, Color accentStrong, Color accentSoft,
        double size = 44, double? iconSize = null)
    {
        BackgroundColor = accentSoft;
        StrokeThickness = 0;
        HeightRequest = size;
        WidthRequest = size;
        // Width and height are equal, so a corner radius of half the size turns the square into a
        // circle.
        StrokeShape = new RoundRectangle { CornerRadius = size / 2 };
        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.Center;

        // Without an explicit icon size, the icon takes half the chip size, rounded. For example,
        // a 44 chip gives a 22 icon.
        Content = new Icon(glyph, iconSize ?? Math.Round(size * 0.5), accentStrong)
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
    }
}
