using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace Ixroto.Owner.Android;

/// <summary>
/// A grey placeholder block shown where data is still loading.
/// </summary>
public sealed class SkeletonView : Border
{
    public SkeletonView(double height, double? width = null, double radius = 12)
    {
        BackgroundColor = Theme.Field;
        StrokeThickness = 0;
        HeightRequest = height;
        if (width is { } w) WidthRequest = w;
        StrokeShape = new RoundRectangle { CornerRadius = radius };
    }

    /// <summary>A column of <paramref name="rows"/> row-sized placeholders.</summary>
    public static View SkeletonList(int rows)
    {
        var stack = new VerticalStackLayout { Spacing = 10 };
        for (var i = 0; i < rows; i++) stack.Children.Add(new SkeletonView(56));
        return stack;
    }
}
