using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Ixroto.Owner.Android;

/// <summary>
/// Horizontal bars, one per label, scaled to the largest value.
/// </summary>
public sealed class BarChartView : GraphicsView
{
    private const float RowHeight = 26;
    private readonly BarDrawable drawable = new();

    public BarChartView()
    {
        Drawable = drawable;
        BackgroundColor = Colors.Transparent;
    }

    public void SetData(IReadOnlyList<(string Label, decimal Value)> bars)
    {
        drawable.Bars = bars;
        // Height is one 26-unit row per bar plus 4. An empty list still reserves one row, so three
        // bars give 82 and none gives 30.
        HeightRequest = Math.Max(1, bars.Count) * RowHeight + 4;
        Invalidate();
    }

    private sealed class BarDrawable : IDrawable
    {
        public IReadOnlyList<(string Label, decimal Value)> Bars { get; set; } = [];

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            canvas.SaveState();
            canvas.Antialias = true;
            canvas.FontSize = 12;
            canvas.FontColor = Theme.TextPrimary;
            // The scale never drops below 1. An empty or all-zero list divides by 1, and values
            // under 1 never stretch to the full width.
            var max = Bars.Count == 0 ? 1f : Math.Max(1f, (float)Bars.Max(b => b.Value));
            // The label takes the left 40% of the width and the bar the rest.
            var labelWidth = dirtyRect.Width * 0.4f;
            // The bar area is at least 1 unit, even when the view is narrower than label plus gap.
            var barArea = Math.Max(dirtyRect.Width - labelWidth - 8, 1);
            for (var i = 0; i < Bars.Count; i++)
            {
                var (label, value) = Bars[i];
                var top = dirtyRect.Y + i * RowHeight;
                canvas.DrawString(label, dirtyRect.X, top, labelWidth, RowHeight,
                    HorizontalAlignment.Left, VerticalAlignment.Center);
                // Positive values get at least 3 units so tiny ones stay visible. Zero and
                // negative values draw no bar.
                var width = Math.Max((float)value / max * barArea, value > 0 ? 3 : 0);
                canvas.FillColor = Theme.AccentIndigo;
                canvas.FillRoundedRectangle(dirtyRect.X + labelWidth + 8, top + 6, width, RowHeight - 12, 4);
            }
            canvas.RestoreState();
        }
    }
}
