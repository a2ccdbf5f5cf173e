/*
 * Draws a revenue trend in a GraphicsView that owns a single TrendDrawable. SetData hands the
 * points to the drawable and invalidates the view, and MAUI then calls Draw. Draw scales each
 * day's revenue against the period's highest value and builds two paths from the same points: a
 * closed area fill and the line on top of it. The first and last dates are printed beneath.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Ixroto.Owner.Android;

/// <summary>
/// Revenue by day as a line over a soft area, with the first and last dates under it.
/// </summary>
public sealed class TrendChartView : GraphicsView
{
    /// <summary>
    /// The same drawable serves the view for its whole life; SetData only swaps its Points.
    /// </summary>
    private readonly TrendDrawable drawable = new();

    public TrendChartView(double height = 160)
    {
        Drawable = drawable;
        HeightRequest = height;
        BackgroundColor = Colors.Transparent;
    }

    public void SetData(IReadOnlyList<(DateOnly Date, decimal Revenue, int ReceiptCount)> points)
    {
        drawable.Points = points;
        // Setting Points does not repaint anything by itself; Invalidate asks the view to call
        // Draw again with the new list.
        Invalidate();
    }

    private sealed class TrendDrawable : IDrawable
    {
        /// <summary>
        /// Starts empty, so a Draw before SetData shows the no-data text.
        /// </summary>
        public IReadOnlyList<(DateOnly Date, decimal Revenue, int ReceiptCount)> Points { get; set; } = [];

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            // Every exit restores this state, so font and colour settings stay within this draw.
            canvas.SaveState();
            canvas.Antialias = true;
            canvas.FontColor = Theme.TextSecondary;
            canvas.FontSize = 11;
            if (Points.Count == 0)
            {
                canvas.DrawString("Нет данных за период", dirtyRect, HorizontalAlignment.Center, VerticalAlignment.Center);
                canvas.RestoreState();
                return;
            }

            // Leaves 4 on each side, 8 above and 22 below for the date labels, and never less than
            // 1 in either size. Example: a 300×160 rect gives a plot 292 wide and 130 tall whose
            // bottom is 138 down, so the labels sit from 144 to 160.
            var area = new RectF(dirtyRect.X + 4, dirtyRect.Y + 8, Math.Max(dirtyRect.Width - 8, 1), Math.Max(dirtyRect.Height - 30, 1));
            var max = (float)Points.Max(p => p.Revenue);
            // When every revenue is zero, this avoids dividing by zero, and the line lies along
            // the bottom.
            if (max <= 0) max = 1;
            // A single point is drawn in the middle instead of dividing by zero.
            var step = Points.Count > 1 ? area.Width / (Points.Count - 1) : 0;
            // Spaces x evenly and puts the highest revenue at the top edge. Example: revenues 0,
            // 50 and 100 over a width of 292 give a step of 146 and x at left, left+146 and
            // left+292, with the 50 point 65 above the bottom of a 130-tall plot.
            PointF At(int i) => new(
                Points.Count > 1 ? area.Left + step * i : area.Center.X,
                area.Bottom - (float)Points[i].Revenue / max * area.Height);

            var line = new PathF();
            var fill = new PathF();
            // The fill starts on the bottom edge below the first point, follows the line, drops
            // back at the last x and closes, which shades the area under the curve.
            fill.MoveTo(At(0).X, area.Bottom);
            for (var i = 0; i < Points.Count; i++)
            {
                var p = At(i);
                if (i == 0) line.MoveTo(p); else line.LineTo(p);
                fill.LineTo(p);
            }
            fill.LineTo(At(Points.Count - 1).X, area.Bottom);
            fill.Close();

            // The area is filled before the line is stroked, so the line stays visible on top.
            canvas.FillColor = Theme.PrimarySoft;
            canvas.FillPath(fill);
            canvas.StrokeColor = Theme.Primary;
            canvas.StrokeSize = 2.5f;
            canvas.StrokeLineJoin = LineJoin.Round;
            canvas.DrawPath(line);

            canvas.DrawString(Points[0].Date.ToString("dd.MM"), area.Left, area.Bottom + 6, area.Width, 16,
                HorizontalAlignment.Left, VerticalAlignment.Top);
            // Both labels span the full plot width and differ only in alignment; a single point
            // prints its date once, on the left.
            if (Points.Count > 1)
                canvas.DrawString(Points[^1].Date.ToString("dd.MM"), area.Left, area.Bottom + 6, area.Width, 16,
                    HorizontalAlignment.Right, VerticalAlignment.Top);
            canvas.RestoreState();
        }
    }
}
