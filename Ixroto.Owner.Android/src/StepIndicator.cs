using Microsoft.Maui.Controls;

namespace Ixroto.Owner.Android;

/// <summary>
/// Progress of a multi-step form: one bar per step, the done and current steps filled.
/// </summary>
public sealed class StepIndicator : Grid
{
    private readonly List<BoxView> bars = new();

    public StepIndicator(int total, int current)
    {
        ColumnSpacing = 6;
        for (var i = 0; i < total; i++)
        {
            ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var bar = new BoxView { HeightRequest = 4, CornerRadius = 2 };
            bars.Add(bar);
            this.Add(bar, i, 0);
        }
        SetCurrent(current);
    }

    /// <summary>Zero-based: 0 fills the first bar.</summary>
    public void SetCurrent(int current)
    {
        for (var i = 0; i < bars.Count; i++)
            bars[i].Color = i <= current ? Theme.Primary : Theme.BorderSoft;
    }
}
